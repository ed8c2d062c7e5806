/*
 * Runs a bot's everyday acts and replays recorded lessons on its body. Life is the per-frame
 * driver: it picks a new act once actUntil passes and steers walking, sitting, looking and lesson
 * use, while ActLabel turns the same state into a short sentence. A lesson replays a recorded take
 * placed in the world by an anchor pair and a yaw (LessonPlace, LessonTurn). While it runs,
 * LessonLoop, WallHands, LessonPortalTurns and the hold-keeping methods adjust it by shifting
 * cloneStart, re-anchoring and pinning hands. EndLesson and LeaveClone undo a lesson, and
 * MaybeLesson, BeginLessonAct and LessonAct schedule and start the next one.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// One bot, built out of a body you already own.
    /// </summary>
    public partial class Bot
    {
        /// <summary>What it is doing right now, in a sentence for whoever is asking it.</summary>
        string ActLabel()
        {
            // The order of these checks sets which label wins, so a bot that is climbing says
            // "climbing up" even while act is Sprint, and playing outranks waving and fidgeting.
            if (climbing) return "climbing up";
            // While playing, Shoot gets its own label; otherwise the label depends on whether it
            // is tinkering, and only then is tinkerName used.
            if (Playing) return play == Play.Shoot ? "shooting practice"
                : !tinkering ? "playing with something" : "trying out the " + tinkerName;
            if (Time.time < waveUntil) return "waving";
            if (fid != Fid.None) return FidgetLabel();
            switch (act)
            {
                case Act.Idle: return "looking around";
                case Act.Sit: return "sitting down for a rest";
                case Act.Stroll: return "strolling";
                case Act.Jog: return "jogging";
                case Act.Sprint: return "sprinting";
                case Act.Climb: return "going up high";
                case Act.Visit: return "coming to see you";
                case Act.Explore: return "exploring somewhere new";
                // For Go, thinking2 puts "thinking... " in front of the plan's reason, and while
                // pauseUntil is still ahead it reports stopping instead of the reason.
                case Act.Go: return thinking2 ? "thinking... " + planWhy
                    : Time.time < pauseUntil ? "stopping to look" : planWhy;
                // Use with no lesson picked, and any act not listed here, both give an empty
                // string.
                case Act.Use: return lessonNext == null ? "" : "going to use the " + lessonNext.name;
            }
            return "";
        }
        void Life(Transform you, Transform head, float dt)
        {
            // The cell under the feet is recorded on every call, whether or not the bot moves this
            // frame.
            visited.Add(Cell(Feet));
            if (Playing)
            {
                running = false;
                // PlayStep returning false means the play is over, and the bot idles for 1.5 to 4
                // seconds.
                if (!PlayStep(you, head, dt)) Idle(Random(1.5f, 4f));
                return;
            }

            // A new act is chosen only when the current one's time is up, and never mid-climb, so
            // NextAct cannot cut into a climb.
            if (!climbing && Time.time >= actUntil) NextAct(you);
            // Go is driven entirely by GoStep and skips the switch below.
            if (act == Act.Go) { GoStep(you, head, dt); return; }
            switch (act)
            {
                case Act.Idle:
                    walk = Vector2.zero;
                    LookAbout(you, head, dt);
                    break;
                case Act.Use:
                    headYaw = 0f;
                    LessonAct(dt);
                    break;
                case Act.Sit:
                    walk = Vector2.zero; running = false;
                    SitFrame();
                    LookAbout(you, head, dt);
                    break;
                case Act.Tinker:
                    walk = Vector2.zero;
                    // Tinkering with nothing pending falls back to a short idle of 1 to 3 seconds.
                    if (!TinkerPending()) Idle(Random(1f, 3f));
                    break;
                default:
                    headYaw = 0f;
                    // Any moving act needs a nav goal; without one, and when not climbing, it
                    // gives up and idles.
                    if (!nav.HasGoal && !climbing) { Idle(Random(1f, 3f)); break; }
                    // Running is only for Sprint, or for Explore when personality.energy is above
                    // 1.1.
                    running = act == Act.Sprint || (act == Act.Explore && personality.energy > 1.1f);
                    // The push is RunPush when running, the "life.stroll" tuning (0.45 by default)
                    // for Stroll, and WalkPush for everything else.
                    float want = running ? MotionLibrary.RunPush
                        : act == Act.Stroll ? Tuning.F("life.stroll", 0.45f) : MotionLibrary.WalkPush;
                    // Visit stops at FollowDistance plus 0.5 m and other acts at 0.8 m; the act
                    // also ends once nav has reported being stuck three or more times.
                    if (Travel(want, act == Act.Visit ? BotManager.FollowDistance + 0.5f : 0.8f, dt) || nav.StuckCount >= 3)
                    {
                        running = false;
                        nav.Clear();
                        if (act == Act.Climb) Lab.Event("life: up high");
                        // After a climb it rests up high for 4 to 10 seconds; other acts idle for
                        // 1.5 to 5 seconds scaled by calm, so a calm of 2 gives 3 to 10 seconds.
                        Idle(act == Act.Climb ? Random(4f, 10f) : Random(1.5f, 5f) * personality.calm);
                    }
                    break;
            }
        }

        /// <summary>
        /// Because Life calls NextAct once Time.time reaches actUntil, seconds is exactly how long
        /// the bot stays idle before it chooses something else.
        /// </summary>
        void Idle(float seconds)
        {
            act = Act.Idle;
            actUntil = Time.time + seconds;
            walk = Vector2.zero; running = false;
        }

        void LookAbout(Transform you, Transform head, float dt)
        {
            // Somebody near looks at you by turning the head only
            bool nearYou = you != null && head != null && Flat(you.position - head.position).magnitude < 6f;
            // Near means within 6 m on the flat, measured from head to you.
            if (nearYou)
            {
                float g = Watch(you, head, dt, 90f);
                // The head is eased toward the Watch angle, clamped to ±60°, at up to 120° per
                // second, which is about 2° per frame at 60 fps.
                headYaw = Mathf.MoveTowards(headYaw, Mathf.Clamp(g, -60f, 60f), 120f * dt);
                return;
            }
            // a slow sweep of the head each way, with a second little one over the top
            float t = Time.time - born;
            // The two sines have periods of about 12.6 s and 37 s, so the sweep never repeats
            // quickly and stays within ±65°; measuring from born gives each bot its own phase.
            headYaw = Mathf.Sin(t * 0.5f) * 45f + Mathf.Sin(t * 0.17f) * 20f;
        }

        /// <summary>
        /// Playback time is Time.time minus cloneStart, so moving cloneStart earlier jumps the take
        /// forward and moving it later rewinds it.
        /// </summary>
        void LessonLoop()
        {
            if (cloneLesson == null) return;
            float t = Time.time - cloneStart;
            Rigidbody pelvis = Pelvis();
            // These height checks run only for a purposeful climb lesson whose top is known;
            // lessonTopY still at float.MinValue means no top has been set.
            if (lessonPurposeful && lessonTopY > float.MinValue && cloneLesson.purpose == "climb"
                && rig.physicsRig.centerOfPressure != null && pelvis != null)
            {
                // y is the height of the centre of pressure, which is used here as the height of
                // the feet.
                float y = rig.physicsRig.centerOfPressure.position.y;
                // On a wall, once past riseAt and no more than wall.finish (1.55 m) but more than
                // 0.3 m below the top, the take is dropped and it climbs on its own; for example,
                // a top at 2.0 m with feet at 0.8 m gives a gap of 1.2 m, which is in range.
                if (cloneLesson.item == "wall" && t > cloneLesson.riseAt
                    && lessonTopY - y <= Tuning.F("wall.finish", 1.55f) && lessonTopY - y > 0.3f)
                {
                    FinishOverEdge();
                    return;
                }
                // When feet plus overRise already reach 0.1 m above the top between riseAt and 0.2
                // s before topAt, the rest of the rise is skipped.
                if (t > cloneLesson.riseAt && t < cloneLesson.topAt - 0.2f && y + cloneLesson.overRise >= lessonTopY + 0.1f)
                {
                    // already high enough: skip on to the part of the take where it goes over the top
                    cloneStart -= cloneLesson.topAt - t;
                    // The take's pelvis at topAt is anchored to the pelvis's current position, so
                    // LessonPlace places the following frames from where the body really is.
                    LessonFromHere(FrameAt(cloneTake, cloneLesson.topAt).pelvis, pelvis.position);
                    // The frame, driven and turn cursors are reset so playback finds its frames
                    // afresh after the jump in time.
                    lessonLoops = 0;
                    cloneFrame = 0;
                    cloneDriven = -1;
                    lessonTurnsSeen = 0;
                    cloneEvent = 0;
                    while (cloneEvent < cloneTake.events.Count && cloneTake.events[cloneEvent].t < cloneLesson.topAt) cloneEvent++;
                    // The last driven head and hand poses, with the time, are kept as the seam
                    // where the jump happened.
                    seamHead = lastHeadPose;
                    seamLeft = lastLeftPose;
                    seamRight = lastRightPose;
                    lessonSeamAt = Time.time;
                    Lab.Event("lesson: at the top of its wall, on to getting over it");
                    return;
                }
                // In the half second after loopTo, it asks for one more pass while feet plus
                // afterLoop are still more than 0.15 m below the top and fewer than 60 passes are
                // done; otherwise it asks for none.
                if (cloneLesson.loopRise > 0.2f && t >= cloneLesson.loopTo && t < cloneLesson.loopTo + 0.5f)
                    lessonLoops = y + cloneLesson.afterLoop < lessonTopY - 0.15f && lessonLoopsDone < 60 ? 1 : 0;
            }
            // Looping needs a requested pass and a take stretch that gains height, and it waits
            // until t reaches loopTo.
            if (lessonLoops <= 0 || cloneLesson.loopRise <= 0f) return;
            if (t < cloneLesson.loopTo) return;

            // back to the start of the stretch that gains height, to do it once more
            lessonLoops--;
            lessonLoopsDone++;
            // Adding loopTo - loopFrom to cloneStart sends t back to loopFrom; with loopFrom 2 s
            // and loopTo 4 s, a t of 4.02 becomes 2.02.
            cloneStart += cloneLesson.loopTo - cloneLesson.loopFrom;
            Rigidbody again = Pelvis();
            // It is re-anchored at the current pelvis, so the repeated stretch starts from the
            // height already gained instead of from the ground.
            if (again != null) LessonFromHere(FrameAt(cloneTake, cloneLesson.loopFrom).pelvis, again.position);
            cloneEvent = 0;
            while (cloneEvent < cloneTake.events.Count && cloneTake.events[cloneEvent].t < cloneLesson.loopFrom) cloneEvent++;
            cloneFrame = 0;
            cloneDriven = -1;
            lessonTurnsSeen = 0;
            seamHead = lastHeadPose;
            seamLeft = lastLeftPose;
            seamRight = lastRightPose;
            lessonSeamAt = Time.time;
            Lab.Event("lesson: that stretch again (" + lessonLoops + " more to go)");
        }

        /// <summary>
        /// While a purposeful wall lesson is on, each hand marked as held is fixed at a pin on the
        /// wall face and moved there every call.
        /// </summary>
        void WallHands()
        {
            if (cloneLesson == null || cloneLesson.item != "wall" || !lessonPurposeful || lessonTopY == float.MinValue)
            {
                // Outside such a lesson both holds are cleared, so no stale pin carries over to
                // the next lesson.
                wallHeld[0] = wallHeld[1] = false;
                return;
            }
            Transform headset = controls.headset;
            // stand lies tool.climb.stand (0.45 m) in from the wall's foot, along the wall's
            // inward direction.
            Vector3 stand = lessonWallFoot + lessonWallIn * Tuning.F("tool.climb.stand", 0.45f);
            BaseController[] ctls = { controls.leftController, controls.rightController };
            for (int i = 0; i < 2; i++)
            {
                if (!wallHeld[i] || ctls[i] == null) continue;
                Transform hand = ctls[i].transform;
                // The pin is worked out once per hold: the hand is moved along the inward
                // direction to wall.off (0.06 m) short of the plane through stand; for example, a
                // hand 0.2 m past that plane moves back 0.26 m.
                if (!wallPinned[i])
                {
                    Vector3 at = hand.position;
                    at -= lessonWallIn * (Vector3.Dot(at - stand, lessonWallIn) + Tuning.F("wall.off", 0.06f));
                    // The pin is kept at least 0.03 m below the top, so a hand never holds above
                    // the edge.
                    at.y = Mathf.Min(at.y, lessonTopY - 0.03f);
                    wallPin[i] = at;
                    wallPinned[i] = true;
                }
                // A hold is let go once its pin is more than wall.arm (0.85 m) from the headset
                // and also more than 0.3 m below it, as when the body has climbed past it.
                if (headset != null && (wallPin[i] - headset.position).magnitude > Tuning.F("wall.arm", 0.85f)
                    && wallPin[i].y < headset.position.y - 0.3f)
                {
                    wallHeld[i] = false;
                    continue;
                }
                if (!Bad(wallPin[i])) hand.position = wallPin[i];
            }
        }

        /// <summary>
        /// Hands over from the recorded take to the bot's own climbing: the climb is aimed at the
        /// edge straight above the stand point and set to start hanging from the current feet
        /// position.
        /// </summary>
        void FinishOverEdge()
        {
            // Feet height and the head and hand poses are read before EndLesson, which changes the
            // mode and sets pose back to standing.
            Vector3 feetAt = rig.physicsRig.centerOfPressure.position;
            float height = lessonTopY - feetAt.y;
            Vector3 into = lessonWallIn;
            Vector3 stand = lessonWallFoot + into * Tuning.F("tool.climb.stand", 0.45f);
            // The edge has the stand point's x and z at the top's height.
            Vector3 edge = new Vector3(stand.x, lessonTopY, stand.z);
            // Without a head, a pose at the edge facing into the wall is used, and missing hands
            // take the head's pose.
            Pose headPose = Head != null ? Pose.Of(Head) : new Pose(edge, Quaternion.LookRotation(into, Vector3.up));
            Pose leftPose = LeftHand != null ? Pose.Of(LeftHand.transform) : headPose;
            Pose rightPose = RightHand != null ? Pose.Of(RightHand.transform) : headPose;
            EndLesson("at the edge of its wall (" + height.ToString("0.0") + " m to the top): up onto it its own way");
            // This is set after EndLesson, so it replaces the 25 to 50 s gap that EndLesson gave
            // with 20 s.
            lessonDueAt = Time.time + 20f;
            nav.Clear();
            climbing = true;
            climbLifting = false;
            climbGliding = false;
            // The climb starts at phase 1, with a move chosen by ClimbMoves from the height still
            // to go and its timers set to zero.
            climbPhase = 1;
            climbEdge = edge;
            climbIn = into;
            climbHeight = height;
            climbFacing = Quaternion.LookRotation(into, Vector3.up);
            climbSince = Time.time;
            climbMove = ClimbMoves.Pick(height);
            climbLastEdge = edge;
            climbT = 0f;
            climbReach = 0f;
            climbWait = 0f;
            climbFrom = pose;
            climbStartHead = headPose;
            climbStartLeft = leftPose;
            climbStartRight = rightPose;
            bodyYaw = Recorder.Yaw(into);
            walk = Vector2.zero;
            // The climb starts hanging, with the feet position from before the hand-over recorded.
            climbHang = true;
            climbHangFeet = feetAt;
        }

        Rigidbody Pelvis()
        {
            // Returns null when the physics rig or its pelvis is missing; callers check before
            // use.
            if (rig.physicsRig == null || rig.physicsRig.m_pelvis == null) return null;
            return rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
        }

        Vector3 LessonPlace(Vector3 p)
        {
            if (cloneLesson == null) return p;
            // Take-space points are moved relative to cloneFrom, turned by cloneYaw about up, and
            // set down at cloneTo; with cloneFrom at the origin, cloneTo at (10,0,0) and yaw 90°,
            // the point (1,0,0) lands at (10,0,-1).
            return cloneTo + Quaternion.Euler(0f, cloneYaw, 0f) * (p - cloneFrom);
        }

        Quaternion LessonTurn(Quaternion q)
        {
            if (cloneLesson == null) return q;
            // Rotations get the same yaw but, unlike points, no shift.
            return Quaternion.Euler(0f, cloneYaw, 0f) * q;
        }

        // A sudden turn of the playspace in the take that came with a jump was the portal turning it,
        // so the lesson is turned back by as much; true when the next frame is such a turn.
        bool LessonPortalTurns()
        {
            List<Clone.Frame> frames = cloneTake.frames;
            bool turnsNext = false;
            // lessonTurnsSeen is a cursor, so each pair of frames up to the one after cloneFrame
            // is looked at only once across calls.
            for (int i = Mathf.Max(1, lessonTurnsSeen + 1); i <= cloneFrame + 1 && i < frames.Count; i++)
            {
                lessonTurnsSeen = i;
                float turn = Mathf.DeltaAngle(frames[i - 1].playspace.eulerAngles.y, frames[i].playspace.eulerAngles.y);
                // Turns under 12° between frames count as ordinary turning and are left alone.
                if (Mathf.Abs(turn) < 12f) continue;
                bool jumped = false;
                // A big turn counts as the portal's only when some recorded jump falls within 0.3
                // s of that frame.
                foreach (float at in lessonJumps) jumped |= Mathf.Abs(at - frames[i].t) < 0.3f;
                if (jumped)
                {
                    // Its turn is taken off cloneYaw to cancel it; playspace yaw going from 350°
                    // to 20° gives a DeltaAngle of 30, so cloneYaw drops by 30°.
                    cloneYaw -= turn;
                    turnsNext |= i == cloneFrame + 1;
                }
            }
            // The loop never re-reads a frame it has already seen, so the next frame is checked
            // again here, without changing cloneYaw, to tell whether it is a portal turn.
            if (lessonTurnsSeen == cloneFrame + 1 && cloneFrame + 1 < frames.Count)
            {
                float turn = Mathf.DeltaAngle(frames[cloneFrame].playspace.eulerAngles.y, frames[cloneFrame + 1].playspace.eulerAngles.y);
                if (Mathf.Abs(turn) >= 12f)
                    foreach (float at in lessonJumps) turnsNext |= Mathf.Abs(at - frames[cloneFrame + 1].t) < 0.3f;
            }
            return turnsNext;
        }

        void LessonFromHere(Vector3 there, Vector3 here)
        {
            // This pair sets where LessonPlace maps from and to, so every placed frame moves with
            // it.
            cloneFrom = there;
            cloneTo = here;
        }

        void EndLesson(string how)
        {
            Lab.Event("lesson: " + how);
            lessonGliding = false;
            // The next lesson is kept at least 25 to 50 s away, and a time that was already set
            // later is left as it is.
            lessonDueAt = Mathf.Max(lessonDueAt, Time.time + Random(25f, 50f));
            // Everything spawned for the lesson is passed to Lessons.Litter.
            foreach (Poolee spawned in cloneSpawns.Values) Lessons.Litter(spawned);
            Mode back = lessonReturn;
            // The bot goes back to the mode saved when the lesson began.
            SetMode(back);
            Transform head = Head;
            // The body yaw takes the head's heading, so the body faces where the take left the
            // head looking.
            if (head != null) bodyYaw = Recorder.Yaw(head.forward);
            pose = Standing(0f, 0f, 0f, 0f);
            // Only Wander and Brain are given a short idle, so those modes pick a fresh act after
            // it.
            if (back == Mode.Wander || back == Mode.Brain) Idle(Random(1.5f, 4f));
        }

        void LeaveClone()
        {
            lessonLanding = false;
            try
            {
                // A failed seat exit is caught, so the rest of the clean-up still runs.
                if (rig.activeSeat != null) rig.activeSeat.EgressRig(true);
            }
            catch (Exception) { }
            // Things are let go of while cloneLesson is still set, so in Clone mode CarryThings
            // can still take hold of them again.
            CarryThings(false);
            driveMeant = driving = false;
            ReleaseCloneHands();
            cloneTake = null;
            cloneLesson = null;
            lessonNext = null;
            // Every button is cleared so that no press from the take stays held on the
            // controllers.
            ClearButtons(controls.leftController);
            ClearButtons(controls.rightController);
            try
            {
                // The crouch target and feet offset go back to zero, and a failure here is caught.
                rig.remapHeptaRig._crouchTarget = 0f;
                rig.remapHeptaRig._feetOffset = 0f;
            }
            catch (Exception) { }
        }

        static void ClearButtons(BaseController c)
        {
            // A missing controller is skipped; otherwise each button's state and its down and up
            // flags go false, and the primary axis and touch pad axis go to zero.
            if (c == null) return;
            c._primaryAxis = 0f;
            c._primaryInteractionButton = c._primaryInteractionButtonDown = c._primaryInteractionButtonUp = false;
            c._secondaryInteractionButton = c._secondaryInteractionButtonDown = c._secondaryInteractionButtonUp = false;
            c._aButton = c._aButtonDown = c._aButtonUp = false;
            c._bButton = c._bButtonDown = c._bButtonUp = false;
            c._thumbstick = c._thumbstickDown = c._thumbstickUp = false;
            c._touchPad = c._touchPadDown = c._touchPadUp = false;
            c._menuTap = false;
            c._touchPadAxis = Vector2.zero;
        }

        // While the body is taken up, what its hands held is carried along kinematically; when it
        // is let go each thing gets its own physics back and is taken hold of again.
        void CarryThings(bool on)
        {
            if (on)
            {
                // When something is already being carried the call does nothing, so calling it
                // twice does not record the things again.
                if (carried.Count > 0) return;
                Hand[] hands = { LeftHand, RightHand };
                for (int i = 0; i < 2; i++)
                {
                    Grip grip = cloneHeld[i];
                    Hand hand = hands[i];
                    // A grip counts through the Rigidbody found in its parents; a hand with no
                    // grip or body is skipped.
                    Rigidbody thing = grip != null ? grip.GetComponentInParent<Rigidbody>() : null;
                    if (hand == null || thing == null) continue;
                    bool already = false;
                    // When both hands hold the same body it is recorded once, with the first
                    // hand's offset, though both hands are freed.
                    foreach (var (had, _, _, _, _) in carried) already |= had == thing;
                    // offset is the thing's pose relative to the hand, so applying it to the
                    // hand's pose later keeps the thing where it was held.
                    Pose offset = Pose.Of(hand.transform).Inverse() * Pose.Of(thing.transform);
                    if (hand.m_CurrentAttachedGO != null) FreeHand(hand);
                    if (!already)
                    {
                        // The thing's own kinematic flag is saved before it is made kinematic, so
                        // letting go can put it back.
                        carried.Add((thing, hand, grip, offset, thing.isKinematic));
                        thing.isKinematic = true;
                    }
                }
                if (carried.Count > 0)
                    Lab.Event("lesson: its " + carried.Count + " thing(s) carried in its hands while it is taken up");
                return;
            }
            // Letting go restores each flag, stops the thing moving and takes hold again only in a
            // Clone lesson with a free hand; a failure on one thing does not stop the rest.
            foreach (var (thing, hand, grip, _, wasKinematic) in carried)
            {
                try
                {
                    if (thing == null) continue;
                    thing.isKinematic = wasKinematic;
                    thing.velocity = Vector3.zero;
                    thing.angularVelocity = Vector3.zero;
                    if (hand != null && grip != null && hand.m_CurrentAttachedGO == null
                        && mode == Mode.Clone && cloneLesson != null)
                        Grab(hand, grip);
                }
                catch (Exception) { }
            }
            // The list is emptied, so a later call with on set to true records things again.
            carried.Clear();
        }

        void CarriedFollow()
        {
            foreach (var (thing, hand, _, offset, _) in carried)
            {
                if (thing == null || hand == null) continue;
                Pose at = Pose.Of(hand.transform) * offset;
                if (Bad(at.position) || Bad(at.rotation)) continue;
                // Both the body and its transform are set, so the thing is at the hand's pose at
                // once, not only after the next physics step.
                thing.position = at.position;
                thing.rotation = at.rotation;
                thing.transform.SetPositionAndRotation(at.position, at.rotation);
            }
        }

        // If a thing it was holding has been knocked out of the hand, it is brought back under the
        // hand and taken up again.
        void LessonKeepHold()
        {
            CarriedFollow();
            // This is tried at most every 0.3 s and never while things are being carried
            // kinematically.
            if (Time.time < regrabAt || carried.Count > 0) return;
            regrabAt = Time.time + 0.3f;
            Hand[] hands = { LeftHand, RightHand };
            for (int i = 0; i < 2; i++)
            {
                Grip grip = cloneHeld[i];
                Hand hand = hands[i];
                // A hand that already holds something, or has no recorded grip, is left alone.
                if (grip == null || hand == null || hand.m_CurrentAttachedGO != null) continue;
                try
                {
                    Rigidbody thing = grip.GetComponentInParent<Rigidbody>();
                    if (thing != null)
                    {
                        // The grip's offset from the body is kept so that the grip point, not the
                        // body's origin, ends up at the hand; a grip 0.1 m above the body's origin
                        // puts the body 0.1 m below the hand.
                        Vector3 gripOffset = grip.transform.position - thing.position;
                        thing.velocity = Vector3.zero;
                        thing.angularVelocity = Vector3.zero;
                        thing.position = hand.transform.position - gripOffset;
                        thing.transform.position = hand.transform.position - gripOffset;
                    }
                    if (Grab(hand, grip))
                        Lab.Event("lesson: the " + grip.name + " had come out of its " + (i == 0 ? "left" : "right") + " hand, taken again");
                }
                catch (Exception) { }
            }
        }

        void LessonWatch()
        {
            // This applies only to lessons begun from Brain that are not purposeful, and it senses
            // at most twice a second.
            if (lessonReturn != Mode.Brain || Time.time < lessonSenseAt || lessonPurposeful) return;
            lessonSenseAt = Time.time + 0.5f;
            Sense();
            // Any enemy seen within 25 m ends the lesson.
            if (nearestSeen.transform != null && nearestSeenDistance < 25f)
                EndLesson("broken off: an enemy " + nearestSeenDistance.ToString("0") + " m off");
        }

        // Whether the gun in this hand is pointing at the player.
        bool LessonUnsafe(Hand hand)
        {
            GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
            Gun gun = held != null ? held.GetComponentInParent<Gun>() : null;
            Transform player = BoneLib.Player.Head;
            if (gun == null || gun.firePointTransform == null || player == null) return false;
            // The aim point is 0.3 m below the player's head.
            Vector3 toPlayer = player.position - Vector3.up * 0.3f - gun.firePointTransform.position;
            // Within 60 m, it counts as pointed when within max(10°, atan(0.6 / distance)): about
            // 16.7° at 2 m, and the 10° floor from about 3.4 m on.
            return toPlayer.magnitude < 60f
                && Vector3.Angle(gun.firePointTransform.forward, toPlayer) < Mathf.Max(10f, Mathf.Atan2(0.6f, toPlayer.magnitude) * Mathf.Rad2Deg);
        }

        Clone.HandInput LessonInput(bool left, Clone.Frame now, out bool tapped)
        {
            Clone.HandInput i = left ? now.leftIn : now.rightIn;
            tapped = false;
            List<Clone.Frame> src = cloneTake.frames;
            // Frames passed over since the last driven frame, going back at most 30, are folded
            // in, so a press that lasted only between updates still reaches the body.
            int from = Mathf.Max(cloneDriven + 1, cloneFrame - 30);
            for (int j = from; j <= cloneFrame && j < src.Count; j++)
            {
                Clone.HandInput h = left ? src[j].leftIn : src[j].rightIn;
                // Menu taps are collected from the current frame as well; the loop stops there
                // because the current frame's own buttons are already in i.
                tapped |= h.menu;
                if (j == cloneFrame) break;
                i.primary |= h.primary; i.secondary |= h.secondary;
                i.a |= h.a; i.b |= h.b;
                i.click |= h.click; i.pad |= h.pad;
            }
            return i;
        }

        static void Edge(bool now, bool was, out bool down, out bool up)
        {
            // down is true only on the frame a button goes from up to pressed, and up only on the
            // frame it is released.
            down = now && !was; up = !now && was;
        }

        void PutButtons(BaseController c, Clone.HandInput h, bool tapped, bool hold)
        {
            if (c == null) return;
            bool pd, pu;
            // Each edge is worked out against the controller's stored value before that value is
            // overwritten, so the down and up flags last for a single frame.
            Edge(h.secondary, c._secondaryInteractionButton, out pd, out pu);
            c._secondaryInteractionButton = h.secondary;
            c._secondaryInteractionButtonDown = pd;
            c._secondaryInteractionButtonUp = pu;
            Edge(h.a, c._aButton, out pd, out pu);
            c._aButton = h.a; c._aButtonDown = pd; c._aButtonUp = pu;
            Edge(h.b, c._bButton, out pd, out pu);
            c._bButton = h.b; c._bButtonDown = pd; c._bButtonUp = pu;
            Edge(h.pad, c._touchPad, out pd, out pu);
            c._touchPad = h.pad; c._touchPadDown = pd; c._touchPadUp = pu;
            c._touchPadAxis = h.padAxis;
            c._menuTap = tapped;
            // The thumbstick click is set only on the right controller, and its axis is held at
            // zero.
            if (c == controls.rightController)
            {
                Edge(h.click, c._thumbstick, out pd, out pu);
                c._thumbstick = h.click; c._thumbstickDown = pd; c._thumbstickUp = pu;
                c._thumbstickAxis = Vector2.zero;
            }
        }

        public void LessonSoon()
        {
            // Brings the next lesson forward to 4 to 16 seconds from now, and MaybeLesson acts on
            // it at its next check.
            lessonDueAt = Time.time + Random(4f, 16f);
        }

        void MaybeLesson()
        {
            // No lessons are given when none exist, when the bot is an enemy, or when lesson.every
            // is zero or less.
            if (Lessons.Count == 0 || enemy || Tuning.F("lesson.every", 90f) <= 0f) return;
            // A negative due time means none has been set, so the first lesson comes 20 to 60 s
            // after the first check.
            if (lessonDueAt < 0f) lessonDueAt = Time.time + Random(20f, 60f);
            if (Time.time < lessonDueAt) return;
            // Not mid walk up a tall ledge: the lesson starts somewhere else entirely next time, so
            // breaking off there gets it stuck at the foot of that ledge instead
            if (act == Act.Go && planSight == Sight.Tall) return;
            // It waits while the bot is busy or in danger, and outside Wander, Brain or Follow
            // mode while not following.
            if (Playing || climbing || Reloading || portalGoing || falling || Time.time < waveUntil
                || nearestSeen.transform != null || brainTarget.transform != null
                || (mode != Mode.Wander && mode != Mode.Brain
                    && !(mode == Mode.Follow && !following))) return;
            // It is put off again before picking, so a pick that fails is not retried every frame;
            // at 90 s that gives 54 to 144 s.
            lessonDueAt = Time.time + Tuning.F("lesson.every", 90f) * Random(0.6f, 1.6f);

            Lessons.Lesson lesson = Lessons.Pick(lastLessonItem, null);
            // A lesson is used only when the bot may spawn its own things or the lesson needs
            // none.
            if (lesson != null && (BotManager.OwnSpawns || !NeedsThings(lesson))) UseLesson(lesson, false);
        }

        // Somewhere for the show to start, walked to.

        bool BeginLessonAct(Vector3 feet)   // with a lesson picked, get it to where its take began
        {
            // When nothing suitable is picked, lessonNext is cleared and false is returned, so the
            // caller can choose another act.
            lessonNext = Lessons.Pick(lastLessonItem, null);
            if (lessonNext == null || enemy || (!BotManager.OwnSpawns && NeedsThings(lessonNext)))
            {
                lessonNext = null;
                return false;
            }
            // Sometimes to the take's own start, so what it acts out is where it was shown, when that
            // is on this level and not too far off
            Vector3 spot = lessonNext.take.startFeet;
            // The take's own start is used only on the level it was recorded on (with a non-empty
            // level name), within lesson.spot (60 m) on the flat and 6 m in height, and then only
            // with probability lesson.spot.chance (0.6).
            lessonAtSpot = lessonNext.level.Length > 0 && lessonNext.level == Lessons.Level
                && Flat(spot - feet).magnitude < Tuning.F("lesson.spot", 60f)
                && Mathf.Abs(spot.y - feet.y) < 6f
                && UnityEngine.Random.value < Tuning.F("lesson.spot.chance", 0.6f);
            if (lessonAtSpot) nav.SetGoal(spot);
            // The act lasts at most 45 s, after which Life chooses a new one even if the bot never
            // arrives.
            actUntil = Time.time + 45f;
            return true;
        }

        void LessonAct(float dt)
        {
            // Use with nothing picked falls back to a short idle.
            if (lessonNext == null) { Idle(Random(1f, 3f)); return; }
            if (lessonAtSpot)
            {
                running = false;
                // It keeps walking until it is within 0.5 m or nav has been stuck three times;
                // until then it returns here each frame.
                if (!Travel(MotionLibrary.WalkPush, 0.5f, dt) && nav.StuckCount < 3) return;
            }
            walk = Vector2.zero;
            Lessons.Lesson lesson = lessonNext;
            // it only counts as being at the spot once it has got close to where the take began
            bool good = lessonAtSpot && Flat(lesson.take.startFeet - Feet).magnitude < 1.5f;
            // lessonNext is cleared before UseLesson, so a lesson that fails to start is not tried
            // again next frame.
            lessonNext = null;
            nav.Clear();
            if (!UseLesson(lesson, good)) Idle(Random(1f, 3f));
        }
    }
}
