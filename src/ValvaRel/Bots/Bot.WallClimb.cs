using System;
using Il2CppInterop.Runtime;
using UnityEngine;


using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;

namespace ValvaRel.Bots;

public partial class Bot
{
    /// <summary>Whether right now it has reason to climb.</summary>
    // Going toward something: a thing, or somewhere called to. A bot going about its own business
    // takes none of this, and says no.
    private bool ClimbKeen => Time.time - climbKeenAt < 0.6f
        || (enemy && goal == Goal.Investigate) || Time.time < labClimbUntil;

    /// <summary>Whether to start a climb now: only when it has reason to and where it is going is
    /// higher up, and there is a wall in the way it can get up.</summary>
    private bool TryStartClimb(Vector3 dir)
    {
        if (climbing || Time.time < climbLookAt || Playing) return false;
        climbLookAt = Time.time + 0.4f;
        bool keen = ClimbKeen;
        PhysicsRig rr = rig.physicsRig;
        Vector3 stand = rr != null && rr.centerOfPressure != null ? rr.centerOfPressure.position : Feet;
        // Only worth it when where it is going is well above it.
        bool up = nav.HasGoal && nav.Goal.y - stand.y > 0.8f;
        if (!keen || !up)
        {
            // Nowhere it needs to be and stuck on the way: that goal is given up on for a while.
            if (!keen && nav.StuckCount >= 2) { climbLookAt = Time.time + 12f; nav.GiveUp(); }
            return false;
        }
        Vector3 bearing = nav.HasGoal ? Flat(nav.Goal - stand) : Vector3.zero;
        // A wall ahead first, else one towards where it is going.
        bool found = FindEdge(stand, dir, out Vector3 edge, out Vector3 ledge, out float rise);
        // Only looks along the bearing to the goal when the goal is more than 0.3 m away and
        // within 10 m.
        if (!found && up && bearing.magnitude > 0.3f && bearing.magnitude < 10f)
            found = FindEdge(stand, bearing.normalized, out edge, out ledge, out rise);
        // No wall low enough to climb by hand: a taller one, to get up with a tool.
        if ((!found || rise > Tuning.F("climb.max", 2.5f)) && up
            && FindTallWall(stand, bearing.sqrMagnitude > 0.09f ? bearing.normalized : dir,
                1.8f,
                out Vector3 totop, out Vector3 intop, out float high, out _))
        {
            // Its top well above where it is going: not worth it.
            if (stand.y + high > nav.Goal.y + 1f) { climbLookAt = Time.time + 3f; return false; }
            // Too high to bother with, or mostly not worth it, while going about its own business.
            if (!keen && high >= Tuning.F("climb.roam.most", 5f))
            {
                Lab.Event("climb: a " + high.ToString("0.0") + " m wall, too high to bother with while going about: somewhere else");
                climbLookAt = Time.time + 15f;
                nav.GiveUp();
                return false;
            }
            if (!keen && UnityEngine.Random.value > Tuning.F("climb.roam.chance", 0.3f))
            {
                climbLookAt = Time.time + 12f;
                nav.GiveUp();
                return false;
            }
            // Falls through to a hand climb when the tool climb does not start.
            if (ClimbWithTool(totop, intop, high)) return true;
        }
        if (!found) return false;
        // Only walls between climb.min and climb.max, 1.2 m to 2.5 m by default, are climbed by
        // hand.
        if (rise < Tuning.F("climb.min", 1.2f) || rise > Tuning.F("climb.max", 2.5f)) return false;
        // A wall whose top is well above where it is going leads nowhere it wants.
        if (edge.y > nav.Goal.y + 1f)
        {
            Lab.Event("climb: that wall is " + (edge.y - nav.Goal.y).ToString("0.0")
                + " m higher than where it is going: not climbed");
            climbLookAt = Time.time + 3f;
            return false;
        }
        // Going about its own business, it mostly does not bother.
        if (!keen && UnityEngine.Random.value > Tuning.F("climb.roam.chance", 0.3f))
        {
            Lab.Event("climb: a " + rise.ToString("0.0") + " m wall, not worth it while going about: somewhere else");
            climbLookAt = Time.time + 12f;
            nav.GiveUp();
            return false;
        }
        // Has to have its hands free to climb: a weapon it is holding is put away first.
        if ((LeftHand != null && LeftHand.m_CurrentAttachedGO != null)
            || (RightHand != null && RightHand.m_CurrentAttachedGO != null))
        {
            // Anything in hand that is not a weapon blocks the climb, and a weapon that cannot be
            // stowed does too.
            if (!WeaponInHand) return false;
            if (!Stow()) return false;
        }
        // Three tries in a row at the same spot, or soon after the last climb: given up on for a
        // while.
        bool samePlace = (edge - climbLastEdge).magnitude < 1.5f;
        // A wall within 1.5 m of the last one, or any climb started within 10 s of
        // the last success, counts as a repeat try.
        if (samePlace || Time.time - climbUpAt < 10f)
        {
            // The fourth try gives up: keen bots only pause for 1.5 s, others drop the goal.
            if (++climbTries > 3)
            {
                climbTries = 0;
                climbLookAt = Time.time + (keen ? 1.5f : 20f);
                Lab.Event(keen ? "climb: not up yet, at it again in a moment" : "climb: gave up on that wall for a while");
                if (!keen) nav.GiveUp();
                return false;
            }
        }
        else climbTries = 1;
        // A spot where it has failed before is mostly passed over, unless it has reason to climb.
        if (!keen && SelfTaught.ClimbFails(edge) >= 2 && UnityEngine.Random.value > 0.15f)
        {
            climbLookAt = Time.time + 6f;
            return false;
        }
        // Another bot already onto this wall near by: two climbing the same spot at once get in
        // each other's way.
        if (SomeoneClimbingAt(edge, Tuning.F("climb.apart", 1.8f)))
        {
            climbLookAt = Time.time + 1f;
            return false;
        }
        // Remembered before the climb so the next attempt can tell if it is the same wall.
        climbLastEdge = edge;
        climbing = true; climbLifting = false;
        climbPhase = 0; climbEdge = edge; climbIn = ledge; climbHeight = rise;
        // Faces in over the top; ledge is flat and normalized by FindEdge, so LookRotation never
        // gets a zero vector.
        climbFacing = Quaternion.LookRotation(ledge, Vector3.up);
        climbSince = Time.time;
        // The player's way if a recording fits this height, else its own way.
        climbMove = ClimbMoves.Pick(rise);
        Lab.Event("climb: up a " + rise.ToString("0.00") + " m wall"
                  + (climbMove != null ? " (the player's way)" : " (its own way)"));
        return true;
    }

    /// <summary>Whether this bot is climbing, or practising a climb, near that spot.</summary>
    public bool ClimbingNear(Vector3 at, float within)
    {
        // Distances are flat so a bot above or below on the same wall still counts as near.
        if (climbing && Flat(climbEdge - at).magnitude < within) return true;
        if (InLesson && cloneLesson != null && cloneLesson.purpose == "climb" && lessonPurposeful
            && Flat(lessonWallFoot - at).magnitude < within) return true;
        return false;
    }

    private bool SomeoneClimbingAt(Vector3 at, float within)
    {
        foreach (Bot other in BotManager.All)
            if (other != this && !other.dead && other.ClimbingNear(at, within)) return true;
        return false;
    }

    /// <summary>A wall it could climb in front of the bot towards <paramref name="dir"/>: the edge
    /// at its top, the way in over it, and how high it is. Nothing if there is no flat top, or
    /// something above the top, or the top is not above its feet.</summary>
    private bool FindEdge(Vector3 feet, Vector3 dir, out Vector3 edge, out Vector3 inward, out float height)
    {
        edge = inward = Vector3.zero; height = 0f;
        // Cast from 0.6 m above the feet so low steps and the floor are not taken for a wall.
        if (!Physics.Raycast(feet + Vector3.up * 0.6f, dir, out RaycastHit hit, 1.6f, ~0,
            QueryTriggerInteraction.Ignore)) return false;
        // Not a body or anything loose that moves: only fixed walls.
        if (hit.collider.GetComponentInParent<RigManager>() != null || hit.collider.attachedRigidbody != null) return false;
        // The flat opposite of the wall's normal points into it; a near-horizontal surface leaves
        // almost nothing and is refused.
        inward = -Flat(hit.normal);
        if (inward.sqrMagnitude < 0.01f) return false;
        inward.Normalize();
        // Cast down from 3.3 m up, 0.3 m inside the face, over 3.6 m, finding tops up to 3.3 m
        // above the face hit.
        if (!Physics.Raycast(hit.point + inward * 0.3f + Vector3.up * 3.3f, Vector3.down,
            out RaycastHit on, 3.6f, ~0, QueryTriggerInteraction.Ignore)) return false;
        // A top tilted more than about 45 degrees, or under 0.5 m above the feet, is not a ledge.
        if (on.normal.y < 0.7f || on.point.y < feet.y + 0.5f) return false;
        // Anything within 1.5 m above the top leaves no room to stand.
        if (Physics.Raycast(on.point + Vector3.up * 0.05f, Vector3.up, 1.5f, ~0,
            QueryTriggerInteraction.Ignore)) return false;
        // A flat top, not a slope: checked further along it as well.
        if (!Physics.Raycast(hit.point + inward * 0.9f + Vector3.up * 3.3f, Vector3.down,
            out RaycastHit on2, 3.6f, ~0, QueryTriggerInteraction.Ignore)
            || Mathf.Abs(on2.point.y - on.point.y) > 0.3f) return false;
        height = on.point.y - feet.y;
        // Nudged 0.04 m in so the edge sits on the top, not in the air beside it.
        edge = new Vector3(hit.point.x, on.point.y, hit.point.z) + inward * 0.04f;
        return true;
    }

    /// <summary>A climb, stepped each frame: walk to the edge, reach with the arms, climb, step in
    /// and stand.</summary>
    private void ClimbStep(float dt)
    {
        // A climb lasting over 16 s is ended whatever phase it is in, and recorded as a failure.
        if (Time.time - climbSince > 16f) { StopClimb("took too long"); return; }

        switch (climbPhase)
        {
            case 0: // walk to the wall until it is close to the edge
            {
                PhysicsRig rr = rig.physicsRig;
                Vector3 stand = rr != null && rr.centerOfPressure != null ? rr.centerOfPressure.position : Feet;
                Vector3 toEdge = Flat(climbEdge - stand);
                // Walking gives up after 4 s and reaches from wherever it stands.
                if (toEdge.magnitude > Tuning.F("climb.near", 0.45f) && Time.time - climbSince < 4f)
                { Go(toEdge.normalized, MotionLibrary.WalkPush * 0.85f, dt); return; }
                walk = Vector2.zero;
                bodyYaw = Recorder.Yaw(climbIn);
                climbPhase = 1; climbT = 0f; climbReach = 0f; climbWait = 0f;
                // Starts from where the head and hands are now, so they move to the wall rather
                // than jump there.
                climbFrom = pose;
                climbStartHead = Head != null ? Pose.Of(Head) : new Pose(climbEdge, climbFacing);
                climbStartLeft = LeftHand != null ? Pose.Of(LeftHand.transform) : new Pose(climbEdge, climbFacing);
                climbStartRight = RightHand != null ? Pose.Of(RightHand.transform) : new Pose(climbEdge, climbFacing);
                break;
            }
            case 1: // arms to the wall, then up it
            {
                walk = Vector2.zero;
                bodyYaw = Mathf.MoveTowardsAngle(bodyYaw, Recorder.Yaw(climbIn), 180f * dt);
                float wallLength = climbMove != null ? climbMove.Length : 2.6f;
                if (climbReach < Tuning.F("climb.reach", 0.5f))
                {
                    climbReach += dt;
                    ClimbAt(0f);
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(climbReach / Tuning.F("climb.reach", 0.5f)));
                    // ClimbAt(0) has just set the targets, so each frame blends from the start
                    // pose towards them as k goes 0 to 1.
                    climbHead = Pose.Lerp(climbStartHead, climbHead, k);
                    climbLeft = Pose.Lerp(climbStartLeft, climbLeft, k);
                    climbRight = Pose.Lerp(climbStartRight, climbRight, k);
                    // Hands only take hold once the blend is over 80 percent done, so they do not
                    // grab short of the wall.
                    bool wanting = k > 0.8f;
                    HoldWorld(0, wanting && climbWantLeft, climbLeft.position);
                    HoldWorld(1, wanting && climbWantRight, climbRight.position);
                    break;
                }
                ClimbAt(climbT);
                HoldWorld(0, climbWantLeft && !climbGliding, climbLeft.position);
                HoldWorld(1, climbWantRight && !climbGliding, climbRight.position);
                // While a hand is nearly at its hold but not holding yet, time waits a moment for it.
                if (!climbGliding && (HandNearlyThere(0, climbWantLeft, climbLeft.position)
                    || HandNearlyThere(1, climbWantRight, climbRight.position)))
                { climbWait += dt; if (climbWait > Tuning.F("climb.wait", 0.3f)) climbT += dt * Tuning.F("climb.speed", 0.7f); }
                else { climbWait = 0f; climbT += dt * Tuning.F("climb.speed", 0.7f); }
                if (climbT >= wallLength)
                {
                    HoldWorld(0, false, Vector3.zero); HoldWorld(1, false, Vector3.zero);
                    climbPhase = 2; climbT = 0f;
                    LegsUp(false);
                    if (Head != null) { bodyYaw = Recorder.Yaw(climbIn); break; } // just stand
                }
                break;
            }
            case 2: // step onto it, then stand there for a moment
            {
                climbT += dt;
                // Walk on in over the top.
                Go(climbIn, MotionLibrary.WalkPush * 0.7f, dt);
                if (climbT > 0.6f)
                {
                    PhysicsRig rr = rig.physicsRig;
                    // Height gained over the foot of the wall; more than 60 percent of the wall
                    // counts as up.
                    float gained = rr != null && rr.centerOfPressure != null
                        ? rr.centerOfPressure.position.y - (climbEdge.y - climbHeight)
                        : 0f;
                    StopClimb(gained > climbHeight * 0.6f ? "up" : "did not get up");
                }
                break;
            }
        }
    }
}
