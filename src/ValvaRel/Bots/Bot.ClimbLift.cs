using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace ValvaRel.Bots;

public partial class Bot
{
    /// <summary>Called every fixed physics step while climbing: the body lifted up and over the
    /// wall.</summary>
    public void ClimbFixed(float dt)
    {
        // Held where it hangs until the lift takes over.
        if (climbing && climbHang && climbPhase == 1 && !climbGliding
            && rig.physicsRig != null && !Bad(climbHangFeet))
        {
            // Pinned to the hanging spot every physics step, so the body does not slide down
            // before the lift.
            rig.Teleport(climbHangFeet, true);
        }
        // No lift until the arms have reached the wall.
        if (!climbing || climbPhase != 1 || climbReach < Tuning.F("climb.reach", 0.5f)) return;
        PhysicsRig r = rig.physicsRig;
        Rigidbody pelvis = r != null && r.m_pelvis != null ? r.m_pelvis.GetComponent<Rigidbody>() : null;
        if (pelvis == null) return;
        // The first lift step records the start points and the bodies to move, once per climb.
        if (!climbLifting)
        {
            climbLifting = true;
            climbGliding = false;
            climbLiftFrom = pelvis.position;
            climbFeetFrom = climbHang ? climbHangFeet
                : r.centerOfPressure != null ? r.centerOfPressure.position : pelvis.position - Vector3.up * 0.95f;
            climbGlide = climbFeetFrom;
            climbBodies.Clear();
            // Hands are left out of the push so they stay on their holds.
            Rigidbody keepHand = LeftHand != null ? LeftHand.rb : null;
            Rigidbody keepHandR = RightHand != null ? RightHand.rb : null;
            foreach (Rigidbody b in r.GetComponentsInChildren<Rigidbody>())
                if (b != null && !b.isKinematic && b != keepHand && b != keepHandR) climbBodies.Add(b);
        }
        LiftShape(climbT, out float needUp, out float needOver);
        // Up by the wall's height and a little more, and in past the edge.
        float wanted = climbHeight + Tuning.F("climb.extra", 0.12f);
        // Flat distance from the start to the edge plus climb.onto, so the hips end past the edge.
        float over = Flat(climbEdge - climbLiftFrom).magnitude + Tuning.F("climb.onto", 0.45f);
        Vector3 target = climbLiftFrom + Vector3.up * (needUp * wanted) + climbIn * (needOver * over);
        // A NaN or infinite position would be carried into the physics, so the climb stops
        // instead.
        if (Bad(target) || Bad(pelvis.position))
        {
            // A number that has turned wild: there is nothing left worth climbing.
            StopClimb("its body went wild");
            return;
        }
        if (Time.time - climbLiftSaidAt > 0.5f)
        {
            climbLiftSaidAt = Time.time;
            Lab.Event("climb lift: hips " + (pelvis.position.y - climbLiftFrom.y).ToString("0.00") + " m up of "
                + (needUp * wanted).ToString("0.00") + " wanted, " + Flat(pelvis.position - climbLiftFrom).magnitude.ToString("0.00")
                + " m over of " + (needOver * over).ToString("0.00") + ", hands holding " + climbHolding[0] + "/" + climbHolding[1]
                + ", from the wall " + Flat(climbEdge - pelvis.position).magnitude.ToString("0.00") + " m");
        }
        // climb.glide at 0.5 or below pushes the bodies by velocity change instead of moving them.
        if (Tuning.F("climb.glide", 1f) <= 0.5f)
        {
            // Each step's velocity change is capped at climb.step so the body is not flung.
            Vector3 push = Vector3.ClampMagnitude((target - pelvis.position) * Tuning.F("climb.pull", 8f) - pelvis.velocity,
                Tuning.F("climb.step", 0.35f));
            foreach (Rigidbody b in climbBodies)
                if (b != null) b.AddForce(push, ForceMode.VelocityChange);
            return;
        }
        // Gliding: the whole body is moved up the wall a small step at a time rather than pushed,
        // from where its feet were when the lift began.
        Vector3 glideAt = climbFeetFrom + Vector3.up * (needUp * wanted)
            + climbIn * (needOver * (Flat(climbEdge - climbFeetFrom).magnitude + Tuning.F("climb.onto", 0.45f)));
        // needUp above 0.02 starts gliding, so the holds are let go only once the lift has begun.
        if (!climbGliding && needUp > 0.02f)
        {
            // Once only, at the first step of the lift: let go of the holds and heave.
            climbGliding = true;
            Call("heave");
            climbGlideSince = Time.time;
            HoldWorld(0, false, Vector3.zero);
            HoldWorld(1, false, Vector3.zero);
        }
        if (climbGliding)
        {
            // Tucked in while going up, straightening out as it goes over.
            float lean = Mathf.Clamp01((needUp - 0.25f) / 0.25f)
                         * (1f - Mathf.Clamp01((needOver - 0.3f) / 0.4f));
            rig.remapHeptaRig._crouchTarget = Tuning.F("climb.tuck", -0.25f) * lean;
        }
        // At most 0.03 m per physics step, about 1.5 m/s at 50 steps a second.
        climbGlide = Vector3.MoveTowards(climbGlide, glideAt, Tuning.F("climb.glide.step", 0.03f));
        if (climbGliding) rig.Teleport(climbGlide, true);
    }

    /// <summary>How much of this climb is done, up and over, each from 0 to 1: its own fixed shape,
    /// or read off the player's recording when there is one.</summary>
    private void LiftShape(float t, out float up, out float over)
    {
        if (climbMove == null || climbMove.frames.Count < 2)  // its own climb
        {
            // Its own climb rises from 0.2 s to 1.5 s, then goes over from 1.5 s to 2.4 s.
            up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.2f) / 1.3f));
            over = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1.5f) / 0.9f));
            return;
        }
        // In the recording's own terms: how high the player's head had got by now, and when it
        // was nearly at its highest.
        System.Collections.Generic.List<ClimbMoves.Frame> recording = climbMove.frames;
        float length = climbMove.Length;
        float lowest = ClimbMoves.Read(recording[0].head).position.y, highest = lowest, prevTop = lowest;
        float through = length;
        foreach (ClimbMoves.Frame f in recording)
            highest = Mathf.Max(highest, ClimbMoves.Read(f.head).position.y);
        foreach (ClimbMoves.Frame f in recording)
        {
            float headY = ClimbMoves.Read(f.head).position.y;
            if (f.t <= t) prevTop = Mathf.Max(prevTop, headY);
            // through ends up the earliest time the head reached 92 percent of its rise.
            if (headY >= lowest + (highest - lowest) * 0.92f) through = Mathf.Min(through, f.t);
        }
        // Kept no earlier than 0.6 s or 40 percent of the recording, and no later than
        // climb.over.time before its end.
        through = Mathf.Clamp(through, Mathf.Min(0.6f, length * 0.4f), Mathf.Max(0.6f, length - Tuning.F("climb.over.time", 0.7f)));
        // A recording whose head rose under 0.1 m gives no rise to follow, and up falls back on
        // the time share.
        float reached = highest - lowest > 0.1f ? Mathf.Clamp01((prevTop - lowest) / ((highest - lowest) * 0.92f)) : 0f;
        up = t >= through
            ? 1f
            // A little ahead of where the recording has risen to by now, and never less than its
            // share of the time.
            : Mathf.Max(reached * Mathf.Clamp01(t / through + 0.35f),
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / through)) * 0.999f);
        up = Mathf.Clamp01(up);
        // Over the edge towards the end, starting a little before the top is reached.
        float onTo = through * Tuning.F("climb.over.lead", 0.22f);
        over = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - (through - onTo)) / Mathf.Max(0.2f, length - through + onTo)));
        // And not until the lift has all but finished.
        over = Mathf.Min(over, Mathf.Clamp01((up - 0.9f) / 0.08f));
    }

    private bool HandNearlyThere(int which, bool want, Vector3 target)
    {
        Hand hand = which == 0 ? LeftHand : RightHand;
        return want && !climbHolding[which] && hand != null
               && (hand.transform.position - target).magnitude < Tuning.F("climb.close", 0.45f);
    }
    /// <summary>"climb": go to high ground near by and get up whatever wall stands in the way.</summary>
    public void LabClimb()
    {
        // Wander mode is one where the climb goal is pursued; high ground then becomes the goal.
        if (mode != Mode.Wander) SetMode(Mode.Wander);
        StopPlaying();
        PhysicsRig rr = rig.physicsRig;
        Vector3 stand = rr != null && rr.centerOfPressure != null ? rr.centerOfPressure.position : Feet;
        climbLookAt = 0f;
        climbTries = 0;
        if (FindHighGround(stand, out Vector3 high))
        {
            nav.Clear();
            nav.SetGoal(high);
            // To be going up rather than wandering off it, from the moment the way up is being
            // sought, not only once it has come on a wall.
            labClimbUntil = Time.time + 40f;
            act = Act.Climb; actUntil = Time.time + 40f;
            Lab.Event("climb: sent up to high ground " + Flat(high - stand).magnitude.ToString("0.0")
                + " m off, " + (high.y - stand.y).ToString("0.00") + " m up");
        }
        else Lab.Event("climb: no wall it can climb within 15 m");
    }

    private void LegsUp(bool up)
    {
        // Crouch back to normal when the legs come down.
        if (!up) rig.remapHeptaRig._crouchTarget = 0f;
    }
}
