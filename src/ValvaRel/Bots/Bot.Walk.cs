using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots;

// ---- walking, standing and the body's own moves ----------------------------------------
public partial class Bot
{
    // The eye height measured for the avatar eyesOf names.
    private float eyesAre;

    /// <summary>The standing pose in the rig's own space: the eyes at its standing height, the head
    /// turned by pitch and yaw (degrees), the hands hanging at its sides. At rest it breathes and
    /// shifts its weight over time t; walking at speed swings the arms with the stride.</summary>
    private Frame Standing(float t, float pitch, float yaw, float speed)
    {
        float h = standingHeight, k = h / 1.7f, beat = t * personality.tempo;
        // One arm forward as the other goes back, and a little dip on each step.
        float swing = Mathf.Sin(stride) * speed;
        float still = 1f - Mathf.Clamp01(speed);
        float shift = Mathf.Sin(beat * 0.35f) * 0.015f * k * still;
        Frame f = default;
        f.time = t;
        f.yaw = bodyYaw;
        f.height = h + Mathf.Sin(beat * 1.3f) * 0.004f * k - Mathf.Abs(swing) * 0.03f * k;
        f.head = Quaternion.Euler(pitch, yaw, Mathf.Sin(beat * 0.35f) * 1.5f * still);
        f.leftPos = new Vector3(-0.2f * k + shift, h - 0.7f * k, (0.06f + 0.12f * swing) * k);
        f.rightPos = new Vector3(0.2f * k + shift, h - 0.7f * k, (0.06f - 0.12f * swing) * k);
        f.leftRot = Quaternion.Euler(75f - 25f * swing, 10f, 0f);
        f.rightRot = Quaternion.Euler(75f + 25f * swing, -10f, 0f);
        f.leftGrip = f.rightGrip = 0.25f;
        return f;
    }

    /// <summary>How high this body's eyes are when it stands, in metres, from the avatar it wears
    /// and its scale; 0 while that cannot be read. Measured once for each avatar. It must not go
    /// through standingHeight, which is worked out from this.</summary>
    private float StandingEyes()
    {
        try
        {
            Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
            if (avatar == null) return 0f;
            // A reading of 0.3 m or less is taken again, as the avatar may not be in place yet.
            if (avatar.Pointer != eyesOf || eyesAre <= 0.3f)
            {
                eyesOf = avatar.Pointer;
                eyesAre = avatar.eyeHeight * avatar.transform.lossyScale.y;
            }
            return eyesAre;
        }
        catch (Exception) { return 0f; }
    }

    /// <summary>How far the head tips down to look at you from its head, in degrees; up is
    /// negative. 0 with either missing.</summary>
    private float LookPitch(Transform you, Transform head)
    {
        if (you == null || head == null) return 0f;
        return Mathf.Clamp(PitchOf(you.position - head.position), -50f, 60f);
    }

    /// <summary>Keeps an eye on you. Once you are further round than the head turns by itself, the
    /// body comes round at up to speed degrees a second, stopping with half of that left to the
    /// head; the head turns toward you at the same speed. Returns how far round you are from the
    /// way the body faces.</summary>
    private float Watch(Transform you, Transform head, float dt, float speed)
    {
        if (you == null || head == null) return headYaw;
        Vector3 to = Flat(you.position - head.position);
        if (to.sqrMagnitude < 0.01f) return headYaw;
        float off = Mathf.DeltaAngle(bodyYaw, Recorder.Yaw(to));
        float reach = Tuning.F("watch.head", 45f);
        if (Mathf.Abs(off) > reach)
        {
            float turn = Mathf.Sign(off) * Mathf.Min(Mathf.Abs(off) - reach * 0.5f, speed * dt);
            bodyYaw += turn;
            off -= turn;
        }
        headYaw = Mathf.MoveTowards(headYaw, Mathf.Clamp(off, -60f, 60f), speed * dt);
        return off;
    }

    /// <summary>One step along nav's way to its goal at the stick's push: round what is in the way,
    /// jumping a step up, climbing a wall when it has reason to, and stopping short of a drop too
    /// deep to take. True once within near of the goal; travelEnded says how the last walk ended.</summary>
    private bool Travel(float push, float near, float dt)
    {
        // A climb begun on the way owns the body until it is over.
        if (climbing) { ClimbStep(dt); return false; }
        if (!nav.HasGoal) { walk = Vector2.zero; travelEnded = "nowhere to go"; return true; }
        PhysicsRig rr = rig.physicsRig;
        Vector3 feet = rr != null && rr.centerOfPressure != null ? rr.centerOfPressure.position : Feet;
        Transform head = Head;
        Vector3 chest = head != null ? head.position - Vector3.up * 0.4f : feet + Vector3.up * 1.2f;
        Vector3 ahead = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
        // Steered first, so what is left is measured along the way made for this goal.
        Vector3 dir = nav.Steer(feet, chest, ahead, out float rise, out bool drop);
        float up = nav.Goal.y - feet.y;
        float left = nav.Remaining(feet);
        // Near across and on about the same level counts as there.
        if (left < near && Mathf.Abs(up) < 1.6f)
        {
            walk = Vector2.zero;
            travelEnded = "there";
            return true;
        }
        // Straight under or over its goal, or nothing left to steer by: a climb if it can, else the
        // goal is given up, which its caller sees in nav.StuckCount.
        if (dir.sqrMagnitude < 0.01f || left < near)
        {
            walk = Vector2.zero;
            if (!TryStartClimb(dir.sqrMagnitude > 0.01f ? dir : ahead)) nav.GiveUp();
            travelEnded = up > 0f ? "its goal is above it" : "its goal is below it";
            return false;
        }
        // No ground ahead within 2 m: it goes over only when the ground is near enough, a little
        // deeper when its goal is down there.
        if (drop && nav.DropDepth > (up < -1f ? Tuning.F("drop.most", 4f) : Tuning.F("drop.step", 2.5f)))
        {
            walk = Vector2.zero;
            nav.GiveUp();
            travelEnded = "a drop of " + (nav.DropDepth > 90f ? "no bottom" : nav.DropDepth.ToString("0.0") + " m") + " ahead";
            if (Time.time - dropSaidAt > 5f)
            {
                dropSaidAt = Time.time;
                Lab.Event("walk: stopped at " + travelEnded);
            }
            return false;
        }
        // A step up too high to walk is jumped: off the level's ways, where the ground ahead was
        // felt, or once it has stuck on one.
        float jumps = Tuning.F("jump.rise", 1.1f);
        if (rise > Tuning.F("walk.step", 0.4f) && rise < jumps && (!nav.OnMesh || nav.StuckCount > 0) && Time.time - ledgeJumpAt > 1.5f)
        {
            ledgeJumpAt = Time.time;
            AskJump();
        }
        else if ((rise >= jumps || nav.StuckCount > 0) && TryStartClimb(dir))
        {
            walk = Vector2.zero;
            travelEnded = "climbing";
            return false;
        }
        if (nav.CheckStuck(feet, push, dt))
        {
            travelEnded = "stuck (" + nav.StuckCount + ")";
            // A jump may get it over whatever holds it.
            if (Time.time - ledgeJumpAt > 1.5f)
            {
                ledgeJumpAt = Time.time;
                AskJump();
            }
        }
        // It eases off over the last metre and a half, so it does not overshoot.
        Go(dir, push * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((left - near) / 1.5f)), dt);
        return false;
    }

    /// <summary>Walks in a world direction at the stick's push: bent round other bots, the body
    /// turned toward it, the stick set for the way the body faces (as CloseIn does). It also keeps
    /// how much of its walking bends round others and round the way, and says when the way it is
    /// going has come round in circles.</summary>
    private void Go(Vector3 dir, float push, float dt)
    {
        Vector3 way = Flat(dir);
        if (way.sqrMagnitude < 0.0001f) { walk = Vector2.zero; return; }
        way.Normalize();
        Vector3 bent = KeepApart(way, ref push);
        float yaw = Recorder.Yaw(bent);
        bodyYaw = Mathf.MoveTowardsAngle(bodyYaw, yaw, Tuning.F("go.turn", 320f) * dt);
        Vector3 local = Quaternion.Euler(0f, -bodyYaw, 0f) * bent;
        walk = new Vector2(local.x, local.z) * push;

        // A walk begun after a pause starts its reckoning afresh.
        if (Time.time - goAt > 0.5f)
        {
            goDirWas = bent;
            goYawWas = yaw;
            goByOthers = goByWay = 0f;
        }
        goAt = Time.time;
        float k = Mathf.Clamp01(dt / 2f);
        goByApart = Vector3.Angle(way, bent);
        goByOthers = Mathf.Lerp(goByOthers, goByApart, k);
        goByWay = Mathf.Lerp(goByWay, nav.HasGoal ? Vector3.Angle(Flat(nav.Goal - Feet), way) : 0f, k);
        // The way it has gone over the last seconds, on average: in circles that comes to nothing
        // while it is still turning.
        goDirWas = Vector3.Lerp(goDirWas, bent, k);
        float turning = Mathf.DeltaAngle(goYawWas, yaw) / Mathf.Max(dt, 0.001f);
        goYawWas = yaw;
        if (goDirWas.magnitude < 0.3f && Mathf.Abs(turning) > 30f && Time.time - goSaidAt > 5f)
        {
            goSaidAt = Time.time;
            Lab.Event("walk: going round in circles (bent " + goByOthers.ToString("0") + " deg round others, "
                + goByWay.ToString("0") + " deg off its goal by the way, turning " + turning.ToString("0") + " deg/s)");
        }
    }

    /// <summary>Each frame before anything else: a body the game has left in the seated state with
    /// no seat under it is put back on its legs, and one sitting loose in the seat it chose to ride
    /// gets in again, and out after three tries.</summary>
    private void OnItsFeet()
    {
        try
        {
            Seat seat = rig.activeSeat;
            bool loose = seat == null ? rig.bodyState == (RigManager.BodyState)1 && !InLesson : seat == riding && !seat.seated;
            if (!loose)
            {
                seatedLooseSince = -1f;
                if (riding == null) seatedTries = 0;
                return;
            }
            // Getting in or out takes a moment, so only a state that lasts is put right.
            if (seatedLooseSince < 0f) seatedLooseSince = Time.time;
            if (Time.time - seatedLooseSince < Tuning.F("seat.loose", 1.5f)) return;
            seatedLooseSince = -1f;
            if (seat == null)
            {
                rig.SwitchBodyState((RigManager.BodyState)0);
                Lab.Event("feet: left sitting with no seat under it: on its legs again");
            }
            else if (++seatedTries > 2) GetOut("its seat would not hold it");
            else
            {
                seat.EgressRig(true);
                seat.IngressRig(rig);
                Lab.Event("feet: sitting loose in its seat: in again (" + seatedTries + ")");
            }
        }
        catch (Exception) { }
    }

    /// <summary>Follow mode: keeps within BotManager.FollowDistance of you, on its own side of you,
    /// walking after you (running when far behind), through a portal you took or that is the
    /// shorter way, or to a vehicle when you drive off. Near you it stands and watches you. Lost
    /// sight of you, it keeps on the way it was going for a moment.</summary>
    private void Follow(Transform you, Transform head, float dt)
    {
        if (you == null || head == null)
        {
            following = false;
            nav.Clear();
            if (steer.sqrMagnitude > 0.04f)
            {
                Go(steer, MotionLibrary.WalkPush, dt);
                steer = Vector3.MoveTowards(steer, Vector3.zero, dt);
            }
            else walk = Vector2.zero;
            return;
        }
        float far = Flat(you.position - head.position).magnitude;
        float keep = BotManager.FollowDistance;
        // Your feet, about 1.3 m under your head.
        Vector3 at = you.position - Vector3.up * 1.3f;
        // A portal the lab sent it through is seen to the end; otherwise one is only looked for
        // while it is behind you.
        if (labPortal || far > keep + 1f)
        {
            if (PortalStep(at, !labPortal, dt)) { following = true; return; }
            labPortal = false;
        }
        if (ToAVehicle(you, far, dt)) return;
        // It sets off once you are a metre beyond where it keeps, and stops where it keeps.
        if (climbing || far > keep + (following ? 0f : 1f))
        {
            following = true;
            Vector3 spot = at + OwnSide(keep * 0.6f);
            // The way is set again only when its spot by you has moved, so it does not turn at
            // every step you take.
            if (!nav.HasGoal || Flat(spot - followSideWas).magnitude > 1.2f)
            {
                nav.SetGoal(spot);
                followSideWas = spot;
            }
            running = far > Tuning.F("follow.run", 6f);
            // Going after you is reason enough to climb up to you.
            climbKeenAt = Time.time;
            Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, 0.5f, dt);
            if (walk.sqrMagnitude > 0.01f) steer = Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(walk.x, 0f, walk.y).normalized;
            return;
        }
        following = false;
        running = false;
        nav.Clear();
        walk = Vector2.zero;
        Watch(you, head, dt, 90f);
    }

    /// <summary>Wander mode: its own life (strolls, exploring, going up high, trying things), with
    /// a climb it has begun seen through first.</summary>
    private void Wander(Transform you, Transform head, float dt)
    {
        if (climbing) { ClimbStep(dt); return; }
        Life(you, head, dt);
    }

    /// <summary>Takes on one frame of yours: the pose at its own size against how tall you were
    /// when it was made, your stick, the other button, the sprint click and the crouch. A jump is
    /// left to its caller, which asks for it.</summary>
    private void Body(Frame f)
    {
        float size = Mathf.Clamp(standingHeight / metHeight, 0.5f, 2f);
        f.height *= size;
        f.leftPos *= size;
        f.rightPos *= size;
        pose = f;
        walk = f.stick;
        otherA = f.otherA;
        primaryClick = f.primaryStick;
        crouching = f.crouch < -0.02f || Mathf.Abs(f.feet) > 0.02f;
        crouch = f.crouch;
        feet = f.feet;
        if (!crouching) crouchReset = true;
    }

    /// <summary>Plays the gait's moves: a clip from the library (your own moves first), blended
    /// from the one before, a new one taken as each runs out and once a change of gait has been
    /// wanted a moment. Your own moves play as recorded, at the pace their walking was recorded
    /// at; the rest at the bot's tempo, mirrored for a left-handed one. All are sized to this body
    /// and the hands let hang. False when there is nothing to play.</summary>
    private bool Moves(MotionLibrary.Gait g, float dt, out Frame frame)
    {
        frame = default;
        if (g != wantGait)
        {
            wantGait = g;
            wantSince = Time.time;
        }
        float blend = Tuning.F("moves.blend", 0.35f);
        bool change = wantGait != gait && Time.time - wantSince > Tuning.F("moves.settle", 0.2f);
        if (clip == null || change || clipLeft < blend)
        {
            Frame[] next = MotionLibrary.Pick(wantGait, lately, personality, hostiles.Count > 0,
                walk.magnitude < MotionLibrary.WalkPush * 0.9f, avatarCode);
            if (next == null) { clip = fromClip = null; return false; }
            fromClip = clip;
            fromT = clipT;
            fromMirror = clipMirror;
            fromRate = clipRate;
            fade = fromClip == null ? 1f : 0f;
            clip = next;
            clipT = 0f;
            gait = wantGait;
            bool own = MoveSlots.IsSlot(next);
            clipMirror = !own && personality.mirror > 0.5f;
            clipRate = own ? 1f : personality.tempo;
            // The last few played are passed over by the next pick.
            lately.Add(next);
            if (lately.Count > 4) lately.RemoveAt(0);
        }
        // Your own walking moves keep time with how fast it really goes.
        float recorded = MoveSlots.SpeedOf(clip);
        if (gait != MotionLibrary.Gait.Idle && recorded > 0.1f)
        {
            Rigidbody hips = Pelvis();
            float going = hips != null ? Flat(hips.velocity).magnitude : recorded;
            clipRate = Mathf.MoveTowards(clipRate, Mathf.Clamp(going / recorded, 0.5f, 1.8f), dt);
        }
        clipT += dt * clipRate;
        fromT += dt * fromRate;
        clipLeft = (clip[clip.Length - 1].time - clipT) / Mathf.Max(0.1f, clipRate);
        fade = Mathf.MoveTowards(fade, 1f, dt / Mathf.Max(0.01f, blend));

        Frame At(Frame[] c, float t, bool mirror)
        {
            Frame f = MotionLibrary.Sample(c, t);
            if (mirror) f = MotionLibrary.Mirror(f);
            float size = MoveSlots.IsSlot(c) ? MoveSlots.Size(c, StandingEyes()) : c[0].height > 0.3f ? standingHeight / c[0].height : 1f;
            f.height *= size;
            f.leftPos *= size;
            f.rightPos *= size;
            return f;
        }
        frame = At(clip, clipT, clipMirror);
        if (fade < 1f && fromClip != null) frame = Blend(At(fromClip, fromT, fromMirror), frame, Mathf.SmoothStep(0f, 1f, fade));
        else fromClip = null;
        frame = MotionLibrary.Relax(frame, Tuning.F("moves.relax", 1f));
        return true;
    }

    /// <summary>Puts the wave on the pose while it lasts: your own wave when one is recorded, else
    /// the hand its mirroring picks raised and swung from side to side on the clock given, brought
    /// up over the first 0.35 s and down over the last.</summary>
    private void Wave(float elapsed)
    {
        if (Time.time >= waveUntil) return;
        float since = Time.time - waveStart;
        if (waveClip != null && since < waveClip[waveClip.Length - 1].time)
        {
            OverClip(waveClip, since, 0.4f);
            return;
        }
        float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(since, waveUntil - Time.time) / 0.35f));
        float h = pose.height, k = h / 1.7f, side = waveLeft ? -1f : 1f;
        // One swing each way in 0.7 s, as a wave is timed.
        float swing = Mathf.Sin(elapsed * Mathf.PI * 2f / 0.7f);
        Vector3 at = new Vector3(side * (0.3f + 0.05f * swing) * k, h + 0.1f * k, 0.12f * k);
        Quaternion turn = Quaternion.Euler(0f, 0f, -swing * 25f) * Quaternion.Euler(-90f, 0f, -side * 20f);
        if (waveLeft)
        {
            pose.leftPos = Vector3.Lerp(pose.leftPos, at, up);
            pose.leftRot = Quaternion.Slerp(pose.leftRot, turn, up);
        }
        else
        {
            pose.rightPos = Vector3.Lerp(pose.rightPos, at, up);
            pose.rightRot = Quaternion.Slerp(pose.rightRot, turn, up);
        }
    }

    /// <summary>Replay mode: moves along what was recorded in time with it, turned to face the way
    /// the body faced when it began, a jump made for each one recorded. At the end it goes back to
    /// what it was doing before a preview, or else stands.</summary>
    private void Replay()
    {
        float t = replay != null && replay.Count > 1 ? replay[0].time + Time.time - replayStart : 0f;
        if (replay == null || replay.Count < 2 || t >= replay[replay.Count - 1].time)
        {
            Lab.Event(previewing ? "moves: shown" : "replay: done");
            Mode back = previewing ? previewBack : Mode.Stand;
            replay = null;
            previewing = false;
            SetMode(back);
            return;
        }
        // Time, not frames, moves it on, so it keeps time through a hitch.
        while (replayAt < replay.Count - 2 && replay[replayAt + 1].time <= t) replayAt++;
        Frame a = replay[replayAt], b = replay[replayAt + 1];
        float k = Mathf.InverseLerp(a.time, b.time, t);
        bool jumped = false;
        for (int i = lastJumpFrame + 1; i <= replayAt; i++) jumped |= replay[i].jumped;
        lastJumpFrame = replayAt;
        if (jumped) AskJump();
        bodyYaw = replayYaw + Mathf.LerpAngle(a.yaw, b.yaw, k);
        Body(Blend(a, b, k));
        curl = -1f;
    }

    /// <summary>"Bring bots to me": puts it down at the feet given, facing the way given, with any
    /// walk or climb it was on dropped and its pose started afresh there.</summary>
    public void BringTo(Vector3 feet, Vector3 facing)
    {
        if (dead || !Alive) return;
        if (climbing) StopClimb("brought away");
        nav.Clear();
        walk = Vector2.zero;
        steer = Vector3.zero;
        following = running = portalGoing = false;
        bodyYaw = Recorder.Yaw(facing);
        // Its own move is neither a portal's turn and jump nor a fall.
        droveHas = droveHeadHas = fallHas = false;
        rig.Teleport(feet, true);
        SmoothReset();
        smoothSkipUntil = Time.time + 0.2f;
    }
}
