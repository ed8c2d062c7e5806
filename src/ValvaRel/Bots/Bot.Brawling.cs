using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Il2CppSLZ.Marrow.Pool;
using BoneLib;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        void BeginFidget()
        {
            // what it could go to next, each with how often it is picked and the shortest and
            // longest it stays there.
            (Fid, float, float, float)[] poses =
            {
                (Fid.Hand, 1f, 2.4f, 4.2f),
                (Fid.Scratch, 1f, 1.4f, 2.4f),
                (Fid.Neck, 0.8f, 1.8f, 3f),
                (Fid.Stretch, 0.6f, 2.6f, 3.4f),
                (Fid.Hips, 1f, 3f, 7f),
                (Fid.Shake, 0.6f, 0.9f, 1.4f),
                (Fid.Down, 1f, 1.4f, 2.6f),
                (Fid.Behind, 0.9f, 1.3f, 2f),
            };

            // Weights are summed over every pose except the last one used, so the same fidget
            // never plays twice in a row.
            float total = 0f;
            foreach ((Fid, float, float, float) p in poses)
            {
                if (p.Item1 != lastFid)
                {
                    total += p.Item2 * this.FidgetTaste(p.Item1);
                }
            }
            // A roulette pick over the same weights: pick lands in [0, total) and the first pose
            // whose running weight reaches it wins.
            float pick = UnityEngine.Random.value * total;
            foreach ((Fid, float, float, float) p in poses)
            {
                Fid f = p.Item1;
                float n = p.Item2;
                float min = p.Item3;
                float max = p.Item4;
                if (f == lastFid) continue;

                pick -= n * this.FidgetTaste(f);
                if (pick > 0f) continue;

                fid = lastFid = f;
                fidLong = Random(min, max);
                break;
            }
            // Stays None only when every weight was zero or the loop ran past all poses, in which
            // case no fidget starts.
            if (fid == Fid.None) return;

            fidStart = Time.time;
            fidLevel = 0f;
            bool mirror = personality.mirror > 0.5f;
            // Picks the near side three times in four; a mirrored personality flips which side
            // that is.
            fidSide = UnityEngine.Random.value < 0.75f == mirror ? -1f : 1f;
            Lab.Event("fidget: " + this.FidgetLabel());
        }

        // a melee weapon only once it is held; before that it is only a thing to go and pick up, which
        // the rest of this still does in whichever place it would have for anything else
        bool MeleeArmed
        {
            get
            {
                return play == Play.Melee && this.Holding();
            }
        }
        void FistsOnly(Transform you, Transform head, float dt)
        {
            if (Time.time >= thinkAt)
            {
                thinkAt = Time.time + ThinkEvery;
                this.Sense();
            }
            handOverride = false;
            leftOverride = false;
            fists = false;
            running = false;
            // Nothing seen, or nothing within 30 m, leaves it standing and watching instead of
            // brawling.
            if (nearestSeen.transform == null || nearestSeenDistance > 30f)
            {
                walk = Vector2.zero;
                this.Watch(you, head, dt, 90f);
                return;
            }
            Brawl(head, dt);
        }
        bool Chase(Transform head, Vector3 point, float dt)
        {
            Vector3 feet = Feet;
            float gap = Flat(point - head.position).magnitude;
            float above = point.y - head.position.y;
            if (climbing)
            {
                Travel(MotionLibrary.RunPush, 0.8f, dt);
                return true;
            }
            // Close enough in both distance and height: Chase stops and CloseIn takes over for the
            // last steps.
            if (gap < Tuning.F("chase.from", 3.2f) && above < Tuning.F("chase.above", 1.1f))
            {
                return false;
            }
            // The goal sits 1.3 m under the head point, at foot level; from further than 4 m it
            // also veers to its own side.
            Vector3 aim = new Vector3(point.x, point.y - 1.3f, point.z) + (gap > 4f ? OwnSide(1.3f) : Vector3.zero);
            // The path is reset only when the goal has moved over 1.2 m or 2 s have passed, so it
            // is not re-planned every frame.
            if (!nav.HasGoal || (nav.Goal - aim).magnitude > 1.2f || Time.time - chaseSetAt > 2f)
            {
                nav.SetGoal(aim);
                chaseSetAt = Time.time;
            }
            running = gap > 2.5f;
            Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, 0.8f, dt);
            return true;
        }
        float CloseIn(Transform head, Vector3 point, float reach, float dt)
        {
            Face(point, dt, 320f);
            Vector3 off = Flat(point - head.position);
            float distance = off.magnitude;
            // At almost zero distance the direction would be undefined, so it falls back to the
            // way the body faces.
            Vector3 toward = off.sqrMagnitude > 0.001f ? off.normalized : Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            Vector3 local = Quaternion.Euler(0f, -bodyYaw, 0f) * toward;
            if (distance > reach * 0.85f)
            {
                running = distance > 3f;
                float push = running ? MotionLibrary.RunPush : MotionLibrary.WalkPush;
                Vector3 stepped = this.KeepApart(toward, ref push);
                local = Quaternion.Euler(0f, -bodyYaw, 0f) * stepped;
                walk = new Vector2(local.x, local.z) * push;
            }
            else
            {
                // Inside 40% of reach it steps back at a slower walk; between 40% and 85% it
                // stands.
                walk = distance < reach * 0.4f ? -new Vector2(local.x, local.z) * MotionLibrary.WalkPush * 0.6f : Vector2.zero;
            }
            // and tilted towards it, so the guard aims where it is aiming rather than dead ahead.
            Vector3 toPoint = Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f)) * (point - head.position);
            // Pitch comes from height over flat distance, with the flat distance floored at 0.1 m
            // so a point straight above or below gives a finite angle.
            playPitch = Mathf.Clamp(-Mathf.Atan2(toPoint.y, Mathf.Max(new Vector2(toPoint.x, toPoint.z).magnitude, 0.1f)) * Mathf.Rad2Deg, -40f, 50f);
            playYaw = Mathf.Clamp(Mathf.Atan2(toPoint.x, toPoint.z) * Mathf.Rad2Deg, -40f, 40f);
            playHeight = standingHeight * 0.97f;
            return distance;
        }
        bool HitOfTheirs(float since)
        {
            return this.HitOfTheirs(since, 1f, false, Vector3.zero);
        }
        bool HitOfTheirs(float since, float pace, bool fist, Vector3 at)
        {
            if (hitClip == null || hitClip.Length < 2) return false;

            // The clip's length in seconds at this pace; pace is floored at 0.2 so a tiny or zero
            // pace cannot blow the length up or divide by zero. A 1.2 s clip at pace 1.5 lasts 0.8
            // s.
            float length = hitClip[^1].time / Mathf.Max(0.2f, pace);
            try
            {
                Hand right = RightHand;
                Hand left = LeftHand;
                Rigidbody pelvis = Pelvis();
                if (right != null && right.rb != null && left != null && left.rb != null && pelvis != null)
                {
                    hitFast = Mathf.Max(hitFast, Mathf.Max((right.rb.velocity - pelvis.velocity).magnitude, (left.rb.velocity - pelvis.velocity).magnitude));
                    hitSpin = Mathf.Max(hitSpin, Mathf.Max(right.rb.angularVelocity.magnitude, left.rb.angularVelocity.magnitude));
                    hitBody = Mathf.Max(hitBody, pelvis.velocity.magnitude);
                }
            }
            catch (System.Exception)
            {
            }
            // Past the clip's end the blow is over: the peak hand, spin and body speeds gathered
            // over it are logged once, reset to zero, and the clip dropped so Brawl can pick the
            // next.
            if (since > length)
            {
                Lab.Event("fists: that blow (" + length.ToString("0.0") + " s): hands up to " + hitFast.ToString("0.0") + " m/s, turning " + (hitSpin * Mathf.Rad2Deg).ToString("0") + " deg/s, body " + hitBody.ToString("0.0") + " m/s");
                hitBody = hitSpin = hitFast = 0f;
                hitClip = null;
                return false;
            }
            // a blow picks up from the pose it left the hands in a moment ago, not from the guard
            // laid over them since.
            if (Time.time - hitPosedAt < 0.12f)
            {
                handAt = hitRightWas;
                leftAt = hitLeftWas;
                handTurn = hitRightTurnWas;
                leftTurn = hitLeftTurnWas;
            }
            Frame f = MotionLibrary.Sample(hitClip, since * pace);
            // Scales the recorded pose to this body's height; recordings under 0.3 m tall are
            // taken as having no usable height and left unscaled.
            float scale = f.height > 0.3f ? playHeight / f.height : 1f;
            // pitch/yaw turns the pose to where it is looking: the pose only supplies the swing
            // within itself.
            Quaternion face = Quaternion.Euler(playPitch, playYaw, 0f);
            Vector3 shift = new Vector3(0f, playHeight, 0f);
            Vector3 standShift = new Vector3(0f, f.height * scale, 0f);
            // Eases in over the first 0.15 seconds and out over the last, so a blow blends
            // from and back into the guard instead of snapping.
            float lean = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(since, length - since) / 0.15f));
            handAt = Vector3.Lerp(handAt, shift + face * (f.rightPos * scale - standShift), lean);
            handTurn = Quaternion.Slerp(handTurn, play == Play.Melee ? face * f.rightRot * ToolFix : face * f.rightRot, lean);
            leftAt = Vector3.Lerp(leftAt, shift + face * (f.leftPos * scale - standShift), lean);
            leftTurn = Quaternion.Slerp(leftTurn, face * f.leftRot, lean);
            if (fist)
            {
                // Frame time is floored at 1 ms so the hand velocity worked out from the last pose
                // never divides by zero.
                float step2 = Mathf.Max(Time.deltaTime, 0.001f);
                handTurn = Lined(handTurn, (handAt - hitRightBefore) / step2, fistOffRight);
                leftTurn = Lined(leftTurn, (leftAt - hitLeftBefore) / step2, fistOffLeft);
            }
            // Both pairs hold the pose just written: the Before pair gives next frame's velocity,
            // the Was pair lets a following blow resume from it within 0.12 s.
            hitRightBefore = handAt;
            hitLeftBefore = leftAt;
            hitRightWas = handAt;
            hitLeftWas = leftAt;
            hitRightTurnWas = handTurn;
            hitLeftTurnWas = leftTurn;
            hitPosedAt = Time.time;
            return true;
        }
        void MeasureFists()
        {
            try
            {
                Quaternion facing = Quaternion.Euler(0f, bodyYaw, 0f);
                Hand right = RightHand;
                Hand left = LeftHand;
                // The resting offset between the asked-for and actual hand turn is learned only
                // while the hand spins under 2 rad/s, in 10% steps, so a swing does not skew it.
                if (right != null && right.rb != null) if (right.rb.angularVelocity.magnitude < 2f) fistOffRight = Quaternion.Slerp(fistOffRight, Quaternion.Inverse(facing * handTurn) * right.transform.rotation, 0.1f);
                if (left != null && left.rb != null) if (left.rb.angularVelocity.magnitude < 2f) fistOffLeft = Quaternion.Slerp(fistOffLeft, Quaternion.Inverse(facing * leftTurn) * left.transform.rotation, 0.1f);
            }
            catch (System.Exception)
            {
            }
        }
        // lays a fist along the line it is travelling, the more the faster it goes; not at all
        // when it is slow or going back.
        Quaternion Lined(Quaternion turn, Vector3 going, Quaternion sits)
        {
            float speed = going.magnitude;
            // Below the threshold speed, or moving back (less than 0.3 along z), the fist keeps
            // its pose.
            if (speed < Tuning.F("punch.line.from", 1.2f) || going.z < 0.3f)
            {
                return turn;
            }
            Vector3 dir = going / speed;

            // Strength rises from 0 at the threshold to full 2.5 m/s above it, times the tuned
            // gain; with the gain at its default 0 no lining happens.
            float strength = Mathf.Clamp01((speed - Tuning.F("punch.line.from", 1.2f)) / 2.5f) * Tuning.F("punch.line", 0f);
            Quaternion held        = turn * sits;
            // Turns the fist's up axis onto the travel direction, then takes the held offset back
            // off so the result is still in hand-target terms.
            Quaternion lined = Quaternion.FromToRotation(held * Vector3.up, dir) * held * Quaternion.Inverse(sits);
            return Quaternion.Slerp(turn, lined, strength);
        }
        Frame[] PickHit(MoveSlots.Kind kind)
        {
            Frame[] chosen = MoveSlots.Pick(kind, hitLately, avatarCode);
            if (chosen != null)
            {
                // remembers the last one, so it is not picked twice running.
                hitLately.Add(chosen);
                // Keeps only the single newest clip in the list.
                if (hitLately.Count > 1)
                {
                    hitLately.RemoveAt(0);
                }
            }
            return chosen;
        }
        void Brawl(Transform head, float dt)
        {
            Targets.Target foe = nearestSeen;
            if (foe.transform == null || !head)
            {
                walk = Vector2.zero;
                hitClip = null;
                return;
            }
            Vector3 point = foe.Point;
            // closing on it: only once it is no longer near enough to hit.
            if (this.Chase(head, point, dt))
            {
                hitClip = null;
                return;
            }
            float range = this.CloseIn(head, point, FistReach, dt);
            // while a blow is playing and it is close, it holds its ground rather than lunging.
            if (hitClip != null && range < 1.3f)
            {
                walk = Vector2.zero;
                running = false;
            }
            handOverride = true;
            leftOverride = true;
            // the guard: both fists up in front.
            handAt = new Vector3(0.17f, playHeight - 0.3f, 0.28f);
            handTurn = Quaternion.Euler(-10f, -10f, 0f);
            leftAt = new Vector3(-0.17f, playHeight - 0.28f, 0.3f);
            leftTurn = Quaternion.Euler(-10f, 10f, 0f);
            fists = true;
            // Fist offsets are measured only while at guard, at least 0.6 s after a punch, so the
            // guard pose is what is compared.
            if (hitClip == null && Time.time - punchAt > 0.6f)
            {
                this.MeasureFists();
            }
            bool defending = Defend(foe, head);
            // Blocking wins over starting a blow, but a blow already playing runs to its end.
            if (defending && hitClip == null)
            {
                return;
            }
            // a blow already going plays at the strike's own measured pace when it has one.
            float pace = (hitClip != null && strikePace > 0f) ? strikePace : Tuning.F("punch.speed", 1.2f);
            // A new blow starts only when none is playing, the target is within reach plus a
            // little, the combo timer allows it and it is not defending.
            if (hitClip == null && range < FistReach + 0.15f && Time.time >= nextPunchAt && !defending)
            {
                punchRight = !punchRight;
                hitClip = this.PickStrike();
                if (strikePace > 0f)
                {
                    pace = strikePace;
                }
                punchAt = Time.time;
                // says so at most every three seconds, and whether it found a recorded punch.
                if (Time.time - punchSaidAt > 3f)
                {
                    punchSaidAt = Time.time;
                    Lab.Event("fists: punches" + (hitClip != null ? " as you do (" + hitClip[^1].time.ToString("0.0") + " s)" : " (a plain jab: no Punch slot recorded)"));
                }
                // The plain jab used when no clip was found lasts 0.32 s, matching the timing
                // below.
                float gap = hitClip != null ? hitClip[^1].time / pace : 0.32f;
                // a run of one to three, with a short gap inside the run and a longer pause after it.
                if (comboLeft <= 0)
                {
                    comboLeft = UnityEngine.Random.value < 0.3f ? 1 : UnityEngine.Random.value < 0.6f ? 2 : 3;
                }
                comboLeft--;
                // Within a run the next blow follows the gap plus 0.05 s; after the last one it
                // waits another 0.7 to 1.5 s.
                nextPunchAt = Time.time + gap + (comboLeft > 0 ? 0.05f : UnityEngine.Random.Range(0.7f, 1.5f));
            }
            float since = Time.time - punchAt;
            if (this.HitOfTheirs(since, pace, true, point))
            {
                return;
            }
            if (since < 0.32f)
            {
                // The jab goes out over 0.12 s and back over 0.2 s, both smoothed.
                float lean = since < 0.12f ? since / 0.12f : Mathf.Clamp01(1f - (since - 0.12f) / 0.2f);
                // the plain jab reaches out at the target point and back.
                Vector3 at = controls.vrRoot.InverseTransformPoint(point);
                if (punchRight)
                {
                    handAt = Vector3.Lerp(handAt, at, Mathf.SmoothStep(0f, 1f, lean));
                    handTurn = Quaternion.Euler(-5f, 0f, -80f);
                }
                else
                {
                    leftAt = Vector3.Lerp(leftAt, at, Mathf.SmoothStep(0f, 1f, lean));
                    leftTurn = Quaternion.Euler(-5f, 0f, 80f);
                }
            }
        }

        // a spawned crate that is no gun or magazine and reads as a melee weapon by its tags, a
        // stab/slash part, or its name.
        static bool IsMelee(Rigidbody rb)
        {
            try
            {
                Poolee pooled = rb.GetComponentInParent<Poolee>();
                if (pooled == null || pooled.SpawnableCrate == null)
                {
                    return false;
                }
                // Guns and magazines are ruled out first, even if their tags also read as melee.
                if (pooled.GetComponentInChildren<Gun>() != null || pooled.GetComponent<Magazine>() != null)
                {
                    return false;
                }
                // the crate's own tags say it best, so read those first.
                Il2CppSystem.Collections.Generic.List<string> tags = pooled.SpawnableCrate.Tags;
                if (tags != null)
                {
                    foreach (string t in tags)
                    {
                        string tag = (t ?? "").ToLowerInvariant();
                        if (tag.Contains("melee") || tag.Contains("blade") || tag.Contains("blunt"))
                        {
                            return true;
                        }
                    }
                }
                if (pooled.GetComponentInChildren<StabSlash>() != null)
                {
                    return true;
                }
                // Last resort: words matched against the object's name plus its crate barcode,
                // both lower-cased.
                string name = (pooled.gameObject.name + " " + pooled.SpawnableCrate.Barcode.ID).ToLowerInvariant();
                foreach (string m in meleeWords)
                {
                    if (name.Contains(m)) return true;
                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        // the grip to take it by: one nobody holds, favouring handles and grips far from its
        // centre of mass over blades and heads.
        static Grip HandleOf(Rigidbody rb)
        {
            MarrowEntity entity = rb.GetComponentInParent<MarrowEntity>();
            Component root = entity != null ? (Component)entity : rb;
            Grip best = null;
            float score = float.MinValue;
            foreach (Grip g in root.GetComponentsInChildren<Grip>(false))
            {
                // Skips grips that are off, disabled, already held by a hand or belong to the
                // world.
                if (g == null || !g.enabled || g.IsInteractionDisabled || g.HasAttachedHands() || g.TryCast<WorldGrip>() != null) continue;
                string nm = g.name.ToLowerInvariant();
                float s = (g.transform.position - rb.worldCenterOfMass).magnitude;
                if (nm.Contains("handle") || nm.Contains("hilt") || nm.Contains("grip_main") || nm.Contains("primary")) s += 10f;
                // Blade, head, rim and pan grips lose 5, putting them behind almost any other grip
                // in reach.
                if (nm.Contains("blade") || nm.Contains("head") || nm.Contains("rim") || nm.Contains("pan")) s -= 5f;
                if (s > score)
                {
                    score = s;
                    best = g;
                }
            }
            return best;
        }

        // the same search, melee only
        Rigidbody FindMelee(out Grip itsGrip, out float far)
        {
            itsGrip = null;
            far = float.MaxValue;
            Transform head = Head;
            if (head == null)
            {
                return null;
            }
            Vector3 feet = Feet;
            Rigidbody best = null;
            HashSet<nint> seen = new HashSet<nint>();
            foreach (Collider hit in Physics.OverlapSphere(feet + Vector3.up * 0.5f, Tuning.F("melee.seek", 22f), -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = hit != null ? hit.attachedRigidbody : null;
                // Each body is checked once, however many of its colliders the sphere touches;
                // under 0.25 kg or over 14 kg is not taken as a hand weapon.
                if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer) || rb.mass < 0.25f || rb.mass > 14f)
                {
                    continue;
                }
                // Anything that is part of a rig, its own or another body, is ignored.
                if (rb.GetComponentInParent<RigManager>() != null) continue;

                float height = rb.worldCenterOfMass.y - feet.y;
                float away = (rb.worldCenterOfMass - feet).magnitude;
                // far shrinks to the best distance found so far, so only nearer candidates go on
                // to the costlier checks below.
                if (height < -0.5f || height > 1.6f || away >= far || !IsMelee(rb)) continue;

                Grip g = HandleOf(rb);
                // one with nothing to take it by is no use to it.
                if (g == null) continue;
                // The held check is done on the spawned object's root where there is one, so a
                // hand on any part of it counts.
                if (HeldByAnyone(rb.transform.root == rb.transform ? rb.transform : rb.GetComponentInParent<Poolee>() != null ? rb.GetComponentInParent<Poolee>().transform : rb.transform, null)) continue;
                if (!Targets.InSight(head.position, rb.worldCenterOfMass, rb.transform, rig)) continue;
                best = rb;
                itsGrip = g;
                far = away;
            }
            return best;
        }
        bool GetAWeapon()
        {
            // already committed to one: fetching its gun counts, and spawning it is already in hand
            if (spawningGun)
            {
                return this.GetAGun();
            }
            Rigidbody melee = FindMelee(out Grip handle, out float far);
            Gun gun = this.NearestGun(out float near);
            // a melee weapon when there is no gun, or when it is well nearer than the gun.
            if (melee != null && (gun == null || far < near * 0.6f))
            {
                item = melee;
                grip = handle;
                this.gun = null;
                support = null;
                meleeWanted = true;
                tinkering = false;
                play = Play.GoTo;
                playAt = Time.time;
                nav.SetGoal(item.worldCenterOfMass);
                Lab.Event("weapon: going for the " + ThingName(melee) + " (" + far.ToString("0") + " m) to hit with");
                return true;
            }
            meleeWanted = false;
            return this.GetAGun();
        }

        // puts a melee weapon three metres in front of it, by its name among BoneLib's melee
        // barcodes or by a barcode itself.
        public void LabLay(string which)
        {
            string barcode = which;
            // A value with a dot is taken as a barcode as given; anything else is looked up by
            // field name, case ignored, in BoneLib's melee barcodes.
            if (!which.Contains("."))
            {
                barcode = null;
                List<string> named = new List<string>();
                foreach (System.Reflection.FieldInfo field in typeof(BoneLib.CommonBarcodes.Melee).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (field.FieldType != typeof(string)) continue;
                    named.Add(field.Name);
                    if (string.Equals(field.Name, which, StringComparison.OrdinalIgnoreCase))
                    {
                        barcode = field.GetValue(null) as string;
                    }
                }
                if (barcode == null)
                {
                    Lab.Event("lay: no such thing; there are " + string.Join(", ", named));
                    return;
                }
            }
            // 3 m ahead along its facing and 0.4 m above its feet, so the crate does not spawn
            // inside the floor.
            Vector3 at = Feet + Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward * 3f + Vector3.up * 0.4f;
            Clone.Suppress();
            HelperMethods.SpawnCrate(barcode, at, Quaternion.identity, Vector3.one, false, (Action<GameObject>)null, (Action<GameObject>)null);
            Lab.Event("lay: a " + which + " put 3 m in front of it");
        }

        // sends it for the nearest melee weapon in sight, giving up any gun it had.
        public void LabArm()
        {
            if (gun != null)
            {
                // remembered, so it is not sent back for it again
                wontLoad[gun.Pointer] = Time.time;
            }
            if (ownGun != null)
            {
                wontLoad[ownGun.Pointer] = Time.time;
            }
            this.StopPlaying();
            ownGun = null;
            if (mode != Mode.Brain)
            {
                this.SetMode(Mode.Brain);
            }
            Rigidbody item = this.FindMelee(out Grip itsGrip, out float far);
            if (item == null)
            {
                Lab.Event("weapon: nothing to hit with in sight");
                return;
            }
            this.item = item;
            grip = itsGrip;
            gun = null;
            support = null;
            meleeWanted = true;
            play = Play.GoTo;
            playAt = Time.time;
            nav.SetGoal(this.item.worldCenterOfMass);
            Lab.Event("weapon: going for the " + ThingName(item) + " (" + far.ToString("0") + " m) to hit with");
        }

        // a turn whose -Z lies along where the tool is asked to point, with the forearm for up.
        static Quaternion ToolTurn(Vector3 points, Vector3 forearm)
        {
            // LookRotation aims +Z, so passing the negated direction puts -Z along it.
            return Quaternion.LookRotation(-points.normalized, forearm.normalized);
        }
        // turns the tool's measured axis onto -Z, which is where ToolTurn points it.
        Quaternion ToolFix
        {
            get
            {
                return Quaternion.FromToRotation(toolLocal, Vector3.back);
            }
        }
        Quaternion Pointing(Vector3 points, Vector3 forearm)
        {
            try
            {
                if (toolTurnHas && item != null && grip != null && this.Holding())
                {
                    // only once it has been told what to point it at, and is holding it, and only
                    // while the tool is steady rather than mid-swing.
                    if (item.angularVelocity.magnitude < 3f)
                    {
                        Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f)) * (item.worldCenterOfMass - grip.transform.position);
                        // Ignored when the centre of mass is within 2 cm of the grip, where the
                        // direction would be mostly noise.
                        if (local.sqrMagnitude > 0.0004f)
                        {
                            // The tool's direction in the turn last asked for, i.e. where it
                            // actually sits in the hand.
                            Vector3 pose = Quaternion.Inverse(toolTurnWas) * local.normalized;

                            // learned a small step at a time, so it does not steer by its own error.
                            toolLocal = Vector3.Slerp(toolLocal, pose, Tuning.F("melee.fix", 0.12f)).normalized;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // Remembers the turn returned so next frame's measurement is compared against it.
            toolTurnWas = ToolTurn(points, forearm) * ToolFix;
            toolTurnHas = true;
            return toolTurnWas;
        }
        void MeasureMelee()
        {
            float reach = 0.3f;
            try
            {
                Vector3 pivot = grip.transform.position;
                foreach (Collider col in item.GetComponentsInChildren<Collider>())
                {
                    if (col == null || col.isTrigger) continue;
                    Bounds bounds = col.bounds;
                    // Reach is the furthest any solid collider bound corner lies from the grip, at
                    // least 0.3 m.
                    reach = Mathf.Max(reach, Mathf.Max((bounds.min - pivot).magnitude, (bounds.max - pivot).magnitude));
                }
            }
            catch (System.Exception)
            {
            }
            // Example: a 1 m reach gives 0.75 + 0.8 = 1.55 m, assuming the 1.6 m cap is at least
            // 1 m.
            meleeReach = 0.75f + Mathf.Clamp(reach, 0.2f, 1.6f) * 0.8f;
            meleeSeenAt = Time.time;
            // A new weapon starts over: the learned axis goes back to -Z and any blow playing is
            // dropped.
            toolLocal = Vector3.back;
            toolTurnHas = false;
            hitClip = null;
            // Puts the last punch far in the past so one can start at once.
            punchAt = -10f;
            Lab.Event("weapon: has the " + ThingName(item) + " to hit with, by its " + (grip != null ? grip.name : "?") + " (reaches " + meleeReach.ToString("0.0") + " m)");
        }
    }
}
