using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace ValvaRel.Bots
{
    /* === BODY - WALKING, CLIMBING, LOOKING AT THINGS, PICKING THINGS UP === */
    public partial class Bot
    {
        /* a held weapon swung at the nearest thing it has seen: carried low
           while nothing is near, chased up to, and then struck with */
        bool MeleeStep(Transform you, Transform head, float dt)
        {
            if (!Holding() || head == null) return EndPlay();

            if (mode != Mode.Brain && Time.time >= meleeSenseAt)
            {
                meleeSenseAt = Time.time + ThinkEvery;
                Sense();
            }

            var seen = nearestSeen;
            handOverride = true;
            leftOverride = false;
            running = false;

            // Targets beyond 30 m are treated as nothing seen.
            if (seen.transform == null || nearestSeenDistance > 30f)
            {
                walk = Vector2.zero;
                playHeight = standingHeight;
                playPitch = 0f;
                handAt = new Vector3(0.24f, standingHeight - 0.72f, 0.12f);
                handTurn = Pointing(new Vector3(0f, -0.35f, 0.94f), new Vector3(0f, -0.94f, -0.35f));
                hitClip = null;
                // Dropping happens only after nothing has been seen for the keep time, 12 s by
                // default.
                if (Time.time - meleeSeenAt > Tuning.F("melee.keep", 12f))
                    Next(Play.Drop);
                return true;
            }

            meleeSeenAt = Time.time;
            Vector3 at = seen.Point;

            if (Chase(head, at, dt))
            {
                handAt = new Vector3(0.24f, standingHeight - 0.72f, 0.12f);
                handTurn = Pointing(new Vector3(0f, -0.35f, 0.94f), new Vector3(0f, -0.94f, -0.35f));
                playHeight = standingHeight;
                playPitch = 0f;
                hitClip = null;
                return true;
            }

            float gap = CloseIn(head, at, meleeReach, dt);
            handAt = new Vector3(0.2f, playHeight - 0.32f, 0.3f);
            // The hand points the tool straight for 0.7 s after the last strike and while no
            // recorded hit plays; before that ToolTurn with ToolFix is used.
            handTurn = Time.time - punchAt > 0.7f && hitClip == null
                ? Pointing(new Vector3(-0.1f, 0.85f, 0.5f), new Vector3(0f, -0.5f, 0.85f))
                : ToolTurn(new Vector3(-0.1f, 0.85f, 0.5f), new Vector3(0f, -0.5f, 0.85f)) * ToolFix;
            leftOverride = true;
            leftAt = new Vector3(-0.17f, playHeight - 0.3f, 0.26f);
            leftTurn = Quaternion.Euler(-10f, 10f, 0f);

            // A new strike starts only when none is playing, the target is within reach and the
            // cooldown since the last has run out.
            if (hitClip == null && gap < meleeReach && Time.time >= nextPunchAt)
            {
                hitClip = PickHit(MoveSlots.Kind.Melee);
                punchAt = Time.time;
                Lab.Event("weapon: strikes with the " + ThingName(item)
                    + (hitClip != null
                        ? " as you do (" + hitClip[hitClip.Length - 1].time.ToString("0.0") + " s)"
                        : " (a plain chop: no Melee slot recorded)")
                    + ", " + gap.ToString("0.0") + " m off");
                // The cooldown is the strike's own length, the recorded clip's last key time or
                // 0.55 s for the plain chop, plus 0.25 to 0.7 s of random pause.
                nextPunchAt = Time.time + (hitClip != null ? hitClip[hitClip.Length - 1].time : 0.55f)
                    + UnityEngine.Random.Range(0.25f, 0.7f);
            }

            float since = Time.time - punchAt;
            // A recorded hit in progress drives the hand itself, so the plain chop below is
            // skipped.
            if (HitOfTheirs(since)) return true;

            /* the plain chop: up and back, down through, and home again */
            if (since < 0.55f)
            {
                // The chop phases are back 0–0.2 s, swing 0.2–0.34 s, settle 0.36–0.55 s; each
                // weight stays at 1 once its phase is done, so the nested lerps chain.
                float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / 0.2f));
                float swing = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((since - 0.2f) / 0.14f));
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((since - 0.36f) / 0.19f));
                Vector3 rest = handAt;
                Vector3 raised = new Vector3(0.28f, playHeight + 0.12f, -0.05f);
                Vector3 struck = new Vector3(0.14f, playHeight - 0.45f, 0.58f);
                Vector3 arc = Vector3.Lerp(Vector3.Lerp(rest, raised, back), struck, swing);
                Quaternion turn = Quaternion.Slerp(
                    Quaternion.Slerp(handTurn, ToolTurn(new Vector3(0f, 0.6f, -0.8f), new Vector3(0f, 0.8f, 0.6f)) * ToolFix, back),
                    ToolTurn(new Vector3(0f, -0.25f, 0.97f), new Vector3(0f, -0.8f, 0.6f)) * ToolFix, swing);
                handAt = Vector3.Lerp(arc, rest, settle);
                handTurn = Quaternion.Slerp(turn, handTurn, settle);
            }
            return true;
        }

        public bool Holds(Gun g)
        {
            return gun != null && g != null && gun.Pointer == g.Pointer;
        }

        /* a shot heard: startled by it, and looked at unless it was very far or
           right on top of it */
        public void Heard(Vector3 at)
        {
            Transform head = Head;
            if (head == null) return;

            float distance = (at - head.position).magnitude;
            Startle(at, distance);
            // Startled by every shot; too far (over 45 m) or too close (under 1.5 m) is not looked
            // at.
            if (distance > 45f || distance < 1.5f) return;

            heardAt = at;
            heardTime = Time.time;
            // Zeroing gazeUntil makes the next Gaze call choose again at once, so the shot is
            // looked at straight away.
            gazeUntil = 0f;
        }

        /* looking: the eyes ease onto what was chosen, drift a little, and if
           the head has been turned far round for a while the body follows it */
        void Gaze(Transform you, bool moving, float dt)
        {
            Transform head = Head;
            if (head == null || handOverride || Playing || climbing || brainTarget.transform != null) return;

            if (Time.time >= gazeUntil) ChooseGaze(you, head, moving);

            Vector3 at = gazeFollow != null ? gazeFollow.position : gazeAt;
            if (gazeOn == "ahead" && moving)
                at = nav.HasGoal
                    ? nav.LookAhead(Feet, 4f) + Vector3.up * (head.position.y - Feet.y - 0.15f)
                    : head.position + Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward * 4f;

            Vector3 to = at - head.position;
            float flat = Flat(to).magnitude;
            float wantYaw = Mathf.Clamp(Mathf.DeltaAngle(bodyYaw, Recorder.Yaw(to)), -80f, 80f);
            float wantPitch = Mathf.Clamp(-Mathf.Atan2(to.y, Mathf.Max(flat, 0.1f)) * Mathf.Rad2Deg, -35f, 45f);

            float quick = Tuning.F("gaze.quick", 9f);
            gazeYaw = Mathf.SmoothDamp(gazeYaw, wantYaw, ref gazeYawSpeed, 1f / quick, 400f, dt);
            gazePitch = Mathf.SmoothDamp(gazePitch, wantPitch, ref gazePitchSpeed, 1f / quick, 300f, dt);

            float drift = Tuning.F("gaze.drift", 1.5f);
            // The two noise samples swap their axes so yaw and pitch drift independently, and
            // "born" gives each bot its own wander.
            float yawNow = gazeYaw + (Mathf.PerlinNoise(Time.time * 0.6f, born) - 0.5f) * 2f * drift;
            float pitchNow = gazePitch + (Mathf.PerlinNoise(born, Time.time * 0.5f) - 0.5f) * 2f * drift;

            // The body turns only while standing still and the head has been over 55° round for
            // 0.6 s; it turns at most 90°/s and stops with 20° left to the head.
            if (!moving && Mathf.Abs(gazeYaw) > 55f)
            {
                if (gazeFarSince < 0f) gazeFarSince = Time.time;
                if (Time.time - gazeFarSince > 0.6f)
                {
                    float turn = Mathf.Sign(gazeYaw) * Mathf.Min(Mathf.Abs(gazeYaw) - 20f, 90f * dt);
                    bodyYaw += turn;
                    gazeYaw -= turn;
                }
            }
            else
            {
                gazeFarSince = -1f;
            }

            // Keeps a quarter of the animated head rotation beneath the gaze so the recorded
            // motion still shows through.
            pose.head = Quaternion.Euler(pitchNow, yawNow, 0f) * Quaternion.Slerp(Quaternion.identity, pose.head, 0.25f);
        }

        /* what to look at next: a shot just heard wins outright, otherwise one
           is drawn by weight from the way ahead, the player, other bots,
           something moving nearby, and a random spot about */
        void ChooseGaze(Transform you, Transform head, bool moving)
        {
            gazeFollow = null;
            float hold = Mathf.Min(MotionLibrary.GlanceEvery, Tuning.F("gaze.every.most", 3.5f)) * Random(0.6f, 1.6f);

            if (Time.time - heardTime < 1.5f)
            {
                Look(heardAt, null, "a shot", Random(1.2f, 2.5f));
                // Pushed far into the past so the same shot is not chosen again on the next pick.
                heardTime = -100f;
                return;
            }

            var options = new List<(Vector3 at, Transform follow, string what, float weight)>();
            if (moving) options.Add((Vector3.zero, null, "ahead", 3f));

            if (you != null)
            {
                float distance = (you.position - head.position).magnitude;
                if (distance < 40f)
                    options.Add((you.position, you, "you",
                        (distance < 8f ? 2.2f : 1f) / (1f + distance / 20f) * (moving ? 0.4f : 1f)));
            }

            foreach (Bot other in BotManager.All)
            {
                if (other == this || other.Head == null) continue;
                float distance = (other.Head.position - head.position).magnitude;
                if (distance < 25f)
                    options.Add((other.Head.position, other.Head, "a bot", 0.7f / (1f + distance / 10f)));
            }

            foreach (Collider c in Physics.OverlapSphere(head.position, 14f, -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody body = c != null ? c.attachedRigidbody : null;
                if (body == null || body.isKinematic) continue;
                if (body.velocity.magnitude < 1.5f || body.GetComponentInParent<RigManager>() != null) continue;
                options.Add((body.worldCenterOfMass, body.transform, "something moving", 2f));
                // Only the first moving body found is added; the player's own rig bodies are left
                // out.
                break;
            }

            Vector3 about = head.position
                + Quaternion.Euler(Random(-8f, 18f), bodyYaw + Random(-110f, 110f), 0f) * Vector3.forward * Random(5f, 15f);
            options.Add((about, null, "about", moving ? 0.3f : 1.1f));

            float total = 0f;
            foreach (var o in options) total += o.weight;

            float pick = UnityEngine.Random.value * total;
            foreach (var o in options)
            {
                pick -= o.weight;
                // Stops on the first option that takes the pick to zero or below, so each option
                // wins in proportion to its weight.
                if (pick > 0f) continue;
                float seconds = o.what == "ahead" ? Random(0.8f, 2f) : o.what == "you" ? hold * 1.4f : hold;
                Look(o.at, o.follow, o.what, seconds);
                return;
            }
        }

        void Look(Vector3 at, Transform follow, string what, float seconds)
        {
            gazeAt = at;
            gazeFollow = follow;
            gazeOn = what;
            // Every look lasts at least 0.4 s.
            gazeUntil = Time.time + Mathf.Max(0.4f, seconds);
        }

        string GunKey { get { if (gun == null) return ""; return GunMoves.KeyOf(gun, LongGun); } }

        /* ---- learned motions ------------------------------- */

        GunMoves.Hold LearnedHold(bool aimed)
        {
            if (gun == null) return null;
            if (Tuning.F("learned.hold", 1f) < 0.5f) return null;

            return GunMoves.Held(GunKey, LongGun, aimed, 15);
        }

        bool HoldLearned(Vector3 point, Transform head, bool aimed)
        {
            if (aimed && Tuning.F("learned.hold.aim", 0f) < 0.5f) return false;

            /* A mode the style has no motion for borrows the other one rather
               than giving up. */
            var motion = LearnedHold(aimed);
            // Only the unaimed carry borrows the aimed motion; an aimed hold with no aimed motion
            // returns false.
            if (motion == null && !aimed) motion = LearnedHold(true);
            // Set before the null checks below, so it reads false whenever there is no motion,
            // even when false is returned.
            holdAimedNow = aimed && motion != null;

            Transform muzzle = gun != null ? gun.firePointTransform : null;
            if (motion == null || muzzle == null || head == null) return false;

            var rot = Quaternion.Euler(0f, bodyYaw, 0f);

            var ofGun = GunMoves.U(motion.right, Pose.identity);
            Vector3 chest = aimed ? ChestHold() : Vector3.zero;
            ofGun.position += chest;       // the measured place is the hip; the hold rides against the chest
            Quaternion ofMuzzle = GunMoves.UQ(motion.muzzle, Quaternion.identity);

            float wantPitch, wantYaw, chestPitch, chestYaw;

            if (aimed)
            {
                /* Aiming is to point the barrel at the very place being
                   looked at, not in the direction the body faces. */
                Vector3 want = Quaternion.Inverse(rot) * (point - muzzle.position).normalized;
                Vector3 from = ofMuzzle * Vector3.forward;
                bool known = lockSet && item != null;

                if (known)
                {
                    /* Once the playback grab has been measured, the barrel's true place is
                       computable: the gun turns with the hand, about the grip point,
                       so the barrel's direction in the grip is carried over with the
                       controller's own hold of the grip. */
                    Quaternion barrelInGrip = Quaternion.Inverse(item.rotation) * muzzle.rotation;
                    // The barrel direction is first taken into the grip's frame, then carried
                    // through the controller's hold of the grip and the hand's pose, so it is in
                    // the same body-relative frame as "want".
                    Vector3 actual = ofGun.rotation * (gunInController.rotation * barrelInGrip) * Vector3.forward;
                    from = actual.normalized;
                }

                Vector3 fromUsed = from;   // the barrel where it is NOW - compared with where it wants to be

                // SolveLook works in the body's frame, which is why both "want" and "from" have
                // the body yaw removed first.
                if (!SolveLook(from, want, out wantPitch, out wantYaw))
                {
                    /* A direction the two angles cannot reach exactly is still
                       worked out, just not exactly: the turn from the barrel's
                       place onto the wanted one. */
                    Quaternion turnBy = Quaternion.LookRotation(want, Vector3.up)
                              * Quaternion.Inverse(Quaternion.LookRotation(from, Vector3.up));
                    Vector3 e = turnBy.eulerAngles;
                    wantPitch = Mathf.DeltaAngle(0f, e.x);
                    wantYaw = Mathf.DeltaAngle(0f, e.y);
                }

                /* A measured miss from before, added on for the look this time
                   only. */
                wantPitch += aimFix.x;
                wantYaw += aimFix.y;

                if (Time.time - aimSaidAt > 15f)
                {
                    aimSaidAt = Time.time;
                    Vector3 got = Quaternion.Inverse(rot) * muzzle.forward;   // where it is NOW, body removed
                    Lab.Event("aim: wants pitch " + PitchOf(want).ToString("0") + " yaw " + YawOf(want).ToString("0")
                        + ", barrel at pitch " + PitchOf(got).ToString("0") + " yaw " + YawOf(got).ToString("0")
                        + "; head asked " + wantPitch.ToString("0") + "/" + wantYaw.ToString("0")
                        + " (has " + aimPitchNow.ToString("0") + "/" + aimYawNow.ToString("0") + "), fix " + aimFix.x.ToString("0.0") + "/" + aimFix.y.ToString("0.0")
                        + ", barrel in head " + PitchOf(fromUsed).ToString("0") + "/" + YawOf(fromUsed).ToString("0")
                        + (known ? " (known)" : " (learned)")
                        + ", step " + step.ToString());
                }

                /* Only measures a shortfall while the gun is not being knocked
                   about: a spinning or moving gun is not where it is held. */
                bool measured = item == null
                    || (item.angularVelocity.magnitude < Tuning.F("hold.steady.spin", 1.5f) * 2.5f
                        && item.velocity.magnitude   < Tuning.F("hold.steady.speed", 0.8f)   * 2f);

                // A correction that has run past 30° on either axis is thrown away whole, so one
                // bad reading cannot keep the aim pulled off.
                if (Mathf.Abs(aimFix.y) > 30f || Mathf.Abs(aimFix.x) > 30f)
                    aimFix = Vector2.zero;

                // The first 0.35 s after a shot is skipped so the recoil kick is not read as a
                // miss to be corrected.
                if (measured && Time.time - firedAt > 0.35f)
                {
                    Vector3 got = Quaternion.Inverse(rot) * muzzle.forward;   // where it is NOW, body removed
                    // The correction grows by a share of the remaining miss each frame, so it
                    // converges rather than jumps; at 90 fps with the rate 2.5, f is about 0.028,
                    // and only 40% of that while the gun is not steady.
                    float f = Mathf.Clamp01(Time.deltaTime * Tuning.F("learned.aimfix.rate", 2.5f) * (GunSteady() ? 1f : 0.4f));
                    float fixMost = Tuning.F("learned.aimfix.most", 25f);
                    aimFix.x = Mathf.Clamp(aimFix.x + f * (PitchOf(want) - PitchOf(got)),  -fixMost, fixMost);

                    /* YawOf is an absolute bearing: the shortfall is the
                       wrapped difference of two bearings, not a plain
                       subtraction. */
                    aimFix.y = Mathf.Clamp(aimFix.y + f * Mathf.DeltaAngle(YawOf(got), YawOf(want)), -fixMost, fixMost);
                }
            }
            else
            {
                /* Carrying a gun looks like lifting a box in front of the chest -
                   arms together, the whole body doing the carrying - not like
                   sighting with the barrel. */
                wantPitch = 15f;
                wantYaw = 0f;
            }

            // Both the aimed and the carried angles are clamped, so a fix or solve far out of
            // range still gives a bounded head turn.
            wantPitch = Mathf.Clamp(wantPitch, -60f, 70f);
            wantYaw   = Mathf.Clamp(wantYaw,   -60f, 60f);

            /* The chest turns toward the point being aimed at, within its own
               limits. */
            chestPitch = 6f;
            chestYaw = 0f;
            if (aimed)
            {
                Vector3 want = Quaternion.Inverse(rot) * (point - head.position).normalized;
                chestPitch = Mathf.Clamp(PitchOf(want), -40f, 40f);
                chestYaw   = Mathf.Clamp(YawOf(want), -50f, 50f);
            }

            /* Eased toward its target: the look must not snap when this motion is
               switched on. */
            float eased = Mathf.Clamp01(Time.deltaTime * Tuning.F("learned.look.ease", 8f));
            // LerpAngle takes the short way round, so an angle crossing ±180 does not swing the
            // long way.
            aimPitchNow = Mathf.LerpAngle(aimPitchNow, wantPitch, eased);
            aimYawNow   = Mathf.LerpAngle(aimYawNow,   wantYaw,   eased);
            lookPitchNow = Mathf.LerpAngle(lookPitchNow, chestPitch, eased);
            lookYawNow   = Mathf.LerpAngle(lookYawNow,   chestYaw,   eased);

            playPitch = lookPitchNow;
            playYaw = lookYawNow;
            playHeight = standingHeight * 0.985f;   // the gun in front of the chest,
                                                    // the body taking the weight, bent a little

            var turned = Quaternion.Euler(aimPitchNow, aimYawNow, 0f);
            var hip = new Vector3(0f, playHeight, 0f);

            handOverride = true;
            learnedHoldAt = Time.time;
            handAt    = hip + turned * ofGun.position;
            handTurn  = turned * ofGun.rotation;

            /* a little kick just after the trigger, fading fast, softer for a long gun */
            float sinceFired = Time.time - firedAt;
            if (lockSet && sinceFired >= 0f && sinceFired < 0.4f)
            {
                // The kick falls off as exp(−t / 0.07): 1 at the shot, about 0.24 after 0.1 s; the
                // 0.4 s cutoff ends it once it is negligible.
                float kick = Mathf.Exp(-sinceFired / Tuning.F("gun.kick.time", 0.07f)) * (LongGun ? 0.6f : 1f);
                handTurn *= Quaternion.Euler(-Tuning.F("gun.kick", 4f) * kick, 0f, 0f);
                handAt   -= turned * Vector3.forward * (0.02f * kick);
            }

            /* The off hand on the foregrip where it was measured to be, once it
               is actually there. */
            if (lockSet && leftOnGunSet && supportHeld && step == Step.Ready && item != null)
            {
                var vr = controls.vrRoot;
                // The foregrip place is worked out in world space from the right hand's pose, then
                // brought back into the rig root's frame and the body's rotation for the left
                // hand.
                Pose want = new Pose(vr.TransformPoint(handAt), rot * handTurn) * gunInController * leftOnGun;
                leftOverride = true;
                leftAt = vr.InverseTransformPoint(want.position);
                leftTurn = Quaternion.Inverse(rot) * want.rotation;
                // Returns here so the off hand is not set again below from the recorded motion.
                return true;
            }

            /* Otherwise the off hand goes where the source motion had it,
               coasting there from where it started while reaching. */
            if (support != null && motion.left != null && step != Step.OneHand)
            {
                Pose ofNow = GunMoves.U(motion.left, Pose.identity);
                Vector3 target        = hip + turned * (ofNow.position + chest);
                Quaternion targetTurn = turned * ofNow.rotation;

                leftOverride = true;
                if (step == Step.Reach)
                {
                    // t runs 0 to 1 over the reach time, then stays at 1 because SmoothStep clamps
                    // its argument.
                    float t = Mathf.SmoothStep(0f, 1f, (Time.time - stepAt) / Tuning.F("hold.reach.time", 0.7f));
                    Vector3 fromPos = controls.vrRoot.InverseTransformPoint(leftStart.position);
                    Quaternion fromRot = Quaternion.Inverse(rot) * leftStart.rotation;

                    leftAt  = Vector3.Lerp(fromPos, target, t) + Quaternion.Inverse(rot) * reachFix;
                    leftTurn = Quaternion.Slerp(fromRot, targetTurn, t);
                }
                else
                {
                    leftAt  = target;
                    leftTurn = targetTurn;
                }
            }
            return true;
        }

        /* Where the gun sits against the chest when it is being aimed: below
           centre and in a little, scaled with body height. */
        Vector3 ChestHold()
        {
            // Everything is scaled by body height over 1.6 m, kept within half to double,
            // so a very small or very large body still gets a sane hold.
            float s = Mathf.Clamp(standingHeight / 1.6f, 0.5f, 2f);

            /* Two hands only for a long gun whose foregrip is well away from
               its trigger grip. */
            bool twoHands = LongGun && gun != null && gun.triggerGrip != null && support != null &&
                Vector3.Distance(support.transform.position, gun.triggerGrip.transform.position) > 0.2f;

            float a = twoHands ? Tuning.F("aim.chest.rifle", 0.27f) : Tuning.F("aim.chest.pistol", 0.25f);
            float inward = twoHands ? Tuning.F("aim.chest.in.rifle", 0.14f) : Tuning.F("aim.chest.in.pistol", 0.16f);
            // Negative y puts the gun below the reference point and negative z brings it back
            // toward the body.
            return new Vector3(0f, -a, -inward) * s;
        }

        /* The pitch and yaw that turn "from" onto "to": pitch first about the
           side axis, then yaw on the tilted vector. False when no pitch can
           bring the barrel to the wanted height. */
        static bool SolveLook(Vector3 from, Vector3 to, out float pitch, out float yaw)
        {
            pitch = yaw = 0f;
            float n = Mathf.Sqrt(from.y * from.y + from.z * from.z);
            // A pitch about the side axis keeps the length of the (y, z) part of "from", so no
            // pitch can lift it higher than n; a "to" steeper than that cannot be reached exactly,
            // and a "from" along the side axis cannot be pitched at all.
            if (n < 0.0001f || Mathf.Abs(to.y) > n) return false;

            // Pitching by a makes the tilted y equal n·cos(a + b), so the two pitches that reach
            // to.y are c − b and −c − b; for from = (0, 0, 1) and to.y = 0.5, b = 90°, c = 60° and
            // the pitches are −30° and −150°.
            float b = Mathf.Atan2(from.z, from.y);
            float c = Mathf.Acos(Mathf.Clamp(to.y / n, -1f, 1f));
            float best = float.MaxValue;
            float[] bets = { c - b, -c - b };

            foreach (float aAxis in bets)
            {
                float m = from.y * Mathf.Sin(aAxis) + from.z * Mathf.Cos(aAxis);
                float mPitch = Mathf.DeltaAngle(0f, aAxis * Mathf.Rad2Deg);
                // A candidate that leaves the barrel pointing backwards (tilted z below zero) is
                // charged 1000 so it is only taken when both point backwards, and then the result
                // is false.
                float mSwing = Mathf.Abs(mPitch) + (m < 0f ? 1000f : 0f);
                if (mSwing < best)
                {
                    best = mSwing;
                    pitch = mPitch;

                    /* Yaw comes after the pitch, on the tilted vector. */
                    float x = from.x;
                    // The yaw is measured from the tilted vector's own bearing, Atan2(x, m), onto
                    // the wanted bearing, so any sideways part already in "from" is not turned
                    // twice.
                    yaw = Mathf.DeltaAngle(Mathf.Atan2(x, m) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
                }
            }
            return best < 1000f;
        }

        /// <summary>
        /// Negated so that a vector pointing up gives a negative pitch, matching Unity's Euler x
        /// where a negative angle about the side axis lifts the forward vector.
        /// </summary>
        static float PitchOf(Vector3 v) => -Mathf.Asin(Mathf.Clamp(v.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        /// <summary>
        /// A bearing about the up axis, 0 straight ahead (+z) and positive to the right (+x); two
        /// bearings are compared with DeltaAngle because they wrap at ±180.
        /// </summary>
        static float YawOf(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        /* Is someone else holding the thing? Any hand on any of its grips that
           is not one of the bot's own. */
        bool OthersHoldIt()
        {
            // Exceptions are swallowed and the answer is then false.
            try
            {
                MarrowEntity entity = item.GetComponentInParent<MarrowEntity>();
                Component source = entity != null ? (Component)entity : item;
                foreach (Grip grip in source.GetComponentsInChildren<Grip>(false))
                {
                    if (grip == null || grip.attachedHands == null) continue;
                    var it = grip.attachedHands.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var h = it.Current;
                        // Any hand other than the bot's own two counts as someone else.
                        if (h != null && h != LeftHand && h != RightHand) return true;
                    }
                }
            }
            catch (System.Exception) { }
            return false;
        }

        /* The free grip nearest to a hand on whatever is in it. Returns null
           if the thing has no grip a hand may go to. */
        Grip NearestGripTo(Hand hand)
        {
            if (item == null) return null;
            MarrowEntity entity = item.GetComponentInParent<MarrowEntity>();
            Component source = entity != null ? (Component)entity : item;
            Grip best = null;
            float bestGap = float.MaxValue;
            foreach (Grip grip in source.GetComponentsInChildren<Grip>(false))
            {
                // The trigger grip and grips that already have hands are skipped.
                if (grip == null || grip == gun.triggerGrip || grip.HasAttachedHands()) continue;

                /* Magazines, slides, bolts and the like are not where the
                   weapon is held. */
                if (grip.GetComponentInParent<Magazine>() != null) continue;
                if (WorksBolt(gun, grip)) continue;
                string nm = grip.name.ToLowerInvariant();
                // Grips named like moving or detachable parts are excluded by substring,
                // case-insensitively.
                if (nm.Contains("slide") || nm.Contains("charg") || nm.Contains("bolt")
                    || nm.Contains("mag") || nm.Contains("capsule") || nm.Contains("stock")) continue;
                if (gun.ammoSocket != null && grip.transform.IsChildOf(gun.ammoSocket.transform)) continue;

                float gap = (hand.transform.position - HandOnGrip(grip, hand).position).magnitude;
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = grip;
                }
            }
            return best;
        }
    }
}
