using BoneLib.Notifications;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using Il2CppUMA.CharacterSystem;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Exception = System.Exception;
using static Il2CppSLZ.Marrow.Interaction.FrameworkResources;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// <summary>How far it is clear at each feel angle ahead of the seat, and behind
        /// it, leaving out its own vehicle, its own rig, floors and small loose things,
        /// and cut short where the ground falls away.</summary>
        private void DriveFeel(Seat seat, Vector3 at, Vector3 ahead, float length)
        {
            // Its own vehicle is the pooled object above the seat, or failing that the seat's
            // scene root; anything under it is left out of every beam, so the car never feels
            // itself as a wall.
            Poolee own = seat.GetComponentInParent<Poolee>();
            Transform root = own != null ? own.transform : seat.transform.root;
            // Casting from a little above the seat keeps the beams off the car's own floor and the
            // ground close around it.
            Vector3 eyes = at + Vector3.up * Tuning.F("drive.feel.up", 0.35f);

            for (int i = 0; i < feelAngles.Length; i++)
            {
                // Each feel angle turns the flat ahead direction about the vertical, so feelClear
                // lines up index for index with feelAngles.
                Vector3 way = Quaternion.Euler(0f, feelAngles[i], 0f) * ahead;
                // the nearest wall along this beam
                float wall = length;
                var hits = Physics.SphereCastAll(eyes, 0.25f, way, length, ~0,
                    QueryTriggerInteraction.Ignore);
                for (int j = 0; j < hits.Length; j++)
                {
                    Collider c = hits[j].collider;
                    // Hits at zero distance are left out: a sphere cast reports those for
                    // colliders already overlapping the start, and they would read as a wall at
                    // the seat itself.
                    if (c == null || hits[j].distance >= wall || hits[j].distance <= 0f
                        || c.transform.IsChildOf(root)
                        || c.GetComponentInParent<RigManager>() == rig)
                        continue;
                    // a floor is never a wall
                    if (hits[j].normal.y > 0.55f)
                        continue;
                    // Light loose bodies under 8 kg that no rig holds are left out, so a dropped
                    // prop does not stop it; heavy or kinematic ones, and anything on a rig, still
                    // count.
                    Rigidbody rb = c.attachedRigidbody;
                    if (rb != null && !rb.isKinematic && rb.mass < 8f
                        && c.GetComponentInParent<RigManager>() == null)
                        continue;
                    // Only hits nearer than the current wall get past the check above, so this
                    // keeps the nearest one.
                    wall = hits[j].distance;
                }
                // where there is no ground under the end of its reach, the level falls
                // away there, so it stops short of the drop
                float reach = Mathf.Min(wall, 4f);
                // The ground probe starts 0.8 m above the end of the reach and looks 3.2 m down,
                // so a drop of more than about 2.4 m below eye height counts as no ground. Reaches
                // of 1.5 m or less are not probed. With a wall 10 m off and no ground at 4 m, the
                // clear distance becomes 1.2 m.
                if (reach > 1.5f && !Physics.Raycast(eyes + way * reach + Vector3.up * 0.8f, Vector3.down,
                    3.2f, ~0, QueryTriggerInteraction.Ignore))
                    wall = Mathf.Min(wall, 1.2f);
                feelClear[i] = wall;
            }
            // and behind, for it backing up
            feelBehind = 5f;
            // The backward cast is a little wider than the forward beams and keeps the floor
            // filter but not the loose-body filter, so small props behind it still count as close.
            var back = Physics.SphereCastAll(eyes, 0.3f, -ahead, 5f, ~0,
                QueryTriggerInteraction.Ignore);
            for (int j = 0; j < back.Length; j++)
            {
                Collider c = back[j].collider;
                if (c == null || back[j].distance <= 0f || c.transform.IsChildOf(root)
                    || c.GetComponentInParent<RigManager>() == rig || back[j].normal.y > 0.55f)
                    continue;
                feelBehind = Mathf.Min(feelBehind, back[j].distance);
            }
            // and no ground behind it counts as close
            if (!Physics.Raycast(eyes - ahead * 2.5f + Vector3.up * 0.8f, Vector3.down, 3.2f,
                ~0, QueryTriggerInteraction.Ignore))
                feelBehind = Mathf.Min(feelBehind, 1f);
        }

        /// <summary>Poses the rig in its seat: the hands on the controls for the turn it
        /// is making, the head from the recording, and the model's go, back and steer
        /// channels put into the sticks and triggers.</summary>
        private void DrivePose()
        {
            Driving.Model m = driveModel;
            Seat seat = rig.activeSeat;
            // An empty poseWhy means it posed; the reason is kept for the lab to show.
            poseWhy = m == null ? "no model" : seat == null ? "no seat" : "";
            if (m == null || seat == null || !CloneAt(driveClockAt, out Clone.Frame cur,
                out Clone.Frame prev, out float dLife))
            {
                // Only a missing frame writes its reason here, so a missing model or seat keeps
                // its own reason.
                if (poseWhy.Length == 0) poseWhy = "no frame at " + driveClockAt.ToString("0.0");
                return;
            }
            posed++;
            // The remap rig is fully weighted to the placed controllers, so the poses set below
            // are what the body follows.
            rig.remapHeptaRig.inWeight = 1f;
            Pose seatAt = DriveFrame(seat);

            // the hands ease toward the turn asked for, at a pace set by the model's
            // range of turn
            float hand = (m.turnRight - m.turnLeft) * Tuning.F("drive.hands", 1.6f);
            driveTurnNow = Mathf.MoveTowards(driveTurnNow, driveTurn, hand * Time.deltaTime);
            m.Hands(driveTurnNow, out Pose gl, out Pose gr);
            Pose left = seatAt * gl;
            Pose right = seatAt * gr;
            // A bad hand pose from the model leaves both controllers where they were rather than
            // sending them to a broken place.
            if (!Bad(left.position) && !Bad(right.position))
            {
                controls.leftController.transform.SetPositionAndRotation(left.position, left.rotation);
                controls.rightController.transform.SetPositionAndRotation(right.position, right.rotation);
            }
            // the head where the recording had it, scaled by its size, looking along
            // the seat and leaning into the turn
            Vector3 look = cur.head.position;
            // Only the height is scaled to the clone's size; sizes within 2% of 1 are left alone.
            if (Mathf.Abs(cloneSize - 1f) > 0.02f) look.y *= cloneSize;
            controls.headset.localPosition = look;
            // The head leans into the turn at 70 degrees per unit of turn by default, held within
            // 35 degrees either way.
            float led = Mathf.Clamp(driveTurnNow * Tuning.F("drive.look", 70f), -35f, 35f);
            Vector3 fwd = Flat(seat.transform.forward);
            // the pitch the model's head was recorded at, as an angle
            float pitch = -Mathf.Asin(Mathf.Clamp((m.head * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg;
            // A seat facing nearly straight up or down has no flat forward, so the head turn is
            // skipped for that frame. m.forward scales the facing, so a negative value looks the
            // other way along the seat.
            if (fwd.sqrMagnitude > 0.001f)
                controls.headset.rotation = Quaternion.LookRotation(fwd.normalized * m.forward, Vector3.up)
                    * Quaternion.Euler(Mathf.Clamp(pitch, -25f, 35f), led, 0f);
            // where its hands were put, for the aim to be read against
            driveAimLeft = left.position;
            driveAimRight = right.position;
            PutInput(controls.leftController, cur.leftIn, prev.leftIn, dLife, false, false);
            PutInput(controls.rightController, cur.rightIn, prev.rightIn, dLife, false, false);
            rig.remapHeptaRig._crouchTarget = cur.crouch;
            rig.remapHeptaRig._feetOffset = cur.feet;

            Vector2 leftStick = Vector2.zero;
            Vector2 rightStick = Vector2.zero;
            float leftPull = 0f, rightPull = 0f;
            // each channel adds into its own stick or trigger
            void Put(Driving.Channel ch, float v)
            {
                switch (ch)
                {
                    case Driving.Channel.LeftStickY: leftStick.y += v; break;
                    case Driving.Channel.RightStickY: rightStick.y += v; break;
                    case Driving.Channel.LeftStickX: leftStick.x += v; break;
                    case Driving.Channel.RightStickX: rightStick.x += v; break;
                    case Driving.Channel.LeftTrigger: leftPull += v; break;
                    case Driving.Channel.RightTrigger: rightPull += v; break;
                }
            }
            // The same channel can be named by go, back and steer; their values add, and the
            // clamps below keep the sum within range.
            Put(m.go, m.goSign * driveGo);
            if (m.hasBack) Put(m.back, m.backSign * driveBack);
            // a stick-steered model takes the turn on its steer channel, through its gain
            if (m.stickSteer && Mathf.Abs(m.steerGain) > 0.001f)
                Put(m.steer, Mathf.Clamp(driveTurnNow / m.steerGain, -1f, 1f));
            Pull(controls.leftController, Mathf.Clamp01(leftPull));
            Pull(controls.rightController, Mathf.Clamp01(rightPull));
            // each stick goes to its own controller; the primary axis is the left one
            leftStick = Vector2.ClampMagnitude(leftStick, 1f);
            rightStick = Vector2.ClampMagnitude(rightStick, 1f);
            if (controls.leftController != null) controls.leftController._thumbstickAxis = leftStick;
            if (controls.rightController != null) controls.rightController._thumbstickAxis = rightStick;
            // The primary axis is marked dirty only while the left stick is off centre.
            controls._axisPrimary = leftStick;
            controls._axisPrimaryDirty = leftStick != Vector2.zero;
        }

        /// <summary>Sets a controller's trigger from how hard it is pulled, with the
        /// button's down and up edges read against its last state.</summary>
        private static void Pull(BaseController c, float pull)
        {
            if (c == null) return;
            bool was = c._primaryInteractionButton;
            // The trigger counts as pressed above half pull. The down and up flags are true only
            // on the frame it changes, read against the stored button, so this must run once per
            // frame for each controller.
            bool now = pull > 0.5f;
            c._primaryAxis = pull;
            c._primaryInteractionButton = now;
            c._primaryInteractionButtonDown = now && !was;
            c._primaryInteractionButtonUp = !now && was;
        }

        /// <summary>The nearest free vehicle, of any kind it has been shown how to drive,
        /// within the given distance.</summary>
        private Poolee AnyVehicle(float within)
        {
            // Starting bestD at the limit means only vehicles strictly within it can win; the
            // result is null if none does.
            Poolee best = null; float bestD = within;
            foreach (Lessons.Lesson lesson in Lessons.Drives())
            {
                Poolee found = FreeVehicle(Driving.Of(lesson).barcode, within);
                if (found == null) continue;
                float d = Flat(found.transform.position - Feet).magnitude;
                if (d < bestD) { bestD = d; best = found; }
            }
            return best;
        }

        /// <summary>When the player is seated and far off, it runs to the nearest free
        /// vehicle, to beside its door, and once near it drives after the player.
        /// Whether it went for one.</summary>
        private bool ToAVehicle(Transform you, float far, float dt)
        {
            if (BotManager.OwnSpawns || you == null) return false;
            // The same follow distance gates DriveAfterYou, so it never heads for a car it would
            // then refuse to drive after you in.
            if (far < Tuning.F("drive.follow", 10f)) return false;
            if (InLesson) return false;
            var rig = BoneLib.Player.RigManager;
            // Once the player is out of the seat, any sought vehicle is dropped at once.
            if (rig == null || rig.activeSeat == null) { kartSought = null; return false; }
            if (Time.time >= kartSeekAt)
            {
                // The search runs at most every two seconds, and the run goal is set only at that
                // time. In between it keeps going to the last one found, even if someone takes it.
                kartSeekAt = Time.time + 2f;
                kartSought = AnyVehicle(Tuning.F("drive.follow.seek", 35f));
                if (kartSought != null)
                {
                    // The goal is 1.2 m off the vehicle's left side, measured flat, so it stands
                    // by the door rather than running into the body.
                    Vector3 beside = kartSought.transform.position
                        - Flat(kartSought.transform.right).normalized * 1.2f;
                    nav.SetGoal(beside);
                }
            }
            if (kartSought == null) return false;
            // With the default spare of 5 m, it counts as at the vehicle inside 4 m.
            if (Flat(kartSought.transform.position - Feet).magnitude
                < Tuning.F("drive.spare", 5f) - 1f)
            {
                // close enough: get in and drive after you
                driveFollowAt = 0f;
                return DriveAfterYou(you, far);
            }
            // run to the vehicle
            following = true;
            running = true;
            Travel(MotionLibrary.RunPush, 1.5f, dt);
            return true;
        }

        /// <summary>Drives after the player while they are seated and far off, asked at
        /// most once every four seconds.</summary>
        private bool DriveAfterYou(Transform you, float far)
        {
            if (you == null || far < Tuning.F("drive.follow", 10f)
                || Time.time < driveFollowAt) return false;
            // The gap is started before the seat check, so a refusal still waits the four seconds.
            driveFollowAt = Time.time + 4f;
            var rig = BoneLib.Player.RigManager;
            if (rig == null || rig.activeSeat == null) return false;

            // The goal is taken about 1.2 m below the head, near where the player sits.
            return DriveTo(you.position - Vector3.up * 1.2f, "after you", you);
        }

        /// <summary>The lab's driving command.
        /// "skill" says the skill note, "skill reset" forgets it, "practice" and
        /// "practice off" switch driving now and again while it wanders;
        /// "tidy" clears away empty vehicles not near you; "road" drives your kept way;
        /// "me" and "follow" drive to you or after you; anything else goes for a drive.</summary>
        public void LabDrive(string where)
        {
            if (Lessons.Drive() == null)
            {
                Lab.Event("driving: nothing it has been shown how to drive (" + Lessons.DriveSaid() + ")");
                return;
            }
            Vector3 at = Feet;
            Transform pp = BoneLib.Player.Head;
            if (where == "skill" || where == "practice" || where == "practice off"
                || where == "skill reset")
            {
                // Both "practice" words come here; only the exact word "practice" switches it on.
                if (where.StartsWith("practice")) DriveSkill.Practice = where == "practice";
                if (where == "skill reset") DriveSkill.Reset();
                // practice happens while it wanders
                if (DriveSkill.Practice && mode != Mode.Wander && mode != Mode.Brain)
                    SetMode(Mode.Wander);
                Lab.Event("drive skill: " + DriveSkill.Said());
                return;
            }
            bool ok;
            if (where == "tidy")
            {
                // anything with a seat nobody is in, away from you
                int n = 0;
                // A vehicle with several seats is found once for each seat; keying on the native
                // pointer despawns it only once.
                var tidied = new HashSet<IntPtr>();
                foreach (Seat seat in Object.FindObjectsOfType<Seat>())
                {
                    Poolee bike = seat != null ? seat.GetComponentInParent<Poolee>() : null;
                    if (bike == null || !tidied.Add(bike.Pointer) || !bike.gameObject.activeInHierarchy)
                        continue;
                    // A vehicle is passed over if anyone is in any of its seats.
                    bool taken = false;
                    foreach (Seat other in bike.GetComponentsInChildren<Seat>(true))
                        taken |= other != null && other.rigManager != null;
                    if (taken) continue;
                    if (pp != null)
                    {
                        Vector3 gap = Flat(bike.transform.position - pp.position);
                        if (gap.magnitude < 6f) continue;
                    }
                    bike.Despawn();
                    n++;
                }
                Lab.Event("driving: cleared away " + n + " left standing about");
                return;
            }
            if (where == "road") { ok = DriveTheirWay(); if (!ok) Lab.Event("driving: no way of yours kept on this level"); return; }
            if ((where == "me" || where == "follow") && pp != null)
                ok = DriveTo(pp.position - Vector3.up * 1.2f,
                    where == "me" ? "to you" : "after you", where == "follow" ? pp : null);
            else
            {
                // somewhere far off, or straight ahead if there is none
                if (!FarPlace(at, out Vector3 somewhere))
                    somewhere = at + Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward * 30f;
                ok = DriveTo(somewhere, "going for a drive", null);
            }
            if (!ok) Lab.Event("driving: could not set off (" + (InLesson ? "in a lesson" : dead ? "dead" : enemy ? "an enemy" : climbing ? "climbing" : "?") + ")");
        }

        /// <summary>Stops the gun it is carrying and the car it is in colliding with each
        /// other, or lets them collide again.</summary>
        private void IgnoreGunCar(Transform car, bool ignore)
        {
            try
            {
                if (car == null || gun == null) return;
                Transform root = GunWeight.RootOf(gun);
                // Every pair of solid colliders is switched, including inactive ones, so parts
                // enabled later are covered too. Any failure is swallowed and leaves some pairs as
                // they were.
                foreach (Collider a in car.GetComponentsInChildren<Collider>(true))
                {
                    if (a == null || a.isTrigger) continue;
                    foreach (Collider b in root.GetComponentsInChildren<Collider>(true))
                    {
                        if (b != null && !b.isTrigger) Physics.IgnoreCollision(a, b, ignore);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Whether the line between two points is clear of its own car and of
        /// any body other than the one it is aiming at.</summary>
        private bool RideLineClear(Vector3 from, Vector3 to, out string blockedBy)
        {
            blockedBy = "";
            Vector3 seg = to - from;
            float full = seg.magnitude;
            if (full < 0.05f) return true;
            // The ray stops 0.3 m short, so the target's own surface does not block the line.
            var hits = Physics.RaycastAll(from, seg / full, full - 0.3f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null) continue;
                // Hits on the gun it holds and on its own rig are skipped, since the muzzle ray
                // begins inside them.
                if (gun != null && c.transform.IsChildOf(GunWeight.RootOf(gun))) continue;
                RigManager hitRig = c.GetComponentInParent<RigManager>();
                if (hitRig == rig) continue;
                // its own car in the way
                if (ridingCar != null && c.transform.IsChildOf(ridingCar))
                {
                    blockedBy = "its own car (" + c.name + ", " + hits[i].distance.ToString("0.00") + " m out)";
                    return false;
                }
                // someone between it and what it is aiming at
                if (hitRig != null && (rideTarget.bot == null || hitRig != rideTarget.bot.rig)
                    && (!rideTarget.player || hitRig != BoneLib.Player.RigManager))
                {
                    blockedBy = hitRig == BoneLib.Player.RigManager ? "you" : "a body";
                    return false;
                }
            }
            return true;
        }

        /// <summary>Firing from the car: a few times a second it picks a target off the
        /// side it sits on, aims at it, and fires once it has been on it for its
        /// reaction time, the muzzle close to it and the line clear.</summary>
        private void RideShoot(Transform head, float dt)
        {
            if (gun == null || !Holding() || head == null || Tuning.F("ride.shoot", 0f) < 0.5f)
            {
                handOverride = false;
                return;
            }
            Transform muzzle = gun.firePointTransform;
            if (muzzle == null) return;
            Seat seat = rig.activeSeat;
            Vector3 fwd0 = seat != null ? Flat(seat.transform.forward) : Vector3.zero;
            if (fwd0.sqrMagnitude > 0.01f) bodyYaw = Recorder.Yaw(fwd0);

            // which side of the car it sits on: positive on the right
            float driverSide = 0f;
            if (seat != null && ridingCar != null)
                driverSide = Mathf.Sign(
                    ridingCar.InverseTransformPoint(seat.transform.position).x);

            if (Time.time >= rideLookAt)
            {
                rideLookAt = Time.time + 0.3f;
                var before = rideTarget;
                if (!Targets.Find(head.position, Tuning.F("ride.shoot.range", Range), rig, out rideTarget))
                    rideTarget = default(Targets.Target);
                if (rideTarget.transform != null && driverSide != 0f && ridingCar != null)
                {
                    Vector3 local = ridingCar.InverseTransformPoint(rideTarget.Point);
                    // The bearing is mirrored by the seat's side, so 25 to 155 degrees means out
                    // its own side for either seat, leaving out what is near dead ahead or dead
                    // behind.
                    float side = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg * driverSide;
                    if (side < Tuning.F("ride.side.from", 25f) || side > Tuning.F("ride.side.to", 155f))
                        rideTarget = default(Targets.Target);
                }
                // Reaction time counts only from a change of target, so keeping the same target
                // does not restart it.
                if (rideTarget.transform != null && rideTarget.transform != before.transform)
                {
                    rideTargetSince = Time.time;
                    if (Time.time - rideSaidAt > 3f)
                    {
                        rideSaidAt = Time.time;
                        Lab.Event("drive-by: taking aim at " + rideTarget.transform.name + " from the car ("
                            + (rideTarget.Point - head.position).magnitude.ToString("0") + " m)");
                    }
                }
            }
            if (rideTarget.transform == null || !Targets.Alive(rideTarget))
            { Pull(false); Aim(head.position + Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(0f, -1f, 3f), head, Hold.Low); return; }

            Vector3 aimAt = rideTarget.Point + AimSpot(head.position);
            Aim(aimAt, head, Hold.Aimed);
            lastAimPoint = aimAt;
            float off = Vector3.Angle(muzzle.forward, aimAt - muzzle.position);
            bool clear = RideLineClear(muzzle.position, aimAt, out string blocker);
            if (!clear && Time.time - rideBlockedSaidAt > 3f)
            {
                rideBlockedSaidAt = Time.time;
                Lab.Event("drive-by: holding fire, " + blocker + " in the way");
            }
            // It needs both its reaction time on this target and the muzzle within 6 degrees by
            // default. The line check is kept apart so the status can say what blocks it.
            bool shoot = Time.time - rideTargetSince > reaction
                && off < Tuning.F("ride.shoot.within", 6f);
            if (Time.time - rideStatusAt > 2f)
            {
                rideStatusAt = Time.time;
                Rigidbody pel = Pelvis();
                Vector3 rel = pel != null
                    ? Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f)) * (aimAt - pel.position)
                    : Vector3.zero;
                Lab.Event("drive-by aim: muzzle " + off.ToString("0")
                    + " deg off, line " + (clear ? "clear" : "blocked by " + blocker)
                    + ", target " + Recorder.Yaw(Flat(rel)).ToString("0") + " deg from its facing, its yaw "
                    + bodyYaw.ToString("0") + ", gun " + (Holding() ? "held" : "NOT held")
                    + (lockSet ? ", kept fast" : ", not kept fast") + ", hand "
                    + (RightHand != null && controls.rightController != null
                        ? (RightHand.transform.position - controls.rightController.transform.position).magnitude.ToString("0.00") : "?")
                    + " m from where sent");
            }
            // This only counts and logs a new pull; Fire below does the shooting either way.
            if (shoot && clear && trigger <= 0.5f && Time.time >= nextPullAt)
            {
                LabRideShots++;
                Lab.Event("drive-by: fires at " + rideTarget.transform.name + " ("
                    + (aimAt - muzzle.position).magnitude.ToString("0") + " m, "
                    + off.ToString("0.0") + " deg off, the car at "
                    + CarSpeed(ridingCar).ToString("0.0") + " m/s, shot " + LabRideShots + ")");
            }
            Fire(shoot && clear);
        }

        /// <summary>Whether it is playing an exact clone.</summary>
        public bool Exact => mode == Mode.Exact;

        /// <summary>Plays an exact clone: checked against this game's controller values,
        /// and the recorded avatar put on first where it is not already worn at its size.</summary>
        public void PlayExact(ExactClone.Take take, bool loop)
        {
            // Takes under ten frames are treated as not recorded.
            if (take == null || take.frames.Count < 10)
            {
                Spawnables.Notify("No exact clone recorded yet");
                return;
            }
            ExactClone.Fields();
            // The field names are compared in order, joined with commas, so a take from a game
            // with other controller fields is refused before anything is changed.
            if (take.fields == null || string.Join(",", take.fields) != string.Join(",", ExactClone.FieldNames))
            {
                Spawnables.Notify("That exact clone was made by another game version: record again");
                Lab.Event("exact: the recording's controller values are not this game's");
                return;
            }
            StopPlaying();
            ReleaseCloneHands();
            SetMode(Mode.Exact);
            exactTake = take;
            exactLoop = loop;
            exactReady = false;
            string wearing = BotRig.AvatarOf(rig);
            bool sized = rig.avatar != null
                && (rig.avatar.transform.localScale - take.avatarScale).sqrMagnitude < 0.0001f;
            // Scales within about 0.01 count as the same size.
            if (!string.IsNullOrEmpty(take.avatar) && (take.avatar != wearing || !sized))
            {
                // Readiness is put off with no limit until the avatar swap finishes and ExactBegin
                // sets a real deadline.
                exactReadyBy = float.MaxValue;
                ExactClone.Take playing = take;
                BotRig.UseAvatar(rig, take.avatar, take.avatarScale, () =>
                {
                    // only if it is still this take it is meant to play
                    if (ReferenceEquals(exactTake, playing) && mode == Mode.Exact) ExactBegin();
                });
                Lab.Event("exact: putting on your avatar first");
                return;
            }
            ExactBegin();
        }

        /// <summary>Starts the take over: back to where it began, its counts cleared, what
        /// it spawned last time cleared away, and the things that were there at the start
        /// found where they lie or spawned.</summary>
        private void ExactBegin()
        {
            rig.Teleport(exactTake.startFeet, true);
            exactReady = false;
            exactReadyBy = Time.time + 3f;
            exactBegunAt = Time.time;
            exactCursor = 0;
            exactPulsedTo = -1;
            exactChecked = 0;
            exactDid.Clear();
            exactAsked.Clear();
            exactPouched.Clear();
            exactPending.Clear();
            // Items it spawned last time are cleared away unless the player is holding them; a
            // failed despawn does not stop the reset.
            foreach (Poolee item in exactItems.Values)
            {
                try
                {
                    if (item != null && item.gameObject.activeInHierarchy && !HeldByPlayer(item.transform))
                        item.Despawn();
                }
                catch (Exception) { }
            }
            exactItems.Clear();
            exBody = exBodyMost = exHands = exHandsMost = exHeldSame = exN = 0f;
            exAllBody = exAllBodyMost = exAllHands = exAllHandsMost = exAllHeld = exAllN = 0f;
            exMissed = exLate = exExtra = exOnTime = 0;
            foreach (ExactClone.Item item in exactTake.items)
            {
                // Only things there at the start are placed now; items spawned partway through, or
                // kept in a pouch, come later.
                if (item.spawnT >= 0f || item.pouch) continue;
                Poolee there = ExactFindThere(item);
                if (there != null) exactItems[item.id] = there;
                else ExactSpawn(item, item.at);
            }
            Lab.Event("exact: getting ready (" + exactTake.Length.ToString("0.0") + " s, "
                + exactTake.items.Count + " things)");
        }

        /// <summary>A thing of the item's kind lying where it was recorded, and not in the
        /// player's hands.</summary>
        private static Poolee ExactFindThere(ExactClone.Item item)
        {
            foreach (Collider c in Physics.OverlapSphere(item.at.position, 0.15f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                Poolee found = c != null ? c.GetComponentInParent<Poolee>() : null;
                // Only a pooled thing of the same crate barcode counts. The first match found
                // wins, not the nearest.
                if (found != null && found.SpawnableCrate != null
                    && found.SpawnableCrate.Barcode.ID == item.barcode
                    && !HeldByPlayer(found.transform))
                    return found;
            }
            return null;
        }

        /// <summary>Spawns the item once, remembering what was already about it so the new
        /// one can be told apart when it arrives.</summary>
        private void ExactSpawn(ExactClone.Item item, Pose at)
        {
            // Each item id is spawned at most once per start, so repeated calls do not pile up
            // copies.
            if (!exactAsked.Add(item.id)) return;
            // Everything already within 1.5 m, and its own items, are noted so the new spawn can
            // be told apart once it arrives.
            var already = new HashSet<IntPtr>();
            foreach (Collider c in Physics.OverlapSphere(at.position, 1.5f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                Poolee near = c != null ? c.GetComponentInParent<Poolee>() : null;
                if (near != null) already.Add(near.Pointer);
            }
            foreach (Poolee own in exactItems.Values)
            {
                if (own != null) already.Add(own.Pointer);
            }
            // Both recorders are told to hold off, so this spawn is not recorded as something the
            // player did.
            ExactClone.Suppress();
            Clone.Suppress();
            BoneLib.HelperMethods.SpawnCrate(item.barcode, at.position, at.rotation, Vector3.one, false);
            exactPending.Add((item, at, already, Time.time));
        }
    }
}
