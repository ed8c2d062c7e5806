/*
 * Holsters and draws a bot's weapon, keeps its rig's entities from being culled, reports its
 * state, and polices its motion and the impact surface of its body. Stow takes the held item out
 * of the hands, disables its solid colliders, makes it kinematic and records a pose relative to
 * the pelvis or chest. StowFollow must then be called each frame to carry the item there. Unstow
 * and Draw restore the item's physics, and KeepStowed and TakeStowed pass that stow state between
 * bots as an eight-slot array. SpeedGuard runs RiseGuard before its own clamp, and both share one
 * once-a-second log timer. Flesh runs once per avatar and is rerun on every bot once AskForBlood's
 * asynchronous blood load completes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Behaviours;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion;
using BoneLib;
using MelonLoader;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        // ------------------------------------------------------------------
        // Putting the weapon away and taking it out again.
        //
        // A pistol goes on the hip, anything else across the back: the item is
        // taken out of the hand, parked on the body, its colliders switched
        // off and made kinematic, and followed there each frame. Drawing puts
        // it back in the right hand by the same grip.
        // ------------------------------------------------------------------
        private bool Stow()
        {
            // Any exception is logged and reported as false, so the caller only learns whether the
            // stow finished.
            try
            {
                // These checks come before any state is touched, so a refusal leaves hands, play
                // and item exactly as they were.
                if (!WeaponInHand || HasStowed || item == null || grip == null || rig.physicsRig == null)
                {
                    return false;
                }
                Rigidbody stowing = item;
                // The item counts as a gun only while the play is Shoot; a melee item gets null
                // here, so it always goes across the back and its muzzle axis comes from the grip.
                Gun what = play == Bot.Play.Shoot ? gun : null;
                Grip theGrip = grip;
                // This axis is the one turned to point down the body: the gun's fire-point
                // forward, or else the direction from the grip to the centre of mass.
                Vector3 muzzle = (what != null && what.firePointTransform != null)
                    ? what.firePointTransform.forward
                    : (stowing.worldCenterOfMass - theGrip.transform.position).normalized;

                float longest = 0.3f;
                foreach (Collider c in stowing.GetComponentsInChildren<Collider>())
                {
                    if (c != null && !c.isTrigger) longest = Mathf.Max(longest, c.bounds.size.magnitude);
                }

                // A pistol is worn on the hip; anything else hangs over the
                // back.
                bool onHip = what != null && GunMoves.KindOf(what) == "pistol";
                // Non-pistols go on the chest; if the chest is missing the pelvis is used, and
                // with neither the stow is refused before any hand lets go.
                Transform to = onHip ? rig.physicsRig.m_pelvis : rig.physicsRig.m_chest;
                if (to == null) to = rig.physicsRig.m_pelvis;
                if (to == null) return false;

                // The support hand, pull and reload are ended before the main hand releases, so
                // nothing is still tied to the item when it is moved.
                LetGoOfSupport();
                Pull(false);
                if (Reloading)
                {
                    DropNewMag();
                    // Reload state is cleared along with the dropped magazine, so a reload does
                    // not resume on the stowed weapon.
                    reload = Bot.Reload.None;
                    learnedReload = null;
                }
                Release();

                // A hand still holding part of the same object lets go of it
                // first.
                foreach (Il2CppSLZ.Marrow.Hand h in new Il2CppSLZ.Marrow.Hand[] { LeftHand, RightHand })
                {
                    // The root check excludes the bot's own rig, since every hand attachment
                    // inside the rig would otherwise match as a child of the same root.
                    if (h != null && h.m_CurrentAttachedGO != null
                        && h.m_CurrentAttachedGO.transform.IsChildOf(stowing.transform.root)
                        && stowing.transform.root != rig.transform)
                    {
                        FreeHand(h);
                    }
                }

                // On the back the muzzle points down and 0.45 toward the chest's right; normalized
                // this is about 0.91 down and 0.41 right, roughly 24 degrees off straight down.
                Vector3 toward = onHip ? (-to.up) : (-to.up + to.right * 0.45f).normalized;
                // The rotation that carries the muzzle axis onto the target direction is applied
                // on top of the item's current rotation, so the rest of its orientation is kept.
                Quaternion aim = Quaternion.FromToRotation(muzzle, toward) * stowing.rotation;

                // The body origin is placed so that the centre of mass, not the origin, lands on
                // the mount point: the origin-to-centre offset is rotated like the item and
                // subtracted from the target.
                Vector3 mount = stowing.worldCenterOfMass - stowing.position;
                Vector3 at = onHip
                    ? to.TransformPoint(new Vector3(0.21f, -0.02f, 0.0f))
                    : to.TransformPoint(new Vector3(0.0f, 0.02f, -0.19f));
                Vector3 position = at - Quaternion.FromToRotation(muzzle, toward) * mount;

                // Only colliders that are enabled and solid are switched off and remembered, so
                // Unstow re-enables exactly these and leaves ones that were already off alone.
                stowedOff.Clear();
                foreach (Collider c in stowing.GetComponentsInChildren<Collider>())
                {
                    if (c != null && c.enabled && !c.isTrigger)
                    {
                        c.enabled = false;
                        stowedOff.Add(c);
                    }
                }
                // The item's own kinematic flag is kept so Unstow can put back whatever it was,
                // not force it to false.
                stowedKinematic = stowing.isKinematic;
                stowing.isKinematic = true;

                // The pose is kept in the body part's local space, so StowFollow can rebuild it
                // from wherever the pelvis or chest is each frame.
                stowOn = to;
                stowAt = to.InverseTransformPoint(position);
                stowTurn = Quaternion.Inverse(to.rotation) * aim;
                stowed = stowing;
                stowedGun = what;
                stowedGrip = theGrip;
                stowedSince = Time.time;

                // All hand-side fields are cleared, so from here on the bot holds nothing, and the
                // item is reachable only through the stowed fields.
                gun = null; support = null; item = null; grip = null;
                play = Bot.Play.None; handOverride = false; leftOverride = false; hitClip = null;

                Lab.Event("holster: the " + stowing.name + " put away " + (onHip ? "on its hip" : "across its back"));
                // Placing it at once puts the item on the body this frame instead of one call
                // later.
                StowFollow();
                return true;
            }
            catch (Exception e) { Lab.Event("holster: could not put it away: " + e.Message); return false; }
        }

        /// <summary>
        /// Moves the stowed item to the recorded local pose on its body part, and is meant to be
        /// called every frame while something is stowed.
        /// </summary>
        public void StowFollow()
        {
            if (stowed == null) return;
            try
            {
                // A disabled item or a lost body part ends the stow; the item gets its colliders
                // and kinematic state back.
                if (!stowed.gameObject.activeInHierarchy || stowOn == null) { DropStowed(); return; }
                Vector3 p = stowOn.TransformPoint(stowAt);
                Quaternion turn = stowOn.rotation * stowTurn;
                // A pose that Bad rejects is skipped for this frame, leaving the item where it was
                // last put.
                if (Bad(p) || Bad(turn)) return;
                stowed.position = p;
                stowed.rotation = turn;
                // Both the rigidbody and its transform are set so the kinematic item is in place
                // at once as well as for the physics step.
                stowed.transform.SetPositionAndRotation(p, turn);
            }
            catch (Exception) { DropStowed(); }
        }

        /// <summary>
        /// Clears the stowed reference before anything else, so even a failure below leaves nothing
        /// counted as stowed; gun and grip references are left for the caller to clear.
        /// </summary>
        private Rigidbody Unstow()
        {
            Rigidbody r = stowed;
            stowed = null;
            if (r == null) return null;
            try
            {
                foreach (Collider c in stowedOff) { if (c != null) c.enabled = true; }
                stowedOff.Clear();
                r.isKinematic = stowedKinematic;
                // Velocities are zeroed so the item starts from rest when physics takes it again.
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
            }
            catch (Exception) { }
            return r;
        }

        /// <summary>
        /// Leaves the item where it hangs, with colliders and kinematic state restored, and forgets
        /// its gun and grip.
        /// </summary>
        public void DropStowed()
        {
            if (stowed != null) { Unstow(); stowedGun = null; stowedGrip = null; }
        }

        // Hands the weapon put away over as it stands, for TakeStowed to put
        // back and follow again.
        public object[] KeepStowed()
        {
            if (!HasStowed) return null;
            object[] kept = new object[8];
            kept[0] = stowed;
            kept[1] = stowedGun;
            kept[2] = stowedGrip;
            kept[3] = stowOn;
            kept[4] = stowAt;
            kept[5] = stowTurn;
            kept[6] = stowedKinematic;
            kept[7] = stowedOff.ToArray();
            stowed = null;
            stowedGun = null;
            stowedGrip = null;
            return kept;
        }

        /// <summary>
        /// Expects the array from KeepStowed; the unboxing casts throw on wrong slot types, and
        /// that, like a missing body, part or grip, ends with nothing stowed.
        /// </summary>
        public void TakeStowed(object[] kept)
        {
            try
            {
                if (kept == null || kept.Length < 8 || kept[0] == null) return;
                stowed = kept[0] as Rigidbody;
                stowedGun = kept[1] as Gun;
                stowedGrip = kept[2] as Grip;
                stowOn = kept[3] as Transform;
                stowAt = (Vector3)kept[4];
                stowTurn = (Quaternion)kept[5];
                stowedKinematic = (bool)kept[6];
                stowedOff.Clear();
                Collider[] set = kept[7] as Collider[];
                if (set != null) stowedOff.AddRange(set);
                stowedSince = Time.time;
                if (stowed == null || stowOn == null || stowedGrip == null) stowed = null;
            }
            catch (Exception) { stowed = null; }
        }

        // Takes the weapon put away back into the right hand by its grip.
        private bool Draw()
        {
            try
            {
                // Only the right hand is used for drawing.
                Il2CppSLZ.Marrow.Hand hand = RightHand;
                if (!HasStowed || hand == null || stowedGrip == null) return false;

                // Whatever is in the hand now is let go first.
                if (hand.m_CurrentAttachedGO != null) FreeHand(hand);

                Gun what = stowedGun;
                Grip theGrip = stowedGrip;
                // Unstow restores physics first, and the gun and grip references are cleared
                // before the null check, so a failure leaves no half-stowed state.
                Rigidbody body = Unstow();
                stowedGun = null;
                stowedGrip = null;
                if (body == null) return false;

                // Put it where the grip meets the hand before grabbing it.
                Vector3 mount = theGrip.transform.position - body.position;
                body.position = hand.transform.position - mount;
                body.transform.position = hand.transform.position - mount;
                drawnAt = Time.time;

                if (what != null)
                {
                    // The grab below uses the grip field as Take leaves it, not the stowed grip; a
                    // failed grab ends the play.
                    Take(what);
                    if (!Grab(hand, grip))
                    {
                        Lab.Event("holster: could not take the " + body.name + " in hand again");
                        EndPlay();
                        return false;
                    }
                    StartShooting();
                }
                else
                {
                    // A non-gun item is set up by hand here, and it is then grabbed for melee.
                    item = body;
                    grip = theGrip;
                    gun = null;
                    support = null;
                    Quaternion? aim = null;
                    Vector3 toward = body.worldCenterOfMass - theGrip.transform.position;
                    // The threshold is 0.02 m squared; closer than 2 cm the direction is
                    // unreliable, so no aim is given and Grab uses its default.
                    if (toward.sqrMagnitude > 0.0004f)
                    {
                        // The aim turns the hand so its back axis points from the grip toward the
                        // centre of mass.
                        aim = Quaternion.FromToRotation(hand.transform.rotation * Vector3.back, toward.normalized)
                              * hand.transform.rotation;
                    }
                    if (!Grab(hand, grip, aim))
                    {
                        Lab.Event("holster: could not take the " + body.name + " in hand again");
                        // On failure the item stays in the world with its physics already
                        // restored, and the bot is left unarmed.
                        item = null;
                        grip = null;
                        return false;
                    }
                    // Melee reach is measured only after the grab succeeds, then the play switches
                    // to Melee.
                    MeasureMelee();
                    Next(Bot.Play.Melee);
                }
                Lab.Event("holster: the " + body.name + " drawn");
                return true;
            }
            catch (Exception e) { Lab.Event("holster: could not draw: " + e.Message); return false; }
        }

        // ------------------------------------------------------------------
        // Keeping the body awake.
        //
        // Once a second every entity of its own rig is kept from being
        // disabled on cull, and one the level has culled or put into
        // hibernation is woken again.
        // ------------------------------------------------------------------
        private void KeepAwake()
        {
            // Throttled to once a second of game time.
            if (Time.time < awakeAt) return;
            awakeAt = Time.time + 1.0f;
            try
            {
                if (ownEntities == null)
                {
                    // The lookup includes inactive children and runs once; later calls reuse the
                    // cached array.
                    ownEntities = rig.GetComponentsInChildren<MarrowEntity>(true);
                }
                foreach (MarrowEntity e in ownEntities)
                {
                    if (e == null) continue;
                    e.PreventDisableOnCull(true);
                    bool cold = e.IsCulled || e.IsHibernating;
                    if (!cold) continue;

                    wakings++;
                    // The counter spans all entities and passes, so logs appear at wakings 1, 2,
                    // 3, 20, 40 and so on.
                    if (wakings <= 3 || (wakings % 20) == 0)
                    {
                        Lab.Event("awake: " + e.name + " had been put to sleep by the level ("
                            + (e.IsCulled ? "culled" : "hibernating") + "), woken (" + wakings + ")");
                    }
                    try
                    {
                        // A culled entity is unculled through its inactive status before
                        // hibernation is lifted for every source; each entity's failure is
                        // swallowed so the rest are still woken.
                        if (e.IsCulled && e._inactiveStatus != null)
                        {
                            e._inactiveStatus.Cull(false);
                        }
                        e.Hibernate(false, MarrowEntity.HibernationSources._All);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a count summary such as "12 part(s), 1 culled (name), 0 asleep"; "entities ?"
        /// means KeepAwake has not cached the entities yet or the count failed.
        /// </summary>
        private string AwakeSaid()
        {
            try
            {
                if (ownEntities == null) return "entities ?";
                int culled = 0;
                int asleep = 0;
                string who = "";
                foreach (MarrowEntity e in ownEntities)
                {
                    if (e == null) continue;
                    if (e.IsCulled) { culled++; who += " " + e.name; }
                    if (e.IsHibernating) asleep++;
                }
                return ownEntities.Length + " part(s), " + culled + " culled"
                    + (who.Length > 0 ? " (" + who.Trim() + ")" : "") + ", " + asleep + " asleep";
            }
            catch (Exception) { return "entities ?"; }
        }

        public string LabStatus()
        {
            Transform me = Head;
            // 999 is the no-hostile sentinel; without a head every distance is 999, which never
            // beats it, so nothing is chosen and the report reads "none".
            float nearest = 999.0f;
            bool sees = false;
            string who = "";
            try
            {
                List<Targets.Target> hostiles = Targets.Hostiles();
                foreach (Targets.Target t in hostiles)
                {
                    float d = me != null ? (t.Point - me.position).magnitude : 999.0f;
                    if (d < nearest)
                    {
                        nearest = d;
                        // Sight and description are computed only when a hostile becomes the new
                        // nearest, so they always describe the final nearest one.
                        sees = me != null && Targets.InSight(me.position, t.Point, t.transform, rig);
                        who = (t.transform != null ? t.transform.name : "?")
                            + (t.brain != null ? " (an NPC" + (t.brain.isDead ? ", dead" : "") + ")"
                               : (t.zombieHead != null ? " (a zombie)" : ""))
                            + ", its point " + (t.Point.y - Feet.y).ToString("0.0")
                            + " m above its feet's level";
                    }
                }
            }
            catch (Exception) { }

            // The act is shown only when not Idle, and a negative hp is reported as full.
            return Name + " " + mode
                + "/" + goal + "/" + play + (act != Bot.Act.Idle ? "/" + act : "")
                + ", health " + (hp < 0 ? "full" : hp.ToString("0.0"))
                + ", nearest hostile " + (nearest > 900.0f ? "none"
                    : nearest.ToString("0.0") + " m" + (sees ? " in sight" : " NOT in sight (behind " + Targets.LastBlocker + ")"))
                + " [" + who + "]"
                + ", sees " + (nearestSeen.transform != null ? nearestSeenDistance.ToString("0.0") + " m" : "none")
                + ", " + AwakeSaid()
                + (WeaponInHand ? ", weapon in hand" : (HasStowed ? ", weapon put away" : ", unarmed"))
                + (climbing ? ", climbing" : "") + (InLesson ? ", in a lesson" : "") + (down ? ", down" : "");
        }

        // Draws the weapon put away, or else puts away the one in hand.
        public void LabHolster()
        {
            // Toggles: a stowed weapon is drawn even if something else is in hand, since Draw
            // frees the right hand first.
            if (HasStowed)
            {
                Draw();
                return;
            }
            if (!Stow()) Lab.Event("holster: nothing in its hand to put away");
        }

        // When another bot's head is close by on the same level, bend the way
        // this one is heading away from it. Two heads on top of each other
        // part in a direction fixed per bot. When the other one is straight
        // ahead in its way, the one of the two with the lower rig pointer
        // slows down to let it pass.
        private readonly HashSet<IntPtr> noPushDone = new HashSet<IntPtr>();

        private Vector3 KeepApart(Vector3 dir, ref float speed)
        {
            try
            {
                Transform me = Head;
                // A near-zero heading has nothing to bend, so it is returned as is and speed is
                // untouched.
                if (me == null || dir.sqrMagnitude < 0.0001f) return dir;

                float room = Tuning.F("apart.room", 1.4f);
                Vector3 away = Vector3.zero;
                float leave = 1.0f;
                foreach (Bot o in BotManager.All)
                {
                    if (o == this || o.dead || o.Head == null) continue;
                    Vector3 from = Flat(me.position - o.Head.position);
                    float d = from.magnitude;
                    if (d > room) continue;
                    // Bots more than 1.5 m apart in height are on another floor and ignored.
                    if (Mathf.Abs(me.position.y - o.Head.position.y) > 1.5f) continue; // above or below it

                    // Coincident heads use the rig pointer modulo 360 as a yaw, so each bot parts
                    // in its own fixed direction.
                    Vector3 side = d > 0.05f ? from / d
                        : Quaternion.Euler(0, (float)(rig.Pointer.ToInt64() % 360), 0) * Vector3.forward;
                    // Push strength falls linearly with distance: at 0.7 m with a room of 1.4 m
                    // the weight is 0.5, and zero at the edge.
                    away += side * (1.0f - d / room);

                    // If it is also the one in his way on his line of march,
                    // one of them waits.
                    if (Vector3.Dot(-side, dir) > 0.6f && d < room * 0.8f)
                    {
                        // Only the bot with the lower pointer slows, so exactly one of a pair
                        // yields.
                        if (rig.Pointer.ToInt64() < o.rig.Pointer.ToInt64())
                        {
                            // At 0.7 m in a room of 1.4 m, leave is 0.5 minus 0.2, so 0.3, and
                            // speed is scaled to 30%.
                            leave = Mathf.Min(leave, Mathf.Clamp01(d / room - 0.2f));
                        }
                    }
                }
                // With no neighbour in range the heading and speed pass through unchanged.
                if (away.sqrMagnitude < 0.0001f) return dir;

                // Speed never falls below 0.15 even when leave is zero.
                speed *= Mathf.Max(0.15f, leave);
                Vector3 turned = dir + away * Tuning.F("apart.push", 0.8f);
                // A push that cancels the heading falls back to the original direction instead of
                // a zero vector.
                return turned.sqrMagnitude > 0.0001f ? Flat(turned).normalized : dir;
            }
            catch (Exception) { return dir; }
        }

        // Collisions between a thing's whole entity and its own body are
        // ignored; once per entity unless asked again.
        private void NoPushOnItself(Transform thing, bool again = false)
        {
            try
            {
                // Work is done for the whole entity the thing belongs to, or the thing itself if
                // it has none.
                MarrowEntity e = thing.GetComponentInParent<MarrowEntity>();
                Transform whose = e != null ? e.transform : thing;
                // Add returns false for a root already done, which skips it unless a repeat was
                // asked for.
                if (!noPushDone.Add(whose.Pointer) && !again) return;

                // Inactive colliders are included, so parts switched on later are covered too;
                // every solid pair is set, which is the product of both counts.
                Collider[] those = whose.GetComponentsInChildren<Collider>(true);
                Collider[] mine = rig.physicsRig.GetComponentsInChildren<Collider>(true);
                foreach (Collider a in those)
                {
                    if (a == null || a.isTrigger) continue;
                    foreach (Collider b in mine)
                    {
                        if (b == null || b.isTrigger) continue;
                        Physics.IgnoreCollision(a, b, true);
                    }
                }
            }
            catch (Exception) { }
        }

        // True when nothing but its own body or the gun it holds lies below
        // the hips within reach.
        private bool OffTheGround(Rigidbody hips)
        {
            float room = Tuning.F("guard.rise.clear", 1.6f);
            // Casts on every layer and ignores triggers; any hit that is neither its own rig nor
            // the held gun means ground is near.
            foreach (RaycastHit h in Physics.RaycastAll(hips.position, Vector3.down, room,
                -1, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<RigManager>() == rig) continue;
                if (gun != null && h.collider.transform.IsChildOf(gun.transform)) continue;
                return false;
            }
            return true;
        }

        // The rise guard. A body going up with nothing taking it up (not
        // climbing, in a lesson, carried up or just after a jump) is stopped
        // where it is.
        private void RiseGuard(Rigidbody hips)
        {
            Vector3 v = hips.velocity;
            // Climbing, lessons, being carried up, or under 0.9 s since a jump all allow upward
            // motion, and any of them clears the guard.
            bool doors = climbing || InLesson || lessonGliding || Time.time - jumpedAt < 0.9f;
            bool fast = v.y > Tuning.F("guard.rise", 3.2f);
            bool rising = fast && !doors;

            // Time rising fast accumulates per fixed step and resets on any step without it; with
            // a 0.02 s step, 15 steps over 3.2 m/s reach the 0.3 s limit.
            risingFor = rising ? risingFor + Time.fixedDeltaTime : 0.0f;

            // The guard trips after sustained fast rising, or at once on a slower rise with
            // nothing but its own body or gun below.
            if (doors || !(risingFor >= Tuning.F("guard.rise.for", 0.3f)
                  || (v.y > Tuning.F("guard.rise.slow", 1.2f) && OffTheGround(hips))))
            {
                // The lift total resets only after 3 s without a trip, so repeated bursts close
                // together add up.
                if (Time.time - liftedAt > 3.0f) liftedFor = 0.0f;
                return;
            }
            liftedFor += Time.fixedDeltaTime;
            liftedAt = Time.time;
            // The log timer is shared with SpeedGuard, so the two together log at most once a
            // second.
            if (Time.time - fastSaidAt > 1.0f)
            {
                fastSaidAt = Time.time;
                Lab.Event("guard: going up at " + v.y.ToString("0.0") + " m/s with nothing taking it up, in "
                    + mode + "/" + goal + "/" + play + (WeaponInHand ? ", weapon in hand" : "")
                    + ": stopped (" + liftedFor.ToString("0.0") + " s of it)");
            }

            // Every part of the body loses its upward speed.
            foreach (Rigidbody r in rig.physicsRig.GetComponentsInChildren<Rigidbody>())
            {
                if (r != null && !r.isKinematic)
                {
                    Vector3 w = r.velocity;
                    // Only upward speed is removed; falling speed and horizontal motion are kept.
                    r.velocity = new Vector3(w.x, Mathf.Min(w.y, 0.0f), w.z);
                }
            }
            // A gun in hand has its collisions with the body ignored again, at
            // most once a second.
            if (gun != null && Time.time > noPushAgainAt)
            {
                noPushAgainAt = Time.time + 1.0f;
                NoPushOnItself(gun.transform, true);
            }
            // Escalation: past 0.4 s of lift the left hand lets go, past 1.0 s both hands do and
            // the total restarts.
            if (liftedFor > Tuning.F("guard.rise.drop", 1.0f))
            {
                Lab.Event("guard: still going up: let go of what it holds");
                FreeHand(LeftHand);
                FreeHand(RightHand);
                liftedFor = 0.0f;
            }
            else if (liftedFor > Tuning.F("guard.rise.free", 0.4f))
            {
                FreeHand(LeftHand);
            }
        }

        // ------------------------------------------------------------------
        // The speed guard. After the rise guard, the body's horizontal speed
        // and its upward speed are held under their tuned limits, on every
        // part of the physics rig.
        // ------------------------------------------------------------------
        public void SpeedGuard()
        {
            try
            {
                // A bot that is dead, down, without a physics rig or seated is not clamped.
                if (dead || down || rig.physicsRig == null || rig.activeSeat != null) return;

                Rigidbody hips = Pelvis();
                if (hips == null) return;

                // Going up with nothing taking it up is checked first.
                RiseGuard(hips);

                Vector3 v = hips.velocity;
                float fast = Flat(v).magnitude;
                float most = Tuning.F("guard.speed", 9.5f);
                // Within both limits nothing is changed; RiseGuard has already run either way.
                if (fast <= most && v.y <= Tuning.F("guard.up", 9.0f)) return;

                if (Time.time - fastSaidAt > 1.0f)
                {
                    fastSaidAt = Time.time;
                    Lab.Event("guard: going " + fast.ToString("0.0") + " m/s (up "
                        + v.y.ToString("0.0") + ") in " + mode + "/" + goal + "/" + play
                        + (climbing ? ", climbing" : "") + (climbHang ? ", hanging" : "")
                        + (InLesson ? ", in a lesson" : "") + (lessonGliding ? ", carried up" : "")
                        + (HasStowed ? ", weapon put away" : "") + (running ? ", running" : "")
                        + ", legs' most " + (rig.remapHeptaRig != null ? rig.remapHeptaRig.maxVelocity.ToString("0.0") : "?")
                        + ": held back");
                }

                // The hips' horizontal speed sets one factor for every part: 12 m/s against 9.5
                // gives about 0.79 on x and z.
                float horizontal = fast > most ? most / fast : 1.0f;
                foreach (Rigidbody r in rig.physicsRig.GetComponentsInChildren<Rigidbody>())
                {
                    if (r == null || r.isKinematic) continue;
                    Vector3 w = r.velocity;
                    r.velocity = new Vector3(w.x * horizontal,
                        Mathf.Min(w.y, Tuning.F("guard.up", 9.0f)), w.z * horizontal);
                }
            }
            catch (Exception) { }
        }

        // One of eight directions, fixed per bot, scaled to the given length.
        private Vector3 OwnSide(float far)
        {
            // The pointer is divided by 16, taken modulo 8 and made positive, giving 0 to 7 steps
            // of 45 degrees; a pointer of 0x1230 gives 291, remainder 3, so 135 degrees.
            float angle = (float)Math.Abs((rig.Pointer.ToInt64() / 16L) % 8L) * 45.0f;
            return Quaternion.Euler(0.0f, angle, 0.0f) * Vector3.forward * far;
        }

        // ------------------------------------------------------------------
        // Flesh. Once per avatar, every damage receiver of its body is given
        // impact properties made of the avatar's surface, or the game's blood
        // once it has loaded, softened to the tuned blade resistance.
        // ------------------------------------------------------------------
        private void Flesh()
        {
            Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
            // Keyed by the avatar's native pointer, so an avatar change or FleshAgain makes it run
            // again.
            if (avatar == null || avatar.Pointer == fleshOf || rig.physicsRig == null) return;

            // The pointer is stored before the work, so a failure below is not retried on every
            // call.
            fleshOf = avatar.Pointer;
            avatarCode = BotRig.AvatarOf(rig);
            clip = null;
            lately.Clear();
            try
            {
                SurfaceData surface = avatar.surfaceData;
                // An avatar without surface data borrows the player's avatar surface.
                if (surface == null && BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null)
                {
                    surface = BoneLib.Player.RigManager.avatar.surfaceData;
                }
                if (Tuning.F("flesh.blood", 1.0f) > 0.0f)
                {
                    // The first call only starts the blood load; bloodData is used once its
                    // callback has completed, and Flesh is then rerun.
                    AskForBlood();
                    if (bloodData != null) surface = bloodData;
                }
                string was = surface != null
                    ? surface.name + ", resists a blade " + surface.PenetrationResistance.ToString("0.00")
                        + ", " + surface.megaPascal.ToString("0.0") + " MPa"
                    : "none";

                if (surface != null)
                {
                    float most = Tuning.F("flesh.resist", 0.6f);
                    // A surface tougher than the limit is cloned, so the shared asset is not
                    // changed, and scaled down: resistance 0.9 with 10 MPa becomes 0.6 with about
                    // 6.7 MPa.
                    if (surface.PenetrationResistance > most)
                    {
                        SurfaceData softer = UnityEngine.Object.Instantiate(surface);
                        softer.name = surface.name;
                        softer.megaPascal = surface.megaPascal
                            * Mathf.Clamp01(most / Mathf.Max(0.01f, surface.PenetrationResistance))
                            * Tuning.F("flesh.mpa", 1.0f);
                        softer.PenetrationResistance = most;
                        surface = softer;
                    }
                }

                bool bloodCard = false;
                try
                {
                    // This lookup is for the log only and changes nothing.
                    bloodCard = AssetWarehouse.Instance.HasDataCard(new Barcode("SLZ.Backlot.SurfaceDataCard.Blood"));
                }
                catch (Exception) { }
                Lab.Event("flesh: its avatar's surface was " + was + "; a blood card in the game: " + bloodCard);

                int parts = 0;
                foreach (PlayerDamageReceiver receiver in rig.GetComponentsInChildren<PlayerDamageReceiver>(true))
                {
                    // A receiver needs a collider on its own object; impact properties are added
                    // only when there is a surface to give.
                    if (receiver == null || receiver.GetComponent<Collider>() == null) continue;
                    ImpactProperties impact = receiver.GetComponent<ImpactProperties>();
                    if (impact == null)
                    {
                        if (surface == null) continue;
                        impact = receiver.gameObject.AddComponent<ImpactProperties>();
                    }
                    try
                    {
                        // The blood card reference is set only when the surface is the blood data
                        // itself; a softened clone is a different object and does not match.
                        if (bloodData != null && surface == bloodData)
                        {
                            impact.SurfaceDataCard = new DataCardReference<SurfaceDataCard>(
                                new Barcode("SLZ.Backlot.SurfaceDataCard.Blood"));
                        }
                    }
                    catch (Exception) { }
                    if (surface != null)
                    {
                        impact.surfaceData = surface;
                        // The component's cached fields are filled and marked loaded along with
                        // the public surface.
                        impact._cachedSurfaceData = surface;
                        impact._isSurfaceDataLoaded = true;
                    }
                    // Decals are turned off on every part handled.
                    impact.decalType = ImpactProperties.DecalType.None;
                    parts++;
                }

                Lab.Event("flesh: " + avatar.name + " is made of "
                    + (surface != null
                        ? surface.name + " (resists a blade " + surface.PenetrationResistance.ToString("0.00") + ")"
                        : "nothing it says")
                    + ", on " + parts + " parts of its body; voice: "
                    + Clips(avatar.smallPain) + " small pain, "
                    + Clips(avatar.bigPain) + " big pain, "
                    + Clips(avatar.dying) + " dying, "
                    + Clips(avatar.dead) + " dead");
            }
            catch (Exception e) { Lab.Event("flesh: could not be given to its body: " + e.Message); }
        }

        // Has Flesh run again on its next call.
        public void FleshAgain() { fleshOf = IntPtr.Zero; }

        // Loads the game's blood surface once; when it arrives every bot's
        // flesh is done again.
        private static void AskForBlood()
        {
            // The flag is static and set before the attempt, so the lookup happens once for all
            // bots, even when it fails.
            if (bloodAsked) return;
            bloodAsked = true;
            try
            {
                SurfaceDataCard card;
                if (!AssetWarehouse.Instance.TryGetDataCard<SurfaceDataCard>(
                        new Barcode("SLZ.Backlot.SurfaceDataCard.Blood"), out card) || card == null)
                {
                    Lab.Event("flesh: no blood card to be had");
                    return;
                }
                card.SurfaceData.LoadAsset(new Action<SurfaceData>(loaded =>
                {
                    if (loaded == null) return;
                    // The loaded surface is shared by every bot, and each has its flesh redone so
                    // their next Flesh picks it up.
                    bloodData = loaded;
                    string effect = "none";
                    try
                    {
                        effect = loaded.impactEffectSpawnable != null && loaded.impactEffectSpawnable.crateRef != null
                            ? loaded.impactEffectSpawnable.crateRef.Barcode.ID
                            : "none";
                    }
                    catch (Exception) { }
                    Lab.Event("flesh: the game's blood is " + loaded.name + ", resists a blade "
                        + loaded.PenetrationResistance.ToString("0.00") + ", "
                        + loaded.megaPascal.ToString("0.0") + " MPa, effect " + effect);
                    foreach (Bot other in BotManager.All)
                    {
                        other.FleshAgain();
                    }
                }));
            }
            catch (Exception e) { Lab.Event("flesh: the blood could not be asked for: " + e.Message); }
        }
    }
}
