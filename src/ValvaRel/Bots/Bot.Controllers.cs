/*
 * Turns the bot's planned pose, walk vector and button flags into the game rig's virtual headset
 * and controller state, and lets bots react to what the player does. Drive runs per bot per frame:
 * it checks the pose, eases the thumbstick, places the headset and both controllers relative to
 * the rig root, and writes each button as held, down and up by comparing with the value held
 * before. Place fills in finger curls from the shape of whatever the hand holds. NoteJumping
 * watches the rig's jump flag, ends jumps that never finish and fires the jump that AskJump
 * queued. WatchPlayer is static and shared by all bots; at most once per frame it turns a held
 * pointing gesture into a pointed place and hands a nearby grabbable thing to the closest free
 * bot, while Aware lets each bot look at that place or back at a staring player. Call plays voice
 * lines under a cooldown per kind and a shorter one shared by all kinds.
 */
using UnityEngine;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// <summary>
        /// Must be called regularly, since it finds the start of a jump by comparing the rig's jump
        /// flag with the value seen on the previous call.
        /// </summary>
        private void NoteJumping() {
            Il2CppSLZ.Marrow.RemapRig remap = rig.remapHeptaRig;
            bool jumping = remap != null && remap._jumping;
            // Only the false-to-true change counts, so jumpedAt holds the start of the current
            // jump and a jump clip is picked once for it.
            if (jumping && !wasJumping)
            {
                jumpedAt = Time.time;
                jumpClip = MoveSlots.Pick(MoveSlots.Kind.Jump, null, avatarCode);
            }
            // Stored on every call, so the next call can see the next rising edge.
            wasJumping = jumping;
            try {
                // A jump counts as stuck once the flag has stayed on longer than jump.longest, 1.6
                // s by default, counted from the rising edge; climbing and lessons are left alone.
                if (jumping && remap != null && Time.time - jumpedAt > Tuning.F("jump.longest", 1.6f) && !climbing && !InLesson)
                {
                    Rigidbody pelvis = Pelvis();
                    // Cleared only when the pelvis barely moves vertically (under 0.6 m/s) and the
                    // feet report ground, so a real long fall keeps its flag; for example, 2 s
                    // after takeoff, standing still at 0.1 m/s, the jump is ended.
                    if (pelvis != null && Mathf.Abs(pelvis.velocity.y) < 0.6f
                        && rig.physicsRig.centerOfPressure != null && FeetOnGround())
                    {
                        // Resets the rig's jump flag, cycle, flight time and traversal state, and
                        // also wasJumping, so the next true reading counts as a new jump.
                        remap._jumping = false;
                        remap._jumpCycle = 0f;
                        remap._timeOfFlight = 0f;
                        if (remap.travState != default(Il2CppSLZ.Marrow.RemapRig.TraversalState))
                            remap.travState = default(Il2CppSLZ.Marrow.RemapRig.TraversalState);
                        wasJumping = false;
                        jumpsCleared++;
                        // jumpsCleared counts every clear, but the log line appears at most once
                        // every 5 s.
                        if (Time.time - jumpClearSaidAt > 5f)
                        {
                            jumpClearSaidAt = Time.time;
                            Lab.Event("legs: a jump that never ended (" + (Time.time - jumpedAt).ToString("0.0")
                                + " s, feet on the ground): ended, " + jumpsCleared.ToString() + " so far");
                        }
                    }
                }
            }
            catch (System.Exception) { }
            // jumpDue is -1 while nothing is queued; it is set back to -1 before the jump so the
            // request fires once, and the request is dropped if the last jump began under 0.3 s
            // ago or the rig is already jumping.
            if (jumpDue > 0f && Time.time >= jumpDue)
            {
                jumpDue = -1f;
                if (Time.time - jumpedAt > 0.3f && remap != null && !remap._jumping)
                    remap.Jump();
            }
        }

        /// <summary>
        /// Plays an effort call and queues a jump 0.12 s ahead; asking again before it fires does
        /// not move the time, because jumpDue is only set while negative, and NoteJumping carries
        /// it out.
        /// </summary>
        private void AskJump() {
            Call("effort");
            if (jumpDue < 0f)
                jumpDue = Time.time + 0.12f;
        }

        /// <summary>
        /// Starts from a copy of from, so any Frame field not listed keeps from's value; the listed
        /// positions, heights and grips are lerped and rotations slerped, and Unity clamps t to
        /// 0..1, so t = 0.5 gives a height of 1.5 between 1 and 2.
        /// </summary>
        internal static Frame Blend(Frame from, Frame to, float t) {
            Frame mixed = from;
            mixed.height = Mathf.Lerp(from.height, to.height, t);
            mixed.head = Quaternion.Slerp(from.head, to.head, t);
            mixed.leftPos = Vector3.Lerp(from.leftPos, to.leftPos, t);
            mixed.rightPos = Vector3.Lerp(from.rightPos, to.rightPos, t);
            mixed.leftRot = Quaternion.Slerp(from.leftRot, to.leftRot, t);
            mixed.rightRot = Quaternion.Slerp(from.rightRot, to.rightRot, t);
            mixed.leftGrip = Mathf.Lerp(from.leftGrip, to.leftGrip, t);
            mixed.rightGrip = Mathf.Lerp(from.rightGrip, to.rightGrip, t);
            return mixed;
        }

        /// <summary>
        /// Counts calls and records the frame even on early returns; Exact mode takes its own path
        /// unless dead, and a dead or downed bot writes nothing and is counted in driveStops.
        /// </summary>
        public void Drive() {
            driveCalls++;
            LastDriveFrame = Time.frameCount;
            if (mode == Bot.Mode.Exact && !dead)
            {
                ExactDrive();
                return;
            }
            if (dead || down)
            {
                driveStops++;
                return;
            }
            // The sit, hands-up and kneel adjustments run before the check below, so a non-number
            // they produce is caught too.
            SitPose(Time.time);
            HandsUpPose();
            KneelPose();
            Transform root = controls.vrRoot;
            Transform headset = controls.headset;
            // Without a root or headset nothing can be placed, so the frame is skipped.
            if (root == null || headset == null)
                return;
            // Any NaN or infinite value, or a rotation whose length is near zero, replaces the
            // whole pose with a standing one; a climb is stopped first, and the log is
            // rate-limited to once every 5 s.
            if (Bad(pose.height) || Bad(pose.leftPos) || Bad(pose.rightPos) || Bad(pose.head) || Bad(pose.leftRot) || Bad(pose.rightRot))
            {
                if (Time.time - badSaidAt > 5f)
                {
                    badSaidAt = Time.time;
                    Lab.Event("bad pose (not numbers) in " + mode.ToString() + (climbing ? ", climbing" : "") + ": stood up again");
                }
                if (climbing)
                    StopClimb("its pose went bad");
                pose = Standing(Time.time, 0f, 0f, 0f);
            }
            // Puppet and Clone modes use their own drivers, but only after the pose check above.
            if (Puppet)
            {
                NetDrive();
                return;
            }
            if (mode == Bot.Mode.Clone)
            {
                CloneDrive();
                return;
            }
            rig.remapHeptaRig.inWeight = 1f;
            // Walk is scaled by the personality's pace unless running, then clamped to length 1,
            // the stick's full range.
            Vector2 wanted = Vector2.ClampMagnitude(running ? walk : walk * personality.pace, 1f);
            if (mode == Bot.Mode.Copy || mode == Bot.Mode.Replay)
            {
                // Copy and Replay follow the wanted stick almost at once: at 30 units per second,
                // going from 0 to 1 takes about 0.033 s.
                stick = Vector2.MoveTowards(stick, wanted, 30f * Time.deltaTime);
            }
            else
            {
                // Other modes ease length and direction separately: length grows at 1/StartTime
                // and shrinks at 1/StopTime per second, each time being at least 0.1 s, and
                // direction turns at most move.swing degrees per second.
                float current = stick.magnitude;
                float target = wanted.magnitude;
                float rate = target > current
                    ? 1f / Mathf.Max(0.1f, MotionLibrary.StartTime)
                    : 1f / Mathf.Max(0.1f, MotionLibrary.StopTime);
                // For example, with StartTime 0.5 the rate is 2 per second; at 60 fps the length
                // grows by about 0.033 a frame and reaches 1 after 0.5 s.
                float length = Mathf.MoveTowards(current, target, rate * Time.deltaTime);
                // The target direction falls back to the current stick direction, then to straight
                // ahead, so neither division here or below is by a length near zero.
                Vector2 toward = target > 0.01f ? wanted / target : current > 0.01f ? stick / current : Vector2.up;
                Vector2 from = current > 0.01f ? stick / current : toward;
                float swing = Tuning.F("move.swing", 360f) * Time.deltaTime;
                // With the default 360 degrees per second at 60 fps, the stick turns at most about
                // 6 degrees a frame, so a 90 degree change takes about 15 frames.
                float turn = Mathf.Clamp(Vector2.SignedAngle(from, toward), -swing, swing);
                // SignedAngle is counterclockwise-positive and a z rotation turns the same way, so
                // the clamped angle moves from toward toward.
                Vector2 turned = Quaternion.Euler(0f, 0f, turn) * (Vector3)from;
                stick = turned.normalized * length;
            }
            // Leftover stick shorter than 0.02 is zeroed, but only when no walk is asked for, so a
            // slow start is not cut off.
            if (stick.sqrMagnitude < 0.0004f && walk == Vector2.zero)
                stick = Vector2.zero;
            // Copy and Replay send the stick unchanged; the other modes pass it through ForItsHead
            // before the game sees it.
            gameStick = mode == Bot.Mode.Copy || mode == Bot.Mode.Replay ? stick : ForItsHead(stick);
            if (controls.leftController != null)
                controls.leftController._thumbstickAxis = gameStick;
            controls._axisPrimary = gameStick;
            controls._axisPrimaryDirty = stick != Vector2.zero;
            // KeepPortalTurn runs before the root is set to the body yaw and NotePortalTurn right
            // after, so this order has to stay.
            KeepPortalTurn(root);
            Quaternion body = Quaternion.Euler(0f, bodyYaw, 0f);
            root.rotation = body;
            NotePortalTurn(root);
            // The headset sits pose.height plus posture above the root, turned by the body yaw and
            // the normalized head rotation; KeepHeadDown may then lower it.
            headset.SetPositionAndRotation(root.TransformPoint(new Vector3(0f, pose.height + personality.posture, 0f)), body * Norm(pose.head));
            KeepHeadDown(root, headset);
            Place(controls.leftController, root, body, pose.leftPos, pose.leftRot, pose.leftGrip);
            Place(controls.rightController, root, body, pose.rightPos, pose.rightRot, pose.rightGrip);
            // For each button, Down is true only on the frame the flag turns on and Up only on the
            // frame it turns off, so the old held value must be read before it is overwritten.
            bool was = controls._secondaryAButton;
            controls._secondaryAButtonDown = jump && !was;
            controls._secondaryAButtonUp = !jump && was;
            controls._secondaryAButton = jump;
            was = controls._primaryAButton;
            controls._primaryAButtonDown = otherA && !was;
            controls._primaryAButtonUp = !otherA && was;
            controls._primaryAButton = otherA;
            was = controls._primaryStick;
            controls._primaryStickDown = primaryClick && !was;
            controls._primaryStickUp = !primaryClick && was;
            controls._primaryStick = primaryClick;
            // The left controller's own thumbstick click mirrors primaryClick as well, with its
            // own down and up edges.
            Il2CppSLZ.Marrow.BaseController leftController = controls.leftController;
            if (leftController != null)
            {
                bool held = leftController._thumbstick;
                leftController._thumbstickDown = primaryClick && !held;
                leftController._thumbstickUp = !primaryClick && held;
                leftController._thumbstick = primaryClick;
            }
            was = controls._secondaryStick;
            controls._secondaryStickDown = secondaryClick && !was;
            controls._secondaryStickUp = !secondaryClick && was;
            controls._secondaryStick = secondaryClick;
            // While crouching, the crouch target and feet offset are written every frame;
            // crouchReset then zeroes them once and clears itself.
            if (crouching)
            {
                rig.remapHeptaRig._crouchTarget = crouch;
                rig.remapHeptaRig._feetOffset = feet;
                return;
            }
            if (crouchReset)
            {
                crouchReset = false;
                rig.remapHeptaRig._crouchTarget = 0f;
                rig.remapHeptaRig._feetOffset = 0f;
            }
        }

        /// <summary>
        /// Looks first at the attached receiver cast to a Grip, then at a Grip on the attached
        /// object; returns null when neither gives one or a lookup throws.
        /// </summary>
        private static Il2CppSLZ.Marrow.Grip HeldGrip(Il2CppSLZ.Marrow.Hand hand) {
            try {
                Il2CppSLZ.Marrow.Grip grip = hand.AttachedReceiver != null ? hand.AttachedReceiver.TryCast<Il2CppSLZ.Marrow.Grip>() : null;
                if (grip is null)
                    grip = hand.m_CurrentAttachedGO != null ? hand.m_CurrentAttachedGO.GetComponent<Il2CppSLZ.Marrow.Grip>() : null;
                return grip;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Poses one controller in the root's space, then writes its finger curls, grip value and
        /// trigger; a null controller is skipped.
        /// </summary>
        private void Place(Il2CppSLZ.Marrow.BaseController controller, Transform root, Quaternion body, Vector3 at, Quaternion turn, float grip) {
            if (controller == null)
                return;
            controller.transform.SetPositionAndRotation(root.TransformPoint(at), body * Norm(turn));
            // A non-negative curl overrides the pose's grip for every finger; otherwise the grip
            // is clamped to 0..1.
            float closed = curl >= 0f ? curl : Mathf.Clamp01(grip);
            Il2CppSLZ.Marrow.Hand hand = controller == controls.leftController ? LeftHand : RightHand;
            bool left = controller == controls.leftController;
            float[] shape = null;
            float fit = -1f;
            // fit 1 when the hand holds something, so the fingers take the held grip's shape; the
            // left hand within 0.1 s of frontClosingAt with a support uses frontClosing as a
            // partial fit; otherwise fit stays -1 and all five fingers equal closed.
            if (hand != null && hand.m_CurrentAttachedGO != null)
            {
                fit = 1f;
                shape = GripBook.FingersOn(HeldGrip(hand), left);
            }
            else if (left && Time.time - frontClosingAt < 0.1f && support != null)
            {
                fit = frontClosing;
                shape = GripBook.FingersOn(support, true);
            }
            float[] fingers = new float[] { closed, closed, closed, closed, closed };
            if (fit >= 0f)
            {
                // Each finger moves from closed toward its shape by fit, for example closed 0.2,
                // shape 0.8 and fit 0.5 give 0.5; a null shape pulls toward 1.
                for (int i = 0; i < 5; i++)
                    fingers[i] = Mathf.Lerp(closed, shape != null ? shape[i] : 1f, fit);
            }
            controller._processedIndex = fingers[0];
            controller._processedMiddle = fingers[1];
            controller._processedRing = fingers[2];
            controller._processedPinky = fingers[3];
            controller._processedThumb = fingers[4];
            // The solved grip stays 0.01 below the game's grab threshold, whatever closed is,
            // except on an empty left hand while FrontLetGrab is set, where it is 1.
            controller._solvedGrip = left && FrontLetGrab && hand != null && hand.m_CurrentAttachedGO == null
                ? 1f
                : Mathf.Min(closed, Il2CppSLZ.Marrow.OpenController.grabThreshold - 0.01f);
            // Only the right controller gets the trigger, which counts as pressed above 0.5, with
            // its own edges; only the right controller calls PutPresses.
            float pull = controller == controls.rightController ? trigger : 0f;
            bool was = controller._primaryInteractionButton;
            bool pressed = pull > 0.5f;
            controller._primaryAxis = pull;
            controller._primaryInteractionButtonDown = pressed && !was;
            controller._primaryInteractionButtonUp = !pressed && was;
            controller._primaryInteractionButton = pressed;
            if (controller == controls.rightController)
                PutPresses(controller);
        }

        /// <summary>
        /// Caps the headset's height above the root at head.max (0.99) times the standing eye
        /// height, keeping x and z; for example, eyes at 1.6 m give a cap of 1.584 m.
        /// </summary>
        private void KeepHeadDown(Transform root, Transform headset) {
            float most = StandingEyes() * Tuning.F("head.max", 0.99f);
            // A cap of 0.3 m or less is not used at all.
            if (most <= 0.3f)
                return;
            Vector3 at = headset.position;
            float up = at.y - root.position.y;
            if (up <= most)
                return;
            headset.position = new Vector3(at.x, root.position.y + most, at.z);
            // The log line is limited to once every 2 s.
            if (Time.time - headCutSaidAt > 2f)
            {
                headCutSaidAt = Time.time;
                Lab.Event("head limit: head was " + up.ToString("0.00") + " m up, kept at " + most.ToString("0.00") + " m (" + mode.ToString() + ")");
            }
        }

        /// <summary>
        /// True for NaN or either infinity.
        /// </summary>
        private static bool Bad(float v) {
            return float.IsNaN(v) || float.IsInfinity(v);
        }

        private static bool Bad(Vector3 v) {
            return Bad(v.x) || Bad(v.y) || Bad(v.z);
        }

        /// <summary>
        /// A rotation is also bad when its squared length is under 0.5, that is, its length is
        /// under about 0.707.
        /// </summary>
        private static bool Bad(Quaternion q) {
            return Bad(q.x) || Bad(q.y) || Bad(q.z) || Bad(q.w) || q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f;
        }

        /// <summary>
        /// Scales the rotation to unit length before it is multiplied into a world rotation; a
        /// length under 0.0001 gives the identity instead of dividing by almost zero.
        /// </summary>
        private static Quaternion Norm(Quaternion q) {
            float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (length < 0.0001f)
                return Quaternion.identity;
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        /// <summary>
        /// Drops height so distances and directions are measured on the horizontal plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Restores the rig's maxVelocity when walkMost was recorded; a bot holding its gun drops a
        /// new mag if reloading, lets go of the support hand and calls Pull(false), and any other
        /// bot stops playing.
        /// </summary>
        public void Detach() {
            DropStowed();
            try {
                if (walkMost > 0f && rig != null && rig.remapHeptaRig != null)
                    rig.remapHeptaRig.maxVelocity = walkMost;
            }
            catch (System.Exception) { }
            if (InLesson)
                ReleaseCloneHands();
            if (gun != null && Holding())
            {
                if (Reloading)
                    DropNewMag();
                LetGoOfSupport();
                Pull(false);
            }
            else
            {
                StopPlaying();
            }
            HideThought();
        }

        /// <summary>
        /// Each step that can throw is wrapped on its own, so one failure does not skip the rest;
        /// every grip under the rig, inactive ones included, is forced to detach before the rig
        /// object is destroyed.
        /// </summary>
        public void Remove() {
            HideThought();
            DropStowed();
            if (rig == null)
                return;
            try { StopPlaying(); }
            catch (System.Exception) { }
            foreach (Il2CppSLZ.Marrow.Grip grip in rig.GetComponentsInChildren<Il2CppSLZ.Marrow.Grip>(true))
            {
                try {
                    if (grip != null)
                        grip.ForceDetach();
                }
                catch (System.Exception) { }
            }
            UnityEngine.Object.Destroy(rig.gameObject);
        }

        /// <summary>
        /// Seconds since the player last moved more than 2.5 m horizontally from the stored spot.
        /// </summary>
        public static float YouStoodFor {
            get { return Time.time - youStoodSince; }
        }

        /// <summary>
        /// Static and shared by every bot; the frame check means only the first bot to call it in a
        /// frame does the work.
        /// </summary>
        private static void WatchPlayer(Transform you) {
            if (pointFrame == Time.frameCount)
                return;
            pointFrame = Time.frameCount;
            youFrame = Time.frameCount;
            try {
                // Small moves keep the old spot and time, so YouStoodFor keeps growing while the
                // player stays near it.
                if (Flat(you.position - youStoodAt).magnitude > 2.5f)
                {
                    youStoodAt = you.position;
                    youStoodSince = Time.time;
                }
                Il2CppSLZ.Marrow.OpenControllerRig controllerRig = BoneLib.Player.ControllerRig;
                Il2CppSLZ.Marrow.Hand[] hands = new Il2CppSLZ.Marrow.Hand[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand };
                Il2CppSLZ.Marrow.BaseController[] controllers = new Il2CppSLZ.Marrow.BaseController[] {
                    controllerRig != null ? controllerRig.leftController : null,
                    controllerRig != null ? controllerRig.rightController : null
                };
                bool found = false;
                Vector3 from = Vector3.zero;
                Vector3 dir = Vector3.zero;
                // The left hand is checked first, and the loop stops at the first hand found
                // pointing.
                for (int i = 0; i < 2 && !found; i++)
                {
                    Il2CppSLZ.Marrow.Hand hand = hands[i];
                    Il2CppSLZ.Marrow.BaseController controller = controllers[i];
                    // Hands that hold an object or a wall are not counted as pointing.
                    if (hand == null || controller == null || hand.m_CurrentAttachedGO != null || WallGrab.Holding(hand))
                        continue;
                    // Pointing means the index is mostly open (under 0.3) while middle and ring
                    // are curled (over 0.6), with the hand at least point.arm (0.45 m) from a
                    // shoulder taken as 0.22 m below the player's position.
                    bool pointing = controller._processedIndex < 0.3f && controller._processedMiddle > 0.6f && controller._processedRing > 0.6f;
                    Vector3 shoulder = you.position - Vector3.up * 0.22f;
                    Vector3 reach = hand.transform.position - shoulder;
                    if (pointing && !(reach.magnitude < Tuning.F("point.arm", 0.45f)))
                    {
                        found = true;
                        from = hand.transform.position;
                        dir = reach.normalized;
                    }
                }
                // Losing the gesture resets pointSince, so the hold must start over.
                if (!found)
                {
                    pointSince = -1f;
                    return;
                }
                if (pointSince < 0f)
                    pointSince = Time.time;
                // The point must be held for point.hold (0.6 s), and 2.5 s must pass since the
                // last one registered.
                if (Time.time - pointSince < Tuning.F("point.hold", 0.6f) || Time.time - pointedAt < 2.5f)
                    return;
                pointHas = false;
                // The ray starts 0.3 m out along the arm and reaches 45 m on all layers, ignoring
                // triggers; RaycastAll returns hits in no set order, so the nearest hit not on the
                // player's own rig is kept.
                foreach (RaycastHit hit in Physics.RaycastAll(from + dir * 0.3f, dir, 45f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null || hit.collider.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() == BoneLib.Player.RigManager)
                        continue;
                    if (pointHas && !((hit.point - from).magnitude < (pointPlace - from).magnitude))
                        continue;
                    pointPlace = hit.point;
                    pointHas = true;
                }
                if (!pointHas)
                {
                    // With no hit the pointed place falls 20 m along the ray.
                    pointPlace = from + dir * 20f;
                    pointHas = true;
                }
                // Each bot's Aware compares its own pointSeen with this time to react once per
                // point.
                pointedAt = Time.time;
                Lab.Event("you pointed (" + (pointPlace - you.position).magnitude.ToString("0") + " m off)");
                PointedThing(you);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Looks within point.thing (0.9 m) of the pointed place for the nearest grabbable body,
        /// measured to each collider's closest point; it must not be kinematic or part of a rig,
        /// must be no heavier than MaxMass, and must pass NotForBots, Tryable and have a grip.
        /// </summary>
        private static void PointedThing(Transform you) {
            try {
                Rigidbody thing = null;
                string thingA = "";
                string thingB = "";
                float nearest = Tuning.F("point.thing", 0.9f);
                foreach (Collider collider in Physics.OverlapSphere(pointPlace, nearest, -1, QueryTriggerInteraction.Ignore))
                {
                    Rigidbody body = collider != null ? collider.attachedRigidbody : null;
                    string first, second;
                    if (body == null || body.isKinematic || body.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null
                        || body.mass > MaxMass || NotForBots(body) || !Tryable(body, out first, out second) || GripOf(body) == null)
                        continue;
                    float distance = (collider.ClosestPoint(pointPlace) - pointPlace).magnitude;
                    if (distance < nearest)
                    {
                        nearest = distance;
                        thing = body;
                        thingA = first;
                        thingB = second;
                    }
                }
                if (thing == null)
                    return;
                Bot chosen = null;
                float closest = Tuning.F("point.thing.far", 40f);
                // Picks the free bot whose feet are nearest the thing's center of mass, within
                // point.thing.far (40 m); busy, dead, enemy or seated bots are skipped.
                foreach (Bot bot in BotManager.All)
                {
                    if (bot.dead || bot.enemy || bot.InLesson || bot.climbing || bot.Reloading
                        || bot.nearestSeen.transform != null || bot.brainTarget.transform != null || bot.rig.activeSeat != null)
                        continue;
                    float distance = (thing.worldCenterOfMass - bot.Feet).magnitude;
                    if (distance < closest)
                    {
                        closest = distance;
                        chosen = bot;
                    }
                }
                if (chosen == null)
                    return;
                // Lab.Who is switched to the chosen bot around TryPointedAt, so events it logs
                // carry that name, and then put back.
                string who = Lab.Who;
                Lab.Who = chosen.Name;
                chosen.TryPointedAt(thingA, thingB);
                // Setting pointSeen here keeps the chosen bot's Aware from also reacting to this
                // point.
                chosen.pointSeen = pointedAt;
                Lab.Who = who;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Each bot calls this; it runs WatchPlayer, which does its work at most once a frame, and
        /// then reacts to a new point and to being stared at.
        /// </summary>
        private void Aware(Transform you, Transform head) {
            if (you == null || head == null || enemy)
                return;
            WatchPlayer(you);
            Vector3 toYou = you.position - head.position;
            float distance = toYou.magnitude;
            // A bot is free when it has no seen or brain target, is not reloading, climbing or in
            // a lesson, and is not waving.
            bool free = nearestSeen.transform == null && brainTarget.transform == null && !Reloading && !climbing && !InLesson && Time.time >= waveUntil;
            // A point is new to this bot only within 1 s of being made, and pointSeen catches up
            // so the bot reacts once.
            if (pointedAt > pointSeen && Time.time - pointedAt < 1f)
            {
                pointSeen = pointedAt;
                // The bot only reacts within point.far (14 m) and with the player in sight.
                if (free && distance < Tuning.F("point.far", 14f)
                    && Targets.InSight(head.position, you.position, BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null, rig))
                {
                    Look(pointPlace, null, "where you pointed", Random(2.2f, 3.5f));
                    Lab.Event("looks where you pointed");
                    Vector3 ground;
                    // Only wandering bots, or brain bots exploring, playing or with no goal, and
                    // not playing now, may walk over, and only when ground is found under the
                    // pointed place.
                    if ((mode == Bot.Mode.Wander || mode == Bot.Mode.Brain && (goal == Bot.Goal.Explore || goal == default(Bot.Goal) || goal == Bot.Goal.Play))
                        && !Playing && Ground(pointPlace + Vector3.up * 0.5f, out ground))
                    {
                        // Beyond 3 m and with point.go (70%) chance, the bot plans to stand 1.2 m
                        // short of the spot along the line from its feet: ground 10 m east gives a
                        // stand 8.8 m east, snapped to ground if found there.
                        if (Flat(ground - Feet).magnitude > 3f && UnityEngine.Random.value < Tuning.F("point.go", 0.7f))
                        {
                            Vector3 short_ = ground - Flat(ground - Feet).normalized * 1.2f;
                            Vector3 stand;
                            planPlace = Ground(short_ + Vector3.up * 0.5f, out stand) ? stand : ground;
                            planLook = pointPlace;
                            planSight = Bot.Sight.Open;
                            planWhy = "going to see what you pointed at";
                            planPush = MotionLibrary.WalkPush;
                            planRun = false;
                            viaLeft = false;
                            onDetour = false;
                            detours = 0;
                            // The bot pauses to think for 1 to 1.8 s, then walks for up to 60 s
                            // with its path cleared.
                            thinking2 = true;
                            thinkUntil = Time.time + Random(1f, 1.8f);
                            act = Bot.Act.Go;
                            actUntil = Time.time + 60f;
                            planSince = Time.time;
                            pauseNext = Time.time + 30f;
                            nav.Clear();
                            Lab.Event("roam: " + planWhy + " (" + Flat(planPlace - Feet).magnitude.ToString("0") + " m)");
                        }
                    }
                }
            }
            // Staring means the player is within 9 m and the player's forward is within stare.cone
            // (9 degrees) of the direction to this bot's head.
            bool staring = distance < 9f && Vector3.Angle(you.forward, -toYou) < Tuning.F("stare.cone", 9f);
            // stareSince keeps the start of the current stare and is -1 when there is none.
            stareSince = staring ? (stareSince < 0f ? Time.time : stareSince) : -1f;
            // The bot looks back after a stare held stare.hold (1.3 s), at most once per
            // stare.every (14 s), and only with free hands.
            if (staring && free && Time.time - stareSince > Tuning.F("stare.hold", 1.3f) && Time.time - staredAt > Tuning.F("stare.every", 14f) && HandsFree)
            {
                staredAt = Time.time;
                Look(you.position, you, "you, looking at it", Random(1.8f, 3.2f));
            }
        }

        /// <summary>
        /// When a point 0.4 m below the head is in the player's line, the away direction is turned
        /// into the bot's own frame by undoing its body yaw and becomes the walk at walking push;
        /// playing anything but Shoot blocks this.
        /// </summary>
        private void AsideForYou(float dt) {
            if (enemy || climbing || InLesson || down || Playing && play != Bot.Play.Shoot)
                return;
            Transform head = Head;
            Vector3 away;
            if (head == null || !Tactics.InPlayersLine(head.position - Vector3.up * 0.4f, out away))
                return;
            Vector3 local = Quaternion.Euler(0f, -bodyYaw, 0f) * away;
            walk = new Vector2(local.x, local.z) * MotionLibrary.WalkPush;
        }

        /// <summary>
        /// Each kind has its own cooldown (spot 9 s, clear 12 s, effort 2.5 s, others 4 s), and any
        /// two calls are at least 0.8 s apart; bot.calls below 0.5 turns all calls off.
        /// </summary>
        private void Call(string what) {
            try {
                if (dead || Tuning.F("bot.calls", 1f) < 0.5f)
                    return;
                float every = what == "spot" ? 9f : what == "clear" ? 12f : what == "effort" ? 2.5f : 4f;
                float last;
                if (calledAt.TryGetValue(what, out last) && Time.time - last < every)
                    return;
                if (Time.time - voiceAt < 0.8f)
                    return;
                Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
                Transform head = Head;
                if (avatar == null || head == null)
                    return;
                // Heave uses big effort when the avatar has those clips and small effort
                // otherwise; any kind not named here plays recovery.
                Il2CppSLZ.Data.AudioVarianceData sounds = what == "spot" ? avatar.agro
                    : what == "clear" ? avatar.unAgro
                    : what == "effort" ? avatar.smallEffort
                    : what == "heave" ? (Clips(avatar.bigEffort) > 0 ? avatar.bigEffort : avatar.smallEffort)
                    : avatar.recovery;
                // Avatars without clips fall back to the head's built-in sounds, except spotting
                // and all clear, which then stay silent.
                if (Clips(sounds) == 0)
                {
                    // The head's sounds play the recovery vocal for "up" and the jump effort for
                    // every other kind.
                    Il2CppSLZ.Marrow.HeadSFX sfx = what == "spot" || what == "clear" ? null : rig.GetComponentInChildren<Il2CppSLZ.Marrow.HeadSFX>(true);
                    if (sfx == null)
                        return;
                    // Cooldown times are set only when a sound is actually played.
                    calledAt[what] = Time.time;
                    voiceAt = Time.time;
                    if (what == "up")
                        sfx.RecoveryVocal();
                    else
                        sfx.JumpEffort();
                    return;
                }
                calledAt[what] = Time.time;
                voiceAt = Time.time;
                // Plays the chosen set at the head's position with volume bot.voice, 0.9 by
                // default.
                Il2CppSLZ.Marrow.Audio.Audio3dManager.PlayAtPoint(sounds.audioClips, head.position, Il2CppSLZ.Marrow.Audio.Audio3dManager.hardInteraction,
                    Tuning.F("bot.voice", 0.9f), 1f, new Il2CppSystem.Nullable<float>(0.06f), new Il2CppSystem.Nullable<float>(1f), new Il2CppSystem.Nullable<float>(1f));
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Logs how many clips the avatar has for each kind; with a non-empty kind it clears every
        /// cooldown, sets the last voice well in the past and plays that call at once.
        /// </summary>
        public void LabVoice(string what) {
            Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
            if (avatar == null)
                return;
            Lab.Event("voice: " + avatar.name + " has " + Clips(avatar.agro).ToString() + " for spotting, "
                + Clips(avatar.unAgro).ToString() + " for all clear, " + Clips(avatar.smallEffort).ToString() + " small effort, "
                + Clips(avatar.bigEffort).ToString() + " big effort, " + Clips(avatar.recovery).ToString() + " recovery, "
                + Clips(avatar.spawn).ToString() + " spawn");
            if (what.Length > 0)
            {
                calledAt.Clear();
                voiceAt = -10f;
                Call(what);
            }
        }

        private bool Armed {
            get { return gun != null && Holding(); }
        }

        /// <summary>
        /// Adds to goalReward by event; for example, a kill adds 1 and a close call takes away 0.5,
        /// and unknown events change nothing.
        /// </summary>
        private void Feel(string what) {
            switch (what)
            {
                case "kill": goalReward++; break;
                case "prop": goalReward += 0.15f; break;
                case "armed": goalReward += 0.4f; break;
                case "reloaded": goalReward += 0.15f; break;
                case "found": goalReward += 0.4f; break;
                case "new place": goalReward += 0.08f; break;
                case "caught up": goalReward += 0.15f; break;
                case "in cover": goalReward += 0.3f; break;
                case "close call": goalReward -= 0.5f; break;
                case "in the way": goalReward -= 0.2f; break;
            }
        }
    }
}
