using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel.Bots;

public partial class Bot
{
    public void CloneFixed(float dt)
    {
        GrabPlayerFixed();     // the clone keeps whoever it took
        if (!PlayingClone || cloneDressing) return;
        if (!CloneAt(Time.time - cloneStart, out var a, out var b, out float k)) return;
        Rigidbody pelvis = rig.physicsRig != null && rig.physicsRig.m_pelvis != null
            ? rig.physicsRig.m_pelvis.GetComponent<Rigidbody>() : null;
        if (pelvis == null) return;

        Vector3 wantPos = Vector3.Lerp(a.pelvis, b.pelvis, k);
        Vector3 wantVel = Vector3.Lerp(a.pelvisVelocity, b.pelvisVelocity, k);
        if (cloneLesson != null)
        {
            // With a lesson in hand the clone is held where things actually are: a
            // jump or a landing below the ground must not throw it there, and being
            // pulled off somewhere — floor stolen out from under it, a portal — is
            // met where it is, going on from there, not dragged back. The snap stays
            // for a clone dropped out of the world with nothing to walk it down to
            // the floor again.
            // The jump is its own test: being pulled off somewhere — a portal, a floor
            // stolen away — crosses ground to ground, where a body leaving the floor
            // does not, and the two need different treatment: here from its own
            // footing, going on from where it has got to.
            // Checked on its own teleports, not on all displacement: carrying
            // something off and laying it down is neither a thing a person did
            // nor a train leaving, and a lesson that spent its life being
            // dragged back to where it was learned would never learn to leave.
            bool teleported = lessonPelvisHas
                && (pelvis.position - lessonPelvisWas).magnitude > 1.5f;
            // A gap over 1.5 m between two neighbouring recorded frames can only be a recorded
            // teleport, so the later frame is taken whole instead of interpolating through the
            // space in between.
            bool jumped = (b.pelvis - a.pelvis).magnitude > 1.5f;
            if (jumped) { wantPos = b.pelvis; wantVel = b.pelvisVelocity; }
            // A person's gesture to get somewhere, handled once like a track
            // switch with no cancel — but latched on the frame the jump
            // actually brings, not the frame of the teleport: the two are
            // about a hundred milliseconds apart, and with the decision taken
            // at the teleport the brief was either lost with it or handed
            // forward to fire on the landing beside the item instead.
            bool newJump = jumped && lessonJumpAt != cloneFrame;
            if (newJump) lessonJumpAt = cloneFrame;
            if (teleported || newJump)
            {
                LessonFromHere(wantPos, pelvis.position);
                Lab.Event("lesson: " + (teleported
                    ? "carried off somewhere (a portal?)"
                    : "you were carried off here") + ", going on from where it is");
            }
            // Stored every step so the 1.5 m teleport test compares against the last physics step
            // only, never against older drift.
            lessonPelvisWas = pelvis.position; lessonPelvisHas = true;
            Vector3 lessonFrom = wantPos;
            wantPos = LessonPlace(wantPos);              // relocated with the route
            // The recorded velocity is turned by the same yaw as the relocated route, or a walk
            // would be pushed along its original heading.
            wantVel = Quaternion.Euler(0f, cloneYaw, 0f) * wantVel;
            // The same snap distance, tested after relocation: a lesson place this far from the
            // body means the route has moved under it, so it is re-anchored from here instead of
            // teleported.
            if ((wantPos - pelvis.position).magnitude > Tuning.F("clone.snap", 2.5f))
            { LessonFromHere(lessonFrom, pelvis.position); return; }
        }
        // Landing: whatever tried to drag it its own way gives way — everything
        // else holds where it is, so the landing is what settles it.
        if (lessonLanding && rig.physicsRig.centerOfPressure != null)
        {
            Vector3 k2 = rig.physicsRig.centerOfPressure.position;
            // It moves at most climb.glide.step metres each physics step. At 0.03 m and 50 steps a
            // second that is about 1.5 m/s, slow enough for the carried items to keep up.
            rig.Teleport(Vector3.MoveTowards(k2, lessonLandAt,
                Tuning.F("climb.glide.step", 0.03f)), true);
            // The pull's old position is gone by now, so it comes back without a
            // snap and without chasing; the carried items follow along
            lessonPelvisHas = false;
            CarriedFollow();
            return;
        }
        if (cloneLesson != null && rig.activeSeat != null)
        {
            // In a vehicle it sits on the seat rather than being pulled about,
            // and the pull is spent from when it comes out so it lands seated
            // rather than across where it once was.
            lessonPelvisHas = false;
            return;
        }
        if (cloneLesson != null && lessonPurposeful && cloneLesson.purpose == "climb"
            && rig.physicsRig.centerOfPressure != null)
        {
            // On getting up on something: the body is pulled up the whole climb,
            // and when it is off where the climb asks — down past the top and
            // stuck there — it is lifted on off its own footing with the pull
            // until it is where it is wanted, which is what mounting a ledge is
            // once it has a pose of its own. The two ends never overlap: the
            // pull stops where the climb stops. Ground or sleeping is neither,
            // and touches nothing but the ordinary pull below.
            float want = wantPos.y - pelvis.position.y;
            // Starts 0.1 s before the recorded rise so the lift is already under way when the
            // recorded pelvis goes up.
            bool doingClimb = Time.time - cloneStart >= cloneLesson.riseAt - 0.1f;
            // A 0.12 m deficit starts a glide; once gliding it goes on until the body is 0.25 m
            // above target or standing, so it does not flicker on and off at the threshold.
            bool liftNeeded = want > 0.12f
                || (lessonGliding && want > -0.25f && !FeetOnGround());
            if (doingClimb && liftNeeded)
            {
                // Items are picked up only on the first gliding step; afterwards they are just
                // moved along.
                if (!lessonGliding) CarryThings(true);
                lessonGliding = true; glidedAt = Time.time;
                Vector3 wasPos = rig.physicsRig.centerOfPressure.position;
                Vector3 alsoX = wasPos + (wantPos - pelvis.position);
                rig.Teleport(Vector3.MoveTowards(wasPos, alsoX,
                    Tuning.F("climb.glide.step", 0.03f)), true);
                // The worn ground normal is dropped for the moving frames:
                // it makes the pelvis snap back down harder the higher it
                // is on the ledge, which cancels the lift when it wants it
                // most. It comes back when the glide is done.
                lessonPelvisHas = false;
                CarriedFollow();
                return;
            }
            lessonGliding = false;
            // Half a second — long enough to set it down beside where it was picked
            // up from, behind the ledge, out of the way of the body coming over it.
            if (carried.Count > 0 && Time.time - glidedAt > 0.6f) CarryThings(false);
        }
        CarriedFollow();
        Vector3 d = wantPos - pelvis.position;
        // Past clone.snap metres of error the pull would only fight the physics, so the whole rig
        // is moved by the error instead. The teleport is measured from the centre of pressure,
        // which keeps the feet-to-pelvis offset.
        if (d.magnitude > Tuning.F("clone.snap", 2.5f))
        {
            // Teleport may throw while the rig is half set up; a failed snap is skipped and tried
            // again next physics step.
            try { rig.Teleport(rig.physicsRig.centerOfPressure.position + d, false); }
            catch (Exception) { }
            return;
        }

        float pull = Tuning.F("clone.pull", 14f);
        // Only the horizontal offset is pulled back at the clone.pull rate; height comes from the
        // recorded velocity alone, so a step up or down is never forced from here. Velocity is
        // matched, not position, so a body already moving at the recorded speed gets no push.
        Vector3 v = wantVel + new Vector3(d.x, 0f, d.z) * pull - pelvis.velocity;
        // Small recorded vertical speeds are zeroed so standing and walking leave height to
        // gravity and the legs; only a real jump or fall above clone.vertical (1.2 m/s) drives it
        // up or down.
        if (Mathf.Abs(wantVel.y) < Tuning.F("clone.vertical", 1.2f)) v.y = 0f;
        // Acceleration mode ignores the pelvis mass. With the defaults a 1 m/s shortfall asks for
        // 18 m/s², and the clamp at 120 keeps a large miss from flinging the body.
        pelvis.AddForce(Vector3.ClampMagnitude(v * Tuning.F("clone.push", 18f), 120f), ForceMode.Acceleration);

        if (!rig.physicsRig.ballLocoEnabled)
        {
            Quaternion want = LessonTurn(Quaternion.Slerp(a.pelvisTurn, b.pelvisTurn, k)) * Quaternion.Inverse(pelvis.rotation);
            want.ToAngleAxis(out var deg, out var axis);
            // ToAngleAxis gives 0..360 degrees; folding values above 180 into negatives makes the
            // torque take the short way round, so 350° becomes a 10° turn the other way.
            if (deg > 180f) deg -= 360f;
            Vector3 tw = Vector3.Lerp(a.pelvisSpin, b.pelvisSpin, k) + axis * (deg * Mathf.Deg2Rad * pull);
            // An identity rotation can yield a NaN axis, and a NaN torque would corrupt the
            // rigidbody, so that frame adds no torque.
            if (!float.IsNaN(tw.x))
                pelvis.AddTorque(Vector3.ClampMagnitude((tw - pelvis.angularVelocity) * Tuning.F("clone.push", 18f), 200f), ForceMode.Acceleration);
        }

    }
    /// <summary>A burst from a close clone into the playtester, paced so a
    /// held rifle doesn't take it in one frame.</summary>
    private void HurtPlayer()
    {
        var head = Player.Head;
        var health = Player.RigManager != null ? Player.RigManager.health : null;
        if (head == null || health == null) return;
        // The fists it is swinging — a fist that shows up near the playtester's
        // head or body counts as landing, whether or not anything is in its hand.
        Hand[] hands = { LeftHand, RightHand };
        for (int i = 0; i < hands.Length; i++)
        {
            Hand fist = hands[i];
            // Each hand has its own 0.5 s cooldown, so one swing through the head is counted once
            // and both fists can land in the same moment.
            if (fist == null || fist.rb == null || Time.time - punchedAt[i] < 0.5f) continue;
            Vector3 p = fist.transform.position;
            float dHead = (p - head.position).magnitude;
            // The body is approximated by one point 0.35 m below the head, caught with a slightly
            // larger radius than the head.
            float dBody = (p - (head.position - Vector3.up * 0.35f)).magnitude;
            float speed = fist.rb.velocity.magnitude;
            if ((dHead < 0.2f || dBody < 0.28f)
                && speed > Tuning.F("hurt.punch.speed", 2.5f))
            {
                punchedAt[i] = Time.time;
                // Damage scales with max health, so it hits the same share whatever health the
                // player has. Speed over 3 m/s scales it, clamped 0.5–2.5: at 6 m/s a punch takes
                // 0.06 × 2 = 12 % of max.
                float dmg = health.max_Health * Tuning.F("hurt.punch", 0.06f) * Mathf.Clamp(speed / 3f, 0.5f, 2.5f);
                // A failed damage call must not stop the other hand from being checked.
                try { health.TAKEDAMAGE(dmg); } catch (Exception) { }
                Lab.Event("clone: punched you (" + speed.ToString("0.0") + " m/s, " + dmg.ToString("0.00") + ")");
            }
        }
    }

    private void GrabPlayerUpdate(Clone.Frame a, Clone.Frame b, float k)
    {
        Hand[] hands = { LeftHand, RightHand };
        float[] gripNow = {
            Mathf.Lerp(a.leftIn.grip, b.leftIn.grip, k),
            Mathf.Lerp(a.rightIn.grip, b.rightIn.grip, k)
        };
        for (int i = 0; i < 2; i++)
        {
            // The previous grip is stored before any early continue, so the shut-edge test below
            // always compares consecutive frames.
            float was = cloneGrip[i]; cloneGrip[i] = gripNow[i];
            Hand hand = hands[i];
            if (hand == null || hand.rb == null) continue;
            if (holdingPlayer == i)
            {
                // Holding them: opening fully puts them down (throwing if the
                // hand is still moving), and slipping out of reach only holds
                // for so long — a hand with them can neither squeeze further
                // nor let go, so left alone it would keep them forever and
                // close around cube after cube, one per hand.
                if (gripNow[i] < Tuning.F("grab.open", 0.35f)) ThrowPlayer();
                else if (Time.time - playerHeldSince > Tuning.F("grab.longest", 12f)
                    || !PlayerStillNear(hand)) LetGoOfPlayer("slipped free");
                continue;
            }
            float shut = Tuning.F("grab.shut", 0.6f);
            // Only the frame the grip crosses grab.shut counts, and only with an empty hand and
            // nobody already held, so a fist kept closed never takes the player again.
            if (holdingPlayer < 0 && gripNow[i] >= shut && was < shut
                && hand.m_CurrentAttachedGO == null && PlayerWithin(hand))
                TakePlayer(i, hand);
        }
    }

    /// <summary>Any of the playtester's own bodies, in reach of the hand.</summary>
    private static bool PlayerWithin(Hand hand)
    {
        var rig = Player.RigManager;
        if (rig == null) return false;
        float reach = Tuning.F("grab.reach", 0.25f);
        // Layer mask ~0 with triggers ignored: any solid collider of the player's rig in reach
        // counts.
        foreach (var c in Physics.OverlapSphere(hand.transform.position, reach, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c != null && c.GetComponentInParent<RigManager>() == rig) return true;
        }
        return false;
    }

    /// <summary>The rig's centre of mass — a hand holds them by this, nothing
    ///  of the joints that move when they are being held.</summary>
    private static Rigidbody PlayerPelvis()
    {
        var rig = Player.PhysicsRig;
        return rig != null && rig.m_pelvis != null
            ? rig.m_pelvis.GetComponent<Rigidbody>() : null;
    }

    /// <summary>Still within a catch's distance of where it grabbed them.</summary>
    private bool PlayerStillNear(Hand hand)
    {
        var pelvis = PlayerPelvis();
        if (pelvis == null) return false;
        Vector3 grip = hand.transform.position + hand.transform.rotation * heldOffset;
        return (pelvis.position - grip).magnitude < Tuning.F("grab.slip", 1.5f);
    }

    private void TakePlayer(int which, Hand hand)
    {
        var pelvis = PlayerPelvis();
        if (pelvis == null || Player.PhysicsRig == null) return;
        holdingPlayer = which;
        playerHeldSince = Time.time;
        // The offset is stored in hand space so the held player turns with the hand. It is clamped
        // to grab.offset, so a grab at the edge of reach still holds them close.
        heldOffset = Vector3.ClampMagnitude(
            Quaternion.Inverse(hand.transform.rotation) * (pelvis.position - hand.transform.position),
            Tuning.F("grab.offset", 0.6f));
        heldBodies.Clear();
        // Kinematic bodies are skipped because AddForce has no effect on them. The list is fixed
        // at grab time and reused each step.
        foreach (var rb in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>())
        {
            if (rb != null && !rb.isKinematic) heldBodies.Add(rb);
        }
        Lab.Event("clone: grabbed you (" + (which == 0 ? "left" : "right") + " hand)");
    }

    /// <summary>Holding their whole body on the hand: each of its bodies is
    ///  pulled towards the place it was taken at, relative to the hand.</summary>
    private void GrabPlayerFixed()
    {
        if (holdingPlayer < 0) return;
        Hand hand = holdingPlayer == 0 ? LeftHand : RightHand;
        var pelvis = PlayerPelvis();
        if (hand == null || hand.rb == null || pelvis == null) { LetGoOfPlayer("lost hold"); return; }
        Vector3 grip = hand.transform.position + hand.transform.rotation * heldOffset;
        // One shared velocity change goes to every body, so the whole rig moves as one without its
        // joints being stretched. Clamping at grab.step (2.5 m/s per step) bounds the jerk when
        // the hand whips.
        Vector3 pull = hand.rb.velocity + (grip - pelvis.position) * Tuning.F("grab.pull", 12f) - pelvis.velocity;
        pull = Vector3.ClampMagnitude(pull, Tuning.F("grab.step", 2.5f));
        foreach (var rb in heldBodies)
            if (rb != null) rb.AddForce(pull, ForceMode.VelocityChange);
    }

    private void ThrowPlayer()
    {
        Hand hand = holdingPlayer == 0 ? LeftHand : RightHand;
        Vector3 throwV = hand != null && hand.rb != null
            ? hand.rb.velocity * Tuning.F("grab.throw", 1.4f) : Vector3.zero;
        var pelvis = PlayerPelvis();
        if (pelvis != null)
        {
            // The kick is measured against the pelvis velocity so the result is the throw
            // velocity, not the throw added to the current motion.
            Vector3 kick = throwV - pelvis.velocity;
            foreach (var rb in heldBodies)
                if (rb != null) rb.AddForce(kick, ForceMode.VelocityChange);
        }
        LetGoOfPlayer("threw you at " + throwV.magnitude.ToString("0.0") + " m/s");
    }

    private void LetGoOfPlayer(string why)
    {
        // Guarded so a second call logs nothing and leaves state alone.
        if (holdingPlayer < 0) return;
        holdingPlayer = -1;
        heldBodies.Clear();
        Lab.Event("clone: let go of you (" + why + ")");
    }

    // ---- getting behind something ----

    /// <summary>Stop this body's pieces passing through the named thing's, for
    /// as long as it is held behind that thing — whether pressed against it or
    /// moving off while its head is still in there — to give it back once the
    /// head is out altogether.</summary>
    private void CoverNoPush(bool on)
    {
        try
        {
            if (!on)
            {
                // Pairs whose colliders have been destroyed are skipped; the list is cleared
                // either way.
                foreach (var pair in coverNoTouch)
                    if (pair.a != null && pair.b != null) Physics.IgnoreCollision(pair.a, pair.b, false);
                coverNoTouch.Clear();
                return;
            }
            // A non-empty list means the pairs are already ignored; this keeps the per-think call
            // from adding duplicates.
            if (coverThing == null || coverNoTouch.Count > 0) return;
            var entity = coverThing.GetComponentInParent<MarrowEntity>();
            var top = entity != null ? entity.transform : coverThing.transform;
            // The held item's colliders are added too, so a gun held against the cover does not
            // push the body off it.
            var mine = new List<Collider>(rig.physicsRig.GetComponentsInChildren<Collider>(false));
            if (item != null)
            {
                var itemEntity = item.GetComponentInParent<MarrowEntity>();
                mine.AddRange((itemEntity != null ? itemEntity.transform : item.transform)
                    .GetComponentsInChildren<Collider>(false));
            }
            foreach (var c in top.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || c.isTrigger) continue;
                foreach (var m in mine)
                {
                    if (m == null || m.isTrigger) continue;
                    Physics.IgnoreCollision(c, m, true);
                    coverNoTouch.Add((c, m));
                }
            }
        }
        catch (Exception) { coverNoTouch.Clear(); }
    }

    public bool InCover => coverPhase == CoverPhase.Hidden || coverPhase == CoverPhase.Peeking;

    /// <summary>How large this body is, whatever body stands at it — 1 for an
    /// average person, smaller for a kid or a skeleton, larger for a tall
    /// one. Everything measured in metres of it is scaled by this, so a close
    /// call for a short person is one their own size, not an average one's.
    /// Clamped to a range that is still the same kind of creature being asked
    /// about instead of some unrelated scale error.</summary>
    private float Size => Mathf.Clamp(standingHeight / 1.6f, 0.5f, 2f);

    /// <summary>Back out of cover for whatever reason — the fight they are in has
    /// delivered nothing yet, or they found they could not reach it.</summary>
    private void LeaveCover(float rest, string why)
    {
        if (coverPhase != CoverPhase.None) Lab.Event("cover: leaving (" + why + ")");
        coverPhase = CoverPhase.None;
        coverRestUntil2 = Time.time + rest;
        coverTaken.Remove(this);
        CoverNoPush(false);
        coverThing = null;
    }

    /// <summary>One think's worth of cover. Returns false when it is not taking
    ///  cover — no spot found, too close, or it has just left one.</summary>
        private bool CoverStep(Transform head, Vector3 point,
        ref Vector2 move, ref bool holdFire, float dt)
    {
        // A mark taken is dropped once nothing has asked for cover for a while —
        // the fight has moved on.
        if (coverPhase != CoverPhase.None && Time.time - coverStepAt > 2f)
            LeaveCover(0f, "the fight moved on");
        coverStepAt = Time.time;
        if (Tuning.F("cover.on", 1f) < 0.5f || head == null) { LeaveCover(0f, "off"); return false; }
        Vector3 feet = Feet;
        if (Flat(point - head.position).magnitude < Tuning.F("cover.close", 5f))
        { LeaveCover(2f, "too close to them"); return false; }

        if (coverPhase == CoverPhase.None)
        {
            // coverLookAt spaces the costly spot search 1.2 s apart; coverRestUntil2 keeps it from
            // diving straight back into cover it just left.
            if (Time.time < coverRestUntil2 || Time.time < coverLookAt) return false;
            coverLookAt = Time.time + Tuning.F("cover.look.every", 1.2f);
            var threats = Threats(point);
            if (!FindSpot(feet, threats, out var spot, out var spotLow, out var spotPeek,
                out var spotBehind, out var spotThing)) return false;
            coverThing = spotThing;
            coverAt = spot; coverLow = spotLow; peekAt = spotPeek;
            coverBehind = spotBehind;
            coverPhase = CoverPhase.Going;
            coverPhaseUntil = Time.time + Tuning.F("cover.run.most", 6f);
            // Recording the spot lets other bots avoid it; LeaveCover removes it again.
            coverTaken[this] = spot;
            Lab.Event("cover: making for " + (spotLow ? "low" : "tall") + " cover "
                + Flat(spot - feet).magnitude.ToString("0.0") + " m off, behind " + spotBehind);
        }

        Vector3 to = Flat(coverAt - feet);
        switch (coverPhase)
        {
            case CoverPhase.Going:
                if (to.magnitude < 0.45f)
                {
                    coverPhase = CoverPhase.Hidden;
                    coverPhaseUntil = Time.time + HideFor();
                    // Each place stayed in is for a different time — decided
                    // when it is reached, not once per spot, so how long this
                    // one is held has no bearing on the next.
                    coverLeaveAt = Time.time + UnityEngine.Random.Range(
                        Tuning.F("cover.stay.least", 10f),
                        Tuning.F("cover.stay.most", 22f));
                    coverInAt = Time.time; coverStrikes = 0;
                    Lab.Event("cover: in, hidden");
                }
                else if (Time.time > coverPhaseUntil)
                { LeaveCover(2f, "could not get there"); return false; }
                else
                {
                    float run = to.magnitude;
                    // No touch with the cover only once close to it.
                    if (run < 2.5f) CoverNoPush(true);
                    move = Local(to.normalized)
                        * (run > 2.5f ? MotionLibrary.RunPush : MotionLibrary.WalkPush * Mathf.Lerp(0.45f, 1f, run / 2.5f));
                    running = run > 2.5f;
                    holdFire = false;
                    CrouchTo(false);
                    return true;
                }
                break;
            case CoverPhase.Hidden:
                // Reloading while hidden when what is in hand is nearly spent;
                // it measures what is left, never how far along a fill is.
                if (!Reloading && gun != null && AmmoFraction() < Tuning.F("cover.reload.below", 0.5f))
                    StartReload(false);
                // It never peeks while reloading, and a spot's stay time only ends it when a hide
                // period is over.
                if (Time.time >= coverPhaseUntil && !Reloading)
                {
                    if (Time.time >= coverLeaveAt)
                    { LeaveCover(UnityEngine.Random.Range(2f, 5f), "time to move on"); return false; }
                    coverPhase = CoverPhase.Peeking;
                    coverPhaseUntil = Time.time + UnityEngine.Random.Range(
                        Tuning.F("cover.peek.least", 1.3f), Tuning.F("cover.peek.most", 2.8f));
                }
                break;
            case CoverPhase.Peeking:
                // flinched back by a hit it took
                if (Time.time >= coverPhaseUntil || Time.time - hurtAt < 0.3f)
                { coverPhase = CoverPhase.Hidden; coverPhaseUntil = Time.time + HideFor(); }
                break;
        }

        // Checking the place still holds — only once there and settled, and only
        // occasionally: the check shoots a ray for every threat and would otherwise
        // run hundreds of times a second while the bot stands still.
        if (coverPhase == CoverPhase.Hidden && Time.time >= coverCheckAt
            && Time.time - coverInAt > Tuning.F("cover.settle", 1.2f)) // just arrived, not yet taken
        {
            coverCheckAt = Time.time + 0.5f;
            var eye = coverAt + Vector3.up * (coverLow ? CrouchedEyes : standingHeight - 0.1f * Size);
            bool seenAgain = false;
            foreach (var threat in Threats(point)) seenAgain |= !Covered(eye, threat);
            // Being seen must happen twice in a row, at the 0.5 s spacing, before the spot is
            // given up, so one ray through a gap is not enough.
            coverStrikes = seenAgain ? coverStrikes + 1 : 0;
            if (coverStrikes >= 2) { LeaveCover(0.5f, "seen where it hides"); return false; }
        }

        bool peeking = coverPhase == CoverPhase.Peeking;
        // Low cover is peeked over by standing up in place; tall cover means stepping out to the
        // side spot.
        Vector3 target = peeking && !coverLow ? peekAt : coverAt;
        to = Flat(target - feet);
        move = to.magnitude > 0.15f
            ? Local(to.normalized) * Mathf.Lerp(MotionLibrary.WalkPush * 0.4f, MotionLibrary.WalkPush, Mathf.Clamp01(to.magnitude / 1.2f))
            : Vector2.zero;
        CoverNoPush(true);
        running = false;
        CrouchTo(coverLow && !peeking);
        // Fire is held except while peeking and within 0.35 m of the peek spot.
        holdFire = !peeking || to.magnitude > 0.35f;
        return true;
    }

    /// <summary>While reloading in cover: holding where it is, not leaving it to
    /// walk back out and reload in the open. Returns false when there is no
    /// cover taken.</summary>
    private bool CoverWhileReloading(float dt)
    {
        if (coverPhase == CoverPhase.None || Tuning.F("cover.on", 1f) < 0.5f) return false;
        coverStepAt = Time.time;                    // holding it is no reason to lose it
        Vector3 to = Flat(coverAt - Feet);
        if (coverPhase == CoverPhase.Going && to.magnitude < 0.45f)
        {
            coverPhase = CoverPhase.Hidden;
            coverLeaveAt = Time.time + UnityEngine.Random.Range(
                Tuning.F("cover.stay.least", 10f),
                Tuning.F("cover.stay.most", 22f));
            coverInAt = Time.time; coverStrikes = 0;
            Lab.Event("cover: in, hidden (reloading)");
        }
        // whatever it was doing, it is reloading now — hidden for the duration,
        // whether the run is still on or getting eyes on a threat is pointless
        if (coverPhase == CoverPhase.Peeking) coverPhase = CoverPhase.Hidden;
        if (coverPhase == CoverPhase.Hidden)
            coverPhaseUntil = Time.time + HideFor();
        // Still running to the spot means walking at full speed and standing; once there it only
        // adjusts at 70 % and crouches behind low cover.
        bool still = coverPhase == CoverPhase.Going;
        walk = to.magnitude > 0.15f
            ? Local(to.normalized) * (still ? MotionLibrary.WalkPush : MotionLibrary.WalkPush * 0.7f)
            : Vector2.zero;
        running = false;
        CrouchTo(coverLow && !still);
        Ducking(dt);
        return true;
    }

    /// <summary>How long to stay hidden before peeking out, longer for a calmer
    ///  personality.</summary>
    private float HideFor() => UnityEngine.Random.Range(Tuning.F("cover.hide.least", 0.8f), Tuning.F("cover.hide.most", 2.2f)) * Mathf.Lerp(0.7f, 1.3f, personality.calm / 1.8f);

    private float CrouchedEyes => standingHeight - Tuning.F("fight.crouch.drop", 0.55f) * Size;
    private float StandingEyesAt => standingHeight;  // eyes at this body's full standing height

    private void CrouchTo(bool down)
    {
        crouchPlannedAt = Time.time;
        // How deep, decided once per crouch rather than each frame — decided on
        // a roll that changed in the middle of the same crouch is more walking-into-
        // the-wall than any lowering of the shoulders.
        if (down && !crouchPlan) duckDepth = -UnityEngine.Random.Range(0.6f, 0.85f);
        crouchPlan = down;
        // Held half a second, so the crouch stays planned only while this keeps being called.
        duckUntil = down ? Time.time + 0.5f : 0f;
    }

    private Vector2 Local(Vector3 world)
    {
        // The world direction is turned into the body's yaw frame: x is strafe, y is forward.
        Vector3 v = Quaternion.Euler(0f, -bodyYaw, 0f) * world;
        return new Vector2(v.x, v.z);
    }

    /// <summary>Everything this body counts as a threat right now: the point it
    ///  fights, then the enemies it has seen. Capped — each one costs a ray in the check.</summary>
    private List<Vector3> Threats(Vector3 point)
    {
        // Aimed 0.25 m above the point, so a low lip at the threat's feet does not count as cover.
        var here = new List<Vector3> { point + Vector3.up * 0.25f };
        foreach (var ep in seenEnemies)
        {
            if (here.Count >= 4) break;
            // An enemy within 1.5 m of the main point is skipped as the same threat, and the cap
            // of four rays, main point included, bounds each check.
            if ((ep - point).magnitude > 1.5f) here.Add(ep + Vector3.up * 0.25f);
        }
        return here;
    }

    /// <summary>Is there a thing in between, close to the eye, and is it solid
    ///  enough to count?</summary>
    private bool Covered(Vector3 eye, Vector3 threat)
    {
        if (!Physics.Linecast(eye, threat, out var hit, ~0, QueryTriggerInteraction.Ignore)) return false;
        // A raycast always stops where it first meets something, and a wall common
        // enough to hide behind is usually a lot closer than the ray is long — so
        // what counts is only whether what it met is close to the eye.
        if ((hit.point - eye).magnitude > Tuning.F("cover.near", 2.5f)) return false;
        return SolidCover(hit.collider, out _);
    }

    /// <summary>Whether a thing counts as cover — the world, or something heavy
    ///  enough: walls, floors, and a block of concrete or a table too heavy to be
    ///  moved easily. A light object, including one a person is holding, is not
    ///  going to stop a bullet.</summary>
    private bool SolidCover(Collider c, out string name)
    {
        name = c != null ? c.name : "";
        if (c == null) return false;
        var body = c.attachedRigidbody;
        // Static or kinematic geometry counts only if it is not part of any rig.
        if (body == null || body.isKinematic)
        {
            // The world itself — a wall, floor, ceiling or standing body — not a
            // bot's own.
            return c.GetComponentInParent<RigManager>() == null;
        }
        // Anything on a rig or held by anyone can move away, so it never counts.
        if (body.GetComponentInParent<RigManager>() != null || HeldByAnyone(body.transform, null)) return false;
        var entity = body.GetComponentInParent<MarrowEntity>();
        if (entity != null) name = entity.name;
        var size = c.bounds.size;
        // It must be heavy, or a broad and tall block of at least 8 kg, so a table counts but a
        // box does not.
        return body.mass >= Tuning.F("cover.mass", 25f) || (size.y > 0.6f && Mathf.Max(size.x, size.z) > 0.7f && body.mass >= 8f);
    }
}
