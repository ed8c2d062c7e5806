/*
 * Poses the bot's hands, body height and head pitch for reaching and picking things up, grabs
 * grips with its hands, and decides how much a hit harms it. Reach and ReachOfTheirs write handAt,
 * handTurn, leftAt, leftTurn, playHeight and playPitch and raise handOverride or leftOverride, and
 * OverHands copies those into pose only while handOverride is up. TakeHit passes a hit through its
 * puppet, other-player, own-thing, lying-thing and blunt checks, scales piercing damage, and takes
 * the rest off hp, reading a negative hp as not yet set. Reaching zero calls Die, after which Dead
 * keeps answering true and removes the bot after a wait unless it is waiting for rescue, while
 * Mend brings hp back after a quiet spell.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.VRMK;
using BoneLib;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        // Its right hand brought towards a point, k of the way from where it rests, with the body lowered as far
        // as the point is low and the head pitched to look at it.
        void Reach(Vector3 target, float k)
        {
            var root = controls.vrRoot;
            var feet = Feet;
            float rise = target.y - feet.y;
            // The body drops only as far as the target is low, never below the larger of 0.9 m and
            // 55% of standing height. With standingHeight 1.7 and a target on the floor (rise 0),
            // 0.85 is clamped up to 0.935.
            playHeight = Mathf.Clamp(rise + 0.85f, Mathf.Max(0.9f, standingHeight * 0.55f), standingHeight);
            // The hand's goal is kept in the rig root's own space, the same space as the rest and
            // shoulder points.
            var local = root.InverseTransformPoint(target);
            var rest = new Vector3(0.2f, playHeight - 0.5f, 0.25f);
            handOverride = true;
            // SmoothStep clamps k, so k at or below 0 leaves the hand at rest and k at or above 1
            // puts it on the target, easing in and out between.
            handAt = Vector3.Lerp(rest, local, Mathf.SmoothStep(0f, 1f, k));
            var shoulder = new Vector3(0.18f, playHeight - 0.25f, 0f);
            var arm = handAt - shoulder;
            // A hand almost on the shoulder gives no usable direction, so it falls back to no turn
            // rather than handing LookRotation a zero vector.
            handTurn = arm.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(arm.normalized, Vector3.up) : Quaternion.identity;
            // Pitch is the downward angle from body height to the target, the flat distance
            // floored at 0.2 m so a target underfoot stays finite. With rise 0, playHeight 0.935
            // and 0.5 m away: atan2(-0.935, 0.5) is about -62°, negated to 62°, inside the -20..70
            // clamp.
            playPitch = Mathf.Clamp(-Mathf.Atan2(rise - playHeight, Mathf.Max(Flat(local).magnitude, 0.2f)) * Mathf.Rad2Deg, -20f, 70f);
        }

        // The pick-up the bot is doing: a recorded clip, which hand in it goes lowest (mirrored when it is the left
        // one), when that hand is at its lowest, and how low that is, in the clip's own terms.
        void ChoosePickUp()
        {
            // Remembers which grip's pointer the choice was made for, and when.
            pickFor = grip.Pointer;
            pickChosenAt = Time.time;
            pickClip = MoveSlots.Pick(MoveSlots.Kind.PickUp, null, avatarCode);
            // A clip of fewer than 4 frames counts as none, and a null pickClip is what tells
            // callers no clip is in use.
            if (pickClip == null || pickClip.Length < 4)
            {
                pickClip = null;
                return;
            }
            // The lows start at MaxValue so the first frame always sets them; the strict < keeps
            // the earliest frame among equal lows.
            float lowLeft = float.MaxValue, lowRight = float.MaxValue;
            float leftWhen = 0f, rightWhen = 0f;
            foreach (var f in pickClip)
            {
                if (f.leftPos.y < lowLeft) { lowLeft = f.leftPos.y; leftWhen = f.time; }
                if (f.rightPos.y < lowRight) { lowRight = f.rightPos.y; rightWhen = f.time; }
            }
            // The left hand is chosen only when it dips at least 5 cm below the right, so near
            // ties go to the right. Left 0.30 and right 0.33 gives 0.30 < 0.28, false: the right
            // is used.
            pickMirror = lowLeft < lowRight - 0.05f;
            // The take moment is at least 0.25 s, which keeps the since / pickTakeAt ramp in
            // ReachOfTheirs away from dividing by nearly zero.
            pickTakeAt = Mathf.Max(0.25f, pickMirror ? leftWhen : rightWhen);
            pickLow = pickMirror ? lowLeft : lowRight;
            Lab.Event("picks it up as you do (" + pickClip[pickClip.Length - 1].time.ToString("0.0") + " s, hand on it at "
                      + pickTakeAt.ToString("0.0") + " s" + (pickMirror ? ", your left hand's, mirrored" : "") + ")");
        }

        /// <summary>
        /// Mirrors a point across the body's middle plane by flipping its sideways coordinate.
        /// </summary>
        static Vector3 Across(Vector3 p)
        {
            return new Vector3(-p.x, p.y, p.z);
        }

        /// <summary>
        /// Mirrors a rotation across the same plane: negating its y and z parts turns a right-hand
        /// turn into the matching left-hand one.
        /// </summary>
        static Quaternion Across(Quaternion q)
        {
            return new Quaternion(q.x, -q.y, -q.z, q.w);
        }

        // The chosen clip played up to the moment the hand reaches the thing, scaled to this body's height and to
        // how low the thing lies, with the right hand drawn onto the point as the clip goes on.
        void ReachOfTheirs(Vector3 target, float since)
        {
            var root = controls.vrRoot;
            float end = pickClip[pickClip.Length - 1].time;
            // The sample time is capped at the clip's end and at 0.1 s past the take, so the
            // recorded body freezes just after the hand arrives. With pickTakeAt 1.2 and an end of
            // 2.5, since 3.0 samples 1.3.
            var now = MotionLibrary.Sample(pickClip, Mathf.Min(since, Mathf.Min(end, pickTakeAt + 0.1f)));
            var first = pickClip[0];
            // The first frame's height sets the scale; a height at or under 0.3 m is taken as
            // unrecorded and left at 1. Standing 1.7 against a recorded 1.6 gives about 1.06.
            float scale = first.height > 0.3f ? standingHeight / first.height : 1f;
            // Mirrored clips drive the bot's right hand from the recorded left, and its left from
            // the recorded right.
            var right = pickMirror ? Across(now.leftPos) : now.rightPos;
            var left = pickMirror ? Across(now.rightPos) : now.leftPos;
            var rightTurn = pickMirror ? Across(now.leftRot) : now.rightRot;
            var leftTurnNow = pickMirror ? Across(now.rightRot) : now.leftRot;
            float rise = target.y - Feet.y;
            float handHigh = standingHeight - 0.62f;
            // handHigh is where a standing hand hangs, and depth is how much of the clip's lowest
            // reach this target needs, 0 at or above handHigh and up to 1.25. Standing 1.7,
            // pickLow 0.2, scale 1.0625, rise 0.1: 0.98 / 0.8675, about 1.13.
            float depth = Mathf.Clamp((handHigh - rise) / Mathf.Max(0.15f, handHigh - pickLow * scale), 0f, 1.25f);
            // Crouch is how far the recorded body has dropped since its first frame, scaled to
            // this body and to depth.
            float crouch = Mathf.Max(0f, first.height - now.height) * scale * depth;
            float toward = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / pickTakeAt));
            // The lower of the clip's crouch and a ramp toward Reach's height is kept, so by the
            // take the body is at least as low as Reach would put it.
            playHeight = Mathf.Clamp(standingHeight - crouch, Mathf.Max(0.75f, standingHeight * 0.45f), standingHeight);
            float reachHeight = Mathf.Clamp(rise + 0.85f, Mathf.Max(0.9f, standingHeight * 0.55f), standingHeight);
            playHeight = Mathf.Min(playHeight, Mathf.Lerp(standingHeight, reachHeight, toward));
            var ours = new Vector3(0f, playHeight, 0f);
            var theirs = new Vector3(0f, now.height * scale, 0f);
            var local = root.InverseTransformPoint(target);
            // Squaring the ramp lets the hand follow the clip early and be drawn onto the target
            // mostly near the take.
            float pull = toward * toward;
            handOverride = true;
            // Recorded hand points are re-based from the recorder's scaled height to this body's
            // playHeight before blending with the target.
            handAt = Vector3.Lerp(ours + (right * scale - theirs), local, pull);
            handTurn = rightTurn;
            leftOverride = true;
            leftAt = ours + (left * scale - theirs);
            leftTurn = leftTurnNow;
            var look = now.head * Vector3.forward;
            // The head's forward y is the sine of its upward angle; negating its arcsine gives the
            // downward pitch that OverHands applies.
            playPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, -20f, 70f);
        }

        static bool Grab(Hand hand, Grip grip)
        {
            return Grab(hand, grip, null);
        }

        static bool Grab(Hand hand, Grip grip, Quaternion? turned)
        {
            try
            {
                // A hand already holding something is left alone and the grab reports failure.
                if (hand.m_CurrentAttachedGO != null) return false;
                hand.GrabLock = false;
                var inventory = hand.GetComponent<InventoryHand>();
                if (inventory != null) inventory.IgnoreUnlock();
                hand.HoverLock();
                var at = SimpleTransform.Create(hand.transform);
                // A pose from GripBook for this hand's side wins; turned is used only when there
                // is none, and otherwise the hand's current transform stands.
                if (GripBook.HandOn(grip, hand.handedness == Handedness.LEFT, out Pose on, out _))
                {
                    at.position = on.position;
                    at.rotation = on.rotation;
                }
                else if (turned.HasValue) at.rotation = turned.Value;
                // The score is validated, hover begins, the score is validated again, then the
                // grip becomes the hovered receiver and is confirmed; the result is read back from
                // whether the hand now holds something.
                grip.ValidateGripScore(hand, at);
                grip.OnHandHoverBegin(hand, true);
                grip.ValidateGripScore(hand, at);
                hand._mHoveringReceiver = grip;
                grip.OnGrabConfirm(hand, false);
                return hand.m_CurrentAttachedGO != null;
            }
            catch (Exception e)
            {
                // An exception can still leave the hand on the grip, so success is judged by the
                // grip's attached hands, and the warning is written only when it is not held.
                bool held = false;
                try { held = hand.m_CurrentAttachedGO != null && grip.attachedHands != null && grip.attachedHands.Contains(hand); }
                catch (Exception) { }
                if (!held) MelonLogger.Warning("Bot Player: could not grab " + grip.name + ": " + e.Message);
                return held;
            }
        }

        public void TakeHit(float damage, Attack attack = null, PlayerDamageReceiver.BodyPart part = PlayerDamageReceiver.BodyPart.Chest)
        {
            // A puppet hands the hit to NetStruck and skips all of the local hit-point logic
            // below.
            if (Puppet)
            {
                NetStruck(damage, attack, part);
                return;
            }
            if (dead || damage <= 0f) return;

            // With puppets or other players present, a hit whose proxy sits under another player's
            // rig or a puppet bot's rig is dropped; any error here lets the hit go on.
            try { if (attack?.proxy != null && NetBots.PuppetCount + NetBots.OtherPlayers().Count > 0) {
                var pr = attack.proxy.GetComponentInParent<RigManager>();
                var bot = pr != null ? BotManager.Of(pr) : null;
                if (pr != null && (NetBots.IsOther(pr) || (bot != null && bot.Puppet))) return;
            } } catch (Exception) { }
            string botType = "";
            if (attack != null)
            {
                botType = attack.attackType.ToString();

                bool bluntKind = botType.IndexOf("Blunt", System.StringComparison.OrdinalIgnoreCase) >= 0;

                // A piercing hit within 0.3 s of the bot's own last shot skips the own-thing and
                // lying-thing checks.
                bool shotShort = !bluntKind && botType.IndexOf("Pierc", System.StringComparison.OrdinalIgnoreCase) >= 0
                                 && Time.time - LastShotAt < 0.3f;

                if (!shotShort && OwnThingAt(attack.origin))
                {
                    NotCounted("its own thing there", attack);
                    return;
                }
                // A hit whose proxy belongs to its own rig is dropped.
                try { if (attack.proxy?.GetComponentInParent<RigManager>() == rig) return; } catch (Exception) { }
                if (!shotShort && LyingThingAt(attack.origin))
                {
                    NotCounted("a thing lying there", attack);
                    return;
                }

                if (bluntKind)
                {
                    try
                    {
                        // A proxy-less blunt hit from its own Feet or Knee collider is dropped
                        // unless its pelvis is falling faster than foot.knock.fall (3 m/s by
                        // default); a pelvis at -4 m/s lets it count.
                        var collider = attack.collider;
                        var pelvisChk = Pelvis();
                        if (attack.proxy == null && collider != null
                            && (collider.name == "Feet" || collider.name == "Knee")
                            && collider.GetComponentInParent<RigManager>() == rig
                            && (pelvisChk == null || pelvisChk.velocity.y > -Tuning.F("foot.knock.fall", 3f)))
                            return;
                    }
                    catch (Exception) { }

                    // Blunt hits are ignored while driving or down, for 1.5 s after getting up,
                    // for 1 s past Clone.SuppressUntil, for 2 s after a spawn was asked, and
                    // within 0.35 s of the last counted blunt hit.
                    if (DrivingNow || Down || Time.time - upAt < 1.5f || Time.time < Clone.SuppressUntil + 1f
                        || Time.time - spawnAskedAt < 2f || Time.time - bluntAt < 0.35f)
                        return;

                    bluntAt = Time.time;
                    // A counted blunt hit is capped at a share of MaxHp, 30% by default.
                    damage = Mathf.Min(damage, MaxHp * Tuning.F("bot.knock.most", 0.3f));
                }
            }

            // botType stays empty without an attack, so only hits that carry a piercing attack are
            // scaled by BulletHarm.
            if (botType.IndexOf("Pierc", System.StringComparison.OrdinalIgnoreCase) >= 0)
                damage = BulletHarm(damage, part);

            if (HitWhileSurrendered()) return;

            Lessons.NoteHarm();
            // A negative hp means not yet set and is filled to MaxHp before the hit comes off.
            if (hp < 0f) hp = MaxHp;
            hp -= damage * (enemy ? Tuning.F("enemy.hurt", 1f) : Tuning.F("bot.hurt", 1f));
            // The log shows damage after bullet scaling but before the enemy or bot multiplier,
            // and hp after it.
            Lab.Event("[" + Name + "] " + (enemy ? "enemy bot" : "bot") + " hit" + (botType.Length > 0 ? " (" + botType + ")" : "")
                      + ": " + damage.ToString("0.00") + ", " + Mathf.Max(hp, 0f).ToString("0.00") + " left" + HitBy(attack));
            // A killing hit goes to Die only, with no hurt reaction, trip or surrender.
            if (hp <= 0f) { Die(); return; }
            Hurt(damage, attack);
            TripByHit(damage, part, attack, false);
            MaybeSurrender();
        }

        public void TakeKnock(float damage)
        {
            if (Time.time < Clone.SuppressUntil + 1f || Time.time - spawnAskedAt < 2f || Down || Puppet) return;
            // The knock carries no attack, so in TakeHit it skips the attack checks and bullet
            // scaling while being capped at the same share of MaxHp.
            TakeHit(Mathf.Min(damage, MaxHp * Tuning.F("bot.knock.most", 0.3f)));
        }

        string HitBy(Attack attack)
        {
            try
            {
                if (attack == null) return "";
                string s = "";
                if (attack.collider != null)
                {
                    var marEntity = attack.collider.GetComponentInParent<MarrowEntity>();
                    var theirRig = attack.collider.GetComponentInParent<RigManager>();
                    s += "; collider " + attack.collider.name + " of "
                         + (marEntity != null ? marEntity.name : attack.collider.transform.root.name)
                         + (theirRig == rig ? " (its own body)" : theirRig != null ? " (another body)" : "");
                }
                if (attack.proxy != null)
                    s += "; from " + attack.proxy.transform.root.name
                         + (attack.proxy.GetComponentInParent<RigManager>() == rig ? " (itself)" : "");
                // Starting at 99 m means any body-free rigidbody collider inside the 1.2 m sphere
                // beats it, measured to its bounds.
                float best = 99f; string bestName = "";
                foreach (var c in Physics.OverlapSphere(attack.origin, 1.2f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var c_rigidBody = c != null ? c.attachedRigidbody : null;
                    if (c_rigidBody == null || c_rigidBody.GetComponentInParent<RigManager>() != null) continue;
                    float d = (c.bounds.ClosestPoint(attack.origin) - attack.origin).magnitude;
                    if (d < best)
                    {
                        best = d; var e = c_rigidBody.GetComponentInParent<MarrowEntity>();
                        var t = e != null ? e.transform : c_rigidBody.transform;
                        bestName = t.name + (HeldByAnyone(t) ? " (held)" : " (loose, " + c_rigidBody.velocity.magnitude.ToString("0.0") + " m/s)");
                    }
                }
                var head = Head;
                return s + "; " + (head != null ? (attack.origin - head.position).magnitude.ToString("0.0") : "?")
                     + " m from its head; nearest thing " + (bestName.Length > 0 ? bestName + " " + best.ToString("0.00") + " m" : "none")
                     + "; holding " + (RightHand != null && RightHand.m_CurrentAttachedGO != null ? RightHand.m_CurrentAttachedGO.transform.root.name : "nothing")
                     + (item != null ? ", busy with " + item.name : "");
            }
            catch (Exception e) { return "; from ? (" + e.Message + ")"; }
        }

        // A close thing lying on the floor: loose, slow, not held by anything, and not part of any body.
        bool LyingThingAt(Vector3 at)
        {
            try
            {
                // The answer comes from the first loose collider in the overlap results: a fast
                // one answers false at once even when a resting thing is also there.
                foreach (var c in Physics.OverlapSphere(at, 0.2f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var c_rigidBody = c != null ? c.attachedRigidbody : null;
                    if (c_rigidBody == null || c_rigidBody.isKinematic) continue;
                    if (c_rigidBody.GetComponentInParent<RigManager>() != null) continue;       // someone's body
                    if (c_rigidBody.velocity.magnitude > Tuning.F("lying.speed", 1.5f)) return false; // still moving: the blow could be it hitting something
                    var c_entity = c_rigidBody.GetComponentInParent<MarrowEntity>();
                    if (!HeldByAnyone(c_entity != null ? c_entity.transform : c_rigidBody.transform)) return true;  // down, not held
                }
            }
            catch (Exception) { }
            return false;
        }

        // Whether the point is at one of this bot's own things: what it is busy with, and what its hands are holding.
        bool OwnThingAt(Vector3 at)
        {
            try
            {
                // What it is busy with counts only while playing or within 2 s of playAt, and only
                // within 0.4 m of one of that thing's solid colliders.
                if (item != null && (Playing || Time.time - playAt < 2f))
                {
                    var e = item.GetComponentInParent<MarrowEntity>();
                    foreach (var c in (e != null ? e.transform : item.transform).GetComponentsInChildren<Collider>())
                        if (c != null && !c.isTrigger && (c.ClosestPoint(at) - at).magnitude < 0.4f) return true;
                }
            }
            catch (Exception) { }
            foreach (var h in new[] { LeftHand, RightHand })
            {
                var go = h != null ? h.m_CurrentAttachedGO : null;
                if (go == null) continue;
                var entity = go.GetComponentInParent<MarrowEntity>();
                var thing = entity != null ? entity.transform : go.transform.root;
                // Bodies, its own rig included, are not counted as things it holds.
                if (thing == rig.transform || thing.GetComponent<RigManager>() != null) continue;
                foreach (var c in thing.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger) continue;
                    // Bounds.Expand grows the size, so the default 0.5 adds 0.25 m on each side;
                    // being within 0.3 m of the collider also counts.
                    var near = c.bounds; near.Expand(Tuning.F("own.thing.room", 0.5f));
                    if (near.Contains(at) || (c.ClosestPoint(at) - at).magnitude < 0.3f) return true;
                }
            }
            return false;
        }

        // A bullet's damage is scaled on the way to hit points, the head counting for more and arms and legs for less.
        static float BulletHarm(float damage, PlayerDamageReceiver.BodyPart part)
        {
            string name = part.ToString();
            // By default a bullet's damage is scaled 5x, head 15x, arm or hand 3x, and parts
            // numbered 11 and up 3.75x; a 0.2 head hit becomes 3.0.
            float scale = Tuning.F("bullet.harm", 5f);
            if (part == PlayerDamageReceiver.BodyPart.Head) scale *= Tuning.F("bullet.harm.head", 3f);
            else if (name.Contains("Arm") || name.Contains("Hand")) scale *= Tuning.F("bullet.harm.arm", 0.6f);
            else if ((int)part >= 11) scale *= Tuning.F("bullet.harm.leg", 0.75f);
            return damage * scale;
        }

        void OverHands()
        {
            // Only while a reach is under way do the hand, height and head values replace the
            // pose.
            if (!handOverride) return;
            pose.height = playHeight;
            pose.rightPos = handAt;
            pose.rightRot = handTurn;
            pose.head = Quaternion.Euler(playPitch, playYaw, 0f);
            if (leftOverride) { pose.leftPos = leftAt; pose.leftRot = leftTurn; }
            else { pose.leftPos = new Vector3(-0.2f, playHeight - 0.62f, 0.12f); pose.leftRot = Quaternion.Euler(60f, 10f, 0f); }
            curl = (Holding() || fists) ? 1f : 0.3f;
        }

        void NotCounted(string why, Attack attack)
        {
            // Uncounted hits are logged at most once every 2 s.
            if (Time.time - unCountedSaidAt < 2f) return;
            unCountedSaidAt = Time.time;
            Lab.Event("[" + Name + "] a hit not counted (" + why + "): " + (attack != null ? attack.attackType.ToString() + " " + attack.damage.ToString("0.00") : "?"));
        }

        float MaxHp
        {
            // A missing or non-positive rig maximum falls back to 10, so by default MaxHp is 14.4.
            get { return (rig.health != null && rig.health.max_Health > 0f ? rig.health.max_Health : 10f) * Tuning.F("bot.hp", 1.44f); }
        }

        // Their hit points coming back once they have gone long enough without being hit, rather than staying at
        // whatever the last hit left them at.
        void Mend(float dt)
        {
            // Unset or full hit points are left alone.
            if (hp < 0f || hp >= MaxHp) return;
            if (Time.time - hurtAt < (enemy? Tuning.F("enemy.mend.after", 30f) : Tuning.F("bot.mend.after", 8f))) return;
            // It comes back at 10% of MaxHp per second by default: with MaxHp 14.4 and dt 0.02,
            // 0.0288 a frame, full from zero in 10 s.
            hp = Mathf.Min(MaxHp, hp + MaxHp * Tuning.F("bot.mend", 0.1f) * dt);
        }

        void Die()
        {
            dead = true; diedAt = Time.time;
            DropStowed();   // its sheathed weapon is on its belt rather than one of its hands, so whatever the
                            // settling below does with the hands does not take it down with it
            Voice(false, true);
            // All of these share one try, so a failure stops the steps after it, Limp included,
            // and only a warning is written.
            try { StopPlaying(); ReleaseCloneHands(); foreach(var h in new[] { LeftHand, RightHand }) if (h != null && h.m_CurrentAttachedGO != null) { var g = h.m_CurrentAttachedGO.GetComponent<Grip>(); if (g != null) LetGoOf(g, h); } Limp(true); }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the enemy bot did not fall cleanly: " + e.Message); }
            Spawnables.Notify(enemy ? "Enemy bot down" : DownForRescue() ? "Bot down: another bot, or you standing over it, can get it up" : "Bot down");
            Lab.Event((enemy ? "enemy bot" : "bot") + " died");
        }

        bool Dead()
        {
            if (!dead) return false;
            if (WaitingForRescue()) return true;
            // Enemies are removed after enemy.gone (6 s by default), other bots after twice that;
            // true is still returned after removal.
            if (Time.time - diedAt > Tuning.F("enemy.gone", 6f) * (enemy ? 1f : 2f)) Remove();
            return true;
        }

        bool Holding()
        {
            var hand = RightHand;
            // Holding means the right hand holds something and is among the attached hands of the
            // bot's current grip.
            return hand != null && grip != null && hand.m_CurrentAttachedGO != null && grip.attachedHands != null && grip.attachedHands.Contains(hand);
        }

        void Release()
        {
            var hand = RightHand;
            // Errors from detaching are swallowed, so Release can be called with nothing held.
            try { if (hand != null && grip != null) grip.ForceDetach(hand); } catch (Exception) { }
        }


        void Let(bool go, Transform you)
        {
            // The item, grip and hand velocity are read before Release so the throw still has them
            // once the hand lets go.
            var thrown = item; var grab = grip; var hand = RightHand;
            var inHand = hand != null && hand.rb != null ? hand.rb.velocity : Vector3.zero;
            Release();
            if (thrown == null || !go) return;

            // The throw is chosen in order: to a partner, a lob to you, a far throw, or else a
            // random speed along throwDir with some lift.
            Vector3 velocity = then == Then.ToPartner && catchWith != null ? ThrowToPartner(thrown)
                : then == Then.TossToYou && you != null
                    ? Lob(thrown.worldCenterOfMass, you.position - Vector3.up * 0.35f, 0.75f)
                : throwFar > 0f ? ThrowVelocity(thrown)
                : throwDir * UnityEngine.Random.Range(7f, 11f) + Vector3.up * UnityEngine.Random.Range(2f, 4f);

            // A hand already moving along the throw faster than the planned speed keeps its own
            // velocity, unless the thing is the one in flying.
            thrown.velocity = flying != thrown && Vector3.Dot(inHand, velocity.normalized) > velocity.magnitude ? inHand : velocity;
            thrown.angularVelocity = UnityEngine.Random.insideUnitSphere * 4f;

            if (then == Then.ToPartner && catchWith != null)
            {
                // A partner throw always uses the planned velocity with a gentler spin, and the
                // catcher is told what is coming and by which grip.
                thrown.velocity = velocity;
                thrown.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.5f;
                catchWith.ComingToYou(thrown, grab);
                Lab.Event("catch: thrown to " + catchWith.Name + " at " + velocity.magnitude.ToString("0.0") + " m/s");
            }
        }

        // The velocity that carries a thing from one point to another in the given time under gravity.
        static Vector3 Lob(Vector3 from, Vector3 to, float t)
        {
            var g = Physics.gravity;
            // From (to - from) / t - ½ g t: with t 0.75 and gravity -9.81, it adds about 3.68 m/s
            // upward to the straight-line speed.
            return (to - from) / t - 0.5f * g * t;
        }

        public bool HasStowed
        {
            get { return stowed != null && stowed.gameObject.activeInHierarchy; }
        }

        bool WeaponInHand
        {
            // Shooting counts only with a gun, while a melee play counts with whatever it holds.
            get { return Holding() && ((gun != null && play == Play.Shoot) || play == Play.Melee); }
        }
    }
}
