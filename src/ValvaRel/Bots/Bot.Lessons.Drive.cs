/*
 * Gives the bot its curiosity, throwing and driving behaviour. Pointing, news and lab calls all
 * set tinkerWant and cut the current act short so the bot goes to try the named thing.
 * PickThrowTarget fills throwAt and throwFar, and ThrowVelocity reads them, so it must run first;
 * ThrowVelocity then starts a flight that TrackThrow watches until the thing settles and the
 * result is logged. DriveTo either claims a free vehicle of a drive lesson's kind or finds a clear
 * direction to place one of its own, then starts the lesson and sets the drive fields that other
 * code reads.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        public void TryPointedAt(string code, string name)
        {
            // Any other mode is remembered in pointBackTo along with a time 6 s out, so the old
            // mode can be resumed afterwards.
            if (mode != Mode.Wander && mode != Mode.Brain)
            {
                pointBackTo = mode;
                pointBackAt = Time.time + 6f;
                SetMode(Mode.Wander);
            }
            StopPlaying();
            tinkerWant = code;
            // Setting actUntil to zero ends the current act now, and lessonDueAt is pushed at
            // least 60 s away so a lesson does not cut in before the bot tries the thing.
            actUntil = 0f;
            lessonDueAt = Mathf.Max(lessonDueAt, Time.time + 60f);
            Lab.Event("curious: you pointed at the " + name + ", going to try it");
        }

        // how an action reads in the log
        static string Said(string action)
        {
            // Only the part before the first slash picks the phrase; for example "grip/down" reads
            // "the grip button (pointed at the ground)".
            var first = action.Split('/')[0];
            return (first == "trigger" ? "pulling the trigger" : first == "hold trigger" ? "holding the trigger" : first == "shake" ? "shaking it" : first == "swing" ? "swinging it" : first == "menu" ? "the menu button" : first == "click" ? "clicking the stick" : "the " + first + " button")
                + (action.EndsWith("/down", StringComparison.Ordinal) ? " (pointed at the ground)" : "");
        }

        void HearNews()
        {
            // newsSeen keeps each piece of news from being heard twice, but with an enemy it
            // returns before marking the news seen, so that news can still be heard once the enemy
            // is gone.
            if (SelfTaught.NewsTime <= newsSeen || enemy) return;
            newsSeen = SelfTaught.NewsTime;
            var head = Head;
            // News farther than curious.news (default 40 m) from the head is marked seen but
            // otherwise ignored.
            if (head == null || (SelfTaught.NewsAt - head.position).magnitude > Tuning.F("curious.news", 40f)) return;
            Look(SelfTaught.NewsAt, null, "what it found", Random(1.5f, 3f));
            tinkerWant = SelfTaught.NewsItem;
            // Only a free bot has its act shortened, to 3–10 s; Min means an act already ending
            // sooner is not lengthened.
            if ((mode == Mode.Wander || mode == Mode.Brain) && !Playing && !climbing)
                actUntil = Mathf.Min(actUntil, Time.time + Random(3f, 10f));
            Lab.Event("curious: heard about the " + SelfTaught.NewsName + ", wants to try it");
        }

        /// <summary>
        /// Works like TryPointedAt but does not remember the old mode or delay lessons, and a null
        /// wish is stored as an empty string.
        /// </summary>
        public void LabCurious(string wanted)
        {
            if (mode != Mode.Wander && mode != Mode.Brain) SetMode(Mode.Wander);
            StopPlaying();
            tinkerWant = wanted;
            actUntil = 0f;
            if (tinkerWant == null) tinkerWant = "";
        }

        // a loose thing ahead, not too near, not too far, in sight and away from the player; else a spot on the ground
        Vector3 PickThrowTarget(Transform head)
        {
            var from = head.position;
            var facing = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            var target = Vector3.zero;
            float bestRoll = float.MaxValue;
            // A 9 m sphere centred 9 m ahead reaches from the head out to 18 m along the facing.
            foreach (var col in Physics.OverlapSphere(from + facing * 9f, 9f, -1, QueryTriggerInteraction.Ignore))
            {
                var body = col != null ? col.attachedRigidbody : null;
                // Skips colliders without a rigidbody, the bot's own item, kinematic bodies and
                // anything belonging to a rig.
                if (body == null || body == item || body.isKinematic || body.GetComponentInParent<RigManager>() != null) continue;
                var at = body.worldCenterOfMass;
                float far = Flat(at - from).magnitude;
                // Keeps things between 4 and 16 m away on the flat, at least 2.5 m from the player
                // and within 75° of the facing.
                if (far < 4f || far > 16f || Targets.NearPlayer(at, 2.5f) || Vector3.Angle(facing, Flat(at - from)) > 75f) continue;
                float roll = UnityEngine.Random.value;
                // A thing counts only if the line of sight is empty or first hits the thing
                // itself; the lowest random roll wins, so any visible candidate is equally likely.
                if ((!Physics.Linecast(from, at, out var hit, -1, QueryTriggerInteraction.Ignore) || hit.rigidbody == body) && roll < bestRoll)
                {
                    bestRoll = roll;
                    target = at;
                }
            }
            // bestRoll still at MaxValue means no candidate passed.
            if (bestRoll == float.MaxValue)
            {
                var dir = Quaternion.Euler(0f, bodyYaw + Random(-60f, 60f), 0f) * Vector3.forward;
                var spot = from + dir * Random(5f, 13f);
                // Casts down from 2 m above the random spot; with no ground within 8 m it aims 1.5
                // m below the spot.
                target = Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out var ground, 8f, -1, QueryTriggerInteraction.Ignore) ? ground.point : spot - Vector3.up * 1.5f;
            }
            throwAt = target;
            throwFar = Flat(target - from).magnitude;
            // throwFar is the flat distance and the result is a flat unit direction, so height
            // differences do not count toward throw distance.
            return Flat(target - from).normalized;
        }

        Vector3 ThrowVelocity(Rigidbody thing)
        {
            // SelfTaught picks speed and loft angle for the saved distance; the fly fields record
            // the attempt so TrackThrow can report on it.
            SelfTaught.ThrowTry(throwFar, out float speed, out float loft);
            flying = thing;
            flyTarget = throwAt;
            flySpeed = speed;
            flyLoft = loft;
            flyFar = throwFar;
            flySince = Time.time;
            flyNearest = float.MaxValue;
            // Zeroing throwFar means the saved distance is used by one throw only.
            throwFar = 0f;
            float rad = loft * Mathf.Deg2Rad;
            Look(flyTarget, null, "its throw", 2.5f);
            // Splits speed by the loft angle; for example 10 m/s at 30° gives 8.66 m/s along
            // throwDir and 5 m/s upward.
            return throwDir * (Mathf.Cos(rad) * speed) + Vector3.up * (Mathf.Sin(rad) * speed);
        }

        // follows the thrown thing until it settles (or 4 s), then reports how close it came
        void TrackThrow()
        {
            // With nothing in flight, flySince is zeroed to show no throw is being tracked.
            if (flying == null) { flySince = 0f; return; }
            float since = Time.time - flySince;
            // The closest pass of the centre of mass to the target is kept over frames, not just
            // where it lands.
            flyNearest = Mathf.Min(flyNearest, (flying.worldCenterOfMass - flyTarget).magnitude);
            // Finishes once past 0.5 s with speed under 0.6 m/s, or at 4 s regardless.
            if (!(since > 0.5f && flying.velocity.magnitude < 0.6f) && since < 4f) return;
            string result = SelfTaught.ThrowResult(flyFar, flySpeed, flyLoft, flyNearest);
            Lab.Event("throw: at " + flyFar.ToString("0") + " m, " + flySpeed.ToString("0.0") + " m/s at " + flyLoft.ToString("0") + " deg: " + result);
            flying = null;
        }

        public bool Driving2 => driving;

        /// <summary>
        /// True only while a lesson runs that was started as a drive.
        /// </summary>
        public bool DrivingNow => InLesson && driveMeant;

        public bool DriveTo(Vector3 goal, string why, Transform after = null)
        {
            var lesson = Lessons.Drive();
            var head = Head;
            // Refuses when there is no drive lesson, a lesson is already running, or the bot is
            // dead, fighting, climbing or headless.
            if (lesson == null || InLesson || dead || enemy || climbing || head == null) return false;
            var drivesModel = Driving.Of(lesson);
            // Looks first for a free vehicle of this lesson's kind within drive.spare (default 5
            // m).
            var spare = FreeVehicle(drivesModel.barcode, Tuning.F("drive.spare", 5f));
            if (spare == null)
            {
                // none of this kind standing by: any other drive lesson whose vehicle is
                foreach (var l in Lessons.Drives())
                {
                    var m = Driving.Of(l);
                    // Skips the lesson already tried; the first other drive lesson with a free
                    // vehicle replaces the chosen lesson.
                    var free = l != lesson ? FreeVehicle(m.barcode, Tuning.F("drive.spare", 5f)) : null;
                    if (free != null)
                    {
                        lesson = l;
                        drivesModel = m;
                        spare = free;
                        break;
                    }
                }
            }
            // with its own spawns allowed, one standing by that faces away from the way wanted is not taken
            if (BotManager.OwnSpawns && spare != null && driveFacing.sqrMagnitude > 0.01f)
            {
                // The vehicle's flat forward is multiplied by the model's forward before comparing
                // with driveFacing; a dot below 0.5 drops the spare so it spawns its own.
                if (Vector3.Dot(Flat(spare.transform.forward).normalized * drivesModel.forward, driveFacing) < 0.5f) spare = null;
            }
            // Without own spawns and no spare, it gives up and logs how far off the nearest free
            // one within 200 m is.
            if (spare == null && !BotManager.OwnSpawns)
            {
                driveFacing = Vector3.zero;
                var nearest = FreeVehicle(drivesModel.barcode, 200f);
                Lab.Event("driving: no " + lesson.name + " standing by within " + Tuning.F("drive.spare", 5f).ToString("0") + " m (nearest free one "
                    + (nearest == null ? "none" : Flat(nearest.transform.position - Feet).magnitude.ToString("0.0") + " m off") + "), and it may not bring one of its own");
                return false;
            }
            var facing = driveFacing;
            // driveFacing serves one request only and is cleared whether or not the drive starts.
            driveFacing = Vector3.zero;
            // Starts the take at the later of 0.5 s before seatAt and 3 s before driveFrom, never
            // below zero; for seatAt 2 and driveFrom 6 that is 3 s.
            float from = Mathf.Max(0f, Mathf.Max(drivesModel.seatAt - 0.5f, drivesModel.driveFrom - 3f));
            var offWay = spare == null ? DriveOffWay(goal) : Vector3.zero;
            // A wanted facing replaces the computed way only when the scan found room in some
            // direction.
            if (spare == null && facing.sqrMagnitude > 0.01f && offWay.sqrMagnitude > 0.01f) offWay = facing;
            if (spare == null && offWay.sqrMagnitude < 0.01f)
            {
                // Limits the no-room message to once every 20 s. The retry is still pushed 12
                // s out every time.
                if (Time.time - driveNoRoomSaid > 20f)
                {
                    driveNoRoomSaid = Time.time;
                    Lab.Event("driving: no room here for a " + lesson.name + ", not from here");
                }
                driveNextAt = Time.time + 12f;
                return false;
            }
            // Empty vehicles of the same kind within 7 m are cleared before spawning its own.
            if (spare == null) ClearEmptyVehicles(drivesModel.barcode, 7f);
            // If UseLesson refuses, none of the drive state below is set.
            if (!UseLesson(lesson, false, from, 0, null)) return false;
            var frame = FrameAt(lesson.take, from);
            cloneFrom = frame.pelvis;
            // cloneYaw is the turn between the recorded head's yaw in playspace and the bot's head
            // yaw, so the recording is turned to face the way the bot faces.
            cloneYaw = Mathf.DeltaAngle(Recorder.Yaw(frame.playspace * frame.head.rotation * Vector3.forward), Recorder.Yaw(head.forward));
            driveModel = drivesModel;
            driveMeant = true;
            driving = driveStopping = driveOut = false;
            driveGoal = goal;
            driveAfter = after;
            driveWhy = why;
            driveLiveSaid = false;
            // A route list and trail are kept only when following a transform.
            driveRoute = after != null ? new List<Vector3>() : null;
            driveRouteSpeed = null;
            driveRouteAt = 0;
            driveTrail = after != null;
            driveWaitSince = -1f;
            // The next drive is 4 s away in practice; otherwise drive.every (default 150 s) is
            // scaled by 0.7–1.5, giving 105–225 s.
            driveNextAt = Time.time + (DriveSkill.Practice ? 4f : Tuning.F("drive.every", 150f) * Random(0.7f, 1.5f));
            placeAhead = offWay;
            if (spare != null && drivesModel.sit != null)
                lessonThings[drivesModel.sit.barcode + "#" + Mathf.Max(0, Clone.ThingNumber(drivesModel.sit))] = spare;
            Lab.Event("driving: " + why + " (" + Flat(goal - Feet).magnitude.ToString("0") + " m), in "
                + (spare != null ? "the " + lesson.name + " standing by" : "a " + lesson.name + " of its own"));
            return true;
        }

        // the clearest way out to set a vehicle of its own down, leaning toward the first turn of the way to the goal;
        // zero when there is no room
        Vector3 DriveOffWay(Vector3 goal)
        {
            // Uses the physics rig's centre of pressure when there is one, otherwise Feet.
            var feet = rig.physicsRig != null && rig.physicsRig.centerOfPressure != null ? rig.physicsRig.centerOfPressure.position : Feet;
            var way = Flat(goal - feet);
            try
            {
                if (drivePath == null) drivePath = new NavMeshPath();
                // Snaps feet within 2 m and goal within 4 m to the navmesh; the first path corner
                // is used only if it is over 1 m off.
                if (NavMesh.SamplePosition(feet, out var start, 2f, -1) && NavMesh.SamplePosition(goal, out var end, 4f, -1)
                    && NavMesh.CalculatePath(start.position, end.position, -1, drivePath) && drivePath.status != NavMeshPathStatus.PathInvalid)
                {
                    var corners = (Vector3[])drivePath.corners;
                    if (corners != null && corners.Length >= 2 && Flat(corners[1] - feet).magnitude > 1f) way = Flat(corners[1] - feet);
                }
            }
            catch (Exception) { }
            // A goal right at the feet leaves no way, so the body facing is used instead.
            if (way.sqrMagnitude < 0.01f) way = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            way.Normalize();
            var eye = feet + Vector3.up * 0.6f;
            var best = Vector3.zero;
            float bestScore = float.MinValue;
            // Tries 16 directions, 22.5° apart, starting from the way.
            for (int i = 0; i < 16; i++)
            {
                var dir = Quaternion.Euler(0f, i * 22.5f, 0f) * way;
                float clear = 14f;
                foreach (var hit in Physics.SphereCastAll(eye, 0.45f, dir, 14f, -1, QueryTriggerInteraction.Ignore))
                {
                    // Ignores hits starting inside a collider, its own rig, and floor-like
                    // surfaces with normal y above 0.55.
                    if (hit.collider == null || hit.distance <= 0f || hit.collider.GetComponentInParent<RigManager>() == rig || hit.normal.y > 0.55f) continue;
                    clear = Mathf.Min(clear, hit.distance);
                }
                // A direction needs 4.2 m clear and ground within 2.5 m below a point 2.2 m out
                // and 1 m up.
                if (clear < 4.2f || !Physics.Raycast(feet + dir * 2.2f + Vector3.up * 1f, Vector3.down, 2.5f, -1, QueryTriggerInteraction.Ignore)) continue;
                // The score mixes clearance and alignment: straight ahead with 7 m clear scores
                // 0.5 + 0.8 = 1.3, above a fully clear sideways direction at 1.0.
                float score = clear / 14f + 0.8f * Vector3.Dot(dir, way);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = dir;
                }
            }
            return best;
        }

        // empty, unheld vehicles of this kind nearby go, unless by the player or another driving doppel
        void ClearEmptyVehicles(string barcode, float within)
        {
            try
            {
                var playerHead = BoneLib.Player.Head;
                // Vehicles have many colliders, so seen keeps each pooled vehicle to one check.
                var seen = new HashSet<IntPtr>();
                foreach (var col in Physics.OverlapSphere(Feet, within, -1, QueryTriggerInteraction.Ignore))
                {
                    var poolee = col != null ? col.GetComponentInParent<Poolee>() : null;
                    if (poolee == null || !seen.Add(poolee.Pointer) || poolee.SpawnableCrate == null || poolee.SpawnableCrate.Barcode.ID != barcode) continue;
                    bool taken = HeldByAnyone(poolee.transform, null);
                    foreach (var seat in poolee.GetComponentsInChildren<Seat>(true))
                        taken |= seat != null && seat.rigManager != null;
                    if (taken) continue;
                    // Vehicles within 4 m of the player's head are left alone.
                    if (playerHead != null && Flat(poolee.transform.position - playerHead.position).magnitude < 4f) continue;
                    // Vehicles within drive.theirs (default 5 m) of another driving bot are also
                    // left alone.
                    if (!AnotherDriverBy(poolee.transform.position, Tuning.F("drive.theirs", 5f))) poolee.Despawn();
                }
            }
            catch (Exception) { }
        }

        public bool DrivingLesson => InLesson && cloneLesson != null && cloneLesson.purpose == "drive";

        bool AnotherDriverBy(Vector3 at, float within)
        {
            foreach (var other in BotManager.All)
            {
                // Itself and dead bots are never counted.
                if (!ReferenceEquals(other, this) && !other.dead && other.DrivingLesson && Flat(other.Feet - at).magnitude < within) return true;
            }
            return false;
        }

        // the nearest upright vehicle of this kind that no one sits in, holds or is about to drive
        Poolee FreeVehicle(string barcode, float within)
        {
            if (string.IsNullOrEmpty(barcode)) return null;
            Poolee best = null;
            // bestFar starts at the search radius, so only vehicles strictly closer than it can
            // win.
            float bestFar = within;
            var seen = new HashSet<IntPtr>();
            foreach (var col in Physics.OverlapSphere(Feet, within, -1, QueryTriggerInteraction.Ignore))
            {
                var poolee = col != null ? col.GetComponentInParent<Poolee>() : null;
                if (poolee == null || !seen.Add(poolee.Pointer) || poolee.SpawnableCrate == null || poolee.SpawnableCrate.Barcode.ID != barcode) continue;
                bool taken = false;
                foreach (var seat in poolee.GetComponentsInChildren<Seat>(true))
                    taken |= seat != null && seat.rigManager != null;
                // Rejects vehicles with a seated rig, held, tipped over (up.y below 0.9), not its
                // to take, or with another driver within 2.5 m.
                if (taken || HeldByAnyone(poolee.transform, null) || poolee.transform.up.y < 0.9f || NotItsToTake(poolee) || AnotherDriverBy(poolee.transform.position, 2.5f)) continue;
                float far = Flat(poolee.transform.position - Feet).magnitude;
                if (far < bestFar)
                {
                    bestFar = far;
                    best = poolee;
                }
            }
            return best;
        }

        Pose DriveFrame(Seat seat)
        {
            // In-seat models use the seat's pose; otherwise the pelvis position turned to its flat
            // facing, falling back to the seat, with identity when the facing is nearly vertical.
            if (driveModel.inSeat) return Pose.Of(seat.transform);
            var pelvis = Pelvis();
            var facing = pelvis != null ? Flat(pelvis.rotation * Vector3.forward) : Flat(seat.transform.forward);
            return new Pose(pelvis != null ? pelvis.position : seat.transform.position,
                facing.sqrMagnitude > 0.001f ? Quaternion.LookRotation(facing.normalized, Vector3.up) : Quaternion.identity);
        }
    }
}
