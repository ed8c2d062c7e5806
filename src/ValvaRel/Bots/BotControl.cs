/*
 * Runs games of catch between bots on the same side. CatchPartner picks a teammate that
 * FreeToCatch says is idle, StartCatchThrow links the two through catchWith both ways, copies the
 * throw count to the partner and sets it waiting, and the thrower winds up. The waiting bot's
 * CatchStep runs each frame: it holds a hand ready until ComingToYou names a ball in flight, then
 * reaches for it and either catches it or counts a miss. Every catch or miss uses up one throw,
 * and EndCatch unlinks both bots.
 */
using System;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppInterop.Runtime;

namespace ValvaRel.Bots;

/// <summary>The bot's own body.</summary>
public partial class Bot
{
    /// <summary>
    /// Idle means alive, standing, not puppeted, climbing, playing, sitting, rescuing or in a
    /// lesson, with no gun, no target and an empty right hand, and in one of four modes.
    /// </summary>
    private bool FreeToCatch()
    {
        Hand hand = RightHand;
        return !dead && !down && !surrendered && !Puppet && !climbing && !Playing
            && gun == null && hand != null && hand.m_CurrentAttachedGO == null
            && target.transform == null && !InLesson && !sitting && rescuing == null
            && (mode == Mode.Brain || mode == Mode.Wander || mode == Mode.Stand || mode == Mode.Follow);
    }

    /// <summary>
    /// Picks the nearest free teammate whose head is flat-distance strictly between catch.near and
    /// catch.far. With the defaults, bots at 1.2 m, 5 m and 9 m give the 5 m one, because 1.2 m is
    /// too close. Returns null when none qualifies.
    /// </summary>
    private Bot CatchPartner(Transform head)
    {
        if (head == null) return null;
        float near = Tuning.F("catch.near", 1.5f);
        Bot best = null;
        // Starting bestD at catch.far makes it both the outer limit and the running best.
        float bestD = Tuning.F("catch.far", 14f);
        foreach (Bot o in BotManager.All)
        {
            if (o == this || o.enemy != enemy || !o.FreeToCatch() || o.Head == null) continue;
            float d = Flat(o.Head.position - head.position).magnitude;
            if (d <= near || d >= bestD) continue;
            bestD = d; best = o;
        }
        return best;
    }

    /// <summary>Who is near enough to throw to, how far off they are and why they cannot play: the
    /// answer to a ball that never gets thrown.</summary>
    private string CatchWhyNot(Transform head)
    {
        string all = "";
        foreach (Bot o in BotManager.All)
        {
            if (o == this) continue;
            // If either head is missing, the distance is -1 and is listed as "-1.0 m".
            float d = o.Head != null && head != null ? Flat(o.Head.position - head.position).magnitude : -1f;
            all += o.Name + ": " + d.ToString("0.0") + " m, " + (o.enemy != enemy ? "other side"
                : o.FreeToCatch() ? "free"
                    : "busy (playing " + o.play + ", gun " + (o.gun != null) + ", hand "
                          + (o.RightHand != null && o.RightHand.m_CurrentAttachedGO != null ? "full" : "empty")
                          + ", mode " + o.mode + ")") + "; ";
        }
        return all.Length > 0 ? all : "no other bots";
    }

    /// <summary>
    /// Returns false without changing any state when the partner or either head is missing.
    /// </summary>
    private bool StartCatchThrow(Transform head, Bot partner, bool newGame)
    {
        if (partner == null || head == null || partner.Head == null) return false;
        if (newGame)
        {
            // The integer Range excludes its maximum, so a game has 3 to 6 throws.
            catchThrowsLeft = UnityEngine.Random.Range(3, 7);
            Lab.Event("catch: a game of catch with " + partner.Name + " (" + catchThrowsLeft + " throws)");
        }
        catchWith = partner; partner.catchWith = this;
        // The partner gets the same count, so both bots count down the same game.
        partner.catchThrowsLeft = catchThrowsLeft;
        partner.WaitToCatch();
        then = Then.ToPartner; throwFar = 0f;
        throwDir = Flat(partner.Head.position - head.position).normalized;
        Next(Play.WindUp);
        return true;
    }

    /// <summary>Stand and wait for a ball, whichever way they happen to be looking.</summary>
    private void WaitToCatch()
    {
        StopPlaying();
        play = Play.Catch; playAt = UnityEngine.Time.time;
        catchWaitSince = UnityEngine.Time.time;
        catchComing = null; catchComingGrip = null;
        // A value of -1 marks that no ball has been announced yet.
        catchFlyingSince = -1f;
        nav.Clear();
    }

    private void ComingToYou(Rigidbody thing, Grip itsGrip)
    {
        catchComing = thing; catchComingGrip = itsGrip;
        catchFlyingSince = UnityEngine.Time.time;
    }

    /// <summary>A ball to them, aimed at their chest and slow enough to be caught, a lob.</summary>
    private Vector3 ThrowToPartner(Rigidbody thing)
    {
        Transform t = catchWith != null ? catchWith.Head : null;
        // If the partner's head is gone, it throws a fixed lob along the last throw direction
        // instead.
        if (t == null) return throwDir * 6f + Vector3.up * 3f;
        // Aim a little below the head, where a chest is and the hands are working.
        Vector3 to = t.position - Vector3.up * Tuning.F("catch.chest", 0.35f);
        Vector3 now = thing.worldCenterOfMass;
        // The flight time is distance over catch.pace, clamped. For example, 3 m / 6 = 0.5 s rises
        // to 0.75 s, and 9 m gives 1.5 s, which drops to 1.3 s.
        float taken = Mathf.Clamp((to - now).magnitude / Tuning.F("catch.pace", 6f),
            Tuning.F("catch.air", 0.75f), 1.3f);
        return Lob(now, to, taken);
    }

    /// <summary>
    /// Returns true while the game goes on; every way out goes through EndCatch, which returns
    /// false.
    /// </summary>
    private bool CatchStep(Transform head, float dt)
    {
        Bot other = catchWith;
        Hand hand = RightHand;
        Transform root = controls.vrRoot;
        if (other == null || other.dead || head == null || hand == null || root == null)
            return EndCatch("the other one is gone");
        walk = Vector2.zero; running = false;
        Transform o = other.Head;
        if (o != null) Face(o.position, dt, 200f);
        handOverride = true;
        playHeight = standingHeight;
        if (catchComing == null)
        {
            // With no ball coming, the hand waits low and forward, and after catch.wait seconds
            // the game ends.
            handAt = new Vector3(0.18f, standingHeight - 0.45f, 0.35f);
            handTurn = Quaternion.Euler(-10f, -20f, 0f);
            playPitch = o != null ? LookPitch(o, head) : 0f;
            if (Time.time - catchWaitSince > Tuning.F("catch.wait", 15f)) return EndCatch("no throw came");
            return true;
        }
        // Reach for the ball where it is.
        Vector3 at = catchComing.worldCenterOfMass;
        Vector3 pocket = new Vector3(0.18f, standingHeight - 0.25f, 0f);
        // The ball is taken into vrRoot space relative to a point by the right side of the chest,
        // and the reach is capped at catch.arm so the hand target stays within arm's length.
        Vector3 want = root.InverseTransformPoint(at) - pocket;
        handAt = pocket + Vector3.ClampMagnitude(want, Tuning.F("catch.arm", 0.65f));
        handTurn = Quaternion.Euler(-20f, -20f, 0f);
        // Pitch is the negated elevation angle to the ball. The horizontal distance is floored at
        // 0.3 m so a ball nearly overhead does not snap the head.
        playPitch = Mathf.Clamp(-Mathf.Atan2(at.y - head.position.y,
            Mathf.Max(0.3f, Flat(at - head.position).magnitude)) * Mathf.Rad2Deg, -50f, 60f);
        float reach = (hand.transform.position - at).magnitude;
        // A grip some hand already holds is never grabbed.
        if (reach < Tuning.F("catch.reach", 0.45f) && catchComingGrip != null && !catchComingGrip.HasAttachedHands())
        {
            if (Grab(hand, catchComingGrip))
            {
                catchesMade++; item = catchComing; grip = catchComingGrip;
                catchComing = null; catchThrowsLeft--;
                Lab.Event("catch: caught it (" + reach.ToString("0.00") + " m from its hand; "
                          + catchesMade + " caught, " + catchesMissed + " missed)");
                // Hold it a moment so the body can turn and find the other one.
                holdFor = UnityEngine.Random.Range(0.6f, 1.5f);
                Next(Play.Hold);
                return true;
            }
        }
        // Missed: after it has flown past and slowed, or long since.
        bool past = Time.time - catchFlyingSince > Tuning.F("catch.flight", 2.5f)
                    || (catchComing.velocity.magnitude < 0.5f
                        && Time.time - catchFlyingSince > 0.5f);
        if (past)
        {
            catchesMissed++; catchThrowsLeft--;
            Lab.Event("catch: missed it (closest " + reach.ToString("0.00") + " m; "
                      + catchesMade + " caught, " + catchesMissed + " missed)");
            // It is still lying there: take it back, and be the one to throw next.
            Rigidbody spare = catchComing; Grip spareGrip = catchComingGrip;
            catchComing = null;
            // For example, with one throw left a miss brings it to 0 and ends the game, so nothing
            // is fetched.
            if (catchThrowsLeft <= 0 || spare == null || spareGrip == null) return EndCatch("that was the last throw");
            item = spare; grip = spareGrip;
            play = Play.GoTo; playAt = Time.time;
            nav.SetGoal(spare.worldCenterOfMass);
        }
        return true;
    }

    /// <summary>Out of a game of catch: whoever is holding it keeps it.</summary>
    private bool EndCatch(string why)
    {
        Lab.Event("catch: over (" + why + ")");
        // The partner's link is cleared only if it still points here, so a partner already in a
        // new game keeps its own.
        if (catchWith != null && catchWith.catchWith == this) catchWith.catchWith = null;
        catchWith = null; catchComing = null;
        catchThrowsLeft = 0;
        this.play = Play.None;
        handOverride = false;
        return false;
    }

    /// <summary>"catch": a game of catch with whoever is free and near.</summary>
    public void LabCatch()
    {
        // catchNext is cleared again when nothing to play with is found.
        StopPlaying(); catchNext = true;
        if (!FindSomethingToPlayWith())
        {
            catchNext = false;
            Lab.Event("catch: nothing near to throw");
        }
    }
}
