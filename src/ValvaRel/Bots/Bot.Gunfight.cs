using UnityEngine;
using Il2CppSLZ.Marrow;
using System;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        // One think of the shooting play: keeps the gun loaded and working, moves and
        // aims at the target, and fires once the aim is on it and the line is clear.
        // False when the play ends here.

        bool Shoot(Transform you, Transform head, float dt)
        {
            if (gun == null || !Holding() || head == null)
            {
                try
                {
                    Hand mine = RightHand;
                    Lab.Event("gun: out of its hand (" +
                        (gun == null ? "no gun" : head == null ? "no head" :
                            "its hand holds " + (mine != null && mine.m_CurrentAttachedGO != null
                                ? mine.m_CurrentAttachedGO.name : "nothing")) +
                        ", hands on the grip " + (grip != null && grip.attachedHands != null
                            ? grip.attachedHands.Count : -1) +
                        ", step " + step + (Reloading ? ", reloading " + reload : "") + ")");
                }
                catch (Exception) { }
                return EndPlay();
            }
            if (Time.time > shootUntil)
            {
                Lab.Event("gun: done shooting (its time is up), put down");
                Next(Play.Drop);
                return true;
            }
            Transform barrel = gun.firePointTransform;
            if (barrel == null) return EndPlay();
            // Under the brain, a bot on the move with nobody in sight, or settled in
            // cover, tops up a gun that is running low.
            bool needsHands = mode == Mode.Brain;
            bool walking = goal == Goal.Explore || goal == Goal.Follow ||
                goal == Goal.ArmUp || goal == Goal.Investigate || goal == Goal.Guard;
            bool sheltering = goal == Goal.TakeCover && coverReachedAt > 0f;
            bool resupply = needsHands && ((walking && nearestSeen.transform == null &&
                AmmoFraction() < ReloadBelow) || (sheltering &&
                AmmoFraction() < 0.6f));
            // Wanting to fire for two seconds without a shot going off means the gun
            // needs loading.
            bool wantedFire = wantedFireSince > 0f &&
                Time.time - wantedFireSince > 2f && Time.time - firedAt > 2f;
            if (magless.Contains(gun.Pointer)) { wantedFire = resupply = false; }
            // Just reloaded, so the gun is known good now.
            if (Time.time - reloadedAt < Tuning.F("reload.rest", 6f)) { wantedFire = resupply = false; }
            // After a load, wait for it to settle and check that it took.
            bool empty = false;
            try { empty = !gun.HasMagazine(); } catch (Exception) { }
            if (!empty) noMagSince = Time.time;
            // During the settle window a load is polled every think. A good load ends the window
            // early, and until then the trigger stays released and the dry-pull and want-fire
            // counts are held at zero, so nothing judges the gun mid-load.
            if (!Reloading && Time.time < loadSettleUntil)
            {
                if (SettleLoad())
                {
                    loadSettleUntil = 0f;
                    loadFails = 0;
                    NoPushOnItself(gun.transform, true);
                }
                else
                {
                    Pull(false);
                    noMagSince = Time.time;
                    dryPulls = 0;
                    wantedFireSince = -1f;
                    return true;
                }
            }
            else if (!Reloading && loadSettleUntil > 0f)
            {
                loadSettleUntil = 0f;
                if (!SettleLoad())
                {
                    loadFails++;
                    // A second failed load in a row moves the gun to the magless set. The count
                    // resets on any good load.
                    if (loadFails >= 2)
                    {
                        // Loaded twice and still empty: from now on this gun is treated
                        // as one without a magazine, its chamber fed directly.
                        loadFails = 0;
                        magless.Add(gun.Pointer);
                        Lab.Event("gun: no magazine to be had for the " + gun.name +
                            ": its rounds go straight into its chamber");
                    }
                    else
                    {
                        // Still empty once: a magazine goes straight into the gun and
                        // the load settles again.
                        Lab.Event("gun: the " + gun.name + " is still empty after loading: " +
                            "a magazine put straight into it");
                        DirectLoad();
                        // The retry window is the usual settle time plus half a second, for
                        // example 1.5 + 0.5 = 2 s.
                        loadSettleUntil = Time.time + Tuning.F("gun.settle", 1.5f) + 0.5f;
                        return true;
                    }
                }
                else
                {
                    loadFails = 0;
                }
            }
            // A gun without a magazine: each pull chambers a round and fires it by hand.
            if (!Reloading && magless.Contains(gun.Pointer))
            {
                // rate is seconds per round, with the rate floored at one round per second. For
                // example, 10 rounds/s gives 0.1 s.
                float rate = 1f / Mathf.Max(1f, gun.roundsPerSecond);
                // Only with the trigger held and the last shot at least one round's
                // time ago.
                if (trigger > 0.5f && Time.time - triggerSince > 0.1f &&
                    Time.time - firedAt > rate && Time.time - forcedAt > Mathf.Max(0.12f, rate))
                {
                    // A fresh pull, or any pull on an automatic gun.
                    if (firedAt < triggerSince ||
                        gun.fireMode == Gun.FireMode.AUTOMATIC)
                    {
                        forcedAt = Time.time;
                        FeedPouch(gun);
                        try
                        {
                            gun.chamberedCartridge = gun.defaultCartridge;
                            gun.cartridgeState = Gun.CartridgeStates.UNSPENT;
                            gun.isCharged = true;
                            gun.Fire();
                        }
                        catch (Exception) { }
                        // forcedDry counts forced shots until firedAt moves past forcedSeen,
                        // meaning a shot actually went off.
                        forcedDry++;
                    }
                }
                // A shot that went off clears the count.
                if (firedAt > forcedSeen) { forcedSeen = firedAt; forcedDry = 0; }
                dryPulls = 0;
                // After eight forced shots without a real shot, the gun is noted in wontLoad with
                // the time and dropped.
                if (forcedDry >= 8)
                {
                    // Eight forced shots without one going off: this gun will not fire,
                    // so it is put down for another.
                    forcedDry = 0;
                    magless.Remove(gun.Pointer);
                    wontLoad[gun.Pointer] = Time.time;
                    Lab.Event("gun: the " + gun.name + " will not fire, putting it down for another");
                    Next(Play.Drop);
                    return true;
                }
                Chamber();
                noMagSince = Time.time;
            }
            WatchBolt();
            // Pulls that don't fire on a gun that is loaded mean something is stuck.
            if (!Reloading && dryPulls >= 2 && LoadedButSilent() && Unstick())
            {
                dryPulls = 0;
            }
            // Reload when empty, after dry pulls, to top up, when fire is wanted but
            // doesn't come, or without a magazine for over a second; otherwise rack the
            // gun when it needs it.
            if (!Reloading)
            {
                // The magazine must be out for over 1.2 s before a reload starts, which gives a
                // brief swap time to finish. noMagSince is pushed forward on every think that has
                // one.
                if (Empty() || dryPulls >= 3 || resupply || wantedFire ||
                    Time.time - noMagSince > 1.2f)
                {
                    StartReload(false);
                }
                else if (NeedsRacking())
                {
                    StartReload(true);
                }
            }

            // While reloading, the trigger stays released and the think always ends here, so no
            // aiming or firing overlaps a reload.
            if (Reloading)
            {
                Pull(false);
                ReloadStep(head);
                // While reloading, a brain bot takes cover when it can.
                if (!needsHands || !CoverWhileReloading(dt))
                {
                    // Retreating: it keeps going while the hands are busy.
                    if (needsHands && goal == Goal.Retreat && hasGoalPlace)
                    {
                        if (!nav.HasGoal) nav.SetGoal(goalPlace);
                        if (Travel(MotionLibrary.RunPush, 1f, dt)) hasGoalPlace = false;
                    }
                    else
                    {
                        // Otherwise it steps and crouches against a foe with a gun, or
                        // stands still.
                        Targets.Target foe;
                        if (needsHands && GunThreat(out foe) && Tuning.F("fight.reload.move", 1f) > 0.5f)
                        {
                            Vector2 side = Footwork(head, foe, dt) * 0.6f;
                            PlanCrouch(head, foe, side);
                            walk = Vector2.ClampMagnitude(side, crouchPlan ? MotionLibrary.WalkPush * 0.4f : MotionLibrary.WalkPush);
                            Ducking(dt);
                        }
                        else walk = Vector2.zero;
                    }
                }
                return true;
            }
            HoldSupport();

            // Not at the ready step yet: finger off the trigger, standing still, the gun
            // held out in front.
            if (step != Step.Ready)
            {
                Pull(false);
                walk = Vector2.zero;
                // A learned hold points far ahead; otherwise low and near.
                bool learned = (step == Step.Reach || step == Step.Settle) &&
                    LearnedHold(true) != null;
                Vector3 stance = learned
                    ? head.position + Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(0f, -0.3f, 5f)
                    : head.position + Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(0f, -1.3f, 2.5f);
                Aim(stance, head, learned ? Hold.Aimed : Hold.Low);
                labAimError = -1f;
                return true;
            }

            // A dead target, or a prop shot enough, is done with: a short pause with the
            // gun still on where it was.
            if (target.transform != null)
            {
                // A prop counts as finished after four shots. A living target is dropped only when
                // Targets.Alive says it is dead.
                if (!Targets.Alive(target) || (target.prop != null && shotsAtTarget >= 4))
                {
                    Targets.Shot(target);
                    target = default;
                    doneWithTargetAt = Time.time;
                    Pull(false);
                }
            }
            // For 0.6 s after a target is done, the bot holds still on the last point rather than
            // snapping to the next one.
            if (Time.time - doneWithTargetAt < 0.6f)
            {
                walk = Vector2.zero;
                Pull(false);
                Aim(lastAimPoint != Vector3.zero ? lastAimPoint : Lookout(head),
                    head, Hold.Aimed);
                return true;
            }

            // A brain bot takes the brain's target, except in practice; others pick
            // their own.
            if (needsHands && goal != Goal.Practice) FollowBrainsTarget();
            else PickOwnTarget(head);
            // The target-picking calls can change the play or lose the gun, so the play is checked
            // again before going on.
            if (play != Play.Shoot || gun == null) return false;

            // No target, or on the way to cover: finger off the trigger, the gun on the
            // last point or a lookout, and moving on.
            bool hiding = needsHands && (goal == Goal.Retreat ||
                (goal == Goal.TakeCover && coverReachedAt < 0f)) && hasGoalPlace;
            if (target.transform == null || hiding)
            {
                Pull(false);
                bool holdFire = Time.time - lastTargetAt < Tuning.F("fire.ready", 3f) &&
                    lastAimPoint != Vector3.zero && !hiding;
                Aim(holdFire ? lastAimPoint : Lookout(head), head,
                    holdFire ? Hold.Aimed : Hold.Low);
                labAimError = -1f;
                if (needsHands)
                {
                    if (goal == Goal.Follow) Follow(you, head, dt);
                    // Going to its goal place, and arriving once there or stuck.
                    else if (hasGoalPlace)
                    {
                        if (!nav.HasGoal) nav.SetGoal(goalPlace);
                        // Running to cover, or to a far goal while on the fight's goals.
                        running = goal == Goal.Retreat || goal == Goal.TakeCover ||
                            ((goal == Goal.Investigate || goal == Goal.ArmUp ||
                              goal == Goal.Guard || goal == Goal.Fight) &&
                             nav.HasGoal && Flat(nav.Goal - Feet).magnitude > 6f);
                        // A nav that has been stuck three times counts as arrived, so a blocked
                        // goal cannot hold the bot forever.
                        if (Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush * 0.85f,
                                1f, dt) || nav.StuckCount >= 3) Arrived();
                    }
                    else
                    {
                        walk = Vector2.zero;
                        if (Time.time < lookUntil || (goal == Goal.Guard && PlayerWatch.Fighting))
                            Face(Lookout(head), dt, 120f);
                    }
                }
                else
                {
                    if (!nav.HasGoal && Navigator.RandomPlace(Feet, 3f, 10f, out Vector3 spot))
                        nav.SetGoal(spot);
                    if (nav.HasGoal &&
                        (Travel(MotionLibrary.WalkPush * 0.8f, 0.8f, dt) || nav.StuckCount >= 3))
                        nav.Clear();
                }
                return true;
            }
            nav.Clear();

            // Fighting: it picks a side, keeps its distance from it, and shoots once its
            // reaction time is up and its gun is steadied on it.
            Vector3 point = TargetPoint() + AimSpot(head.position);
            float distance = Flat(point - head.position).magnitude;
            // Brain bots keep the learned fight distance; others keep 8 m. Either is scaled by
            // personality, and for hostiles by the team order.
            float keep = (needsHands ? Knowledge.FightDistance : 8f) * personality.distance;
            int keepOrder = 0;
            bool noRoom = false;
            if (needsHands && target.hostile)
            {
                keep *= TeamKeep(out keepOrder);
            }
            // move.y is forwards, move.x to the side.
            Vector2 move = Vector2.zero;
            if (target.hostile)
            {
                // Giving ground when too close, or when the foe presses in.
                float giveIn = Knowledge.Style.Mean(Knowledge.Style.giveGround, 0.6f);
                // "Presses in" means the foe's speed towards this bot is above 1 m/s.
                bool theirs = Vector3.Dot(Tactics.Velocity(target),
                    (head.position - point).normalized) > 1f;
                // It backs off inside keep − 2.5 m, but never starts until under 3 m at the least.
                if (distance < Mathf.Max(3f, keep - 2.5f) ||
                    (theirs && distance < keep && giveIn > 0.4f))
                {
                    // A negative team order falls back at a run, the others at a walk.
                    move.y = -Mathf.Clamp01((keep - distance) / 3f + 0.3f) *
                        (keepOrder < 0
                            ? MotionLibrary.RunPush * Tuning.F("team.fall.run", 0.85f)
                            : MotionLibrary.WalkPush);
                    // A fall back only goes where there is room to stand after it.
                    // When there isn't, it gives up backing off and steps to the side.
                    Vector3 backward = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.back;
                    noRoom = !Tactics.RoomBehind(head.position - Vector3.up * 0.5f, backward);
                    // When there is no room behind, a random side step is held for 0.8 s instead
                    // of backing into a wall.
                    if (noRoom)
                    {
                        move.y = 0f;
                        if (Time.time > sidestepUntil)
                        {
                            sidestep = new Vector2((UnityEngine.Random.value < 0.5f ? -1f : 1f), 0f)
                                * MotionLibrary.WalkPush;
                            sidestepUntil = Time.time + 0.8f;
                        }
                    }
                }
                // Later in the team order: closing up when a little too far off.
                else if (keepOrder > 0 && distance > keep + 1f && distance <= keep + 6f)
                    move.y = MotionLibrary.WalkPush;
                // Far off: walking in, or running when very far.
                else if (distance > keep + 6f) move.y = distance > keep + 10f ? MotionLibrary.RunPush : MotionLibrary.WalkPush;
            }
            // Moving on a foe that can turn and shoot back: always in motion, around cover.
            bool canFight = needsHands && target.hostile && ShootsBack(target) &&
                Tuning.F("fight.move", 1f) > 0.5f;
            bool inCover = false;
            if (canFight)
            {
                // At the front of a team and too close: footwork only, no cover step.
                bool frontRank = keepOrder < 0 && distance < keep - 2.5f;
                // A cover step returning true supplies its own move, so footwork is skipped.
                if (frontRank || !CoverStep(head, point, ref move, ref inCover, dt))
                {
                    float away = move.y;
                    move += Footwork(head, target, dt);
                    // Side to side doesn't get to override a retreat already chosen.
                    if (frontRank) move.y = Mathf.Min(move.y, away);
                    if (!frontRank) PlanCrouch(head, target, move);
                    else crouchPlan = false;
                    // Slow while crouched.
                    if (crouchPlan) move = Vector2.ClampMagnitude(move, MotionLibrary.WalkPush * 0.4f);
                    running = move.magnitude > MotionLibrary.WalkPush + 0.05f;
                }
                Ducking(dt);
            }
            else
            {
                // Against a foe that doesn't shoot back: now and then a short sidestep.
                float eagerness = Mathf.Lerp(0.25f, 1.6f,
                    Knowledge.Style.Mean(Knowledge.Style.strafe, 0.25f));
                if (Time.time > sidestepUntil + 1.5f && UnityEngine.Random.value < dt * eagerness)
                {
                    sidestep = new Vector2((UnityEngine.Random.value < 0.5f ? -1f : 1f), 0f)
                        * MotionLibrary.WalkPush * 0.7f;
                    sidestepUntil = Time.time + UnityEngine.Random.Range(0.4f, 0.9f);
                }
                if (Time.time < sidestepUntil) move += sidestep;
            }
            // running is set again here because the cover step and the no-fight branch change move
            // too.
            running = move.magnitude > MotionLibrary.WalkPush + 0.05f;
            walk = Vector2.ClampMagnitude(move, 1f);
            // At most every three seconds, a note of the team spacing.
            if (needsHands && Time.time - teamSaidAt > 3f)
            {
                teamSaidAt = Time.time;
                Lab.Event("team: odds " + keepOrder + ", keeps " +
                    keep.ToString("0.0") + " m, is " + distance.ToString("0.0") + " m off, moving " +
                    move.y.ToString("0.00") + " ahead" +
                    (running ? ", running" : "") + (noRoom ? ", no room behind" : "") + (inCover ? ", in cover" : ""));
            }
            Face(point, dt, 260f);

            // Held onto a gun rather than posed at with it: the arms move under it,
            // more with a poor aim.
            wobble = new Vector2(Mathf.PerlinNoise(Time.time * 0.7f, 3.1f) - 0.5f,
                Mathf.PerlinNoise(5.7f, Time.time * 0.7f) - 0.5f) *
                Mathf.Lerp(Tuning.F("aim.shake.poor", 3.4f), Tuning.F("aim.shake.good", 0.9f), personality.aim);

            lastAimPoint = point;
            lastTargetAt = Time.time;
            Aim(point, head, Hold.Aimed);

            Vector3 ray = (point - barrel.position).normalized;
            float offLine = Vector3.Angle(barrel.forward, ray);
            labAimError = offLine;
            // Never firing across the player: near the player only at a hostile, with
            // the player out of the line.
            bool onPlayer = Targets.NearPlayer(point, 1.2f);
            // Only a player target is always clear. Enemy bots skip the player checks. Friendly
            // bots need the player out of a 1 m line, or, for an aim point within 1.2 m of the
            // player, a hostile target, a line clear of the player and the player out of a tighter
            // 0.5 m line.
            bool clear = target.player ||
                (enemy || (onPlayer
                    ? (target.hostile && Targets.ClearOfPlayer(barrel.position, point) &&
                       !Targets.PlayerInLine(barrel.position, barrel.forward, 0.5f))
                    : !Targets.PlayerInLine(barrel.position, barrel.forward, 1f)));
            // The cone its skill allows at this range.
            float cone = Mathf.Atan2(Skill[1],
                Mathf.Max(1f, (point - barrel.position).magnitude)) * Mathf.Rad2Deg;
            // The allowed error is the smaller of Skill[0] and the range cone, but never below 0.8
            // degrees, so a far target cannot shrink the cone to nothing.
            bool onTarget = Time.time - targetSince > reaction &&
                offLine < Mathf.Max(0.8f, Mathf.Min(Skill[0], cone));
            shotRange = (point - barrel.position).magnitude;
            // Not while stepping in cover.
            onTarget = onTarget && !inCover;
            Fire(onTarget && clear);

            // Losing: a hostile with no clear shot at it, or one so close that the aim
            // line is off it.
            bool onGun = target.hostile && (point - head.position).magnitude <
                Tuning.F("assist.close", 2.3f);
            bool losing = target.hostile && (!clear ||
                (onGun && offLine > Tuning.F("assist.close.off", 20f)));
            if (losing)
            {
                // Out of reach of the hands: a step aside for another line.
                if (!onPlayer && (point - head.position).magnitude >=
                        Tuning.F("assist.within", 14f) && Time.time > sidestepUntil + 0.5f)
                {
                    sidestep = new Vector2((UnityEngine.Random.value < 0.5f ? -1f : 1f), 0f) *
                        MotionLibrary.WalkPush;
                    sidestepUntil = Time.time + 1.2f;
                }
                // Losing for long enough with the foe within reach: the gun goes away
                // and the hands take over.
                if (unsafeSince < 0f) unsafeSince = Time.time;
                // The hands take over only after losing has lasted its set time and the foe is
                // within 14 m. Further off, losing only brings the sidestep above.
                if (Time.time - unsafeSince > Tuning.F("assist.after", 1.5f) &&
                    (point - head.position).magnitude < Tuning.F("assist.within", 14f))
                {
                    unsafeSince = -1f;
                    assistUntil = Time.time + Tuning.F("assist.for", 7f);
                    assistBegan = assistSawAt = Time.time;
                    Lab.Event("assist: no safe shot at what is on you, in with its hands");
                    Stow();
                    return false;
                }
            }
            else unsafeSince = -1f;

            // wantedFireSince marks when fire was first wanted. It restarts while shots are going
            // off within 0.2 s and clears once the aim or the line is lost, so the two-second
            // check only counts wanting without firing.
            if ((onTarget && clear) && wantedFireSince < 0f) wantedFireSince = Time.time;
            else if (!(onTarget && clear) || Time.time - firedAt < 0.2f)
                wantedFireSince = (onTarget && clear) ? Time.time : -1f;
            if (onTarget && clear) { engaged = target; engagedAt = Time.time; }
            return true;
        }

        // Whether a foe can shoot back: a player with a gun, or a living bot holding one.
        static bool ShootsBack(Targets.Target t)
        {
            if (t.transform == null) return false;
            if (t.player) return Targets.MuzzleOf(t.transform) != null;
            return t.bot != null && !t.bot.dead && t.bot.gun != null && t.bot.Holding();
        }

        // Where a shooter's rounds leave from, whatever it is: a player's gun or a bot's.
        static Transform MuzzleOf(Targets.Target t)
        {
            if (t.player) return Targets.MuzzleOf(t.transform);
            return t.bot != null && t.bot.gun != null ? t.bot.gun.firePointTransform : null;
        }

        // The foe with a gun to get out of the way of: the most dangerous one first,
        // then the nearest seen, then the target.
        bool GunThreat(out Targets.Target shooter)
        {
            shooter = default;
            if (ShootsBack(mostDangerous)) shooter = mostDangerous;
            else if (ShootsBack(nearestSeen)) shooter = nearestSeen;
            else if (ShootsBack(target)) shooter = target;
            return shooter.transform != null;
        }

        // Ducking for a while, to a depth of its own.
        void Duck(float seconds)
        {
            duckUntil = Time.time + seconds;
            duckDepth = -UnityEngine.Random.Range(Tuning.F("fight.duck.least", 0.45f),
                Tuning.F("fight.duck.most", 0.85f));
        }

        // Whether to crouch against a foe: looked at every 0.4 s, and a choice held for
        // a few seconds unless something calls for changing it early.
        void PlanCrouch(Transform head, Targets.Target foe, Vector2 move)
        {
            crouchPlannedAt = Time.time;
            if (head == null || foe.transform == null || Tuning.F("fight.crouch.on", 1f) < 0.5f)
            {
                crouchPlan = false;
                duckUntil = 0f;
                return;
            }
            if (Time.time >= crouchLookAt)
            {
                crouchLookAt = Time.time + 0.4f;
                // The crouch depth scales with the bot's height.
                float Reach = Mathf.Clamp(standingHeight / 1.6f, 0.5f, 2f);
                Vector3 stood = Feet;
                Vector3 eyes = stood + Vector3.up * standingHeight;
                Vector3 low = stood + Vector3.up * (standingHeight -
                    Tuning.F("fight.crouch.drop", 0.55f) * Reach);
                Vector3 point = foe.Point;
                // Whether the foe can be seen standing, and crouched.
                bool better = Targets.InSight(eyes, point, foe.transform, rig);
                bool would = Targets.InSight(low, point, foe.transform, rig);
                float away = (point - eyes).magnitude;
                bool moving = move.magnitude > MotionLibrary.WalkPush * 0.75f;
                bool since = UnityEngine.Time.time - hurtAt < 1.5f;
                // Cover that hides it crouched but not standing.
                bool steep = better && !would;
                string why;
                bool down;
                if (moving) { down = false; why = "running"; }
                else if (Reloading || since)
                {
                    // Reloading or just hit: down behind cover, or when the foe is far.
                    down = steep || away > Tuning.F("fight.crouch.open", 8f);
                    why = Reloading ? "reloading" : "hit";
                }
                // Crouched it couldn't see the foe: stays up.
                else if (!would) { down = false; why = "seeing over"; }
                else
                {
                    // Otherwise now and then for a steadier shot: more often far off and
                    // for a calm bot, and only when nearly still.
                    float chance = Mathf.InverseLerp(6f, 22f, away) *
                        Tuning.F("fight.crouch.like", 0.8f) *
                        Mathf.Lerp(0.6f, 1.3f, personality.calm / 1.8f);
                    down = move.magnitude < MotionLibrary.WalkPush * 0.5f &&
                        UnityEngine.Random.value < chance;
                    why = "a steadier shot";
                }
                // Changed early: up when moving just after a dodge or when crouching would
                // hide the foe; down when reloading or hit, once the last change has held
                // a moment.
                bool dodging = Time.time - dodgedAt < 0.6f;
                // setHold stands up early when moving just after a dodge, or when crouching would
                // lose sight of the foe.
                bool setHold = crouchPlan && !down &&
                    ((moving && dodging) || !would);
                // Despite its name, standUp lets the bot go down early when reloading or hit, once
                // the last change has held 0.8 s.
                bool standUp = !crouchPlan && down && (Reloading || since) &&
                    Time.time - crouchPlannedSince > 0.8f;
                // Otherwise a choice can only change after its randomly drawn hold time has run
                // out.
                if (down != crouchPlan && (Time.time >= crouchPlanUntil || setHold || standUp))
                {
                    crouchPlan = down;
                    crouchPlannedSince = Time.time;
                    crouchPlanUntil = Time.time + (down
                        ? UnityEngine.Random.Range(2.5f, 5f)
                        : UnityEngine.Random.Range(2f, 4.5f));
                    // Going down: a depth of its own, and the footwork stops for the crouch.
                    if (down)
                    {
                        duckDepth = -UnityEngine.Random.Range(0.5f, 0.8f);
                        footMove = Vector2.zero;
                        footUntil = crouchPlanUntil;
                    }
                    Lab.Event("crouch: " + (down ? "down" : "up") + " (" + why +
                        (steep ? ", behind something" : "") +
                        ", " + away.ToString("0") + " m off)");
                }
            }
            // duckUntil is renewed 0.5 s ahead on every call, so the crouch fades once PlanCrouch
            // stops being called.
            duckUntil = crouchPlan ? Time.time + 0.5f : 0f;
        }

        void Ducking(float dt)
        {
            // The depth eases at 2.2 units/s, so a 0.8 drop takes about 0.36 s.
            duckNow = UnityEngine.Mathf.MoveTowards(
                duckNow, (Time.time < duckUntil) ? duckDepth : 0f, dt * 2.2f);
            // Past −0.02 it takes over the crouch, and it is flagged so the crouch can be reset.
            if (duckNow < -0.02f) { crouching = true; crouch = duckNow; feet = 0f; crouchReset = true; }
        }

        // The fight's footwork: a dodge away from a gun pointed at it or after a hit,
        // otherwise a kind of step picked by this bot's own likings, each held a while.
        // Turned round, or held still, where there's no room to step.
        Vector2 Footwork(Transform head, Targets.Target shooter, float dt)
        {
            // The step likings are drawn once per bot. Standing still, index 5, is weighted down.
            if (footLikes == null)
            {
                footLikes = new float[6];
                for (int i = 0; i < footLikes.Length; i++)
                    footLikes[i] = UnityEngine.Random.Range(0.25f, 1.6f);
                footLikes[5] *= Tuning.F("fight.still", 0.35f);
                // A pace and a step length of this bot's own.
                footPace = UnityEngine.Random.Range(0.75f, 1f);
                footLong = UnityEngine.Random.Range(0.7f, 1.5f);
                footSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                footUntil = Time.time + UnityEngine.Random.Range(0f, 0.6f);
            }
            Vector3 chest = head.position - Vector3.up * 0.4f;
            bool shot = Time.time - hurtAt < 0.35f;
            Vector3 missBy;
            bool aimed = Tactics.InLineOf(MuzzleOf(shooter), chest,
                Tuning.F("fight.dodge.wide", 0.55f), out missBy);
            if ((aimed || shot) && Time.time - dodgedAt > Tuning.F("fight.dodge.every", 0.8f))
            {
                dodgedAt = Time.time;
                if (aimed)
                {
                    // Into whichever side the foe's gun isn't pointed at, read off its own
                    // axis rather than left to chance.
                    Vector3 wideBy = Quaternion.Euler(0f, -bodyYaw, 0f) * missBy;
                    // A dodge goes to the side the shot misses by, when the miss is wider than
                    // 0.15 m; otherwise it flips.
                    footSide = Mathf.Abs(wideBy.x) > 0.15f ? Mathf.Sign(wideBy.x) : -footSide;
                }
                else footSide = -footSide;
                footMove = new Vector2(footSide, UnityEngine.Random.Range(-0.35f, 0.2f)).normalized *
                    MotionLibrary.RunPush;
                footUntil = Time.time + UnityEngine.Random.Range(0.5f, 0.9f);
            }
            else if (Time.time > footUntil)
            {
                // A weighted pick over the kinds of step; standing still isn't picked
                // twice in a row.
                float total = 0f;
                for (int i = 0; i < footLikes.Length; i++)
                    total += (i == 5 && footMove == Vector2.zero) ? 0f : footLikes[i];
                float pick = UnityEngine.Random.value * total;
                int kind = 0;
                for (int i = 0; i < footLikes.Length; i++)
                {
                    float like = (i == 5 && footMove == Vector2.zero) ? 0f : footLikes[i];
                    if (pick < like) { kind = i; break; }
                    pick -= like;
                }
                // Most of the time a friend beside it sets the side away from them.
                if (FriendBeside(chest, out float deconflict) && UnityEngine.Random.value < 0.8f)
                    footSide = -deconflict;
                else if (UnityEngine.Random.value < 0.5f) footSide = -footSide;

                float pace = Mathf.Lerp(MotionLibrary.WalkPush, MotionLibrary.RunPush,
                    UnityEngine.Random.Range(0.5f, 1f)) * footPace;
                float long_ = UnityEngine.Random.Range(0.6f, 1.4f) * footLong;
                switch (kind)
                {
                    case 0: // to the side
                        footMove = new Vector2(footSide, UnityEngine.Random.Range(-0.2f, 0.2f)).normalized *
                            pace;
                        break;
                    case 1: // to the side and forward
                        footMove = new Vector2(footSide, UnityEngine.Random.Range(0.5f, 1f)).normalized *
                            pace;
                        break;
                    case 2: // backing off
                        footMove = new Vector2(footSide, -UnityEngine.Random.Range(0.5f, 1f)).normalized *
                            pace;
                        break;
                    case 3: // a longer run to the side
                        footMove = new Vector2(footSide, UnityEngine.Random.Range(-0.15f, 0.25f)).normalized *
                            MotionLibrary.RunPush;
                        long_ = UnityEngine.Random.Range(1.6f, 3.2f);
                        break;
                    case 4: // in towards the foe
                        footMove = new Vector2(footSide * UnityEngine.Random.Range(0f, 0.35f), 1f).normalized * pace;
                        long_ *= 0.7f;
                        break;
                    default: // standing still
                        footMove = Vector2.zero;
                        long_ = UnityEngine.Random.Range(0.25f, 0.7f);
                        break;
                }
                footUntil = Time.time + long_;
            }
            // No room that way: the other side, or standing still a moment.
            if (footMove != Vector2.zero && !RoomToStep(chest, footMove))
            {
                footSide = -footSide;
                footMove = new Vector2(-footMove.x, footMove.y);
                if (!RoomToStep(chest, footMove))
                {
                    footMove = Vector2.zero;
                    footUntil = Time.time + 0.4f;
                }
            }
            return footMove;
        }

        // A living friend close enough that the foot the dodge would take is the
        // same one they are taking, the side the friend is on: two bots wanting the
        // same gap step opposite ways.
        bool FriendBeside(Vector3 chest, out float side)
        {
            side = 0f;
            float nearest = Tuning.F("fight.spread", 5f);
            foreach (Bot other in BotManager.All)
            {
                // Only living, whole friends with a head, on the same side, count.
                if (other == this || other.dead || other.enemy != enemy || !other.Whole || other.Head == null)
                    continue;
                Vector3 gap = Flat(other.Head.position - chest);
                if (gap.magnitude >= nearest) continue;
                Vector3 across = Quaternion.Euler(0f, -bodyYaw, 0f) * gap;
                // A friend nearly straight ahead or behind, within 0.2 m across, gives no side.
                if (Mathf.Abs(across.x) < 0.2f) continue;
                nearest = gap.magnitude;
                side = Mathf.Sign(across.x);
            }
            return side != 0f;
        }

        // Room to step that way: nothing solid within a metre, and ground under the step.
        bool RoomToStep(Vector3 chest, Vector2 push)
        {
            Vector3 ahead = Quaternion.Euler(0f, bodyYaw, 0f) *
                new Vector3(push.x, 0f, push.y).normalized;
            if (Physics.SphereCast(chest, 0.2f, ahead, out RaycastHit struck, 1.1f,
                -1, QueryTriggerInteraction.Ignore))
            {
                // Its own body, or a light loose prop, doesn't block.
                Rigidbody it = struck.rigidbody;
                // Hits on its own rig are ignored. Anything else blocks unless it is a
                // non-kinematic body of 25 kg or less.
                if (struck.collider == null || struck.collider.GetComponentInParent<RigManager>() != rig)
                {
                    if (it == null || it.isKinematic || it.mass > 25f) return false;
                }
            }
            // The step also needs ground within 2.6 m below a point 0.9 m ahead.
            return Physics.Raycast(chest + ahead * 0.9f, Vector3.down, 2.6f, -1,
                QueryTriggerInteraction.Ignore);
        }

        // Under the brain: fighting, guarding, or in cover (reached, or with nowhere to
        // go), the brain's target; otherwise none. A new target resets the count of
        // shots and the reaction time.
        void FollowBrainsTarget()
        {
            Targets.Target worthFighting = goal == Goal.Fight || goal == Goal.Guard ||
                    (goal == Goal.TakeCover && (coverReachedAt > 0f || !hasGoalPlace))
                ? brainTarget : default;
            // The same target keeps its reaction timer and shot count. Only a change resets them.
            if (worthFighting.transform == target.transform) return;
            target = worthFighting;
            targetSince = Time.time;
            shotsAtTarget = 0;
            // The reaction delay is drawn between 0.15 s and 0.4 s and scaled by personality.
            // A furious enemy reacts at half the delay by default.
            reaction = UnityEngine.Random.Range(0.15f, 0.4f) * personality.reaction
                       * (enemy && Furious ? Tuning.F("fury.reaction", 0.5f) : 1f);
        }
    }
}
