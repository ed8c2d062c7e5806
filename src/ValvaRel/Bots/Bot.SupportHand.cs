using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

namespace ValvaRel.Bots;

public partial class Bot
{
    Vector3 GunUp()
    {
        try
        {
            // The gun's up: from the ammo socket (or the trigger grip) to the muzzle, with the
            // muzzle's own forward taken out. World up when that gives nothing.
            var fire = gun.firePointTransform;
            // The ammo socket is preferred as the back point; the trigger grip is used only when
            // the gun has no socket.
            var hind = gun.ammoSocket != null ? gun.ammoSocket.transform : gun.triggerGrip.transform;
            // Removing the muzzle's forward leaves only the part of the back-to-muzzle line across
            // the barrel, so a straight gun whose socket sits in line with the muzzle gives near
            // zero here.
            var v = Vector3.ProjectOnPlane(fire.position - hind.position, fire.forward);
            // 1e-6 on the squared length is a millimetre of offset; anything shorter has no usable
            // direction, and the fallback below is used.
            if (v.sqrMagnitude > 1e-6f) return v.normalized;
        }
        catch (Exception) { }
        // Also reached when any transform above is missing and the lookup throws, so callers
        // always get a unit vector.
        return Vector3.up;
    }

    // ===== the simulated front hand ==============================================================
    /// <summary>Whether this bot's support hand is letting go of what it holds: for a short
    /// moment after it has reached its grip.</summary>
    public bool FrontLetGrab => Time.time < frontLetUntil;
    /// <summary>
    /// Starts well in the past so FrontLetGrab reads false until a reach first arrives; writing -10
    /// again is how a let-go is cancelled.
    /// </summary>
    float frontLetUntil = -10f;

    /// <summary>A grip's pose the way the game places a hand on it. Back to the grip's own
    /// transform when the game gives no rotation or the solve fails.</summary>
    static Pose HandOnGrip(Grip g, Hand hand) {
        try {
            // An all-zero quaternion is not a valid rotation, so it is treated as the solve giving
            // no answer.
            var s = g.SolveHandTarget(hand);
            if (s.rotation.x != 0f || s.rotation.y != 0f || s.rotation.z != 0f || s.rotation.w != 0f)
                return new Pose(s.position, s.rotation);
        }
        catch (Exception) { }
        return Pose.Of(g.transform);
    }

    /// <summary>Steady for the two-hand hold: the gun turning and moving slowly enough.
    /// No gun counts as steady.</summary>
    bool GunSteady() {
        // With no item there is nothing to wait on, so steps gated on steadiness go ahead.
        if (item == null) return true;
        return item.angularVelocity.magnitude < Tuning.F("hold.steady.spin", 1.5f)
               && item.velocity.magnitude < Tuning.F("hold.steady.speed", 0.8f);
    }

    void HoldSupport()
    {
        // A learned hold takes over only when it has a left-hand pose and the tuning switch is
        // above one half; its default of 0 keeps it off.
        GunMoves.Hold learned = (support != null) ? LearnedHold(true) : null;
        if (learned != null && learned.left != null
            && Tuning.F("learned.hold.aim", 0f) > 0.5f) { HoldSupportLearned(); return; }

        Hand sup = (rig.physicsRig != null) ? rig.physicsRig.leftHand : null;
        {
            // A grip given up on earlier is tried again once the bot is calm enough.
            if (support == null && frontRetry != null && item != null && Time.time >= frontRetryAt) {
                var rb = Pelvis();
                bool still = rb == null || Flat(rb.velocity).magnitude
                            < Tuning.F("front.retry.speed", 1.2f);
                // A remembered grip that no longer belongs to the current gun is dropped for good
                // rather than retried.
                if (frontRetry.GetComponentInParent<Gun>() != gun) { frontRetry = null; }
                else if (still) {
                    support = frontRetry; frontRetry = null;
                    Lab.Event("front hand: trying "
                        + support.name + " again");
                    // The reach starts over from a fresh step time, so its timings and the 2.5 s
                    // give-up count from here.
                    NextStep(Step.Reach);
                }
                else frontRetryAt = Time.time + 0.5f;
            }
            // Seconds spent in the current step; every timing below is measured against it.
            float a = Time.time - stepAt;
            if (support == null || sup == null || item == null) {
                supportHeld = false;
                // A hand with nothing in it, after a short wait: ready at the side.
                if (step != Step.Ready && a > 0.7f && (GunSteady() || a > Tuning.F("hold.onehand.most", 1.4f)))
                    NextStep(Step.Ready);
                return;
            }
            // Held only when the hand has something attached and the game lists this hand on this
            // grip; attached to anything else counts as not held.
            supportHeld = sup.m_CurrentAttachedGO != null
                          && support.attachedHands != null && support.attachedHands.Contains(sup);

            var vr = controls.vrRoot;
            var gunT = item.transform;
            var lc = controls.leftController;
            Quaternion yawQ = Quaternion.Euler(0f, bodyYaw, 0f);

            // While this hand holds nothing and rests near its controller, measure where it
            // sits on the controller.
            if (!supportHeld && lc != null) {
                // The free hand's pose in the controller's frame: the offset the physics hand
                // keeps from the controller.
                var open = Pose.Of(lc.transform).Inverse() * Pose.Of(sup.transform);
                // The speed limit adds the pelvis speed, so a hand carried along by a walking body
                // still counts as resting.
                if (open.position.magnitude < Tuning.F("hold.free.near", 0.15f)
                    && (sup.rb == null || sup.rb.velocity.magnitude
                        < Tuning.F("hold.free.calm", 0.5f) + (Pelvis() != null ? Pelvis().velocity.magnitude : 0f))) {
                    // Blends 8% per call toward the new reading to smooth out jitter; the first
                    // reading is taken whole.
                    leftOnController = leftMeasured ? Pose.Lerp(leftOnController, open, 0.08f) : open;
                    leftMeasured = true;
                }
                else if (leftMeasured && leftOnController.position.magnitude > Tuning.F("hold.free.near", 0.15f)) {
                    leftOnController = Pose.identity;   // shot away since: measure again
                    leftMeasured = false;
                }
            }

            switch (step) {
            case Step.OneHand:
                leftOverride = false;
                if (a > Tuning.F("hold.onehand.time", 0.7f) && (GunSteady() || a > Tuning.F("hold.onehand.most", 1.4f))) NextStep(Step.Reach);
                return;
            case Step.Reach: {
                // The arm goes out to the grip; once the game has taken hold, the settle starts.
                if (supportHeld) {
                    Lab.Event("front hand on " + support.name
                              + ": taken by the game (hand " + (frontGap * 100).ToString("0.0")
                              + " cm, " + frontOff.ToString("0") + " deg off as it arrived)");
                    twoHandSince = Time.time;
                    leftInGunSet = false; leftOnHeldSet = false;
                    frontForced = false; frontJolt = 0f; frontJoltSaid = false;
                    frontArrivedAt = -1f; frontLetUntil = -10f;
                    NextStep(Step.Settle);
                    break;
                }
                // A hand the game attached to something else is let go of first.
                if (sup.m_CurrentAttachedGO != null) {
                    Lab.Event("front hand: the game took hold of " + sup.m_CurrentAttachedGO.name
                              + ", not " + support.name + ": let go");
                    FreeHand(sup);
                    frontLetUntil = -10f;
                    frontArrivedAt = -1f;
                }
                leftOverride = true;
                // Reach progress 0..1 over hold.reach.time, eased so the arm starts and stops
                // gently; it stays at 1 after the time is up.
                float u = Mathf.SmoothStep(0f, 1f, a / Tuning.F("hold.reach.time", 0.7f));
                string mode;
                Pose target = FrontHandTarget(sup, out mode);
                // The controller pose that, with the measured hand-on-controller offset, puts the
                // hand at the target.
                Pose ctlWant = target * leftOnController.Inverse();
                // The controller first passes below the grip, then comes up onto it.
                Vector3 pass = GunUp() * -Tuning.F("front.under", 0.1f);
                Pose passC = new Pose(ctlWant.position + pass, ctlWant.rotation);
                // The first 65% of the reach goes from the start to the point under the grip, the
                // last 35% lifts onto it; both halves are eased.
                Pose ctlNext = u < 0.65f
                    ? Pose.Lerp(leftStart, passC, Mathf.SmoothStep(0f, 1f, u / 0.65f))
                    : Pose.Lerp(passC, ctlWant, Mathf.SmoothStep(0f, 1f, (u - 0.65f) / 0.35f));
                // The controller is driven in rig-local position and in a rotation with the body
                // yaw removed.
                leftAt = vr.InverseTransformPoint(ctlNext.position);
                leftTurn = Quaternion.Inverse(yawQ) * ctlNext.rotation;
                // How close the hand is to its place on the grip.
                float hg = (sup.transform.position - target.position).magnitude;
                // 1 once the hand is within 3 cm, falling to 0 at 0.15 m further
                // out.
                frontClosing = Mathf.Clamp01(1f - (hg - 0.03f) / 0.15f);
                frontClosingAt = Time.time;
                float hang = Quaternion.Angle(sup.transform.rotation, target.rotation);
                // Decays 3% per call and holds the largest recent gun spin in deg/s, the "before"
                // figure logged with the hold.
                if (item != null) frontBefore = Mathf.Max(frontBefore * 0.97f, item.angularVelocity.magnitude * Mathf.Rad2Deg);
                // There: close enough in place and turn, looser once the reach runs late.
                bool close = a > 1.6f;
                // Arrived only once the reach time is up; after 1.6 s the limits
                // loosen to 4 cm and 15 degrees.
                bool there = u >= 1f && hg < (close ? Tuning.F("front.there.late", 0.04f) : Tuning.F("front.there", 0.025f))
                                     && hang < (close ? 15f : Tuning.F("front.there.turn", 10f));
                if (there) {
                    // The arrival time and the gap and angle at arrival are kept from the first
                    // frame only.
                    if (frontArrivedAt < 0f) { frontArrivedAt = Time.time; frontGap = hg; frontOff = hang; }
                    // Renewed every frame the hand is there, so the let-go window lasts 0.1 s past
                    // the last such frame.
                    frontLetUntil = Time.time + 0.1f;
                }
                else if (frontArrivedAt >= 0f && hg > 0.05f) frontArrivedAt = -1f;
                // If the game has not attached the hand within front.wait (0.3 s) of arrival, the
                // grab is forced.
                if (frontArrivedAt >= 0f && Time.time - frontArrivedAt > Tuning.F("front.wait", 0.3f)) {
                    supportHeld = Grab(sup, support, target.rotation);
                    Lab.Event((supportHeld ? "front hand on " : "front hand missed ") + support.name
                              + ": FORCED, the game had not taken hold (hand " + (hg * 100).ToString("0.0")
                              + " cm, " + hang.ToString("0") + " deg off, turned as " + mode + ")");
                    frontArrivedAt = -1f; frontLetUntil = -10f;
                    if (supportHeld) {
                        twoHandSince = Time.time;
                        leftInGunSet = false; leftOnHeldSet = false;
                        frontForced = true; frontJolt = 0f; frontJoltSaid = false;
                        NextStep(Step.Settle);
                    }
                }
                // A reach that does not land is given up for now and retried later; the
                // reason goes to the run file.
                if (!supportHeld && a > 2.5f) {
                    var lcf = controls.leftController;
                    var sentC = vr.TransformPoint(leftAt);
                    var shld = rig.physicsRig != null && rig.physicsRig.m_shoulderLf != null
                               ? rig.physicsRig.m_shoulderLf : null;
                    Lab.Event("front hand gave up on " + support.name + " (gap " + hg.ToString("0.00")
                              + " m), for now: its controller " + (lcf != null ? (lcf.transform.position - sentC).magnitude.ToString("0.00") : "?")
                              + " m from where sent, the hand " + (lcf != null ? (sup.transform.position - lcf.transform.position).magnitude.ToString("0.00") : "?")
                              + " m from its controller, the grip " + (shld != null ? (target.position - shld.position).magnitude.ToString("0.00") : "?")
                              + " m from its shoulder, the gun " + (gunWantSet ? Quaternion.Angle(gunWant.rotation, gunT.rotation).ToString("0") : "?")
                              + " deg off its want; the hand holds " + (sup.m_CurrentAttachedGO != null ? sup.m_CurrentAttachedGO.name : "nothing")
                              + ", at " + sup.transform.position.ToString("0.0")
                              + " moving " + (sup.rb != null ? sup.rb.velocity.magnitude.ToString("0.0") : "?")
                              + " m/s, its controller at " + (lcf != null ? lcf.transform.position.ToString("0.0") : "?")
                              + ", the bot at " + Feet.ToString("0.0"));
                    frontRetry = support;
                    frontRetryAt = Time.time + Tuning.F("front.retry", 3f);
                    support = null; leftOverride = false;
                    NextStep(Step.Ready);
                }
            } return;
            }

            // Settle: after a take the gun turns for a moment; the hand's place on the gun is
            // measured once the turning has stopped.
            if (!supportHeld) { NextStep(Step.Reach); return; }
            // The most the gun turned right after the take, said once per hold.
            if (!frontJoltSaid && item != null) {
                // Counts each hold once: frontCounted stays set until the report below clears it.
                if (!frontCounted) { frontCounted = true; frontHolds++; frontKept = false; }
                float spin = item.angularVelocity.magnitude * Mathf.Rad2Deg;
                if (spin > frontJolt) {
                    frontJolt = spin;
                    var lcf = controls.leftController; var rcf = controls.rightController;
                    // Recorded at the moment of peak spin, with the hand-on-controller offset
                    // measured while held used if it has been set.
                    frontLeftOff = lcf != null ? (sup.transform.position - (Pose.Of(lcf.transform) * (leftOnHeldSet ? leftOnHeld : leftOnController)).position).magnitude : -1f;
                    var rh = RightHand;
                    frontRightOff = rcf != null && rh != null ? (rh.transform.position - rcf.transform.position).magnitude : -1f;
                }
                // The jolt is watched for 0.6 s after the take, then reported once.
                if (Time.time - twoHandSince > 0.6f) {
                    frontJoltSaid = true; frontCounted = false;
                    Lab.Event("front hand HOLD #" + frontHolds + " ("
                              + (frontKept ? "hand KEPT as it took hold" : "hand measured again for 0.6 s")
                              + ", " + (frontForced ? "forced" : "by the game") + "): gun turned at most "
                              + frontJolt.ToString("0") + " deg/s after, "
                              + frontBefore.ToString("0") + " before; at the worst, left hand "
                              + (frontLeftOff * 100).ToString("0") + " cm from where sent, right hand "
                              + (frontRightOff * 100).ToString("0") + " cm from its controller");
                    frontBefore = 0f;
                }
            }
            float hd = Time.time - twoHandSince;
            float settle = Tuning.F("hold.settle.time", 0.45f);
            Pose open2 = lc != null ? Pose.Of(lc.transform).Inverse() * Pose.Of(sup.transform) : Pose.identity;
            // Calm: the gun turning slowly and moving with the body.
            var rbG = Pelvis();
            // The gun's speed is taken relative to the pelvis, so walking while holding still
            // counts as calm.
            bool calmOk = item.angularVelocity.magnitude * Mathf.Rad2Deg < Tuning.F("hold.calm.spin", 20f)
                          && (item.velocity - (rbG != null ? rbG.velocity : Vector3.zero)).magnitude
                             < Tuning.F("hold.calm.speed", 0.12f);
            if (!calmOk) settleCalmSince = -1f;
            else if (settleCalmSince < 0f) settleCalmSince = Time.time;
            // Settles after at least hold.settle.time once calm has lasted 0.2 s, or in any case
            // after hold.settle.most.
            bool calm = hd >= settle && (settleCalmSince >= 0f && Time.time - settleCalmSince >= 0.2f
                        || hd >= Tuning.F("hold.settle.most", 1.5f));
            if (step == Step.Settle && !calm) {
                // The hand's place on its controller, followed while the gun still turns.
                leftOnHeld = (hd < 0.06f || !leftOnHeldSet)
                    ? open2 : Pose.Lerp(leftOnHeld, open2, 0.25f);
                leftOnHeldSet = true;
                leftOverride = true;
                // The hand's place in the gun follows the hand for the first 0.6 s, then stays put
                // unless it was never set.
                if (Time.time - twoHandSince < 0.6f || !leftInGunSet)
                    leftInGun = Pose.Of(gunT).Inverse() * Pose.Of(sup.transform);
                return;
            }
            if (step == Step.Settle) {
                // Measured after the settle: where the hand sits in the gun and on its controller.
                leftInGun = Pose.Of(gunT).Inverse() * Pose.Of(sup.transform);
                leftInGunSet = true;
                leftOnHeld = open2; leftOnHeldSet = true;
                Lab.Event("front hand settled on " + support.name
                          + " after " + hd.ToString("0.00") + " s (" + (settleCalmSince >= 0f ? "calm" : "NOT calm")
                          + "), its place on the gun taken");
                NextStep(Step.Ready);
            }
            leftOverride = true;
            SteadyMeter();
            // The hand's place in the gun, where it has not been measured yet.
            if (frontKept && !leftInGunSet) {
                leftInGun = Pose.Of(gunT).Inverse() * Pose.Of(sup.transform);
                leftInGunSet = true;
            }
            else if (!frontKept && !leftInGunSet) {
                leftInGun = Pose.Of(gunT).Inverse() * Pose.Of(sup.transform);
                leftInGunSet = true;
            }
            // The arm's want, held on the gun's place (or where the gun is wanted).
            Pose gunNow = Pose.Of(gunT);
            // With hold.left.want at 1 the hand is aimed where the gun is wanted; at 0 it follows
            // the gun as it is.
            Pose wantL = gunWantSet
                ? Pose.Lerp(gunNow * leftInGun, gunWant * leftInGun, Tuning.F("hold.left.want", 1f))
                : gunNow * leftInGun;
            leftFix = Pose.identity;
            // Turns the hand's wanted pose back into a controller pose using the offset measured
            // while holding.
            Pose wantC = wantL * (leftOnHeldSet ? leftOnHeld : leftOnController).Inverse();
            leftAt = vr.InverseTransformPoint(wantC.position);
            leftTurn = Quaternion.Inverse(yawQ) * wantC.rotation;
            return;
        }
    }

    /// <summary>Whether a long gun is at hand: one known to be long, or one with a support
    /// grip held or to be tried again.</summary>
    bool LongGun => gunIsLong || support != null || frontRetry != null;

    /// <summary>Measures the gun's turning in the two-hand hold, from a second after the take
    /// and away from shots, and says it every five seconds.</summary>
    void SteadyMeter() {
        // Skips the first second of a hold and half a second after each shot, so neither the take
        // nor recoil enters the figures.
        if (item == null || Time.time - twoHandSince < 1f || Time.time - firedAt < 0.5f) return;
        if (steadyFrom < 0f) steadyFrom = Time.time;
        float d = item.angularVelocity.magnitude * Mathf.Rad2Deg;
        steadyMost = Mathf.Max(steadyMost, d);
        steadySum += d;
        steadyN++;
        if (Time.time - steadyFrom >= 5f) {
            Lab.Event("two-hand steady: gun turning at most " + steadyMost.ToString("0")
                      + " deg/s, mean " + (steadySum / Mathf.Max(1, steadyN)).ToString("0")
                      + " deg/s over 5 s (" + (support != null ? support.name : "?") + ")");
            // Everything resets together; steadyFrom at -1 restarts the five-second window on the
            // next sample.
            steadyFrom = -1f; steadySum = steadyMost = 0f; steadyN = 0;
        }
    }

    /// <summary>The one-hand hold: how much the gun turns in the right hand and against the
    /// hips, with the frames just after shots kept apart, said every five seconds.</summary>
    void OneHandMeter() {
        var rc = controls.rightController;
        // Only for a one-hand hold: any support grip stops the meter.
        if (item == null || rc == null || support != null) return;
        float dt = Time.deltaTime;
        var rh = RightHand;
        var rb = Pelvis();
        if (rh == null || rb == null) return;
        // Two reference frames: into the right hand, and into the body.
        Quaternion rel = Quaternion.Inverse(rh.transform.rotation) * item.rotation;
        Quaternion ctl = Quaternion.Inverse(rb.rotation) * item.rotation;
        // The first frame only stores the orientations; a rate needs a previous frame and a
        // non-zero frame time.
        if (meterSet && dt > 0.0001f) {
            // Degrees turned since the last frame divided by its length: turning in deg/s.
            float r = Quaternion.Angle(rel, meterRel) / dt;
            // The recoil blurs the turning: what is between the shots is the steady state.
            if (Time.time - firedAt < 0.5f) { meterShotSum += r; meterShotN++; }
            else {
                meterRelSum += r; meterRelMost = Mathf.Max(meterRelMost, r);
                meterCtlSum += Quaternion.Angle(ctl, meterCtl) / dt;
                meterN++;
            }
        }
        meterRel = rel; meterCtl = ctl; meterSet = true;
        if (meterFrom < 0f) meterFrom = Time.time;
        if (Time.time - meterFrom >= 5f) {
            float kg = 0f;
            // Counts only non-kinematic bodies under the gun's root, as that is the mass the hand
            // carries.
            foreach (var b in GunWeight.RootOf(gun).GetComponentsInChildren<Rigidbody>())
                kg += b != null && !b.isKinematic ? b.mass : 0f;
            Lab.Event("one-hand steady (" + (LongGun ? "long" : "pistol") + ", " + kg.ToString("0.00")
                      + " kg): gun turning in its grip mean " + (meterRelSum / Mathf.Max(1, meterN)).ToString("0")
                      + " deg/s, most " + meterRelMost.ToString("0")
                      + "; gun turning against its hips mean " + (meterCtlSum / Mathf.Max(1, meterN)).ToString("0")
                      + " deg/s; after shots in hand " + (meterShotSum / Mathf.Max(1, meterShotN)).ToString("0")
                      + " deg/s (" + meterShotN + " frames)");
            meterFrom = -1f; meterRelSum = meterRelMost = meterCtlSum = meterShotSum = 0f; meterN = meterShotN = 0;
        }
    }

    /// <summary>A grip's key: the gun's name without a bracketed suffix or "(Clone)",
    /// then the grip's name.</summary>
    static string GripKey(Gun g, Grip grip) {
        string gn = g.name;
        // Cut only when " [" comes after at least one character, so a name beginning with it is
        // kept whole.
        int br = gn.IndexOf(" [", StringComparison.Ordinal);
        if (br > 0) { gn = gn.Substring(0, br); }
        // Removing "(Clone)" makes every spawned copy of a gun share keys in boltGrips.
        return gn.Replace("(Clone)", "").Trim() + "/" + grip.name;
    }
    static bool WorksBolt(Gun g, Grip grip) {
        return g != null && grip != null && boltGrips.Contains(GripKey(g, grip));
    }

    /// <summary>
    /// Slide states taken by their numeric values, compared against gun.slideState below.
    /// </summary>
    static readonly Gun.SlideStates SlideHeldBack = (Gun.SlideStates)2;
    static readonly Gun.SlideStates SlideReturning = (Gun.SlideStates)3;

    /// <summary>Reads a pulled bolt from the support hand's grip: while the hand holds it and
    /// the slide stays back for a beat, the grip is remembered as one that works the bolt,
    /// the hand lets go and another grip is chosen.</summary>
    void WatchBolt()
    {
        bool works = false;
        try {
            works = gun != null && support != null && supportHeld && !Reloading &&
                    (gun.slideState == SlideHeldBack
                     || gun.slideState == SlideReturning);
        }
        catch (Exception) { }
        // Any frame without a pulled slide restarts the beat.
        if (!works) { boltOffSince = -1f; return; }
        if (boltOffSince < 0f) boltOffSince = Time.time;
        if (Time.time - boltOffSince < 0.3f) return;    // a beat, not one frame
        boltOffSince = -1f;
        // Kept in a static set, so the grip is avoided for every bot and every copy of the gun for
        // the rest of the run.
        boltGrips.Add(GripKey(gun, support));
        Lab.Event("front hand: the " + support.name + " works the bolt of the "
                  + gun.name + " (" + gun.slideState + "): let go, another grip");
        LetGoOfSupport();
        support = SupportGrip(gun);
        // With no other grip the hand goes ready; otherwise the gun is held one-handed first
        // before the reach.
        step = support != null ? Step.OneHand : Step.Ready;
        stepAt = Time.time;
        // The next reach starts from where the controller is now.
        if (controls.leftController != null)
            leftStart = Pose.Of(controls.leftController.transform);
    }

    /// <summary>Grips seen working a gun's bolt this run, by <see cref="GripKey"/>.</summary>
    public static readonly HashSet<string> boltGrips = new();

    void LetGoOfSupport()
    {
        Hand sup = (rig.physicsRig != null) ? rig.physicsRig.leftHand : null;
        try
        {
            if (sup != null && support != null && support.attachedHands != null
                && support.attachedHands.Contains(sup))
                support.ForceDetach(sup);
        }
        catch (Exception) { }
        supportHeld = false;
        // A later support grip measures its place in the gun afresh.
        leftInGunSet = false;                    // a later support starts the place over
        leftOverride = false;                    // until the next act's pose is in place
    }

    // ===================== the player in the level =====================

    public bool Playing => play != Play.None;
    Hand RightHand => rig.physicsRig != null ? rig.physicsRig.rightHand : null;

    /// <summary>Looks around the bot's feet for something loose, light enough to carry
    /// (<c>MaxMass</c>), and heads for it.</summary>
    bool FindSomethingToPlayWith()
    {
        Vector3 from = Feet;
        Rigidbody best = null;
        Grip bestGrip = null;
        float bestScore = float.MaxValue;
        var seen = new HashSet<nint>();
        foreach (var col in Physics.OverlapSphere(from + Vector3.up * 0.5f, SeekRadius,
                                                  -1, QueryTriggerInteraction.Ignore))
        {
            var rb = col != null ? col.attachedRigidbody : null;
            if (rb == null || rb.isKinematic) continue;
            // One body can have many colliders; Pointer picks out the native object so each body
            // is scored once.
            if (!seen.Add(rb.Pointer)) continue;                   // once per body
            if (rb.mass < 0.05f || rb.mass > MaxMass) continue;    // tiny things and heavy ones
            if (rb.GetComponentInParent<RigManager>() != null) continue;   // part of a rig
            // Prefers the grip the grip book has for this object's thing, falling back to the
            // nearest one.
            Grip grip = GripBook.Holding(GripBook.ThingOf(GripOf(rb))) ?? GripOf(rb);
            if (grip == null) continue;                            // nothing on it to take hold by
            if (NotForBots(rb)) continue;
            if (rb.GetComponentInParent<Poolee>() == null) continue;   // only spawned things
            float rise = rb.worldCenterOfMass.y - from.y;          // within playing height
            if (rise < -0.5f || rise > 1.6f) continue;
            // Up to 3 m of random added to distance, so nearby objects of similar range are picked
            // in varying order.
            float d = (rb.worldCenterOfMass - from).magnitude + UnityEngine.Random.value * 3f;
            if (d < bestScore) { bestScore = d; best = rb; bestGrip = grip; }
        }
        if (best == null) return false;

        item = best;
        grip = bestGrip;
        gun = null;
        var aGun = best.GetComponentInParent<Gun>();
        if (aGun == null)
        {
            var aMarrow = best.GetComponentInParent<MarrowEntity>();
            // Guns whose body sits outside the Gun component are found through their entity
            // instead.
            aGun = aMarrow != null ? aMarrow.GetComponentInChildren<Gun>() : null;
        }
        // Only a usable gun is taken as the gun; anything else is played with as an item.
        if (Usable(aGun)) Take(aGun);
        play = Play.GoTo;
        playAt = Time.time;
        nav.SetGoal(item.worldCenterOfMass);
        return true;
    }

    /// <summary>What the bot picks this body up by: of the grips under its entity (or the
    /// body itself when it has none), the enabled, free, non-world grip nearest the body's
    /// centre of mass.</summary>
    static Grip GripOf(Rigidbody rb)
    {
        var entity = rb.GetComponentInParent<MarrowEntity>();
        Component host = entity != null ? (Component)entity : rb;
        Grip best = null;
        float bestD = float.MaxValue;
        foreach (var g in host.GetComponentsInChildren<Grip>())
        {
            if (g == null || !g.enabled || g.IsInteractionDisabled || g.HasAttachedHands()) continue;
            if (g.TryCast<WorldGrip>() != null) continue;          // a world grip, not this body's
            float d = (g.transform.position - rb.worldCenterOfMass).sqrMagnitude;
            if (d < bestD) { bestD = d; best = g; }
        }
        return best;
    }

    void Next(Play state)
    {
        play = state;
        playAt = Time.time;
    }

    /// <summary>Gets rid of whatever the bot has taken hold of, and stops it.</summary>
    bool EndPlay()
    {
        meleeWanted = false;
        LetGoOfSupport();    // the support hand's own grip on whatever it still holds
        // The trigger is released before the hand lets go.
        this.Pull(false);
        // The reload ends here with the magazine dropped.
        if (Reloading)       // the reloader ends with a magazine in the hand, dropped
        {
            DropNewMag();
            reload = Reload.None;
            learnedReload = null;
        }
        if (Holding()) Release();
        gun = null;
        support = null;      // the act ends here, with whatever it still held
        tinkering = false;
        play = Play.None;
        item = null;
        grip = null;
        handOverride = false;
        nav.Clear();         // and its order goes with it
        // Always false, so a caller can return it as "nothing to do".
        return false;
    }

    /// <summary>Stops whatever the bot was doing in the level.</summary>
    public void StopPlaying()
    {
        if (play != Play.None) EndPlay();
    }

    void Face(Vector3 point, float dt, float speed)
    {
        Transform h = Head;
        Vector3 spot = (h != null) ? h.position : Feet;
        Vector3 d = Flat(point - spot);
        // Points straight above or below the head give no flat direction, and the yaw is kept.
        if (d.sqrMagnitude > 0.0001f)
            bodyYaw = Mathf.MoveTowardsAngle(bodyYaw, Recorder.Yaw(d), speed * dt);
    }
}
