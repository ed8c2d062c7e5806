using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MLogger = MelonLoader.MelonLogger;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        public bool InLesson => mode == Mode.Clone && cloneLesson != null;

        /// <summary>The stance the clone holds on to a lesson and gives back when the lesson ends.</summary>
        public Bot.Mode KeptMode => InLesson ? lessonReturn : mode;

        /// <summary>A lesson the clone shows from its start, once, with no wall.</summary>
        public bool UseLesson(Lessons.Lesson lesson, bool atSpot)
        {
            return UseLesson(lesson, atSpot, 0f, 0, null);
        }

        /// <summary>
        /// Shows a lesson from startAt seconds into it. loops is how often the demonstrated
        /// part runs again. wall, when given, is the foot of a wall and the direction into it:
        /// the take is then placed there from its frame at the lesson's riseAt, turned to face
        /// into the wall.
        /// </summary>
        public bool UseLesson(Lessons.Lesson lesson, bool atSpot, float startAt, int loops, System.Nullable<System.ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3>> wall)
        {
            // The take needs at least two frames. An enemy may only use a lesson that has a wall,
            // and a dead or climbing body refuses any lesson.
            if (lesson == null || lesson.take == null || lesson.take.frames.Count < 2 || dead
                || (enemy && wall == null) || climbing) return false;
            Rigidbody p = Pelvis();
            Transform t = Head;
            if (p == null || t == null) return false;

            // The stance to go back to is taken before SetMode below changes it. A lesson started
            // inside a lesson keeps the first lesson's return stance, and a clone with no lesson
            // goes back to Stand rather than to Clone.
            Mode keep = InLesson ? lessonReturn
                      : mode == Mode.Clone ? Mode.Stand
                      : mode;
            if (WeaponInHand) { Stow(); }
            StopPlaying();
            ReleaseCloneHands();
            SetMode(Mode.Clone);
            lessonBigAsked.Clear();
            lessonBig.Clear();
            lessonLoopsDone = 0;
            lessonLanding = false;
            wallHeld[0] = wallHeld[1] = false;
            driveMeant = driving = false;
            placeAhead = Vector3.zero; placeAtSet = false;
            if (wall != null) { lessonWallFoot = wall.Value.Item1; lessonWallIn = wall.Value.Item2; }
            lessonSeamAt = -10f;
            FreeHand(LeftHand);
            FreeHand(RightHand);

            cloneTake = lesson.take;
            cloneLesson = lesson;
            cloneLoop = false;
            cloneDressing = false;
            cloneDriven = -1;
            cloneSpawns.Clear();
            cloneGrabs.Clear();
            clonePending.Clear();
            cloneStandIns.Clear();
            lessonRootSet = false;
            lessonPelvisHas = false;
            lessonJumpAt = -1;
            lessonSenseAt = Time.time + 1f;
            lessonJumps.Clear();
            lessonTurnsSeen = 0;
            lessonReturn = keep;
            lastLessonItem = lesson.item;
            lessonPurposeful = wall != null;
            lessonGliding = false;
            // The start is set back by startAt, so the take's clock already reads startAt seconds
            // on the first frame.
            cloneStart = Time.time - startAt;
            lessonLoops = loops;
            // With no wall the top height stays at float.MinValue, and LandedOnTop treats that
            // value as no wall to land on.
            lessonTopY = wall != null ? wallTopY : float.MinValue;
            lessonThings.Clear();
            lessonStandIns.Clear();
            seatWaiting = null; seatAsked = null; seatRetries = 0; seatMoves = 0; seatSitAt = 0f;
            // Any step of more than 1.5 m between two neighbouring frames is kept as a jump time,
            // so a cut in the take is not played as a slide across the ground.
            for (int i = 1; i < cloneTake.frames.Count; i++)
                if ((cloneTake.frames[i].pelvis - cloneTake.frames[i - 1].pelvis).magnitude > 1.5f)
                    lessonJumps.Add(cloneTake.frames[i].t);
            cloneEvent = 0;
            cloneFrame = 0;

            Clone.Frame first = lesson.take.frames[0];
            cloneFrom = first.pelvis;
            if (atSpot)
            {
                cloneTo = cloneFrom;
                cloneYaw = 0f;
            }
            else
            {
                cloneTo = p.position;
                // The turn is the angle from where the demonstrator's head faced in the first
                // frame to where this head faces now, so the take plays turned to the body's own
                // heading.
                cloneYaw = UnityEngine.Mathf.DeltaAngle(Recorder.Yaw(first.playspace * first.head.rotation * UnityEngine.Vector3.forward),
                    Recorder.Yaw(t.forward));
            }
            // With a wall, the take is placed from its frame at riseAt instead of its first frame.
            // It is put at the wall foot but at the pelvis's own height, and turned to face along
            // the direction into the wall.
            if (wall != null && !atSpot)
            {
                // FrameAt returns the first frame when riseAt comes before every frame, and the
                // last frame when it comes after all of them.
                Clone.Frame f = FrameAt(lesson.take, lesson.riseAt);
                cloneFrom = f.pelvis;
                cloneTo = new Vector3(wall.Value.Item1.x, p.position.y, wall.Value.Item1.z);
                cloneYaw = UnityEngine.Mathf.DeltaAngle(Recorder.Yaw(f.playspace * f.head.rotation * UnityEngine.Vector3.forward), Recorder.Yaw(wall.Value.Item2));
            }
            // The take is scaled by this body's standing eye height against the recorded one.
            float d = StandingEyes();
            // Eye heights of 0.3 m or less are not trusted and leave the size at 1. For example,
            // eyes of 1.2 against a recorded 1.6 give 0.75, and the result is always held between
            // 0.35 and 3.
            cloneSize = lesson.take.eyes > 0.3f && d > 0.3f ? Mathf.Clamp(d / lesson.take.eyes, 0.35f, 3f) : 1f;
            Lab.Event("lesson: using the " + lesson.name + " as you did (" + lesson.length.ToString("0.0") + " s"
                + (atSpot ? ", where you did" : ", where it stands, turned " + cloneYaw.ToString("0") + " deg") + ", size " + cloneSize.ToString("0.00") + ")");
            return true;
        }

        /// <summary>The take's recorded frame at or just before a time, for the places the body came from.</summary>
        private static Clone.Frame FrameAt(Clone.Take take, float t)
        {
            List<Clone.Frame> fs = take.frames;
            int j = 0;
            while (j < fs.Count - 1 && fs[j + 1].t <= t) j++;
            return fs[j];
        }

        private void Hurt(float damage, Attack attack)
        {
            hurtAt = Time.time;
            // A hit counts as big when it takes more than the tuned share of the most health. With
            // a share of 0.2 and 100 health, any hit above 20 is big.
            bool big = damage > MaxHp * Tuning.F("bot.bigpain", 0.2f);
            Voice(big, false);
            Transform hd = Head;
            if (hd == null) return;
            // A direction that is missing or close to zero falls back to the head's forward. The
            // direction is negated so that it points back toward where the hit came from.
            Vector3 dir = attack != null && attack.direction.sqrMagnitude > 0.01f ? -attack.direction : hd.forward;
            // The direction is turned into the body's own frame by undoing its yaw, so x is the
            // side the hit came from in the body's terms.
            Vector3 local = Quaternion.Euler(0, -bodyYaw, 0) * Flat(dir).normalized;
            flinchSide = Mathf.Clamp(local.x, -1f, 1f);
            // Health damage of 0 gives a flinch of 0.6. The flinch grows with the share of health
            // taken and stops at 1.4 once the hit reaches 0.8 of the most health.
            flinchSize = Mathf.Clamp(0.6f + damage / MaxHp, 0.6f, 1.4f);
            flinchAt = Time.time;
            // A hit from a direction is also taken as a noise from that way, eight metres off.
            if (attack != null && attack.direction.sqrMagnitude > 0.01f)
            {
                heardAt = hd.position - attack.direction.normalized * 8f;
                heardTime = Time.time;
                gazeUntil = 0f;
            }
        }

        // Vocals the way SLZ's own heads do them: the avatar's AudioVarianceData for the kind
        // of hurt, played through Audio3dManager at the head. Falls back to the other pain
        // set, then to the rig's own HeadSFX.
        private static int Clips(AudioVarianceData data)
        {
            return data != null && data.audioClips != null ? data.audioClips.Length : 0;
        }

        private void Voice(bool big, bool death)
        {
            // Pain cries closer together than the gap are dropped, but a death cry always plays.
            // voiceAt is set even when nothing turns out to be playable.
            if (!death && Time.time - voiceAt < Tuning.F("bot.voice.gap", 0.5f)) return;
            voiceAt = Time.time;
            try
            {
                Il2CppSLZ.VRMK.Avatar av = rig.avatar;
                Transform hd = Head;
                if (av == null || hd == null) return;
                // A death uses the dead set, or the dying set when dead has no clips. If that
                // chosen set is empty too, the next line tries bigPain and then smallPain.
                AudioVarianceData data = death ? (Clips(av.dead) > 0 ? av.dead : av.dying) : (big ? av.bigPain : av.smallPain);
                if (Clips(data) == 0) data = Clips(av.bigPain) > 0 ? av.bigPain : av.smallPain;
                if (Clips(data) == 0)
                {
                    // No avatar vocals on this one: the rig's own HeadSFX plays its own clips.
                    HeadSFX sfx = rig.GetComponentInChildren<HeadSFX>(true);
                    if (sfx != null) { if (death) sfx.DeathVocal(); else if (big) sfx.BigDamageVocal(); else sfx.SmallDamageVocal(1f); }
                    return;
                }
                Il2CppSLZ.Marrow.Audio.Audio3dManager.PlayAtPoint(data.audioClips, hd.position,
                    Il2CppSLZ.Marrow.Audio.Audio3dManager.hardInteraction, Tuning.F("bot.voice", 0.9f), 1f,
                    new Il2CppSystem.Nullable<float>(0.06f), new Il2CppSystem.Nullable<float>(1f), new Il2CppSystem.Nullable<float>(1f));
            }
            catch (System.Exception e) { Lab.Event("voice failed: " + e.Message); }
        }

        public void LabHurt(float share)
        {
            // No attack is passed, so Hurt takes its flinch side from the head's forward and does
            // not set a heard noise.
            TakeHit(MaxHp * share, null, (PlayerDamageReceiver.BodyPart)2);
        }
        public int LabShots { get; private set; } public int LabReloads { get; private set; }

        /// <summary>
        /// A number for the state line, invariant and short. NaN and infinity are written as 0
        /// so that the line stays valid JSON.
        /// </summary>
        private static string N(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) ? v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "0"; }

        public Vector3 Facing { get { return Quaternion.Euler(0, bodyYaw, 0) * Vector3.forward; } }
        public Transform GunHandTransform { get { return RightHand != null ? RightHand.transform : Head; } }
        public Transform FrontHandTransform { get { return LeftHand != null ? LeftHand.transform : null; } }


        public string LabSummary()
        {
            return mode + "/" + goal + (gun != null ? " gun " + gun.name + " support " + (supportHeld ? "held" : (support != null ? "not held" : "none")) + " aimErr " + N(labAimError) : " unarmed");
        }
        private string SafeState()
        {
            // The gun's state calls may throw, and this keeps the state line from failing because
            // of them.
            try { return gun.cartridgeState + "/" + gun.slideState + "/mag " + (gun.HasMagazine() ? gun.AmmoCount().ToString() : "none"); }
            catch (System.Exception){ return "?"; }
        }

        /// <summary>
        /// One JSON line of what the body knows about itself: the stance, the goal, where it
        /// is, the gun and the hands against the pose they are due, the target and the shots.
        /// </summary>
        public string LabState()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            sb.Append("{\"t\":").Append(N(Time.time));
            sb.Append(",\"bot\":\"").Append(Name).Append('"');
            sb.Append(",\"mode\":\"").Append(mode).Append('"');
            sb.Append(",\"goal\":\"").Append(goal).Append('"');
            // Double quotes in why become single quotes so the string stays valid JSON. Other text
            // fields on this line are written as they are.
            sb.Append(",\"why\":\"").Append(why.Replace("\"", "'")).Append('"');
            Vector3 pos = Feet;
            sb.Append(",\"pos\":[").Append(N(pos.x)).Append(',').Append(N(pos.y)).Append(',').Append(N(pos.z)).Append(']');
            sb.Append(",\"yaw\":").Append(N(bodyYaw));
            sb.Append(",\"play\":\"").Append(play).Append('"');
            bool armed = gun != null && Holding();
            sb.Append(",\"armed\":").Append(armed ? "true" : "false");
            if (gun != null)
            {
                sb.Append(",\"gun\":\"").Append(gun.name).Append('"');
                sb.Append(",\"ammo\":").Append(N(AmmoFraction()));
                sb.Append(",\"chamber\":\"").Append(SafeState()).Append('"');
                sb.Append(",\"reload\":\"").Append(reload).Append('"');
                sb.Append(",\"support\":\"").Append(support != null ? support.name : "none").Append('"');
                sb.Append(",\"supportHeld\":").Append(supportHeld ? "true" : "false");
                sb.Append(",\"step\":\"").Append(step).Append('"');
                if (item != null) sb.Append(",\"spin\":").Append(N(item.angularVelocity.magnitude));
                Transform mz = gun.firePointTransform;
                if (mz != null)
                {
                    Vector3 f = mz.forward;
                    // The barrel against the level, read off where the muzzle points: positive
                    // is down, as in Unity's own pitch.
                    sb.Append(",\"muzzlePitch\":").Append(N(-Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg));
                    // Roll about the barrel, as the signed angle the gun's own up has turned from
                    // where it should be.
                    if (labWantUp != Vector3.zero)
                        sb.Append(",\"rollErr\":").Append(N(Vector3.SignedAngle(labWantUp, labGunUp, f)));
                    sb.Append(",\"gunUpY\":").Append(N(labGunUp.y));
                    // Where the muzzle is pointing against where the body is facing.
                    sb.Append(",\"muzzleYawOff\":").Append(N(Mathf.DeltaAngle(bodyYaw, Recorder.Yaw(f))));
                }
                // Where each hand and the gun are against the pose they are due.
                if (gunWantSet)
                {
                    Hand rh2 = RightHand;
                    // This is the distance in metres from each hand to where the due gun pose puts
                    // its grip. The left hand only counts while the support is held.
                    if (rh2 != null) sb.Append(",\"rightOff\":").Append(N(((gunWant * rightInGun).position - rh2.transform.position).magnitude));
                    Hand lh2 = LeftHand;
                    if (lh2 != null && supportHeld) sb.Append(",\"leftOff\":").Append(N(((gunWant * leftInGun).position - lh2.transform.position).magnitude));
                    if (item != null) sb.Append(",\"gunOffDeg\":").Append(N(Quaternion.Angle(gunWant.rotation, item.transform.rotation)));
                }
            }
            sb.Append(",\"target\":\"").Append(target.transform == null ? "none" : target.zombieHead != null ? "zombie" : target.brain != null ? "npc" : "prop").Append('"');
            if (target.transform != null && Head != null)
                sb.Append(",\"targetDist\":").Append(N((TargetPoint() - Head.position).magnitude));
            sb.Append(",\"aimErr\":").Append(N(labAimError));
            sb.Append(",\"trigger\":").Append(N(trigger));
            // The time since the last shot is capped at 999, so a gun that was never fired still
            // writes a finite number.
            sb.Append(",\"sinceShot\":").Append(N(Mathf.Min(Time.time - firedAt, 999f)));
            sb.Append(",\"shots\":").Append(LabShots);
            sb.Append(",\"dryPulls\":").Append(dryPulls);
            sb.Append(",\"seenEnemies\":").Append(seenEnemies.Count);
            sb.Append(",\"walk\":[").Append(N(walk.x)).Append(',').Append(N(walk.y)).Append(']');
            sb.Append(",\"stick\":[").Append(N(stick.x)).Append(',').Append(N(stick.y)).Append(']');
            sb.Append(",\"expects\":").Append(N(Knowledge.Worth(goal.ToString(), seen)));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Gives the bot a gun through SpawnGun: a barcode as it is, or the name of one of
        /// BoneLib's CommonBarcodes.Guns fields in any case. A name matching none is reported.
        /// </summary>
        public void LabGive(string which)
        {
            string id = which;
            // Text with a dot or a dash is taken as a barcode as it is. Anything else is looked up
            // as a field name, and the last field that matches wins.
            if (!which.Contains(".") && !which.Contains("-"))
            {
                id = null;
                foreach (var f in typeof(BoneLib.CommonBarcodes.Guns).GetFields(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (f.FieldType == typeof(string) && string.Equals(f.Name, which, System.StringComparison.OrdinalIgnoreCase))
                        id = f.GetValue(null) as string;
                }
                // An empty name leaves id null and falls through, so SpawnGun is called with null.
                if (id == null && which.Length > 0) { Lab.Event("no gun called " + which); return; }
            }
            StopPlaying();
            if (mode != Mode.Brain && mode != Mode.Gunplay) SetMode(Mode.Gunplay);
            DropStowed();
            StopPlaying();
            // An empty or null id is passed on as null.
            if (!SpawnGun(string.IsNullOrEmpty(id) ? null : id)) Lab.Event("could not spawn " + which);
        }

        /// <summary>The crate's collider bounds across, or 0 when the crate is not known.</summary>
        private static float SizeOf(string barcode)
        {
            try
            {
                var wh = AssetWarehouse.Instance;
                Crate crate;
                if (wh != null && wh.TryGetCrate(new Barcode(barcode), out crate) && crate != null)
                {
                    GameObjectCrate go = crate.TryCast<GameObjectCrate>();
                    // The size used is the length of the bounds' diagonal. A 1 by 1 by 1 box gives
                    // about 1.73.
                    if (go != null) { var b = go.ColliderBounds; return b.size.magnitude; }
                }
            }
            catch (System.Exception) { }
            return 0f;
        }

        /// <summary>
        /// Where a thing too big to carry is put down, and how it faces. With a place and a
        /// direction set ahead, on the ground at that place facing that way; with a recorded
        /// place and turn far enough off, where the demonstrator's was against them; else on
        /// the ground in front of the body, facing the way it faces. Smaller things are left
        /// as they are.
        /// </summary>
        private void PlaceBigThing(Clone.Event e, ref Vector3 where, ref Quaternion faces)
        {
            float size = SizeOf(e.barcode);
            // Anything whose size comes out below the tuned limit is left where the caller put it.
            // That includes an unknown crate, which gives 0.
            if (size < Tuning.F("lesson.big", 1.1f)) return;
            Transform hd = Head; Rigidbody pl = Pelvis();
            if (hd == null || pl == null) return;
            Vector3 at = rig.physicsRig.centerOfPressure != null ? rig.physicsRig.centerOfPressure.position : Feet;
            Vector3 forward = Flat(hd.forward).sqrMagnitude > 0.01f ? Flat(hd.forward).normalized : Quaternion.Euler(0, bodyYaw, 0) * Vector3.forward;
            // Bigger things are put further off, by a quarter of their size. At the default 1.5, a
            // thing 2 m across lands 2 m ahead.
            float ahead = Tuning.F("lesson.front", 1.5f) + size * 0.25f;
            bool turn = e.turn != Quaternion.identity && e.at != Vector3.zero;
            // A direction set ahead overrides both the head's forward and the recorded turn.
            if (placeAhead.sqrMagnitude > 0.01f) { forward = placeAhead; turn = false; }
            if (placeAtSet && placeAhead.sqrMagnitude > 0.01f)
            {
                Vector3 f = placeAt;
                RaycastHit rh0;
                if (Physics.Raycast(f + Vector3.up * 2f, Vector3.down, out rh0, 6f, ~0, QueryTriggerInteraction.Ignore)) f = rh0.point;
                where = f + Vector3.up * 0.15f;
                faces = Quaternion.LookRotation(placeAhead, Vector3.up);
                lessonBigAsked.Add(-1000 - cloneStandIns.Count);
                Lab.Event("lesson: the " + Clone.ThingName(e) + " put on the way it is to drive, " + Flat(f - at).magnitude.ToString("0.0") + " m off");
                return;
            }
            Vector3 to = turn ? LessonPlace(e.at) : at + forward * ahead;
            // A recorded place closer than 0.9 m would drop the thing on the body, so that case
            // falls back to placing it in front.
            if (turn && Flat(to - at).magnitude < 0.9f) turn = false;
            if (!turn)
            {
                to = at + forward * ahead;
                RaycastHit rh;
                if (Physics.Raycast(to + Vector3.up * 2f, Vector3.down, out rh, 6f, ~0, QueryTriggerInteraction.Ignore)) to = rh.point + Vector3.up * 0.15f;
                faces = Quaternion.LookRotation(forward, Vector3.up);
            }
            else faces = LessonTurn(e.turn);
            where = to;
            lessonBigAsked.Add(-1000 - cloneStandIns.Count);
            Lab.Event("lesson: the " + Clone.ThingName(e) + " is " + size.ToString("0.0") + " m across: put " + Flat(to - at).magnitude.ToString("0.0") + " m off" + (turn ? ", where yours was from you" : ", in front of it"));
        }

        /// A second after a seat was asked for, sees whether the body is in it and close to it.
        /// If not, it gets out, is set down beside the seat and asks again, twice at most.
        private void SeatCheck()
        {
            try
            {
                // This runs once per ask. seatAsked is cleared before any check, so a check that
                // throws is not repeated.
                if (seatAsked == null || Time.time - seatAskedAt < 1f) return;
                Seat s = seatAsked;
                seatAsked = null;
                Rigidbody pl = Pelvis();
                float away = pl != null ? Flat(pl.position - s.transform.position).magnitude : 0f;
                // Leaving the lesson stops the retries as well as being seated correctly does.
                if ((rig.activeSeat == s && away < Tuning.F("seat.off", 0.45f)) || !InLesson) { seatRetries = 0; return; }
                if (seatRetries >= 2)
                {
                    Lab.Event("lesson: still not sat right (" + away.ToString("0.00") + " m from its seat), left at that");
                    seatRetries = 0;
                    return;
                }
                seatRetries++;
                Lab.Event("lesson: not sat right (" + (rig.activeSeat == s ? "" : "not in its seat, ") + away.ToString("0.00") + " m from it): out and in again (" + seatRetries + ")");
                if (rig.activeSeat != null) rig.activeSeat.EgressRig(true);
                else if (rig.bodyState == (RigManager.BodyState)1) rig.SwitchBodyState((RigManager.BodyState)0);
                // The body is set down 1.1 m to the seat's left, in the seat's own frame, and then
                // on the ground below that point.
                Vector3 sp = s.transform.position - Flat(s.transform.right).normalized * 1.1f;
                RaycastHit hit;
                if (Physics.Raycast(sp + Vector3.up * 1.5f, Vector3.down, out hit, 4f, ~0, QueryTriggerInteraction.Ignore)) sp = hit.point;
                rig.Teleport(sp, true);
                lessonPelvisHas = false;
                // Sitting itself is dispatched from the normal path: held back a moment so the body has settled
                // where it was put and a hand isn't still mid-reach when it sits.
                seatMoves = 2;
                seatWaiting = seatAskedOf;
                seatWaitUntil = Time.time + 4f;
                seatSitAt = Time.time + 0.4f;
            }
            catch (System.Exception ex) { }
        }

        /// <summary>
        /// Whether the body has come onto the top of its wall: well past the edge, up at its
        /// height and on its feet. If not, it is set down a stand and a step in from the edge
        /// and waited for there, up to five seconds. True with no wall declared.
        /// </summary>
        private bool LandedOnTop()
        {
            if (rig.physicsRig.centerOfPressure == null || lessonTopY == float.MinValue) return true;
            Vector3 cur = rig.physicsRig.centerOfPressure.position;
            // This is how far in from the wall foot the body is, measured along the direction into
            // the wall.
            float away = Vector3.Dot(cur - lessonWallFoot, lessonWallIn);
            if (!lessonLanding)
            {
                if (away > Tuning.F("tool.climb.stand", 0.45f) + 0.5f && cur.y > lessonTopY - 0.2f && FeetOnGround()) return true;
                lessonLanding = true;
                lessonLandSince = Time.time;
                Vector3 t = lessonWallFoot + lessonWallIn * (Tuning.F("tool.climb.stand", 0.45f) + Tuning.F("tool.climb.onto", 0.9f));
                lessonLandAt = new Vector3(t.x, lessonTopY + 0.05f, t.z);
                if (carried.Count == 0) CarryThings(true);
                Lab.Event("lesson: set down on the top of its wall (" + (lessonLandAt - cur).magnitude.ToString("0.0") + " m to go)");
                return false;
            }
            // The body is waited for until it is within 8 cm of the landing point, but for no more
            // than five seconds from the start. Either way counts as landed.
            if ((cur - lessonLandAt).magnitude > 0.08f && Time.time - lessonLandSince < 5f) return false;
            lessonLanding = false;
            return true;
        }

        /// <summary>
        /// A lesson's sit: gets out when the event names no hand, otherwise sits in a seat of
        /// the thing the lesson spawned, setting the body down beside it first when it is far.
        /// With nothing spawned yet, a stand-in of that thing is put down to sit in.
        /// </summary>
        private void LessonSeat(Clone.Event e)
        {
            try
            {
                if (e.hand == 0) { Seat cur = rig.activeSeat; if (cur != null) cur.EgressRig(true); Lab.Event("lesson: gets out"); return; }
                string key = e.barcode + "#" + Mathf.Max(0, Clone.ThingNumber(e));
                Poolee p;
                if (!lessonThings.TryGetValue(key, out p) || p == null)
                    foreach (var q in cloneSpawns.Values)
                        if (q != null && q.SpawnableCrate != null && ((Scannable)q.SpawnableCrate).Barcode.ID == e.barcode) { p = q; }
                if (p == null)
                {
                    if (seatWaiting == null)
                    {
                        seatWaiting = e; seatWaitUntil = Time.time + 4f;
                        if (cloneSpawns.Count == 0 && clonePending.Count == 0 && e.barcode.Length > 0)
                        {
                            Vector3 place = Head != null ? Head.position : Feet;
                            Quaternion faces = Quaternion.identity;
                            PlaceBigThing(e, ref place, ref faces);
                            int idx = -1000 - cloneStandIns.Count - 500;
                            CloneSpawn(idx, e.barcode, place, faces);
                            lessonStandIns[key] = idx;
                        }
                    }
                    else if (Time.time > seatWaitUntil) { seatWaiting = null; Lab.Event("lesson: nothing of its own to sit in"); }
                    return;
                }
                if (Time.time < seatSitAt) return; // still settling from being moved
                seatWaiting = null;
                var seats = p.GetComponentsInChildren<Seat>(true);
                // The seat the take named, else the first.
                Seat seat = e.grip >= 0 && e.grip < seats.Length ? seats[e.grip] : (seats.Length > 0 ? seats[0] : null);
                if (seat == null) return;
                // Too far from the seat: set down beside it first, and asked again, at most twice.
                Vector3 bot = rig.physicsRig.centerOfPressure != null ? rig.physicsRig.centerOfPressure.position : Feet;
                if (Flat(seat.transform.position - bot).magnitude > 3.5f)
                {
                    Vector3 sp = seat.transform.position - Flat(seat.transform.right).normalized * 1.1f;
                    RaycastHit hit;
                    if (Physics.Raycast(sp + Vector3.up * 1.5f, Vector3.down, out hit, 4f, ~0, QueryTriggerInteraction.Ignore)) sp = hit.point;
                    rig.Teleport(sp, true);
                    lessonPelvisHas = false;
                    // After two moves the body sits wherever it is, however far that is.
                    if (seatMoves < 2) { seatMoves++; seatWaiting = e; seatWaitUntil = Time.time + 4f; seatSitAt = Time.time + 0.35f; return; }
                }
                seatMoves = 0;
                // Collisions with the car the body sits in are ignored while it is the lesson's car.
                if (lessonCar != ((UnityEngine.Component)p).transform)
                {
                    if (lessonCar != null) IgnoreCar(lessonCar, false);
                    lessonCar = ((UnityEngine.Component)p).transform;
                    IgnoreCar(lessonCar, true);
                }
                seat.IngressRig(rig);
                // Checked by SeatCheck once it has settled.
                seatAsked = seat; seatAskedAt = Time.time; seatAskedOf = e;
                Lab.Event("lesson: sits down in the " + p.name);
            }
            catch (System.Exception ex) { Lab.Event("lesson: could not sit: " + ex.Message); }
        }
    }
}
