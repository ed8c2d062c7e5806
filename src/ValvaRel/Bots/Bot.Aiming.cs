using System;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Physics = UnityEngine.Physics;
using Random = UnityEngine.Random;

namespace ValvaRel.Bots;

/// <summary>
/// A bot in the lab: one rig, one brain. See, choose a target, hold the gun, and fire on
/// a recorded rhythm.
/// </summary>
public partial class Bot
{
    /// <summary>
    /// Whether to hold a target, and which one: one in sight is kept, a much nearer
    /// hostile is taken over it, and a lost one is kept for a beat before another is
    /// looked for.
    /// </summary>
    private void PickOwnTarget(Transform head)
    {
        // Something is on the player this bot belongs to and there is no safe shot at
        // it: after a beat of that, it goes in with its hands for a while instead.
        if (target.transform == null && Targets.OnPlayerFor == rig.Pointer
                && Time.time - Targets.OnPlayerAt < 0.6f && !Reloading && Time.time - firedAt > Tuning.F("assist.quiet", 5f)
                && Time.time - lastEnemyTime > Tuning.F("assist.quiet", 5f))
        {
            // The first tick with no safe shot starts the clock; -1 means no clock is running.
            if (unsafeSince < 0f)
            {
                unsafeSince = Time.time;
            }
            // Assist begins only after the unsafe state has lasted past assist.after, 1.5 s by
            // default, so a brief overlap with the player does not trigger it.
            if (Time.time - unsafeSince > Tuning.F("assist.after", 1.5f))
            {
                // Cleared so the next assist needs a fresh full wait.
                unsafeSince = -1f;
                assistUntil = Time.time + Tuning.F("assist.for", 7f);
                assistBegan = assistSawAt = Time.time;
                Lab.Event("assist: no safe shot at what is on you, in with its hands");
                // Stowing frees the hands for the assist, and returning skips the target search
                // for this tick.
                Stow();
                return;
            }
        }
        else if (target.transform != null || Time.time - Targets.OnPlayerAt > 1.5f)
        {
            // The clock is dropped only once there is a target or nothing has been on the player
            // for 1.5 s; between 0.6 s and 1.5 s it is left as it stands.
            unsafeSince = -1f;
        }

        // The look runs only every brain.look.every seconds, so between checks the held target
        // stays as it is.
        if (Time.time < targetCheckAt)
        {
            return;
        }

        targetCheckAt = Time.time + Tuning.F("brain.look.every", ThinkEvery);
        // A target next to the player is dropped unless it is the player itself, so the bot does
        // not keep firing at something beside its own player.
        if (target.transform != null && Targets.InSight(head.position, TargetPoint(), target.transform, rig)
            && (target.player || !Targets.NearPlayer(TargetPoint(), 1.2f)))
        {
            lostTargetAt = -1f;

            // Held long enough: a hostile that is nearer by a margin is taken instead.
            if (Time.time - targetSince > Tuning.F("target.hold", 1.2f) && Time.time >= nearerCheckAt)
            {
                // The nearer check runs at most every 0.6 s, apart from the look interval.
                nearerCheckAt = Time.time + 0.6f;
                if (Targets.Find(head.position, Range, rig, out Targets.Target closer) && closer.transform != target.transform && closer.hostile)
                {
                    float was = (TargetPoint() - head.position).magnitude;
                    float now = (closer.Point - head.position).magnitude;
                    // Both a relative and an absolute margin must hold. At 20 m a new one must be
                    // under 13 m; at 6 m it must be under 3 m, because 3.9 m would fail the 3 m
                    // gap.
                    if (now < was * Tuning.F("target.nearer", 0.65f) && was - now > 3f)
                    {
                        Lab.Event("target: one nearer ("
                            + now.ToString("0") + " m against " + was.ToString("0") + " m): that one");
                        target = closer;
                        targetSince = Time.time;
                        shotsAtTarget = 0;
                        // A new target costs a fresh reaction delay, about halved while an enemy
                        // bot is furious.
                        reaction = UnityEngine.Random.Range(0.15f, 0.4f) * personality.reaction * (enemy && Furious ? Tuning.F("fury.reaction", 0.5f) : 1f);
                    }
                }
            }

            return;
        }

        // Lost it. It is kept for a beat, and for longer while taking cover, before
        // another one is looked for.
        if (lostTargetAt < 0f)
        {
            lostTargetAt = Time.time;
        }

        // In cover the lost target is kept for 80% of cover.keep, 52 s by default, against 1.5 s
        // in the open.
        if (target.transform != null && Time.time - lostTargetAt <= (coverPhase == CoverPhase.None ? Tuning.F("target.lost", 1.5f) : Tuning.F("cover.keep", 65f) * 0.8f))
        {
            return;
        }

        if (Targets.Find(head.position, Range, rig, out Targets.Target found))
        {
            // Finding the same transform again keeps its hold time and shot count, so the nearer
            // check and the shot tally are not reset.
            bool same = target.transform != null && found.transform == target.transform;
            target = found;
            if (!same)
            {
                targetSince = Time.time;
                shotsAtTarget = 0;
                reaction = UnityEngine.Random.Range(0.15f, 0.4f) * personality.reaction * (enemy && Furious ? Tuning.F("fury.reaction", 0.5f) : 1f);
            }

            lostTargetAt = -1f;
        }
        else
        {
            // Nothing found clears the target.
            target = default;
        }
    }

    /// <summary>
    /// A round fired with the bot's own body nearest along the barrel stops on that body.
    /// Then the first hit past it is handed to the zombie mod's ArrowHit, with the struck
    /// collider, the hit point, the barrel's direction and the mod's bullet damage.
    /// </summary>
    private void ZombieShot()
    {
        try
        {
            // The lookup runs once per bot, even if it finds nothing, so later calls cost only the
            // null check.
            if (!zombieLooked)
            {
                zombieLooked = true;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type type = asm.GetType("ValvaRel.Zombies.ZombieManager", false);
                    if (type == null)
                    {
                        continue;
                    }

                    // Every assembly is searched and a later match overwrites an earlier one.
                    zombieHit = type.GetMethod("ArrowHit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    var dmg = type.GetField("BulletDamage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    if (dmg != null)
                    {
                        // BulletDamage is converted to float whatever numeric type the field has.
                        zombieDamage = Convert.ToSingle(dmg.GetValue(null));
                    }
                }
            }

            if (zombieHit == null || gun == null || gun.firePointTransform == null)
            {
                return;
            }

            // Every collider along the barrel, leaving out the gun and the player's rig:
            // the nearest says whether the bot's own body is in the way, and the nearest
            // that is not its own body is what the round should have struck.
            Transform firePoint = gun.firePointTransform;
            Transform myRig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;
            float nearest = float.MaxValue, pastMe = float.MaxValue;
            bool fromMe = false;
            RaycastHit past = default;
            // All hits are taken, not just the first, so the bot's own body can be seen in front
            // and the first thing beyond it found.
            var shot = Physics.RaycastAll(firePoint.position, firePoint.forward, 150f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in shot)
            {
                Collider col = hit.collider;
                if (col == null)
                {
                    continue;
                }

                Transform struck = col.transform;
                // The gun and the player's rig are ignored entirely, so neither can count as
                // blocking nor as struck.
                if (struck.IsChildOf(gun.transform) || (myRig != null && struck.IsChildOf(myRig)))
                {
                    continue;
                }

                bool mine = struck.IsChildOf(rig.transform);
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    fromMe = mine;
                }

                if (!mine && hit.distance < pastMe)
                {
                    pastMe = hit.distance;
                    past = hit;
                }
            }

            // Said at most every two seconds, so the log shows what the barrel meets.
            if (Time.time - zombieSaidAt > 2f)
            {
                zombieSaidAt = Time.time;
                Lab.Event("shot: along the barrel first "
                    + (nearest < float.MaxValue ? nearest.ToString("0.0") + " m" + (fromMe ? " (its own body)" : "") : "nothing")
                    + "; past itself: " + (past.collider != null
                        ? past.collider.name + " of " + past.collider.transform.root.name + " at " + pastMe.ToString("0.0") + " m"
                        : "nothing") + "; aiming at "
                    + (target.transform != null
                        ? target.transform.name + " " + (target.Point - firePoint.position).magnitude.ToString("0.0")
                            + " m off, " + Vector3.Angle(firePoint.forward, target.Point - firePoint.position).ToString("0.0") + " deg off the barrel"
                        : "nothing"));
            }

            // The zombie hit is only forwarded when the bot's own body was nearest and so would
            // have stopped the round; otherwise the round reaches its target on its own.
            if (!fromMe || past.collider == null)
            {
                return;
            }

            // The argument order must match ArrowHit: collider, point, direction, damage.
            zombieHit.Invoke(null, new object[] { past.collider, past.point, firePoint.forward, zombieDamage });
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>The fire mix for the gun this bot has now, begun on first use.</summary>
    private float[] Skill => shootSkill ??= ShootSkill.Begin(rig.Pointer, out shootTrying);

    /// <summary>
    /// Every round at a hostile body is looked at against its target, hit or miss, and
    /// every fifteen rounds the tally goes back to the skill it was fired with.
    /// </summary>
    private void NoteShot()
    {
        try
        {
            if (target.transform == null || gun == null || gun.firePointTransform == null || target.player || target.prop != null || !target.hostile)
            {
                return;
            }

            // Touching Skill starts a trial if none is running, so the tally below has a trial to
            // report against.
            _ = Skill;
            Transform muzzle = gun.firePointTransform;
            bool hit = false;
            if (Physics.Raycast(muzzle.position, muzzle.forward, out RaycastHit h, 120f, ~0, QueryTriggerInteraction.Ignore) && h.collider != null)
            {
                Transform struck = h.collider.transform;
                hit = struck == target.transform || struck.IsChildOf(target.transform)
                    || (target.prop != null && h.rigidbody == target.prop)
                    // A target with an aim point counts as hit when the round lands
                    // close to it, whatever collider took it.
                    || (target.aim != null && (h.point - target.Point).magnitude < 0.45f);
            }

            skillShots++;
            if (hit)
            {
                skillHits++;
            }

            // Each gap is capped at 2 s so a long idle spell does not count as time spent
            // shooting.
            skillShooting += Mathf.Min(Time.time - skillLastShot, 2f);
            skillLastShot = Time.time;
            // After 15 rounds the trial is reported and cleared. The next Skill read begins a new
            // one, which may give different values.
            if (skillShots >= 15)
            {
                ShootSkill.End(rig.Pointer, shootTrying, skillShots, skillHits, skillShooting);
                skillShots = skillHits = 0;
                skillShooting = 0f;
                shootSkill = null;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The point the bot is shooting at right now: a body, or the centre of a prop.</summary>
    private Vector3 TargetPoint()
    {
        // Props are aimed at their rigidbody's centre of mass and bodies at their own point.
        return target.prop != null ? target.prop.worldCenterOfMass : target.Point;
    }

    /// <summary>Whether the target is somebody worth shooting, rather than something in their way to shoot through.</summary>
    private bool AimsAtABody => target.player || target.bot != null || target.brain != null;

    /// <summary>
    /// Where on that body to aim: picked once per shot, not redrawn every frame. A
    /// weighted pick among the parts, the head and chest more often the better this bot
    /// aims, with a scatter that shrinks as its aim improves.
    /// </summary>
    private void NewAimSpot()
    {
        // Skill is clamped to 0..1, so the weights below stay positive.
        float skill = Mathf.Clamp01(personality.aim * Tuning.F("aim.skill", 1f));

        ValueTuple<string, Vector2, float>[] spots =
        {
            ("head", new Vector2(0f, 0.42f), 0.06f + 0.18f * skill),
            ("chest", new Vector2(0f, 0f), 0.30f + 0.30f * skill),
            ("belly", new Vector2(0f, -0.22f), 0.20f),
            ("hips", new Vector2(0f, -0.42f), 0.05f + 0.12f * (1f - skill)),
            ("left shoulder", new Vector2(-0.2f, 0.12f), 0.04f + 0.10f * (1f - skill)),
            ("right shoulder", new Vector2(0.2f, 0.12f), 0.04f + 0.10f * (1f - skill)),
            ("left leg", new Vector2(-0.12f, -0.72f), 0.03f + 0.10f * (1f - skill)),
            ("right leg", new Vector2(0.12f, -0.72f), 0.03f + 0.10f * (1f - skill)),
        };
        // The weights do not add to 1; the roll is scaled by their sum. With skill 1 the total is
        // about 1.30 and the head takes about 18% of it.
        float total = 0f;
        foreach (var spot in spots)
        {
            total += spot.Item3;
        }

        float roll = UnityEngine.Random.value * total;
        foreach (var spot in spots)
        {
            if (roll < spot.Item3)
            {
                // Float rounding can leave the roll past every weight, in which case the earlier
                // part and spot are kept.
                aimPart = spot.Item1;
                aimSpot = spot.Item2;
                break;
            }

            roll -= spot.Item3;
        }

        // The scatter adds to the spot just chosen and falls to zero at skill 1. At skill 0 it is
        // up to 0.22 m.
        aimSpot += UnityEngine.Random.insideUnitCircle * Tuning.F("aim.scatter", 0.22f) * (1f - skill);
    }

    /// <summary>Where on the body to aim: sideways and up from its middle, as seen from where the shot comes.</summary>
    private Vector3 AimSpot(Vector3 from)
    {
        if (!AimsAtABody || Tuning.F("aim.spread", 1f) < 0.5f)
        {
            // Without a body, or with aim.spread off, the aim goes to the plain target point.
            return Vector3.zero;
        }

        Vector3 toward = Flat(TargetPoint() - from);
        // Directly above or below, the flat direction is zero and world right stands in so Cross
        // does not return zero.
        Vector3 right = toward.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, toward.normalized) : Vector3.right;
        return right * aimSpot.x + Vector3.up * aimSpot.y;
    }

    /// <summary>
    /// The trigger, paced: taps for pistols, autos for rifles; automatics spray short bursts
    /// and stop to move the aim on.
    /// </summary>
    private void Fire(bool want)
    {
        if (!want)
        {
            Pull(false);
            return;
        }

        bool auto = gun.fireMode == Gun.FireMode.AUTOMATIC;
        if (trigger > 0.5f)
        {
            // An automatic stops on whichever comes first, rounds used or time spent; a tap stops
            // after its drawn length.
            bool done = auto
                ? burstRoundsLeft <= 0 || Time.time > burstUntil
                : Time.time - triggerSince > tapLength;
            if (done)
            {
                Pull(false);
                // The next press waits a pause after a burst, a paced gap after a tap.
                nextPullAt = Time.time + (auto ? NextPause() : PacedGap());
            }
        }
        else if (Time.time >= nextPullAt)
        {
            NewAimSpot();
            Pull(true);
            tapLength = UnityEngine.Random.Range(0.06f, 0.11f);
            burstUntil = Time.time + (auto ? Tuning.F("fire.burst.most", 1.2f) : 0f);
            // Automatics fire bursts of a few rounds, drawn from the recordings when
            // there are any, scaled by skill and shortened at range.
            burstRoundsLeft = auto ? Mathf.Clamp(Mathf.RoundToInt(NextBurstRounds() * Skill[3] * (shotRange > 18f ? 0.6f : 1f)), 1, 12) : 1;
        }

        // A semi-auto fires once per pull; an automatic repeats at most every 0.1 s.
        bool fresh = auto ? Time.time - firedAt > 0.1f : firedAt < triggerSince;
        // Firing by hand only happens when the pulled trigger has not fired the gun by itself
        // within 0.05 s.
        if (trigger > 0.5f && !triggerWorks && Time.time - triggerSince > 0.05f && fresh && !Empty())
        {
            try
            {
                firedByHandAt = Time.time;
                if (!gun.isCharged)
                {
                    // Charging first, so a gun that is not charged still fires on this call.
                    gun.Charge();
                }

                gun.Fire();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>A semi-automatic gap: far shooting is slower, short magazines slower still.</summary>
    private float PacedGap()
    {
        // At 25 m or more the base gap is 0.61 s; at 0 m it is 0.16 s.
        float spacing = 0.16f + Mathf.Clamp(shotRange, 0f, 25f) * 0.018f;
        try
        {
            // Without a default magazine it is treated as 15 rounds, so the 1.15 step applies.
            int loaded = gun.defaultMagazine != null ? gun.defaultMagazine.rounds : 15;
            if (loaded <= 10)
            {
                spacing *= 1.25f;
            }
            else if (loaded <= 17)
            {
                spacing *= 1.15f;
            }
        }
        catch (Exception)
        {
        }

        spacing *= Skill[2] * UnityEngine.Random.Range(0.85f, 1.25f);
        if (enemy && Furious)
        {
            spacing *= Tuning.F("fury.gap", 0.7f);
        }

        // A recorded or sampled gap is a floor for the paced gap, not a replacement for it.
        return Mathf.Max(NextGap(), spacing);
    }

    /// <summary>The gap to the next shot: from the recordings, otherwise its paced one.</summary>
    private static float NextGap()
    {
        float sampled = Knowledge.Style.Sample(Knowledge.Style.gaps, -1f);
        if (sampled > 0f)
        {
            // Recorded gaps are held to at least 0.1 s.
            return Mathf.Max(0.1f, sampled);
        }

        float roll = UnityEngine.Random.value;
        return roll < 0.22f ? UnityEngine.Random.Range(0.14f, 0.22f)
            : roll < 0.85f ? UnityEngine.Random.Range(0.32f, 0.7f) : UnityEngine.Random.Range(0.9f, 1.6f);
    }

    /// <summary>Rounds in the next burst, weighted by how close the target is.</summary>
    private int NextBurstRounds()
    {
        float sampled = Knowledge.Style.Sample(Knowledge.Style.burstRounds, -1f);
        if (sampled > 0f)
        {
            // Recorded burst lengths are scaled by this bot's burst trait and kept within 1..12.
            return Mathf.Clamp(Mathf.RoundToInt(sampled * personality.burst), 1, 12);
        }

        Transform head = Head;
        bool near = target.transform != null && head != null && (TargetPoint() - head.position).magnitude < 5f;
        float burst = UnityEngine.Random.value;
        // Close targets, under 5 m, get more 4-6 round bursts: 20% of draws against 10%.
        return burst < 0.3f ? 1 : burst < 0.65f ? 2 : burst < (near ? 0.8f : 0.9f) ? 3 : UnityEngine.Random.Range(4, 7);
    }

    private float NextBurst()
    {
        float sampled = Knowledge.Style.Sample(Knowledge.Style.bursts, -1f);
        if (sampled > 0f)
        {
            return Mathf.Clamp(sampled, 0.05f, 1.5f);
        }

        Transform head = Head;
        bool near = target.transform != null && head != null && (TargetPoint() - head.position).magnitude < 5f;
        float burst = UnityEngine.Random.value;
        return burst < 0.15f ? 0.05f : burst < (near ? 0.6f : 0.85f) ? UnityEngine.Random.Range(0.12f, 0.35f) : UnityEngine.Random.Range(0.45f, 0.9f);
    }

    /// <summary>The pause after a burst, before the next one: how this body pauses between bursts.</summary>
    private static float NextPause()
    {
        float sampled = Knowledge.Style.Sample(Knowledge.Style.pauses, -1f);
        if (sampled > 0f)
        {
            return Mathf.Clamp(sampled, 0.12f, 2.5f);
        }

        return UnityEngine.Random.value < 0.15f ? UnityEngine.Random.Range(1.0f, 1.8f) : UnityEngine.Random.Range(0.3f, 0.9f);
    }

    private void Pull(bool on)
    {
        if (on && trigger <= 0.5f)
        {
            triggerSince = Time.time;
        }

        if (!on && trigger > 0.5f && gun != null)
        {
            // A release marks its pull to be judged 0.35 s later, giving the shot time to
            // register.
            pullToJudge = triggerSince;
            judgeAt = Time.time + 0.35f;
        }

        // Judging happens on any later call once the wait has passed, and only one pull is pending
        // at a time.
        if (pullToJudge > 0f && Time.time >= judgeAt)
        {
            // A pull the gun has not fired on since it began counts as dry.
            if (firedAt >= pullToJudge)
            {
                dryPulls = 0;
            }
            else
            {
                dryPulls++;
            }
            pullToJudge = -1f;
        }

        trigger = on ? 1f : 0f;
    }

    /// <summary>
    /// Where to turn the gun so its barrel lies along dir: whatever the gun's own rotation
    /// is, its barrel ends up along dir, and the roll about the barrel is this bot's own.
    /// </summary>
    private Quaternion GunTurnAlong(Vector3 dir)
    {
        Transform firePoint = gun.firePointTransform;
        Transform root = item.transform;
        Pose firePose = Pose.Of(firePoint);
        Pose rootNow = Pose.Of(root);
        Transform grip = gun.ammoSocket != null ? gun.ammoSocket.transform : gun.triggerGrip.transform;
        Pose gunInRoot = rootNow.Inverse() * firePose;
        Vector3 gunForward = gunInRoot.rotation * Vector3.forward;
        Vector3 gripFromRoot = Quaternion.Inverse(root.rotation) * (grip.position - root.position);
        // Gun up is taken as the direction from grip to barrel, square to the barrel, so the roll
        // follows the gun's own shape; the gun's local up is used when they line up.
        Vector3 up = Vector3.ProjectOnPlane(gunInRoot.position - gripFromRoot, gunForward);
        if (up.sqrMagnitude < 1e-6f)
        {
            up = Vector3.ProjectOnPlane(gunInRoot.rotation * Vector3.up, gunForward);
        }

        Quaternion frameUp = Quaternion.LookRotation(gunForward, up.normalized);
        // The turn first takes the gun's own frame away, then lays the barrel along dir with
        // wobble and the tuned roll.
        return Quaternion.LookRotation(dir.normalized, Vector3.up) * Quaternion.Euler(wobble.y, wobble.x, 0f)
            * Quaternion.Euler(0f, 0f, Tuning.F(LongGun ? "hold.rifle.roll" : "hold.pistol.roll", 0f)) * Quaternion.Inverse(frameUp);
    }

    /// <summary>
    /// Hold the gun on the point with the right hand. Low is the gun down at the brace,
    /// aimed is the gun up where a shot is made, reload is the gun brought in close.
    /// Recorded and learned holds go first; otherwise the pose is built here, eased
    /// toward, and corrected while the other hand supports the gun.
    /// </summary>
    private void Aim(Vector3 point, Transform head, Hold hold)
    {
        Hand hand = RightHand;
        Transform firePoint = gun.firePointTransform;
        BaseController controller = controls.rightController;
        if (hand == null || firePoint == null || controller == null || item == null)
        {
            return;
        }

        bool seated = rig.activeSeat != null;

        // Outside a reload and off a seat, a recorded hold wins, then a learned one.
        if (hold != Hold.Reload && !seated && HoldFromRecording(point, head, hold == Hold.Aimed))
        {
            return;
        }

        if (hold != Hold.Reload && !seated && HoldLearned(point, head, hold == Hold.Aimed))
        {
            return;
        }

        // Aimed with a lock set, the locked aim may take it.
        if (hold == Hold.Aimed && lockSet && Tuning.F("aim.locked", 1f) > 0.5f && AimLocked(point, head))
        {
            return;
        }

        Transform vrRoot = controls.vrRoot;
        Quaternion bodyTurn = Quaternion.Euler(0f, bodyYaw, 0f);
        Transform gunRoot = item.transform;
        if (!supportHeld)
        {
            // Where the hand sits on its controller, measured only while nothing else
            // holds the gun and the hand is near.
            Pose measuredLocal = Pose.Of(controller.transform).Inverse() * Pose.Of(hand.transform);
            // Measured only while the hand is close to its controller, so a hand pulled away by
            // physics does not spoil the offset.
            if (measuredLocal.position.magnitude < Tuning.F("hold.free.near", 0.15f))
            {
                rightOnController = handMeasured ? Pose.Lerp(rightOnController, measuredLocal, 0.08f) : measuredLocal;
                handMeasured = true;
            }
        }

        // The hand's place on the gun is fixed once support begins, so the supporting hand moving
        // the gun does not change it.
        if (!supportHeld || !rightInGunSet)
        {
            rightInGun = Pose.Of(gunRoot).Inverse() * Pose.Of(hand.transform);
            rightInGunSet = true;
        }

        Pose heldHand = rightInGun;
        Pose gunInRoot = Pose.Of(gunRoot).Inverse() * Pose.Of(firePoint);

        Vector3 toPoint = point - firePoint.position;
        if (toPoint.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Vector3 gunForward = gunInRoot.rotation * Vector3.forward;
        Transform grip = gun.ammoSocket != null ? gun.ammoSocket.transform : gun.triggerGrip.transform;
        Vector3 gripLocal = Quaternion.Inverse(gunRoot.rotation) * (grip.position - gunRoot.position);
        Vector3 up = Vector3.ProjectOnPlane(gunInRoot.position - gripLocal, gunForward);
        if (up.sqrMagnitude < 1e-6f)
        {
            up = Vector3.ProjectOnPlane(gunInRoot.rotation * Vector3.up, gunForward);
        }

        Quaternion frameUp = Quaternion.LookRotation(gunForward, up.normalized);
        labGunUp = gunRoot.rotation * up.normalized;
        Quaternion turn = Quaternion.LookRotation(toPoint.normalized, Vector3.up) * Quaternion.Euler(wobble.y, wobble.x, 0f)
            * Quaternion.Euler(0f, 0f, Tuning.F(LongGun ? "hold.rifle.roll" : "hold.pistol.roll", 0f)) * Quaternion.Inverse(frameUp);
        labWantUp = turn * up.normalized;

        bool rifle = LongGun;
        float standingHeight = this.standingHeight;

        // Where the gun sits from the rig root for each hold, raised by the standing height.
        Vector3 fromVrRoot;
        switch (hold)
        {
            case Hold.Low:
                fromVrRoot = rifle ? Tuning.V("hold.rifle.low", new Vector3(0.14f, -0.55f, 0.22f)) : Tuning.V("hold.pistol.low", new Vector3(0.15f, -0.6f, 0.28f));
                break;
            case Hold.Reload:
                fromVrRoot = Tuning.V("hold.reload", new Vector3(0.07f, -0.42f, 0.24f));
                break;
            default:
                fromVrRoot = rifle ? Tuning.V("aim.rifle", new Vector3(0.12f, -0.33f, 0.3f)) : Tuning.V("aim.pistol", new Vector3(0.06f, -0.32f, 0.36f));
                break;
        }

        // The hold offsets are relative to standing height, so the same values fit rigs of
        // different height.
        fromVrRoot.y += standingHeight;
        Vector3 spot = vrRoot.TransformPoint(fromVrRoot);
        // The gun root is placed so the held hand's point lands on the spot.
        Pose wantInRig = new Pose(spot - turn * heldHand.position, turn);

        // Eased toward where the gun is meant to be, faster once ready; not while a
        // supported gun is settling.
        float hold_ = Mathf.Clamp01(Time.deltaTime * (step == Step.Ready ? Tuning.F("hold.ease", 6f)
            : Tuning.F("hold.ease.getting", 3f)));
        // While a supported gun settles, the goal is frozen so the two hands do not chase a moving
        // target.
        if (!supportHeld || step != Step.Settle || !gunWantSet)
        {
            gunWant = gunWantSet ? Pose.Lerp(gunWant, wantInRig, hold_) : wantInRig;
        }

        gunWantSet = true;

        Pose gunWantTarget = gunWant * heldHand;

        // While supported, the goal is corrected toward where the gun really is, once it
        // is steady, not just fired, and not too far turned off it.
        if (supportHeld)
        {
            // Correcting only when steady, not right after a shot, and within a set angle keeps
            // recoil and bad grabs out of the built-up fix.
            if (GunSteady() && Time.time - firedAt > Tuning.F("hold.fix.afterShot", 0.4f)
                && Quaternion.Angle(gunWant.rotation, gunRoot.rotation) < Tuning.F("hold.fix.within", 35f))
            {
                Correct(ref rightFix, gunWant, gunRoot);
            }
        }
        else
        {
            rightFix = Pose.identity;
        }

        // The hand's place on its controller: the free-hand measure while supported, if
        // there is one.
        Pose gripMine = supportHeld && freeRightSet ? freeRight : rightOnController;

        Pose fixedWant = new Pose(gunWantTarget.position + rightFix.position, rightFix.rotation * gunWantTarget.rotation);
        // The controller must sit where the hand on it would reach the wanted pose.
        Pose handWant = fixedWant * gripMine.Inverse();

        // The hand is placed relative to the rig root, with the body's turn taken off.
        handOverride = true;
        handAt = vrRoot.InverseTransformPoint(handWant.position);
        // The body's yaw is removed because the hand is set relative to the turned rig.
        handTurn = Quaternion.Inverse(bodyTurn) * handWant.rotation;

        playHeight = standingHeight * 0.985f;
        Vector3 toPointVr = Quaternion.Inverse(bodyTurn) * (point - head.position);
        if (hold == Hold.Reload)
        {
            playPitch = 28f;
            playYaw = 6f;
        }
        else
        {
            playPitch = Mathf.Clamp(-Mathf.Atan2(toPointVr.y, Mathf.Max(new Vector2(toPointVr.x, toPointVr.z).magnitude, 0.1f)) * Mathf.Rad2Deg, -50f, 60f);
            // Yaw is clamped between -50 degrees and 50 degrees.
            playYaw = Mathf.Clamp(Mathf.Atan2(toPointVr.x, toPointVr.z) * Mathf.Rad2Deg, -50f, 50f);
        }
    }

    /// <summary>
    /// Where each hand sits on its controller while it holds nothing, eased in over
    /// frames. A hand with something attached stays unmeasured.
    /// </summary>
    private void MeasureFreeHands()
    {
        Hand hand = RightHand;
        BaseController controller = controls.rightController;
        MeasureFreeLeft();
        if (hand == null || controller == null || hand.m_CurrentAttachedGO != null)
        {
            return;
        }

        Pose local = Pose.Of(controller.transform).Inverse() * Pose.Of(hand.transform);
        // Eased at 5% a frame so one odd frame barely moves the measure.
        freeRight = freeRightSet ? Pose.Lerp(freeRight, local, 0.05f) : local;
        freeRightSet = true;
    }

    /// <summary>The left hand's half of MeasureFreeHands.</summary>
    private void MeasureFreeLeft()
    {
        Hand hand = LeftHand;
        BaseController controller = controls.leftController;
        if (hand == null || controller == null || hand.m_CurrentAttachedGO != null)
        {
            return;
        }

        Pose local = Pose.Of(controller.transform).Inverse() * Pose.Of(hand.transform);
        freeLeft = freeLeftSet ? Pose.Lerp(freeLeft, local, 0.05f) : local;
        freeLeftSet = true;
    }

    /// <summary>
    /// Builds up a correction from the gap between the wanted pose and where the
    /// transform really is: slowly, and within a limit on distance and on angle.
    /// </summary>
    private static void Correct(ref Pose fix, Pose want, Transform hand)
    {
        float amount = Mathf.Clamp01(Time.deltaTime * Tuning.F("hold.fix.rate", 1.5f));
        float most = Tuning.F("hold.fix.most", 0.5f);
        fix.position = Vector3.ClampMagnitude(fix.position + (want.position - hand.position) * amount, most);

        // Each call moves the fix a fraction of the remaining gap, so the fix builds up over
        // frames.
        Quaternion step = want.rotation * Quaternion.Inverse(hand.rotation);
        fix.rotation = Quaternion.Slerp(Quaternion.identity, step, amount) * fix.rotation;
        float degrees = Quaternion.Angle(Quaternion.identity, fix.rotation);
        float most2 = Tuning.F("hold.fix.degrees", 120f);
        if (degrees > most2)
        {
            // The fix is scaled back onto the limit angle, not thrown away.
            fix.rotation = Quaternion.Slerp(Quaternion.identity, fix.rotation, most2 / degrees);
        }
    }

    /// <summary>Change the step, logged, with the time spent in the step before it.</summary>
    private void NextStep(Step next)
    {
        Lab.Event("hold: " + step + " -> " + next + " after " + (Time.time - stepAt).ToString("0.00") + " s");
        step = next;
        stepAt = Time.time;
        // The reach correction belongs to one step and starts over on each change.
        reachFix = Vector3.zero;
        if (next == Step.Reach && controls.leftController != null)
        {
            // The left controller's pose at the start of a reach is kept as where that reach
            // begins.
            leftStart = Pose.Of(controls.leftController.transform);
        }
    }

    /// <summary>
    /// Where the left hand should be on the gun while grabbing, and how that was found.
    /// </summary>
    private Pose FrontHandTarget(Hand left, out string how)
    {
        // A hand learned for this grip, yours or its mirror, goes first.
        if (GripBook.HandOn(support, true, out Pose learnedLeft, out bool mirrored))
        {
            how = mirrored ? "the mirror of your hand" : "your hand on it";
            return learnedLeft;
        }

        Pose own = HandOnGrip(support, left);
        how = "the grip gives it";

        // With a lock and a measured left hand, the way you hold this gun with two
        // hands is carried over; its position is only taken when it lands near the
        // grip's own point.
        if (!lockSet || !leftMeasured || item == null || Tuning.F("front.yours", 1f) < 0.5f)
        {
            return own;
        }

        GunMoves.Hold yours = GunMoves.Held(GunKey, true, true, 15)
            ?? GunMoves.Held(GunKey, true, false, 15);
        if (yours == null || yours.left == null || yours.right == null)
        {
            return own;
        }

        Pose plankRight = GunMoves.U(yours.right, Pose.identity);
        Pose plankLeft = GunMoves.U(yours.left, Pose.identity);
        // Your two-handed grip, right to left, is carried onto this rig's right hand on the gun
        // and its left hand on its controller.
        Pose mine = gunInController.Inverse() * plankRight.Inverse() * plankLeft * leftOnController;
        Pose atHand = Pose.Of(item.transform) * mine;
        how = "you hold it";
        // A far-off position falls back to the grip's point, while the rotation is always taken
        // from your hold.
        return new Pose((atHand.position - own.position).magnitude < Tuning.F("front.yours.near", 0.12f) ? atHand.position : own.position, atHand.rotation);
    }

}
