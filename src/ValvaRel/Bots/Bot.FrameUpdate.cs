/*
 * Builds a bot around a game rig and drives it once per frame. The constructor takes the rig, its
 * controller rig, a yaw, a start time and the player's recorded height. Update runs a fixed
 * pipeline each frame. It bails out for dead bots and hands puppets to the network, switches a
 * body back on when the game has turned it off, and lets several step methods claim the frame in
 * priority order. After that it dispatches on the current mode and, for the living modes, builds
 * and smooths the pose. SetMode clears the input and navigation state that Update and the mode
 * methods share, and StartReplay fills the replay buffer. SprintClick drives the legs' top speed
 * and traversal state so that running shows up as a real sprint.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots;

public partial class Bot
{
    /// <summary>
    /// Keeps the rig and its OpenControllerRig; controls is null when TryCast fails, and Alive then
    /// reports false. bodyYaw starts at the yaw passed in, and born marks the time from which the
    /// age-based checks in Update count.
    /// </summary>
    public Bot(RigManager rig, float yaw)
    {
        this.rig = rig;
        // It is an enemy only when the rig's transform has a child found at the EnemyMark name;
        // the flag is fixed here for the bot's lifetime.
        enemy = ((Component)rig).transform.Find(EnemyMark) != (UnityEngine.Object)null;
        personality = Personality.Of(rig);
        controls = rig.ControllerRig.TryCast<OpenControllerRig>();
        bodyYaw = yaw;
        born = Time.time;
        Frame frame;
        // When no player frame can be captured, metHeight keeps its 1.65 default; otherwise a
        // captured height of 2.4 is clamped to 2.1, and 1.0 to 1.2.
        if (Recorder.Capture(out frame))
        {
            metHeight = Mathf.Clamp(frame.height, 1.2f, 2.1f);
        }
        MotionLibrary.Refresh();
        // Gives pose a value before the first Update, because Feet reads pose.height.
        pose = Standing(0f, 0f, 0f, 0f);
    }

    public bool Alive
    {
        get
        {
            // Alive needs the rig, an OpenControllerRig with a vrRoot, and the broken flag unset.
            // Once StayWhole gives up and sets broken, this stays false.
            return (UnityEngine.Object)rig != (UnityEngine.Object)null && (UnityEngine.Object)controls != (UnityEngine.Object)null && (UnityEngine.Object)controls.vrRoot != (UnityEngine.Object)null && !broken;
        }
    }

    // Its parts must all stay switched on.  The game itself switches a body off, in bits
    private float partsOffSince = -1f;
    /// <summary>
    /// The -100 start means the first repair is always more than 30 s after mendedAt, so the repair
    /// count begins again from zero.
    /// </summary>
    private float mendedAt = -100f;

    public bool Whole
    {
        get
        {
            // The body counts as whole only while the physics rig's GameObject is active in the
            // hierarchy, which also takes every parent into account.
            return (UnityEngine.Object)rig != (UnityEngine.Object)null && (UnityEngine.Object)rig.physicsRig != (UnityEngine.Object)null && ((Component)rig.physicsRig).gameObject.activeInHierarchy;
        }
    }

    /// <summary>
    /// Waits one second after the body first goes off, then switches every Rig and its inactive
    /// parents back on. Repairs less than 30 s apart add to a count, and the fourth marks the bot
    /// broken. Example: off at t=10, repaired at t=11, off again and repaired at t=20, t=30 and
    /// t=40, with each gap under 30 s; the count reaches 4 at t=40, and Alive becomes false.
    /// </summary>
    private void StayWhole()
    {
        if (Whole)
        {
            partsOffSince = -1f;
            return;
        }
        // -1 means no switch-off is being timed; the first frame it is off starts the one-second
        // grace period.
        if (partsOffSince < 0f)
        {
            partsOffSince = Time.time;
        }
        if (Time.time - partsOffSince < 1f)
        {
            return;
        }
        // Cleared so that a later switch-off waits its own full second before the next repair.
        partsOffSince = -1f;
        if (Time.time - mendedAt > 30f)
        {
            mended = 0;
        }
        mendedAt = Time.time;
        if (++mended > 3)
        {
            Lab.Event("whole: its body will not stay switched on: done away with");
            broken = true;
            return;
        }
        int switched = 0;
        try
        {
            foreach (Rig part in ((Component)rig).GetComponentsInChildren<Rig>(true))
            {
                // Climbs from each part up to the rig's root, stopping before the root itself, and
                // turns on any object that is inactive on its own. The count therefore covers only
                // switched-off parents and parts.
                for (UnityEngine.Transform step = ((Component)part).transform; (UnityEngine.Object)step != (UnityEngine.Object)null && (UnityEngine.Object)step != (UnityEngine.Object)((Component)rig).transform; step = step.parent)
                {
                    if (!((Component)step).gameObject.activeSelf)
                    {
                        ((Component)step).gameObject.SetActive(true);
                        switched++;
                    }
                }
                // A disabled Rig component is enabled again even when its GameObject was already
                // active.
                if (!((Behaviour)part).enabled)
                {
                    ((Behaviour)part).enabled = true;
                }
            }
        }
        catch (Exception exception)
        {
            // A failure part-way is logged, and the summary below still reports the parts switched
            // on before it.
            Lab.Event("whole: could not switch its body on again: " + exception.Message);
        }
        Lab.Event("whole: its body had been switched off by the game: " + switched + " part(s) switched on again (" + mended + ")");
    }
    public Transform Head
    {
        get
        {
            // Head is null when the rig has no physics rig; Feet and ForItsHead fall back in that
            // case.
            if (!((UnityEngine.Object)rig.physicsRig != (UnityEngine.Object)null))
            {
                return null;
            }
            return rig.physicsRig.m_head;
        }
    }

    private Vector3 Feet
    {
        get
        {
            if (!((UnityEngine.Object)Head != (UnityEngine.Object)null))
            {
                return ((Component)rig).transform.position;
            }
            // The feet are placed pose.height below the physics head. Without a head, the rig's
            // root position is used instead.
            return Head.position - Vector3.up * pose.height;
        }
    }
    public Vector2 Walk
    {
        get
        {
            // Reports gameStick, the stick after conversion, but only while the bot's own stick is
            // past a length of 0.01; below that it reports zero.
            if (!(stick.sqrMagnitude < 0.0001f))
            {
                return gameStick;
            }
            return Vector2.zero;
        }
    }

    // The game reads its walk stick against the way its head is facing
    private Vector2 ForItsHead(Vector2 forBody)
    {
        // Rotates a body-relative stick by the angle between the head's yaw and bodyYaw. Example:
        // with bodyYaw 0 and the head turned to yaw 90, turned is -90°, so forward (0,1) becomes
        // (-1,0), and the game, reading it against the head, still walks the body forward.
        try
        {
            UnityEngine.Transform head = Head;
            // The stick is left unrotated when there is no head, the stick is near zero, or the
            // "move.byhead" tuning is below 0.5.
            if ((UnityEngine.Object)head == (UnityEngine.Object)null || forBody.sqrMagnitude < 0.0001f || Tuning.F("move.byhead", 1f) < 0.5f)
            {
                return forBody;
            }
            Vector3 ahead = Flat(head.forward);
            // The stick is also left as it is when Flat of the head's forward is shorter than 0.2.
            // This happens when the head looks almost straight up or down, and its yaw would not
            // be reliable.
            if (ahead.sqrMagnitude < 0.04f)
            {
                return forBody;
            }
            float turned = Mathf.DeltaAngle(Recorder.Yaw(ahead), bodyYaw) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(turned), sin = Mathf.Sin(turned);
            return new Vector2(forBody.x * cos + forBody.y * sin, -forBody.x * sin + forBody.y * cos);
        }
        catch (Exception)
        {
            // Any exception leaves the stick as the body gave it, so a bad head read never stops
            // walking.
            return forBody;
        }
    }

    // What its name tag says, no matter what the body is called.  It keeps the
    // name it has always had, so a body stays the same one through a session.
    public string Name => nameIs ?? (nameIs = (enemy ? "E" : "B") + (++named));

    /// <summary>
    /// A weapon in hand is stowed unless the next mode is Clone, Exact, Copy or Replay.
    /// </summary>
    public void SetMode(Mode next)
    {
        if (WeaponInHand && next != Mode.Clone && next != Mode.Exact && next != Mode.Copy && next != Mode.Replay)
        {
            Stow();
        }
        StopPlaying();
        // The leave handlers test the old mode, so they have to run before mode is assigned.
        if (mode == Mode.Clone && next != Mode.Clone)
        {
            LeaveClone();
        }
        if (mode == Mode.Exact && next != Mode.Exact)
        {
            LeaveExact();
        }
        MotionLibrary.Refresh();
        if (mode == Mode.Brain && next != Mode.Brain)
        {
            // Leaving Brain mode sets its goal to Idle, so the goal is idle on the next entry into
            // Brain.
            SwitchGoal(Goal.Idle);
        }
        HideThought();
        mode = next;
        // Walk, clicks, run, jump, crouch, the pending jump, the navigator path, following and
        // idle time are all cleared, so no mode starts with input left over from the one before.
        walk = Vector2.zero;
        primaryClick = secondaryClick = running = false;
        jump = otherA = false;
        crouching = false;
        jumpDue = -1f;
        nav.Clear();
        following = false;
        idleUntil = 0f;
        if (next == Mode.Copy)
        {
            // Copy mode takes only jumps the player makes after this moment, because Update
            // answers a jump only when PlayerJumpedAt moves past jumpAsked.
            jumpAsked = Recorder.PlayerJumpedAt;
        }
        if (next == Mode.Replay && !StartReplay())
        {
            // If the replay cannot start, the mode is set straight to Stand without a second
            // SetMode; the resets above have already been done.
            mode = Mode.Stand;
        }
    }

    // Replays what you did, from a preview clip or else the latest record on disk
    private bool StartReplay()
    {
        // A preview clip takes priority. It is copied into replay and cleared, so it plays only
        // once.
        if (previewClip != null)
        {
            replay = new List<Frame>((IEnumerable<Frame>)previewClip);
            previewClip = null;
            replayAt = 0;
            lastJumpFrame = -1;
            replayStart = Time.time;
            // The replay's turns are offset so that its first frame faces the bot's current
            // heading. Example: a body at yaw 90 and a first frame at yaw 30 give replayYaw 60.
            replayYaw = bodyYaw - replay[0].yaw;
            return true;
        }
        string name = Recorder.Latest();
        if (name == null)
        {
            Spawnables.Notify("Nothing recorded yet (turn on Learn from me)");
            return false;
        }
        try
        {
            // Reads the newest recording that Recorder.Latest names; a read error is shown to the
            // player and returns false, and SetMode then falls back to Stand.
            replay = Recorder.Load(name);
        }
        catch (Exception exception)
        {
            Spawnables.Notify("That recording could not be read: " + exception.Message);
            return false;
        }
        // A recording needs at least two frames to be replayed from disk.
        if (replay.Count < 2)
        {
            Spawnables.Notify("That recording is too short");
            return false;
        }
        replayAt = 0;
        lastJumpFrame = -1;
        replayStart = Time.time;
        replayYaw = bodyYaw - replay[0].yaw;
        // The length shown is the last frame's time, rounded to whole seconds.
        Spawnables.Notify("Replaying " + replay[replay.Count - 1].time.ToString("0") + " seconds of you");
        return true;
    }

    // One frame: work out the next pose and show it
    public void Update(float dt)
    {
        // Dead bots do nothing, and puppets are driven only by NetUpdate. Neither of them reaches
        // the repair step or the mode handling.
        if (Dead())
        {
            return;
        }
        if (Puppet)
        {
            NetUpdate();
            return;
        }
        // The repair runs before the Whole check, so a body that is off keeps skipping frames
        // until StayWhole switches it back on or marks it broken.
        StayWhole();
        if (!Whole)
        {
            return;
        }
        KeepAwake();
        // Exact mode returns here, before the seat, step and pose handling that the other modes
        // share.
        if (mode == Mode.Exact)
        {
            ExactUpdate();
            return;
        }
        StowFollow();
        try
        {
            // riding is cleared once the rig sits in a different seat, or in none.
            if ((UnityEngine.Object)riding != (UnityEngine.Object)null && (UnityEngine.Object)rig.activeSeat != (UnityEngine.Object)riding)
            {
                riding = null;
            }
            // A seat the bot did not choose itself is left at most once every 1.5 s; seatOutAt
            // starts at -10, so the first exit is immediate.
            if (mode != Mode.Clone && mode != Mode.Exact && (UnityEngine.Object)rig.activeSeat != (UnityEngine.Object)null && (UnityEngine.Object)riding == (UnityEngine.Object)null && Time.time - seatOutAt > 1.5f)
            {
                seatOutAt = Time.time;
                rig.activeSeat.EgressRig(false);
            }
        }
        catch (Exception)
        {
        }
        OnItsFeet();
        TheirWayStep();
        Flesh();
        Mend(dt);
        // While DownStep claims the frame, nothing below runs, and the inputs keep their values
        // from the last full frame.
        if (DownStep(dt))
        {
            return;
        }
        HurtPlayer();
        // BotRig.HearLate is called once, on the first frame more than 2 s after the bot was made.
        if (!heard && Time.time - born > 2f)
        {
            heard = true;
            BotRig.HearLate(rig);
        }

        Transform head = Head;
        Transform player = BoneLib.Player.Head;
        float elapsed = Time.time - born;
        // Taking a spawned gun is tried each frame once 0.2 s have passed since it was asked for.
        // If it still has not been taken 4 s after the request, the spawn and the toss after it
        // are dropped.
        if (spawningGun && Time.time - spawnAskedAt > 0.2f && !TakeSpawnedGun() && Time.time - spawnAskedAt > 4f)
        {
            spawningGun = false;
            tossNext = false;
        }

        // Button and jump inputs are cleared every frame, so a press lasts only while some step or
        // mode sets it again on that frame.
        jump = otherA = false;
        pressA = pressB = pressMenu = pressClick = false;
        primaryClick = secondaryClick = false;
        crouching = false;
        NoteJumping();
        TrackThrow();
        MeasureFreeHands();

        // Surrender, riding, racing and rescue are checked in that order. The first that returns
        // true ends the frame, so the mode and pose stages below are skipped.
        if (SurrenderStep(player, head, dt))
        {
            return;
        }
        if (RideStep(head, dt))
        {
            return;
        }
        if (RaceStep(head, dt))
        {
            return;
        }
        if (RescueStep(head, dt))
        {
            return;
        }

        // Only these modes look around, hear news and get the social and pose stages; Clone, Copy
        // and Replay pose the body themselves.
        bool lives = mode == Mode.Stand || mode == Mode.Follow || mode == Mode.Wander || mode == Mode.Gunplay || mode == Mode.Brain || mode == Mode.Fists;
        if (lives)
        {
            Notice(player, head);
            NoticePeople(head, dt);
            Aware(player, head);
            HearNews();
        }
        bool climbsNow = climbing && climbHang;
        if (climbsNow)
        {
            ClimbStep(dt);
        }
        // (Mode)(-1) matches no case, so while the bot hangs from a climb, ClimbStep replaces what
        // the mode would do.
        switch (climbsNow ? (Mode)(-1) : mode)
        {
            case Mode.Stand:
                // The last argument to Watch is 200 while a wave is running and 60 the rest of the
                // time.
                Watch(player, head, dt, Time.time < waveUntil ? 200f : 60f);
                walk = Vector2.zero;
                if (Playing)
                {
                    PlayStep(player, head, dt);
                }
                break;

            case Mode.Follow:
                Follow(player, head, dt);
                break;

            case Mode.Wander:
                Wander(player, head, dt);
                break;

            case Mode.Gunplay:
                Gunplay(player, head, dt);
                break;
            case Mode.Clone:
                CloneUpdate(dt);
                break;
            case Mode.Fists:
                FistsOnly(player, head, dt);
                break;
            case Mode.Brain:
                BrainStep(player, head, dt);
                break;

            case Mode.Copy:
                Watch(player, head, dt, 150f);
                Frame now;
                if (Recorder.Capture(out now))
                {
                    // Copy mode makes the bot's pose the player's live captured frame, passed
                    // through Body.
                    pose = now;
                    Body(now);
                }
                // A jump you just pressed is answered the same way: it rises to the
                // jump you gave it, where your own recording is too smooth to tell it
                if (Recorder.PlayerJumpedAt > jumpAsked)
                {
                    jumpAsked = Recorder.PlayerJumpedAt;
                    AskJump();
                }
                // Copy mode sets curl to -1; the living modes set it back to 0.25 every frame
                // below.
                curl = -1f;
                break;

            case Mode.Replay:
                Replay();
                break;
        }

        // On its way somewhere, it steps clear of the one it meets, if it can
        if (!climbsNow && (mode == Mode.Follow || mode == Mode.Wander))
        {
            // Stepping aside runs only for Follow and Wander, and never while hanging from a
            // climb.
            AsideForYou(dt);
        }
        if (!climbsNow && lives)
        {
            SocialStep(dt);
        }
        if (lives)
        {
            curl = 0.25f;
            float speed = walk.magnitude;
            // The stride phase advances faster with walking speed. Example: at speed 1 and dt 0.02
            // it grows by 0.02 × (2 + 5) = 0.14.
            stride += dt * (2f + 5f * speed);
            bool moving = speed > 0.05f;
            // primaryClick was cleared above this frame and is set again here only when
            // SprintClick decides to press.
            primaryClick = SprintClick();
            // Standing, it shifts and looks about instead of staring
            Frame standing = Standing(elapsed, moving ? 8f : LookPitch(player, head), moving ? 0f : headYaw, moving ? speed : 0f);
            MotionLibrary.Gait lower = moving ? (running ? MotionLibrary.Gait.Run : MotionLibrary.Gait.Walk) : MotionLibrary.Gait.Idle;
            // When a gait clip is available it replaces the procedural standing frame.
            if (Moves(lower, dt, out Frame clip))
            {
                if (!moving)
                {
                    // Standing still, it keeps its own look and only a little of the clip's head
                    clip.head = Quaternion.Euler(LookPitch(player, head), headYaw, 0f) * Quaternion.Slerp(Quaternion.identity, clip.head, 0.35f);
                }
                standing = clip;
            }
            // The pose stages after this line each adjust pose in turn, and Smooth comes last so
            // it works on the finished pose.
            pose = standing;
            CrouchOfTheirs();
            JumpOfTheirs();
            OverHands();
            Wave(elapsed);
            Fidget(player, moving, dt);
            Gaze(player, moving, dt);
            React(dt);
            SocialPose(dt);
            ClimbPose();
            Smooth(dt);
            // A lesson is tried only on frames where no purpose was taken up.
            if (!MaybePurpose(head))
            {
                MaybeLesson();
            }
        }
    }
    // Running, the legs are switched through the body's own traversal state,
    // and put back when it is walking again.
    private float sprintClickAt = -10f;
    /// <summary>
    /// Starts at -10, so the first run log in SprintClick is written on its first eligible frame.
    /// </summary>
    private float sprintSaidAt = -10f;
    /// <summary>
    /// The trace stays silent until something sets runTraceUntil in the future; it then logs at
    /// most every 0.5 s.
    /// </summary>
    private float runTraceUntil = -10f;
    private void RunTrace(string where)
    {
        if (Time.time > runTraceUntil)
        {
            return;
        }
        if (Time.time - runTraceAt < 0.5f)
        {
            return;
        }
        runTraceAt = Time.time;
        Il2CppSLZ.Marrow.RemapRig legs = rig.remapHeptaRig;
        UnityEngine.Rigidbody body = Pelvis();
        Lab.Event("run trace (" + where + "): running " + running + ", walk " + walk.magnitude.ToString("0.00")
            + ", stick " + stick.magnitude.ToString("0.00") + " (" + stick.x.ToString("0.0") + ", " + stick.y.ToString("0.0") + "), going "
            + (body != null ? Flat(body.velocity).magnitude.ToString("0.0") : "?") + " m/s"
            + (legs != null ? ", legs " + legs.travState + ", top " + legs.maxVelocity.ToString("0.0") + ", its own " + legs._currentVelocity.magnitude.ToString("0.0") : "")
            + ", game sprints " + gameSprints + ", clicked " + (Time.time - sprintClickAt).ToString("0.0") + " s ago");
    }
    /// <summary>
    /// walkMost is taken from the legs only once, while it is still zero or below, and is then
    /// scaled down until it is no longer above "walk.most". Example with the defaults: a left-over
    /// 5.46 becomes 2.6, so the run speed is 2.6 × 2.1 = 5.46.
    /// </summary>
    private bool SprintClick()
    {
        Il2CppSLZ.Marrow.RemapRig legs = rig.remapHeptaRig;
        // The walking top speed of these legs, remembered before it is changed
        if (legs != null)
        {
            if (walkMost <= 0f)
            {
                walkMost = legs.maxVelocity;
                // A run somebody has left in their top speed must not be taken for walking
                while (walkMost > Tuning.F("walk.most", 2.6f))
                {
                    walkMost /= Tuning.F("sprint.times", 2.1f);
                }
            }
            float runs = walkMost * Tuning.F("sprint.times", 2.1f);
            // Only the speed its own legs reach proves it can run
            if (!running)
            {
                // gameSprints is set only once the legs' own velocity passes 1.12 times the run
                // speed, which is about 6.1 with the defaults; stopping running clears it.
                gameSprints = false;
            }
            else if (legs._currentVelocity.magnitude > runs * 1.12f)
            {
                gameSprints = true;
            }
            // The target top speed is the run speed while running without a game sprint; otherwise
            // it is walkMost.
            float most = running && !gameSprints ? runs : walkMost;
            // Its top speed steps towards the running one instead of jumping to
            // it, so it speeds up into a run
            legs.maxVelocity = Mathf.MoveTowards(legs.maxVelocity, most, Time.deltaTime * (gameSprints ? 30f : 6f));
        }
        // The game's own way of walking and running: sprints only when its own legs run
        try
        {
            Rigidbody body = Pelvis();
            if (legs != null && legs.travState == Il2CppSLZ.Marrow.RemapRig.TraversalState.LOCOMOTING)
            {
                // LOCOMOTING is dropped when not running, when there is no pelvis, or below 2.0
                // m/s ("sprint.gait" minus 0.6). It is entered only above 2.6, so speeds in
                // between do not flip the state back and forth.
                if (!running || body == null || Flat(body.velocity).magnitude < Tuning.F("sprint.gait", 2.6f) - 0.6f)
                {
                    legs.travState = Il2CppSLZ.Marrow.RemapRig.TraversalState.NORMAL;
                }
            }
        }
        catch (Exception)
        {
        }
        // There is no click unless it is running with the stick pushed at least 0.85 in length and
        // 0.6 forward.
        if (!running || stick.magnitude < 0.85f || stick.y < 0.6f)

        {
            RunTrace("no click");
            return false;
        }
        RunTrace("clicking");
        Rigidbody hips = Pelvis();
        float going = hips != null ? Flat(hips.velocity).magnitude : 0f;
        // A new click is made only while slower than "sprint.speed" and at least 0.7 s after the
        // last one.
        if (going < Tuning.F("sprint.speed", 2.9f) && Time.time - sprintClickAt > Tuning.F("sprint.again", 0.7f))
        {
            sprintClickAt = Time.time;
        }
        // Said now and then, with the speed, the stick and the legs' own state
        if (Time.time - sprintSaidAt > 3f)
        {
            sprintSaidAt = Time.time;
            Il2CppSLZ.Marrow.RemapRig legs2 = rig.remapHeptaRig;
            Lab.Event("run: going " + going.ToString("0.0") + " m/s, stick " + stick.magnitude.ToString("0.00")
                + " (" + stick.x.ToString("0.0") + ", " + stick.y.ToString("0.0") + ")"
                + (legs2 != null ? ", " + legs2.travState + ", most " + legs2.currentMaxVelocity.ToString("0.0") + " of " + legs2.maxVelocity.ToString("0.0")
                    + ", its own " + legs2._currentVelocity.magnitude.ToString("0.0") : ""));
        }
        try
        {
            // From NORMAL or LANDING, a speed above "sprint.gait" switches the legs into
            // LOCOMOTING.
            if (going > Tuning.F("sprint.gait", 2.6f) && legs != null && legs.travState == Il2CppSLZ.Marrow.RemapRig.TraversalState.NORMAL
                || legs != null && legs.travState == Il2CppSLZ.Marrow.RemapRig.TraversalState.LANDING && going > Tuning.F("sprint.gait", 2.6f))
            {
                legs.travState = Il2CppSLZ.Marrow.RemapRig.TraversalState.LOCOMOTING;
            }
        }
        catch (Exception)
        {
        }
        // The click is held for 0.15 s after it is made, not just for one frame.
        return Time.time - sprintClickAt < 0.15f;
    }

    /// <summary>
    /// -1 is the value SetMode resets this to.
    /// </summary>
    private float jumpDue = -1f;
    private float jumpClearSaidAt = -10f;
    private float jumpedAt = -10f;
    private float curl = 0.25f;
    private int lastJumpFrame = -1;

    private readonly Navigator nav = new Navigator();
    private float ledgeJumpAt = -10f;
    private float fade = 1f;
    private float clipRate = 1f;
    private float fromRate = 1f;
    private readonly List<Frame[]> lately = new List<Frame[]>();

    // How tall the player was when this one was made, from their own record
    private float metHeight = 1.65f;

    /// <summary>
    /// Starts at -10, so Update may leave an unwanted seat on its very first chance.
    /// </summary>
    private float seatOutAt = -10f;

    private float seatedLooseSince = -1f;
    private float dropSaidAt = -10f;
    private string travelEnded = "";
    private float noGunSaidAt = -100f;
    private float goAt = -10f;
    private float goSaidAt = -10f;
    private float headCutSaidAt = -10f;
    private float badSaidAt = -10f;

    private float pointSeen = -100f;
    private float stareSince = -1f;
    private float staredAt = -100f;
    private readonly Dictionary<string, float> calledAt = new Dictionary<string, float>();
    private readonly List<Targets.Target> hostiles = new List<Targets.Target>();
    private readonly List<Vector3> seenEnemies = new List<Vector3>();
    private float nearestSeenDistance = 999f;
    private float nearestAnyDistance = 999f;
    /// <summary>
    /// Sized by Knowledge.Features, one entry for each feature; windowSeen below has the same
    /// length.
    /// </summary>
    private readonly float[] seen = new float[Knowledge.Features];
    private float lastEnemyTime = -100f;
    private readonly HashSet<long> visited = new HashSet<long>();
    private readonly float[] windowSeen = new float[Knowledge.Features];
    private float closeCallAt = -10f;
    private string why = "";
    private float engagedAt = -10f;
    private float coverReachedAt = -1f;
    private readonly Dictionary<nint, float> sightAt = new Dictionary<nint, float>();
    private float coverStay = 2.5f;
    private float gunThreatAt = -100f;
    private float catchFlyingSince = -1f;

    private readonly List<Rigidbody> climbBodies = new List<Rigidbody>();
    private float climbUpAt = -100f;
    private readonly bool[] climbHolding = new bool[2];
    private float climbKeenAt = -10f;
    private float labClimbUntil = -10f;
    private readonly float[] climbSaidAt = new float[2];

    private readonly Dictionary<int, Il2CppSLZ.Marrow.Pool.Poolee> cloneSpawns = new Dictionary<int, Il2CppSLZ.Marrow.Pool.Poolee>();
    private readonly List<(int, string, Vector3, float, HashSet<nint>)> clonePending = new List<(int, string, Vector3, float, HashSet<nint>)>();
    private readonly List<(Clone.Event, float)> cloneGrabs = new List<(Clone.Event, float)>();
    private readonly Il2CppSLZ.Marrow.Grip[] cloneHeld = new Il2CppSLZ.Marrow.Grip[2];
    private float cloneFiredAt = -10f;
    /// <summary>
    /// Two entries, both starting at -10, so any check of time since the last punch passes at once.
    /// </summary>
    private readonly float[] punchedAt = new float[] { -10f, -10f };
    private float noSpawnSaidAt = -10f;
    private string grabWhy = "";
    private readonly Dictionary<Clone.Event, float> grabWaitFrom = new Dictionary<Clone.Event, float>();
    private readonly List<(Il2CppSLZ.Marrow.Hand, Rigidbody, float, float, float, string)> grabWatch = new List<(Il2CppSLZ.Marrow.Hand, Rigidbody, float, float, float, string)>();
    private int holdingPlayer = -1;
    private readonly List<Rigidbody> heldBodies = new List<Rigidbody>();
    private readonly float[] cloneGrip = new float[2];
    private string coverBehind = "";
    private readonly List<(Collider a, Collider b)> coverNoTouch = new List<(Collider, Collider)>();
    private string tinkerCode = "";
    private string tinkerName = "";
    private string trialAction = "";
    private string lastTrialAction = "";
    private readonly List<(Rigidbody, Vector3)> trialBodies = new List<(Rigidbody, Vector3)>();
    private float pointBackAt = -1f;

    private string driveWhy = "";
    private string driveEndWhy = "";
    private readonly float[] driveHandOff = new float[2];
    private Vector3[] driveWay = System.Array.Empty<Vector3>();
    private float driveWayFound = -100f;
    private readonly float[] feelClear = new float[9];
    private float feelLength = 8f;
    private float feelBehind = 5f;
    private float driveNoRoomSaid = -100f;
    private string poseWhy = "";
    private float leftVehicleAt = -100f;
    private readonly List<Vector3> bendWay = new List<Vector3>();

    private float rideSaidAt = -10f;
    private float rideBlockedSaidAt = -10f;
    private float rideStatusAt = -10f;
    private float exactPutBackAt = -10f;
    private int exactPulsedTo = -1;
    private readonly Dictionary<int, Il2CppSLZ.Marrow.Pool.Poolee> exactItems = new Dictionary<int, Il2CppSLZ.Marrow.Pool.Poolee>();
    private readonly HashSet<int> exactAsked = new HashSet<int>();
    private readonly HashSet<int> exactPouched = new HashSet<int>();
    private readonly List<(ExactClone.Item it, Bot.Pose at, HashSet<nint> seen, float askedAt)> exactPending = new List<(ExactClone.Item, Bot.Pose, HashSet<nint>, float)>();
    private readonly List<ExactClone.Grab> exactDid = new List<ExactClone.Grab>();

    private float fidNext = -1f;
    private float fidSide = 1f;
    private float punchAt = -10f;
    private float punchSaidAt = -10f;
    private readonly List<Frame[]> hitLately = new List<Frame[]>();
    private float meleeReach = 1.3f;
    private Quaternion hitRightTurnWas = Quaternion.identity;
    private Quaternion hitLeftTurnWas = Quaternion.identity;
    private float hitPosedAt = -10f;
    private Quaternion fistOffRight = Quaternion.identity;
    private Quaternion fistOffLeft = Quaternion.identity;
    private Vector3 toolLocal = Vector3.back;
    private Quaternion toolTurnWas = Quaternion.identity;

    private string gazeOn = "";
    private float gazeFarSince = -1f;
    private float heardTime = -100f;
    private float lockSaidAt = -10f;
    private float learnedHoldAt = -10f;
    private Pose leftHandOnController = Pose.identity;

    private float chargedAt = -10f;
    private float supportTriedAt = -10f;
    private float lastSpawnAt = -100f;
    private readonly HashSet<nint> gunsBefore = new HashSet<nint>();
    private float doneWithTargetAt = -10f;
    private float footSide = 1f;
    private float dodgedAt = -10f;
    private float footPace = 1f;
    private float footLong = 1f;
    private float firedAt = -10f;
    private float teamSaidAt = -10f;
    private float lastTargetAt = -10f;
    private float firedByHandAt = -10f;
    private float pullToJudge = -1f;
    private Pose rightOnController = Pose.identity;
    private float heldWrongSince = -1f;
    private Pose freeRight = Pose.identity;
    private Pose rightFix = Pose.identity;
    private Pose leftFix = Pose.identity;
    private float reaction = 0.45f;
    private float tapLength = 0.08f;
    private float wantedFireSince = -1f;
    private float unsafeSince = -1f;
    private float assistUntil = -10f;
    private float assistBegan = -10f;
    private float assistSawAt = -10f;
    private float unstuckAt = -100f;
    private float duckAskedAt = -10f;
    private float crouchPlannedAt = -10f;
    private float crouchPlannedSince = -10f;
    private float zombieSaidAt = -10f;
    private float skillLastShot = -10f;
    private string aimPart = "chest";
    private float shotRange = 8f;
    private float aimLockSaidAt = -10f;
    private Quaternion aimLockFix = Quaternion.identity;
    private float aimedSince = -10f;
    private Pose freeLeft = Pose.identity;
    private Step step = Step.Ready;
    private float frontClosingAt = -10f;
    private float frontArrivedAt = -1f;
    private bool frontJoltSaid = true;
    private float steadyFrom = -1f;
    private float settleCalmSince = -1f;
    private float meterFrom = -1f;
    private float boltOffSince = -1f;
    private float pickChosenAt = -10f;
    private float hp = -1f;
    private float unCountedSaidAt = -10f;
    private float bluntAt = -10f;
    private readonly List<Collider> stowedOff = new List<Collider>();
    private float drawnAt = -10f;
    private float fastSaidAt = -10f;
    private float liftedAt = -100f;
    private float hurtAt = -100f;

    private float voiceAt = -10f;

    private float labAimError = -1f;
    private float cloneSize = 1f;
    private int lessonJumpAt = -1;
    private readonly List<float> lessonJumps = new List<float>();
    private int cloneDriven = -1;
    private readonly Dictionary<Clone.Event, int> cloneStandIns = new Dictionary<Clone.Event, int>();
    private float lessonSeamAt = -10f;
    /// <summary>
    /// Starts at float.MinValue, which is below any real height, until something sets it.
    /// </summary>
    private float wallTopY = float.MinValue;
    private float lessonTopY = float.MinValue;
    private readonly Dictionary<string, Il2CppSLZ.Marrow.Pool.Poolee> lessonThings = new Dictionary<string, Il2CppSLZ.Marrow.Pool.Poolee>();
    private readonly Dictionary<string, int> lessonStandIns = new Dictionary<string, int>();
    private readonly HashSet<int> lessonBig = new HashSet<int>();
    private readonly HashSet<int> lessonBigAsked = new HashSet<int>();
    private readonly bool[] wallHeld = new bool[2];
    private readonly bool[] wallPinned = new bool[2];
    private readonly Vector3[] wallPin = new Vector3[2];
    private readonly List<(Rigidbody part, Il2CppSLZ.Marrow.Hand hand, Il2CppSLZ.Marrow.Grip grip, Pose offset, bool holding)> carried = new List<(Rigidbody, Il2CppSLZ.Marrow.Hand, Il2CppSLZ.Marrow.Grip, Pose, bool)>();
    private float lessonDueAt = -1f;

    private int netOwner = -1;
    private readonly List<Clone.Frame> netFrames = new List<Clone.Frame>();
    /// <summary>
    /// Both entries start at ushort.MaxValue.
    /// </summary>
    private readonly ushort[] netHolds = new ushort[] { ushort.MaxValue, ushort.MaxValue };
    private float netWoreAt = -100f;
    private float netStruckAt = -10f;
    private float orderedUntil = -10f;
    private float offerSince = -1f;
    private float portalThroughAt = -100f;
    private float droveJumpAt = -10f;
    private float droveTurnAt = -10f;
    private float defendSeenAt = -10f;
    private float flinchAt = -10f;
    private float landAt = -10f;
    private float waveDue = -1f;

    private readonly HashSet<nint> magsBefore = new HashSet<nint>();
    private Pose leftOnController = Pose.identity;
    private float reloadedAt = -10f;

    private float kneelSince = -1f;
    private float youOverSince = -1f;
    private float noDriverSince = -1f;
    private float cameOverAt = -1000f;

    private string planWhy = "";
    private float planPush = 0.6f;
    private Sight lastSight = Sight.New;

    private int sitLifeFrame = -10;

    private string avatarCode = "";
    private float easeHeightAt = -10f;

    private float rushedAt = -100f;
    private float runnerAt = -100f;
    private float braceFrom = -100f;
    private float braceUntil = -100f;
    private float runnerLookAt = -1f;
    private float metAt = -100f;
    private float meetWaveDue = -1f;
    private float spareNearSince = -1f;
    private float upAt = -10f;
    private float bumpSaidAt = -10f;
    private float wakeAt = -1f;

    private readonly List<int> recAimed = new List<int>();
    private readonly List<int> recCarried = new List<int>();
}
