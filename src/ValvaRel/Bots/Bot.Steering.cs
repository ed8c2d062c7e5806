/*
 * Drives the vehicle the bot is seated in, one frame at a time, and leaves its throttle, reverse
 * and steering wants in driveGo, driveBack and driveTurn. DriveStep waits for the start time and a
 * seat, resets the drive state once, and then runs each frame's checks in a fixed order: give up,
 * stop, back out, turn about, then steer and cap the speed. DriveAim supplies the point to head
 * for, from driveRoute or from a nav-mesh path, and BendsAhead caps the speed for curves ahead.
 * DriveHold keeps the hands on the recorded grips. DriveStop begins a stop, DriveGetOut scores the
 * run through DriveSkill and sets driveOut, and a later DriveStep ends the lesson.
 */
using MelonLoader;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace ValvaRel.Bots;

public partial class Bot
{
    /// <summary>
    /// Returns false while there is no model, before driveFrom has passed, or while it waits to be
    /// seated; otherwise it returns true, even on frames where it only brakes, backs or waits.
    /// </summary>
    private bool DriveStep(float dt)
    {
        var saw = driveModel;
        if (saw == null) return false;
        var seat = rig.activeSeat;
        if (!driving)
        {
            driveClockAt = saw.driveFrom;
            if (Time.time - cloneStart < saw.driveFrom) return false;
            // Holds the playback clock still, so Time.time - cloneStart reads exactly driveFrom;
            // the same pinning is repeated on every later frame.
            cloneStart = Time.time - driveClockAt;
            // A negative driveWaitSince means the seating wait has not started, so the 10 s timer
            // is started only once.
            if (driveWaitSince < 0f) driveWaitSince = Time.time;
            if (seat == null || !seat.seated)
            {
                // The seating wait is measured against 10 s.
                if (Time.time - driveWaitSince > 10f) EndLesson("driving: could not get into it");
                return false;
            }
            driving = true;
            driveTookAt = Time.time;
            // What it knows about this already, or nothing yet -- fixed for this one
            // whatever happens during it, so the outcome is marked on the thing that
            // judged and not just where it was used.
            skill = DriveSkill.Begin(rig.Pointer, out skillTrying);
            skillFar = Flat(driveGoal - seat.transform.position).magnitude;
            // A run is scored only when it is not following someone and it either has a route or
            // starts more than 18 m from the goal; for example, a goal 10 m away with no route is
            // not scored.
            skillScored = driveAfter == null && (driveRoute != null || skillFar > 18f);
            // The route index at the start lets DriveGetOut count how many route points were
            // covered.
            skillRouteFrom = driveRouteAt;
            skillBacks = skillAbouts = 0;
            driveGo = driveBack = driveTurn = driveTurnNow = 0f; driveStuckFor = driveOverFor = driveYouOutFor = 0f;
            driveBackUntil = 0f; driveBacks = 0; driveWayAt = 0f; driveWay = System.Array.Empty<Vector3>();
            // Backdating the last found way makes a first failed nav-mesh query look more than 6 s
            // stale, so a straight line is used at once.
            driveWayFound = -100f;
            driveHandOff[0] = driveHandOff[1] = 0f;
            driveBackFrom = seat.transform.position;
            // The turn-about time is set 2 s in the past, so the 1.5 s hemmed-in wait is already
            // over and a turn-about is allowed after another half second.
            driveYawHas = false; driveAbout = false; driveAboutAt = Time.time - 2f; driveSpin = 0f;
            Lab.Event("driving: sat in it (" + seat.name + "), off it goes");
        }
        cloneStart = Time.time - driveClockAt;
        var live = Driving.Live;
        // Takes up the live model only when it is a different object that is ok and has the same
        // barcode; the log line is written once.
        if (live != null && live != saw && live.ok && live.barcode == saw.barcode)
        {
            if (!driveLiveSaid) Lab.Event("driving: taking up how you are driving now ("
                + (live.inSeat ? "hands exact" : "hands rough") + ", " + live.top.ToString("0.0")
                + " m/s, turns " + live.turnLeft.ToString("0.00") + " to " + live.turnRight.ToString("0.00") + ")");
            driveLiveSaid = true;
            driveModel = saw = live;
        }
        // Once out, every step returns true until driveOutAt, and then the lesson ends with the
        // stored reason.
        if (driveOut)
        {
            if (Time.time >= driveOutAt) EndLesson("driving: " + driveEndWhy);
            return true;
        }
        if (seat == null) { EndLesson("driving: out of its seat"); return true; }

        // The flat seat forward is scaled by the model's forward value, and along is the signed
        // speed along that direction.
        var fwd = Flat(seat.transform.forward).normalized * saw.forward;
        var body = seat.seatRb != null ? seat.seatRb : seat.GetComponentInParent<Rigidbody>();
        var at = seat.transform.position;
        float along = body != null ? Vector3.Dot(body.velocity, fwd) : 0f;
        DriveHold(seat, dt);
        // Hands are set before the rider wait, and all three controls are zeroed while waiting.
        if (WaitForRiders(seat)) { driveGo = driveBack = driveTurn = 0f; return true; }
        float yaw = Recorder.Yaw(fwd);
        if (driveYawHas && dt > 0.0001f)
        {
            // This is the yaw rate in radians per second, smoothed with a blend factor of dt*4.
            float spun = Mathf.DeltaAngle(driveYawWas, yaw) * Mathf.Deg2Rad / dt;
            driveSpin = Mathf.Lerp(driveSpin, spun, Mathf.Clamp01(dt * 4f));
            // The model is only measured while it is moving above 2 m/s with steady steering
            // (actual within 0.05 of wanted), and more than 1 s after backing.
            if (along > 2f && Mathf.Abs(driveTurnNow) > 0.05f && Mathf.Abs(driveTurnNow - driveTurn) < 0.05f
                && Time.time > driveBackUntil + 1f)
            {
                // This is the curvature per unit of steering. For example, a spin of 0.5 rad/s at
                // 5 m/s with a turn of 0.1 gives 1.0; the value is clamped to 0.5..1.5 and blended
                // in slowly.
                float said = Mathf.Clamp(driveSpin / along / driveTurnNow, 0.5f, 1.5f);
                saw.answers = Mathf.Lerp(saw.answers, said, Mathf.Clamp01(dt * 0.4f));
            }
        }
        driveYawWas = yaw;
        driveYawHas = true;

        var me = BoneLib.Player.Head;
        bool youIn = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.activeSeat != null;
        // A followed transform is chased at a point 1.2 m below it.
        if (driveAfter != null) driveGoal = driveAfter.position - Vector3.up * 1.2f;
        var r = Flat(driveGoal - at);
        float far = r.magnitude;
        // A trail gains a point each time the goal moves more than 1.5 m from the last one; past
        // 400 points the oldest is dropped, and driveRouteAt is shifted down so it stays on the
        // same point.
        if (driveTrail && driveRoute != null
            && (driveRoute.Count == 0 || Flat(driveGoal - driveRoute[driveRoute.Count - 1]).magnitude > 1.5f))
        {
            driveRoute.Add(driveGoal);
            if (driveRoute.Count > 400) { driveRoute.RemoveAt(0); driveRouteAt = Mathf.Max(0, driveRouteAt - 1); }
        }
        // True while more than three points remain ahead on a fixed route; it suppresses the
        // arrival stop and the slow-down near the end.
        bool movingOn = driveRoute != null && !driveTrail && driveRouteAt < driveRoute.Count - 3;
        if (driveStopping)
        {
            // Brakes with 0.7 reverse when the model can back and is still above 1 m/s, then gets
            // out below 0.8 m/s or after 3 s.
            driveGo = 0f; driveBack = saw.hasBack && along > 1f ? 0.7f : 0f; driveTurn = 0f;
            if (Mathf.Abs(along) < 0.8f || Time.time - driveStopSince > 3f) DriveGetOut(seat, false);
            return true;
        }
        // A seat up-vector y below 0.4 (about 66 degrees of tilt) must last 1.5 s in a row to
        // count as turned over.
        driveOverFor = seat.transform.up.y < 0.4f ? driveOverFor + dt : 0f;
        if (driveOverFor > 1.5f) { driveEndWhy = "it turned over"; DriveGetOut(seat, true); return true; }
        if (Time.time - driveTookAt > Tuning.F("drive.longest", 150f)) { DriveStop("long enough"); return true; }
        if (driveAfter == null && !movingOn && far < Tuning.F("drive.arrive", 3.5f))
        { DriveStop("there (" + driveWhy + ")"); return true; }
        if (driveAfter != null)
        {
            // Counts how long the player has been out of any seat; inside the near distance it
            // only stops after 1.5 s of that and below 0.8 m/s.
            driveYouOutFor = youIn ? 0f : driveYouOutFor + dt;
            float near = Tuning.F("drive.near", 6f);
            if (far < near)
            {
                driveGo = 0f; driveBack = saw.hasBack && along > 1f ? 0.7f : 0f; driveTurn = 0f;
                if (driveYouOutFor > 1.5f && Mathf.Abs(along) < 0.8f) DriveStop("with you");
                return true;
            }
        }

        // The look-ahead grows with speed; for example, skill[4] = 0.5 at 10 m/s gives 7.5 m, and
        // the result is clamped to 3..12 m.
        float reach = Mathf.Clamp(2.5f + Mathf.Abs(along) * skill[4], 3f, 12f);
        var to = Flat(DriveAim(at, reach) - at);
        // A positive value means the aim is to the right, seen from above.
        float off = to.sqrMagnitude > 0.01f ? Vector3.SignedAngle(fwd, to.normalized, Vector3.up) : 0f;
        if (Time.time >= driveFeelAt)
        {
            // The feelers are refreshed at most every 0.1 s, with a length of 4 + 1.6*speed
            // clamped to 5..22 m.
            driveFeelAt = Time.time + 0.1f;
            feelLength = Mathf.Clamp(4f + Mathf.Abs(along) * 1.6f, 5f, 22f);
            DriveFeel(seat, at, fwd, feelLength);
        }
        float feel = Tuning.F("drive.turn", 1.45f);
        // left and right become the lower and upper bounds of driveTurn.
        float left = saw.turnLeft * feel, right = saw.turnRight * feel;
        float ahead = feelClear[0];

        if (Time.time < driveBackUntil)
        {
            // Reverses at 0.75 until it backs faster than 2.5 m/s, and adds 0.4 throttle when it
            // passes 3.5 m/s backwards, to check it.
            driveGo = along < -Tuning.F("drive.back.fast", 2.5f) - 1f ? 0.4f : 0f;
            driveBack = along > -Tuning.F("drive.back.fast", 2.5f) ? 0.75f : 0f;
            driveTurn = driveBackTurn;
            driveStuckFor = Mathf.Abs(along) < 0.25f ? driveStuckFor + dt : 0f;
            // Backing ends when it is stalled for 1.2 s, when less than 1.3 m is clear behind, or,
            // during a turn-about, once the aim is within 25 degrees.
            if (driveStuckFor > 1.2f || feelBehind < 1.3f
                || (driveAbout && Mathf.Abs(off) < 25f))
            {
                driveBackUntil = 0f; driveAboutAt = Time.time; driveStuckFor = 0f;
            }
            DriveSay(far, along, ahead, off, seat);
            return true;
        }

        // A stall is only real when the throttle is asking for something.
        bool stuck = driveGo > 0.45f && Mathf.Abs(along) < 0.35f;
        // When not stalled, the stall time drains at twice the rate it builds.
        driveStuckFor = stuck ? driveStuckFor + dt : Mathf.Max(0f, driveStuckFor - dt * 2f);
        // Hemmed means a wall within drive.wall ahead, under 1.5 m/s, the aim roughly ahead (under
        // 60 degrees) and room behind.
        bool hemmed = ahead < Tuning.F("drive.wall", 1.5f) && along < 1.5f && Mathf.Abs(off) < 60f
            && feelBehind > 1.5f;
        if (driveStuckFor > 1.3f || (hemmed && Time.time - driveTookAt > 1.5f && Time.time - driveAboutAt > 1.5f))
        {
            var moved = Flat(at - driveBackFrom);
            // The backing count only resets after moving more than 6 m since the last backing
            // start, so repeated tries in one spot add up toward drive.backs.
            if (moved.magnitude > 6f) driveBacks = 0;
            driveBackFrom = at;
            driveBacks++;
            skillBacks++;
            driveStuckFor = 0f;
            if (!saw.hasBack || driveBacks > Tuning.F("drive.backs", 5f))
            {
                SelfTaught.Bad(at);
                DriveStop(saw.hasBack ? "it cannot get on" : "stopped by something (it was never shown how to back it)");
                return true;
            }
            // Whichever way leaves more room to come back out along, not whichever way it
            // happens to be facing.
            float laneClear = 0f;
            // Ray 0 is left out; each other ray adds its clearance signed by its angle. For
            // example, 3 m at -30 and 8 m at +30 gives +5, so it backs with left.
            for (int i = 1; i < feelAngles.Length; i++) laneClear += feelClear[i] * Mathf.Sign(feelAngles[i]);
            // A difference of 2 m or less falls back to the side the aim is on.
            float out2 = Mathf.Abs(laneClear) > 2f ? Mathf.Sign(laneClear) : (off >= 0f ? 1f : -1f);
            driveBackTurn = out2 > 0f ? left : right;
            driveAbout = false;
            driveBackUntil = Time.time + Tuning.F("drive.back", 1.7f);
            Lab.Event("driving: stopped by something, backing out (" + driveBacks.ToString() + ")");
            return true;
        }

        // The reachable curvature toward the aim's side is reduced when answers is below 1, and is
        // never below 0.05.
        float turn = Mathf.Max(0.05f, (off > 0f ? right : -left) * Mathf.Clamp(saw.answers, 0.5f, 1f));
        // The curvature needed to reach the aim; for example, 30 degrees off at 8 m gives 2*0.5/8
        // = 0.125.
        float turning = 2f * Mathf.Sin(Mathf.Min(90f, Mathf.Abs(off)) * Mathf.Deg2Rad) / Mathf.Max(2f, to.magnitude);
        float bend = driveRoute != null ? Tuning.F("drive.about.road", 120f) : 75f;
        // A turn-about needs reverse, an aim past bend (120 on a route, 75 otherwise), 20% more
        // curve than it can reach, 2.5 s since the last one, 2.5 m clear behind and under 4 m/s.
        if ((saw.hasBack && Mathf.Abs(off) > bend) && turning > turn * 1.2f
            && Time.time - driveAboutAt > 2.5f && feelBehind > 2.5f && along < 4f)
        {
            driveAbout = true; driveBackTurn = off > 0f ? left : right;
            driveBackUntil = Time.time + Tuning.F("drive.about", 3.5f); driveStuckFor = 0f;
            skillAbouts++;
            if (skillAbouts > Tuning.F("drive.lost", 8f))
            { DriveStop("it cannot get on (lost its way)"); return true; }
            Lab.Event("driving: its way is " + off.ToString("0") + " deg off, backing round to face it");
            return true;
        }

        // The same shortfall without the room checks only caps the speed at 2.5 m/s further down.
        bool odd = saw.hasBack && Mathf.Abs(off) > 75f && turning > turn * 1.2f;
        float pick = Mathf.Min(feelLength, Mathf.Max(3f, to.magnitude));
        float want = Mathf.Clamp(off, -75f, 75f);
        int best = 0;
        float bestScore = float.MinValue;
        for (int i = 0; i < feelAngles.Length; i++)
        {
            // A fully clear ray 40 degrees from the wanted heading scores 1.6 - 0.53 = 1.07, while
            // a ray dead on the wanted heading but half clear scores 0.8.
            float score = (Mathf.Min(feelClear[i], pick) / pick) * 1.6f - Mathf.Abs(feelAngles[i] - want) / 75f;
            if (score > bestScore) { bestScore = score; best = i; }
        }
        float goAng = off, goFar = Mathf.Max(3f, to.magnitude);
        // The picked ray overrides the aim only when it differs from the wanted heading by more
        // than 10 degrees.
        if (Mathf.Abs(feelAngles[best] - want) > 10f)
        {
            goAng = feelAngles[best];
            goFar = Mathf.Max(2.5f, feelClear[best] * 0.7f);
        }

        // Past 100 degrees it saturates at ±10; otherwise it uses the 2 sin(angle)/distance
        // curvature.
        float aim = Mathf.Abs(goAng) > 100f ? Mathf.Sign(goAng) * 10f : 2f * Mathf.Sin(goAng * Mathf.Deg2Rad) / goFar;
        // Dividing by answers gives a model that turns more than expected less steering.
        float ignore = aim * skill[3] / Mathf.Clamp(saw.answers, 0.6f, 1.5f);
        // The trim limit is 0.05 with exact hands and 0.3 with rough ones.
        float limit = saw.inSeat ? 0.05f : 0.3f;
        // Trim is learned only above 2.5 m/s, with a near-straight aim, settled steering and more
        // than 2 s after backing, from the gap between the wanted and measured curvature.
        if (along > 2.5f && Mathf.Abs(aim) < 0.05f
            && Mathf.Abs(driveTurnNow - driveTurn) < 0.02f && Time.time > driveBackUntil + 2f)
        {
            saw.trim = Mathf.Clamp(saw.trim + (aim - driveSpin / along) * Tuning.F("drive.trim", 0.9f)
                * (saw.inSeat ? 0.3f : 1f) * dt, -limit, limit);
        }
        saw.trim = Mathf.Clamp(saw.trim, -limit, limit);
        driveTurn = Mathf.Clamp(ignore + saw.trim, left, right);
        // Caps steering by grip at speed; for example, side 8 and skill 1 at 10 m/s allow ±0.08.
        float slip = saw.side * skill[5] / Mathf.Max(4f, along * along);
        driveTurn = Mathf.Clamp(driveTurn, -slip, slip);
        float top = saw.top * skill[0];
        // The cornering speed for the current steering.
        float corner = Mathf.Sqrt(saw.side * skill[1] / Mathf.Max(0.02f, Mathf.Abs(driveTurnNow)));
        float wait = best == 0 ? feelClear[0] : Mathf.Lerp(feelClear[0], feelClear[best], 0.5f);
        // The speed from which skill[2] braking stops 2.5 m short of the clearance.
        float stop = Mathf.Sqrt(2f * skill[2] * Mathf.Max(0.15f, wait - 2.5f));
        // The slow-down near the end; for example, 8.5 m to go with arrive 3.5 gives 1 + sqrt(25)
        // = 6 m/s.
        float ramp = 1f + Mathf.Sqrt(5f * Mathf.Max(0f, far - (driveAfter != null ? Tuning.F("drive.near", 6f) : Tuning.F("drive.arrive", 3.5f))));
        if (movingOn) ramp = 99f;
        float limits = Mathf.Min(Mathf.Min(top, corner), Mathf.Min(stop, ramp));
        if (movingOn && driveRouteSpeed != null && driveRouteAt < driveRouteSpeed.Count)
        {
            float bend2 = driveRouteSpeed[driveRouteAt];
            // Takes the slowest recorded speed among the next five route points, plus 0.5, and
            // never less than 2.
            for (int k = driveRouteAt; k < driveRouteSpeed.Count && k < driveRouteAt + 5; k++)
                bend2 = Mathf.Min(bend2, driveRouteSpeed[k]);
            limits = Mathf.Min(limits, Mathf.Max(2f, bend2 + 0.5f));
        }
        if (odd) limits = Mathf.Min(limits, 2.5f);
        if (Time.time - driveAboutAt < Tuning.F("drive.careful", 3.5f) && driveBacks > 0) limits = Mathf.Min(limits, 2.8f);
        limits = Mathf.Min(limits, BendsAhead(at, along, saw));
        // Throttle is 0.6 per m/s below the limit, with a floor of 0.6 to pull away from near
        // standstill, and it slews at 3 per second.
        float wantTop = Mathf.Clamp((limits - along) * 0.6f, -1f, 1f);
        float go = Mathf.Max(0f, wantTop);
        if (along < 0.6f && limits > 0.6f) go = Mathf.Max(go, 0.6f);

        driveGo = Mathf.MoveTowards(driveGo, go, 3f * dt);
        // Reverse acts as a brake when more than 0.8 m/s over the limit; for example, 8 m/s
        // against a 5 m/s limit gives 1.
        driveBack = saw.hasBack && along > limits + 0.8f && along > 1f
            ? Mathf.Clamp01((along - limits) * 0.5f) : 0f;
        if (driveBack > 0f) driveGo = 0f;           // never both
        DriveSay(far, along, ahead, off, seat);
        return true;
    }

    /// <summary>
    /// Logs at most once per drive.say seconds; its along comes from the parent rigidbody, while
    /// speed is the caller's value.
    /// </summary>
    private void DriveSay(float far, float speed, float clear, float off, Il2CppSLZ.Marrow.Seat seat)
    {
        if (Time.time - driveSaidAt < Tuning.F("drive.say", 2f)) return;
        driveSaidAt = Time.time;
        var space = controls.vrRoot;
        var fwd = Flat(seat.transform.forward).normalized * (driveModel != null ? driveModel.forward : 1f);
        var body = seat.GetComponentInParent<Rigidbody>();
        float along = body != null ? Vector3.Dot(body.velocity, fwd) : 0f;
        Lab.Event("driving: yaw " + Recorder.Yaw(fwd).ToString("0") + ", along " + along.ToString("0.0") + " m/s, "
            + far.ToString("0") + " m to go, " + speed.ToString("0.0") + " m/s, go " + driveGo.ToString("0.0")
            + " back " + driveBack.ToString("0.0") + ", turning " + driveTurnNow.ToString("0.00")
            + " (wants " + driveTurn.ToString("0.00") + "), its way " + off.ToString("0") + " deg off, clear "
            + clear.ToString("0.0") + " m, way of " + driveWay.Length.ToString() + ", behind " + feelBehind.ToString("0.0")
            + (BotManager.Missed > 0 ? ", put on by hand " + BotManager.Missed.ToString() : "")
            + ", answers " + driveModel.answers.ToString("0.00") + " trim " + driveModel.trim.ToString("0.00")
            + (driveRoute != null ? ", along a way " + driveRouteAt.ToString() + "/" + driveRoute.Count.ToString() : "")
            + (Time.time < driveBackUntil ? ", backing" : "")
            + ", hands " + (LeftHand != null && LeftHand.m_CurrentAttachedGO != null ? "L" : "-")
            + (RightHand != null && RightHand.m_CurrentAttachedGO != null ? "R" : "-")
            + ", play space " + Mathf.DeltaAngle(seat.transform.eulerAngles.y, space.eulerAngles.y).ToString("0")
            + " deg from its seat");
    }

    /// <summary>
    /// Only the first call takes effect, so the first reason is the one kept.
    /// </summary>
    private void DriveStop(string why)
    {
        if (driveStopping) return;
        driveStopping = true;
        driveStopSince = Time.time;
        driveEndWhy = why;
    }

    private void DriveGetOut(Il2CppSLZ.Marrow.Seat seat, bool atOnce)
    {
        if (skillScored)
        {
            skillScored = false;
            // Getting out at once, or a reason naming being stuck, counts as failed.
            bool failed = atOnce || driveEndWhy.Contains("cannot get on") || driveEndWhy.Contains("stopped by something");
            // With a route, distance is route points times 1.5 m, the trail spacing; otherwise it
            // is how much the flat distance to the goal shrank.
            float gone = driveRoute != null
                ? Mathf.Max(0, driveRouteAt - skillRouteFrom) * 1.5f
                : Mathf.Max(0f, skillFar - Flat(driveGoal - seat.transform.position).magnitude);
            // Only runs over 12 m are recorded, and failed ones only from 60 m.
            if (gone > 12f && (!failed || gone >= 60f))
                DriveSkill.End(rig.Pointer, skillTrying, gone, Time.time - driveTookAt, skillBacks, skillAbouts, failed);
        }
        driveGo = driveBack = 0f;
        foreach (var hand in new[] { LeftHand, RightHand })
        {
            if (hand != null && hand.m_CurrentAttachedGO != null) FreeHand(hand);
        }
        cloneHeld[0] = cloneHeld[1] = null;
        // Any exception from getting out is swallowed, so the rest still runs.
        try { seat.EgressRig(atOnce); }
        catch (System.Exception) { }
        var poolee = seat.GetComponentInParent<Poolee>();
        leftVehicle = poolee != null ? poolee.transform : seat.transform.root;
        if (poolee != null) Lessons.Litter(poolee, Tuning.F("drive.litter", 5f));
        leftVehicleAt = Time.time;
        driveOut = true;
        // driveOut makes DriveStep end the lesson after 0.4 s when out at once, or after 1.3 s.
        driveOutAt = Time.time + (atOnce ? 0.4f : 1.3f);
    }

    /// <summary>
    /// Runs every 0.25 s; driveHandOff counts how long each hand has been free, in 0.25 s steps.
    /// </summary>
    private void DriveHold(Il2CppSLZ.Marrow.Seat seat, float dt)
    {
        if (Time.time < driveGrabAt) return;
        driveGrabAt = Time.time + 0.25f;
        var poolee = seat.GetComponentInParent<Poolee>();
        var vehicle = poolee != null ? poolee.transform : seat.transform.root;
        var hands = new[] { LeftHand, RightHand };
        var grabs = new[] { driveModel.leftGrab, driveModel.rightGrab };
        for (int e = 0; e < 2; e++)
        {
            var hand = hands[e];
            if (hand == null || grabs[e] == null) continue;
            if (hand.m_CurrentAttachedGO != null) { driveHandOff[e] = 0f; continue; }
            driveHandOff[e] += 0.25f;
            Il2CppSLZ.Marrow.Grip pickGrip = null;
            var grips = Clone.GripsOf(vehicle);
            string gripName = Clone.GripName(grabs[e]);
            foreach (var g in grips)
            {
                // Keeps the last free grip with the recorded name, or the first one with that name
                // if none is free.
                if (g != null && gripName != null && g.name == gripName && (pickGrip == null || !g.HasAttachedHands()))
                    pickGrip = g;
            }
            // Falls back to the recorded grip index when no name matches.
            if (pickGrip == null && grabs[e].grip >= 0 && grabs[e].grip < grips.Length) pickGrip = grips[grabs[e].grip];
            if (pickGrip == null) continue;
            float away = (pickGrip.transform.position - hand.transform.position).magnitude;
            // Grabs only within lesson.reach, unless the hand has been free for 1.5 s, after which
            // any distance will do.
            if (away > Tuning.F("lesson.reach", 0.4f) && driveHandOff[e] < 1.5f) continue;
            if (Grab(hand, pickGrip))
            {
                cloneHeld[e] = pickGrip;
                Lab.Event("driving: its " + (e == 0 ? "left" : "right") + " hand on the " + pickGrip.name
                    + " (" + away.ToString("0.00") + " m off)");
            }
        }
    }

    /// <summary>
    /// Walks the way ahead up to 6 + 3*speed metres and returns the highest speed that can still
    /// brake down for every curve on it, at least 2 m/s and 99 when there is no curve.
    /// </summary>
    private float BendsAhead(Vector3 at, float speed, Driving.Model m)
    {
        float top = 99f;
        float side = m.side * skill[1];
        float stop = skill[2] / Mathf.Max(0.3f, skill[6]);
        float horizon = 6f + Mathf.Abs(speed) * 3f;
        var route = driveRoute;
        int at2 = driveRouteAt;
        // Without a route of at least three points, it builds bendWay from the current position
        // and the nav-path corners not yet reached.
        if (route == null || route.Count < 3)
        {
            route = bendWay;
            route.Clear();
            route.Add(at);
            for (int i = driveWayNext; i < driveWay.Length; i++) route.Add(driveWay[i]);
            at2 = 0;
        }
        float got = Flat(route[Mathf.Min(at2, route.Count - 1)] - at).magnitude;
        for (int i = Mathf.Max(1, at2); i < route.Count - 1 && got < horizon; i++)
        {
            int p = Mathf.Max(0, i - 2), n = Mathf.Min(route.Count - 1, i + 2);
            var inc = Flat(route[i] - route[p]);
            var exc = Flat(route[n] - route[i]);
            if (i > at2) got += Flat(route[i] - route[i - 1]).magnitude;
            if (inc.sqrMagnitude < 0.04f || exc.sqrMagnitude < 0.04f) continue;
            float turning = Vector3.Angle(inc, exc) * Mathf.Deg2Rad;
            float run = Mathf.Max(3f, (inc.magnitude + exc.magnitude) * 0.5f);
            float curve = turning / run;
            if (curve < 0.04f) continue;
            // For example, 90 degrees over a 6 m run gives a curve of 0.26; with side 5 that is
            // 4.4 m/s, and from 11.5 m away at stop 3 it allows sqrt(19.4 + 60) = 8.9 m/s.
            float speedAt = Mathf.Sqrt(side / curve);
            float seesIt = Mathf.Sqrt(speedAt * speedAt + 2f * stop * Mathf.Max(0f, got - 1.5f));
            top = Mathf.Min(top, seesIt);
        }
        return Mathf.Max(2f, top);
    }

    private Vector3 DriveAim(Vector3 at, float reach)
    {
        var route = driveRoute;
        if (route != null && route.Count > 1)
        {
            // Moves past points within 3 m, points whose next point is nearer, and points the car
            // is already beyond along the segment.
            while (driveRouteAt < route.Count - 1
                && (Flat(route[driveRouteAt] - at).magnitude < 3f
                    || Flat(route[driveRouteAt + 1] - at).magnitude < Flat(route[driveRouteAt] - at).magnitude
                    || Vector3.Dot(Flat(route[driveRouteAt + 1] - route[driveRouteAt]), Flat(at - route[driveRouteAt])) > 0f))
                driveRouteAt++;
            // All the way along it, as far along as the reach reaches.
            var p = at;
            float left = reach;
            for (int i = driveRouteAt; i < route.Count; i++)
            {
                var step = Flat(route[i] - p);
                float got = step.magnitude;
                // Flat distances are used, and the car's height is kept.
                if (got >= left && got > 0.001f) return p + step / got * left;
                left -= got;
                p = new Vector3(route[i].x, p.y, route[i].z);
            }
            // A trail keeps growing behind whatever it is chasing, so off its end it aims at that.
            return driveTrail ? driveGoal : route[route.Count - 1];
        }

        // Asks the nav mesh at most once a second; the start must be sampled within 2 m and 1.5 m
        // of height, the goal within 4 m, and the complete path must end within 4 m of the goal.
        if (Time.time >= driveWayAt || driveWay.Length == 0)
        {
            driveWayAt = Time.time + 1f;
            bool asked = false;
            try
            {
                // A world with no nav mesh baked at all makes every call below fail, and
                // that must not take down anything.
                if (drivePath == null) drivePath = new NavMeshPath();
                if (NavMesh.SamplePosition(at, out var a, 2f, -1) && Mathf.Abs(a.position.y - at.y) < 1.5f
                    && NavMesh.SamplePosition(driveGoal, out var g, 4f, -1)
                    && NavMesh.CalculatePath(a.position, g.position, -1, drivePath)
                    && drivePath.status == NavMeshPathStatus.PathComplete)
                {
                    var c = (Vector3[])drivePath.corners;
                    // Every corner is kept, and walked one at a time as each is reached.
                    if (c != null && c.Length >= 2 && Flat(c[c.Length - 1] - driveGoal).magnitude < 4f)
                    {
                        driveWay = c; driveWayNext = 1; driveWayFound = Time.time;
                        asked = true;
                    }
                }
            }
            catch (System.Exception) { }
            // A failed query falls back to a straight line when there is no way, when the last
            // found one is over 6 s old, or when following.
            if (!asked && (driveWay.Length == 0 || Time.time - driveWayFound > 6f || driveAfter != null))
            { driveWay = new[] { at, driveGoal }; driveWayNext = 1; }
            // else keeps the way it had, for as long as it had standing.
        }
        // Skips corners within 2.5 m, but never the last one.
        while (driveWayNext < driveWay.Length - 1
            && Flat(driveWay[driveWayNext] - at).magnitude < 2.5f) driveWayNext++;
        var prior = at;
        float left2 = reach;
        for (int i = driveWayNext; i < driveWay.Length; i++)
        {
            var step = Flat(driveWay[i] - prior);
            float got = step.magnitude;
            if (got >= left2 && got > 0.001f) return prior + step / got * left2;
            left2 -= got;
            prior = new Vector3(driveWay[i].x, prior.y, driveWay[i].z);
        }
        return driveWay[driveWay.Length - 1];
    }
}
