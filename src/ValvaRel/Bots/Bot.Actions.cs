using System;
using System.Text.Json;
using Il2CppInterop.Runtime;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Transform = UnityEngine.Transform;

namespace ValvaRel.Bots
{
    // ---- acting ------------------------------------------------------------------
    public partial class Bot
    {
        /// <summary>
        /// Returns true when it has taken this frame's movement (walking closer or starting a
        /// climb). BrainStep then skips everything else.
        /// </summary>
        private bool ClimbAfter(float dt)
        {
            // the target stands on something above it: climb up after it
            if (InLesson || down || Reloading || Time.time < climbAfterAt || rig.physicsRig == null || rig.physicsRig.centerOfPressure == null) return false;
            Vector3 to;
            // Targets are head or body points, so 1.3 to 1.4 m is subtracted to get a rough place
            // for their feet.
            if (enemy && Hunted != null)
                to = Hunted.position - Vector3.up * 1.4f;
            else if (nearestSeen.transform != null) to = nearestSeen.Point - Vector3.up * 1.3f;
            else if (Time.time - lastEnemyTime < 20f && lastEnemyTime > 0f) to = lastEnemyAt - Vector3.up * 1.3f;
            else return false;
            var at = rig.physicsRig.centerOfPressure.position;
            float up = to.y - at.y;
            var flat = Flat(to - at);
            // not high enough above it, too far off, or straight overhead
            if (up < Tuning.F("climbafter.up", 1.2f) || flat.magnitude > Tuning.F("climbafter.near", 12f) || flat.magnitude < 0.05f) return false;
            var dir = flat.normalized;
            var free = FindEdge(at, dir, out _, out var stoodAt, out float height)
                && height >= Tuning.F("climb.min", 1.2f) && height <= Tuning.F("climb.max", 2.5f);
            // A tall wall is only tried when there is a "climb" lesson to follow.
            bool wall = !free && Lessons.For("climb") != null && FindTallWall(at, dir, 1.8f, out stoodAt, out _, out _, out _);
            if (!free && !wall)
            {
                // nothing in the lessons, or nothing lines up, so walking closer is all that is on offer
                if (flat.magnitude > 1.2f && !Playing)
                {
                    // Past 2.5 m away it runs; closer in it walks.
                    running = flat.magnitude > 2.5f;
                    Go(dir, running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, dt);
                    return true;
                }
                return false;
            }
            // hands free for the climb
            if (WeaponInHand) Stow();
            if (Playing) StopPlaying();
            nav.SetGoal(to);
            walk = Vector2.zero;
            climbLookAt = 0f;
            climbKeenAt = Time.time;
            if (TryStartClimb(dir))
            {
                Lab.Event("climb: up after " + (enemy ? "you" : "it") + " (" + up.ToString("0.0") + " m above, " + flat.magnitude.ToString("0.0") + " m off)");
                return true;
            }
            // A failed start waits 1.5 s before trying again, so it does not retry every frame.
            climbAfterAt = Time.time + 1.5f;
            return false;
        }

        // the player head it goes after
        private Transform Hunted => Head != null ? Targets.NearestPlayerHead(Head.position) : Player.Head;

        // whether a gun threatening it makes it want to get behind something
        private bool WantsCover()
        {
            // fight.cover below 0.5 turns this off. With no gun threat, none of the timers below
            // are touched.
            if (Tuning.F("fight.cover", 1f) < 0.5f || !GunThreat(out _)) return false;
            // a fresh threat after a lapse: it holds out a little before wanting cover
            if (Time.time - gunThreatAt > 20f)
                coverWantAt = Time.time + UnityEngine.Random.Range(2.5f, 6f);
            gunThreatAt = Time.time;
            // resting from cover it has just given up on
            if (Time.time < coverRestUntil) return false;
            // or has stayed behind the same one long enough
            if (coverReachedAt > 0f && Time.time - coverReachedAt > coverStay)
            {
                CoverDone(UnityEngine.Random.Range(4f, 9f));
                return false;
            }
            // recovering from a hit, or the wait is over
            return Time.time - hurtAt < 3f || Time.time > coverWantAt;
        }
        /// <summary>
        /// Ends a spell of wanting cover. It rests for the given time, waits 0 to 5 s more, then
        /// picks a new stay of 1.5 to 3.5 s for the next cover.
        /// </summary>
        private void CoverDone(float rest)
        {
            coverRestUntil = Time.time + rest;
            // and a little more before it wants cover again
            coverWantAt = coverRestUntil + UnityEngine.Random.Range(0f, 5f);
            coverStay = UnityEngine.Random.Range(1.5f, 3.5f);
        }

        // ---- long-term goal ---------------------------------------------------------
        private void Think()
        {
            var best = goal;
            // MinValue means the first goal with a positive fit always replaces it; if every fit
            // is 0 or less, the current goal stays.
            float bestFit = float.MinValue;
            string bestReason = "";
            foreach (Goal g in System.Enum.GetValues(typeof(Goal)))
            {
                float fit = Fit(g, out string reason);
                if (fit <= 0f) continue;
                // what has come of this goal before in this situation adds to the
                // immediate fit, which is how it learns which goals in which
                // situations are worth something. Nothing to learn from yet: zero.
                var worth = Knowledge.Worth(g.ToString(), seen);
                // Worth scales the fit: for example, a fit of 0.8 with a worth of 0.5 gives 0.8 ×
                // 1.3 = 1.04. The ±0.03 noise settles near ties at random.
                float value = fit * (1f + 0.6f * worth) + UnityEngine.Random.Range(-0.03f, 0.03f);
                // The current goal gets +0.25 in its first 2.5 s and +0.08 after that, which cuts
                // down flip-flopping.
                if (g == goal) value += Time.time - goalSince < 2.5f ? 0.25f : 0.08f;
                if (value > bestFit) { bestFit = value; best = g; bestReason = reason; }
            }
            // goals hold a while once entered, so the bot does not churn between them every second
            bool mustSettle = (goal == Goal.TakeCover || goal == Goal.Retreat) && Time.time - goalSince < Tuning.F("brain.settle", 1.4f);
            // A challenger at 0.93 or above always gets through. Otherwise the current goal holds
            // for brain.stick seconds if it is still viable, or if it is cover or retreat still
            // settling in.
            if (best != goal && Time.time - goalSince < Tuning.F("brain.stick", 2.6f) && bestFit < 0.93f
                && (Fit(goal, out _) > 0f || mustSettle)) best = goal;
            else why = bestReason;
            if (best != goal) SwitchGoal(best);
            else if (Time.time - windowSince > LearnEvery) LearnWindow();
        }

        // what came of the time spent in the goal so far is filed against the conditions
        // there were at the time.
        private void LearnWindow()
        {
            // The 0.5 s floor keeps a window that was just reset from blowing up the reward per
            // second.
            float dur = Mathf.Max(Time.time - windowSince, 0.5f);
            // Reward per second, scaled by 10, less a small cost that grows with time
            // spent. For example, a reward of 1 over 3 s gives 3.333 - 0.006 = 3.327.
            float score = goalReward / dur * 10f - 0.02f * dur / 10f;
            Knowledge.Learn(goal.ToString(), windowSeen, score);
            goalReward = 0f;
            windowSince = Time.time;
            // The window gets copies of the current senses, so later Sense calls do not change
            // what this window is filed under.
            Array.Copy(seen, windowSeen, seen.Length);
        }

        private void SwitchGoal(Goal next)
        {
            Lab.Event("goal " + goal + " -> " + next);
            // Learning happens before goal changes, so the reward is filed under the goal that
            // earned it.
            LearnWindow();
            // Leaving cover while not already resting starts a rest of 6 to 12 s.
            if (goal == Goal.TakeCover && Time.time > coverRestUntil) CoverDone(UnityEngine.Random.Range(6f, 12f));
            goal = next;
            goalSince = Time.time;
            // The new goal picks a fresh place; cover has to be reached again.
            hasGoalPlace = false;
            coverReachedAt = -1f;
            nav.Clear();
            following = false;
            // leaving play ends it, unless it holds a weapon or wants to use its fists
            if (next != Goal.Play && Playing && !Armed && !MeleeArmed && !meleeWanted) StopPlaying();
        }

        // ---- frame -------------------------------------------------------------------
        private void BrainStep(Transform you, Transform head, float dt)
        {
            if (Time.time >= thinkAt)
            {
                // Sensing and choosing happen only every brain.think seconds; everything below
                // runs every frame.
                thinkAt = Time.time + Tuning.F("brain.think", ThinkEvery);
                Sense();
                Think();
            }
            // while fighting, in cover or guarding, it watches the most dangerous one it sees
            brainTarget = goal == Goal.Fight || goal == Goal.TakeCover || goal == Goal.Guard
                ? mostDangerous : default;
            // Reset every frame, so only this frame's travel sets it.
            running = false;
            // a climb owns this bot's movement until it is over
            if (climbing)
            {
                handOverride = false;
                leftOverride = false;
                ClimbStep(dt);
                Show();
                return;
            }
            // something to go after above it comes first
            if (ClimbAfter(dt))
            {
                Show();
                return;
            }
            if (!Playing) { handOverride = false; leftOverride = false; }
            fists = false;
            // nothing to use the gun on: lower it instead of keeping it trained on someone's back
            if (WeaponInHand && nearestSeen.transform == null && Time.time - lastEnemyTime > Tuning.F("stow.after", 7f) && Time.time - drawnAt > 3f && !Reloading)
            {
                // During target practice a friendly bot keeps its gun out.
                if (!Targets.Practice || enemy) Stow();
            }
            if (Armed && play == Play.Shoot)
            {
                // with hostiles about it keeps shooting
                if (hostiles.Count > 0) shootUntil = float.MaxValue;
                PlaceFor(goal);
                PlayStep(you, head, dt);
                StayOutOfTheWay(dt);
                Show();
                return;
            }
            // these plays own the bot's hands
            if (Playing && (goal == Goal.Play || goal == Goal.ArmUp || play == Play.Shoot || play == Play.Reach || play == Play.Melee || meleeWanted))
            {
                PlayStep(you, head, dt);
                Show();
                return;
            }
            switch (goal)
            {
                case Goal.ArmUp:
                    // A draw that fails drops the stowed item, otherwise HasStowed would block
                    // ArmUp from looking for good.
                    if (HasStowed) { if (!Draw()) DropStowed(); } // nothing it can draw: let go of it so it can look again
                    else if (!Playing && !GetAWeapon())
                    {
                        noGunUntil = Time.time + Tuning.F("brain.nogun", 20f);
                        Lab.Event("brain: no weapon to be had, its fists for a while");
                        // Setting it to 0 makes the next frame sense and think again at once.
                        thinkAt = 0f; // and reconsider, instead of holding everything else for the rest of a second
                    }
                    else if (Playing) PlayStep(you, head, dt);
                    break;
                case Goal.Play:
                case Goal.Explore:
                    Life(you, head, dt);
                    why = ActLabel();
                    break;
                case Goal.Brawl:
                    Brawl(head, dt);
                    break;
                case Goal.Follow:
                    Follow(you, head, dt);
                    if (!following && Time.time - goalSince > 1f) Feel("caught up");
                    break;
                case Goal.Retreat:
                case Goal.TakeCover:
                case Goal.Investigate:
                case Goal.Guard:
                    // a hunted player who has moved on gets a new place
                    if (goal == Goal.Investigate && enemy && hasGoalPlace && Hunted != null && (Hunted.position - huntedAt).magnitude > 2.5f && !climbing)
                    {
                        hasGoalPlace = false;
                        nav.Clear();
                    }
                    PlaceFor(goal);
                    if (hasGoalPlace)
                    {
                        if (!nav.HasGoal) nav.SetGoal(goalPlace);
                        // it runs when in a hurry, or when the place is far off
                        running = goal == Goal.Retreat || goal == Goal.TakeCover || ((goal == Goal.Investigate || goal == Goal.ArmUp || goal == Goal.Guard || goal == Goal.Fight) && nav.HasGoal && Flat(nav.Goal - Feet).magnitude > 6f);
                        // Three stuck reports also count as arriving, so an unreachable place does
                        // not trap the goal.
                        if (Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, 1f, dt) || nav.StuckCount >= 3)
                            Arrived();
                    }
                    else walk = Vector2.zero;
                    break;
                default:
                    Life(you, head, dt);
                    why = ActLabel();
                    break;
            }
            StayOutOfTheWay(dt);
            Show();
        }

        private void Arrived()
        {
            hasGoalPlace = false;
            nav.Clear();
            // Putting the last sighting far in the past ends the memory, so Investigate's fit
            // drops to 0.
            if (goal == Goal.Investigate) lastEnemyTime = -100f; // got there, nothing
            // The check against a negative value makes sure the squat and the feeling happen only
            // on the first arrival at a cover.
            if (goal == Goal.TakeCover && coverReachedAt < 0f)
            {
                coverReachedAt = Time.time;
                // The squat lasts one second longer than the cover stay, so it is still down when
                // WantsCover ends the stay.
                Squat(coverStay + 1f, 0.65f);
                Feel("in cover");
            }
        }

        private void PlaceFor(Goal g)
        {
            // Keeps an existing place; SwitchGoal and Arrived are what clear it.
            if (hasGoalPlace) return;
            var from = Feet;
            switch (g)
            {
                case Goal.Retreat:
                    var dir = Flat(from - nearestAnyAt);
                    // Standing on the threat gives no direction to flee, so it backs away opposite
                    // its own facing.
                    dir = dir.sqrMagnitude < 0.01f ? Quaternion.Euler(0, bodyYaw + 180f, 0) * Vector3.forward : dir.normalized;
                    hasGoalPlace = Navigator.RandomPlace(from + dir * 7f, 0f, 2f, out goalPlace);
                    break;
                case Goal.TakeCover:
                    if (coverReachedAt < 0f && Tactics.FindCover(from, seenEnemies, out var p))
                    { goalPlace = p; hasGoalPlace = true; }
                    else if (coverReachedAt < 0f && Time.time > coverRestUntil) CoverDone(5f); // nowhere to hide: rest from wanting it
                    break;
                case Goal.Investigate:
                    if (enemy && nearestSeen.transform == null && Hunted != null)
                    {
                        // closes on the hunted player, offset to its own side
                        goalPlace = Hunted.position - Vector3.up * 1.4f + OwnSide(1.4f);
                        hasGoalPlace = true;
                        huntedAt = Hunted.position;
                    }
                    else
                    {
                        // Leads the last sighting by 2 s of its velocity, capped at 4 m. For
                        // example, a target moving at 3 m/s leads by 4 m, not 6.
                        goalPlace = lastEnemyAt + Vector3.ClampMagnitude(lastEnemyVelocity * 2f, 4f) - Vector3.up * 1.2f;
                        hasGoalPlace = true;
                    }
                    break;
                case Goal.Guard:
                    var p2 = Player.Head;
                    if (p2 != null)
                    {
                        // behind the player and a little to the side it is already on,
                        // out of the way of where they are aiming
                        var facing = Flat(PlayerWatch.Fighting ? PlayerWatch.AimAlong : p2.forward);
                        facing = facing.sqrMagnitude < 0.01f ? Vector3.forward : facing.normalized;
                        // The sign of the dot product picks the side of the player it already
                        // stands on, so it never crosses in front of them.
                        var right = Vector3.Cross(Vector3.up, facing) * (Vector3.Dot(from - p2.position, Vector3.Cross(Vector3.up, facing)) >= 0f ? 1f : -1f);
                        var spot = p2.position - Vector3.up * 1.4f + right * 2.2f - facing * 1.2f;
                        // Within 1.5 m of the spot there is no need to move; a failed RandomPlace
                        // leaves it with no place, and it tries again on the next frame.
                        if (Flat(spot - from).magnitude > 1.5f && Navigator.RandomPlace(spot, 0f, 0.8f, out var g2)) { goalPlace = g2; hasGoalPlace = true; }
                    }
                    break;
                case Goal.Explore:
                case Goal.Practice:
                    // up to eight tries for a place not been to yet, taking the last anyway
                    for (int k = 0; k < 8 && !hasGoalPlace; k++)
                        if (Navigator.RandomPlace(from, 5f, 18f, out var p3) && (!visited.Contains(Cell(p3)) || k == 7)) { goalPlace = p3; hasGoalPlace = true; }
                    break;
            }
        }

        // ---- keeping out of the player's way --------------------------------------------
        // steps out of the player's line of fire
        private void StayOutOfTheWay(float dt)
        {
            var head = Head;
            if (head == null || !Tactics.InPlayersLine(head.position - Vector3.up * 0.4f, out var back)) return;
            // Turns the world-space sidestep into its own body frame to drive walk.
            var local = Quaternion.Euler(0f, -bodyYaw, 0f) * back;
            walk = new Vector2(local.x, local.z) * MotionLibrary.WalkPush;
            // Random.value < dt makes this roughly once a second at any frame rate, and never
            // within 1 s of a close call.
            if (Time.time - closeCallAt > 1f && UnityEngine.Random.value < dt) Feel("in the way");
        }

        // where the head looks: a heard shot, the player's back while guarding, or a slow sweep
        private Vector3 Lookout(Transform head)
        {
            if (Time.time < lookUntil) return lookAt;
            // while watching the player's back it looks the opposite way to their aim
            if (goal == Goal.Guard && PlayerWatch.Fighting)
                return head.position - Flat(PlayerWatch.AimAlong).normalized * 8f - Vector3.up * 0.8f;
            // Sweeps the view ±40° at a slow rate, phased by its own birth time so that bots do
            // not sweep in step.
            float wind = Mathf.Sin((Time.time - born) * 0.55f) * 40f;
            return head.position + Quaternion.Euler(0f, bodyYaw + wind, 0f) * new Vector3(0f, -1.3f, 2.5f);
        }

        // ---- debug ---------------------------------------------------------------------
        private void Show()
        {
            // Hidden, not destroyed, when turned off; HideThought is what destroys it.
            if (!BotManager.ShowThoughts) { if (thought != null) thought.gameObject.SetActive(false); return; }
            var head = Head;
            if (head == null) return;
            if (thought == null)
            {
                var go = new GameObject("ValneLioBotThought");
                thought = go.AddComponent<TextMeshPro>();
                // use the first font asset that is loaded
                if (font == null)
                    foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        if (f != null) { font = f; break; }
                if (font != null) thought.font = font;
                thought.fontSize = 0.5f;
                thought.rectTransform.sizeDelta = new Vector2(3f, 0.6f);
                thought.alignment = TextAlignmentOptions.Bottom;
                thought.enableWordWrapping = false;
                // rich text for the smaller second line
                thought.richText = true;
                thought.color = new Color(0.75f, 0.95f, 1f, 0.95f);
            }
            thought.gameObject.SetActive(true);
            var t = thought.transform;
            t.position = head.position + Vector3.up * 0.55f;
            // It faces away from the player's head, which makes the text read the right way round
            // to them.
            if (Player.Head != null) t.rotation = Quaternion.LookRotation(t.position - Player.Head.position, Vector3.up);
            var line = goal + (why.Length > 0 ? ": " + why : "");
            if (Reloading) line = "Reloading (" + reload + ")";
            var worth = Knowledge.Worth(goal.ToString(), seen);
            // The invariant culture keeps the decimal point the same on every system locale.
            thought.text = line + "\n<size=60%>expects " + worth.ToString("+0.00;-0.00", System.Globalization.CultureInfo.InvariantCulture)
                + (Armed ? "  ammo " + Mathf.RoundToInt(AmmoFraction() * 100f) + "%" : "") + "</size>";
        }

        private void HideThought()
        {
            if (thought != null) Object.Destroy(thought.gameObject);
            thought = null;
        }
    }
}
