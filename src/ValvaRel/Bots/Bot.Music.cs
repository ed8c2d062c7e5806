/*
 * Runs a bot's roaming and some of its body posing. BeginGo gathers candidate destinations: clear
 * directions, loose objects, other bots, a far place, a drive, and the player. It weights them at
 * random and stores the winner in the shared plan fields (planPlace, planLook, planSight, planWhy,
 * planRun, planPush, viaPlace, viaLeft). GoStep is then called each frame: it holds still while
 * thinking2 is set, then walks through nav goals via the bend point and any detours from WayRound,
 * and on arrival acts according to planSight or idles. The rest sits the bot, lays recorded wave,
 * jump and crouch clips over the pose, and eases pose jumps through Smooth, which keeps its last
 * output between frames.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// <summary>Picks the next place to wander to: open views, loose things,
        /// other bots, somewhere new, a drive, or you. Weighted at random.</summary>
        private bool BeginGo(Transform you, Vector3 feet)
        {
            // Without a head there is no start for the bot-to-bot distances below, so no plan is
            // made and false is returned.
            Transform head = Head;
            if (head == null)
                return false;
            // Rays start 1.3 m above the feet so low clutter does not cut the view short.
            Vector3 eye = feet + Vector3.up * 1.3f;
            var ideas = new List<(Vector3 place, Vector3 look, Sight sight, string why, float want)>();
            // Ideas in line with this heading get up to 1.55 times the weight later on; it is the
            // last walking direction, or the body's facing when that is near zero.
            Vector3 heading = roamHeading.sqrMagnitude > 0.01f ? roamHeading : Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            // Sixteen rays 22.5 degrees apart cover the full circle, and the random start angle
            // makes successive calls sample different directions.
            float offset = UnityEngine.Random.Range(0f, 22.5f);
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, offset + i * 22.5f, 0f) * Vector3.forward;
                // A miss counts as the full 45 m; mask -1 tests every layer and triggers are
                // ignored.
                float reach = Physics.Raycast(eye, dir, out RaycastHit hit, 45f, -1, QueryTriggerInteraction.Ignore) ? hit.distance : 45f;
                if (reach < 9f)
                    continue;
                // The target is 50 to 85 percent of the way along the clear ray, dropped onto the
                // ground; directions with no ground there are skipped.
                if (!Ground(eye + dir * (reach * UnityEngine.Random.Range(0.5f, 0.85f)), out Vector3 open))
                    continue;
                if (Mathf.Abs(open.y - feet.y) > 4f)
                    continue;
                // Longer views weigh more: reach 9 gives 1.1, reach 27 gives 1.5, reach 45 gives
                // 1.9. The look point lies 6 m further along the ray.
                ideas.Add((open, open + dir * 6f + Vector3.up * 1.4f, Sight.Open, "seeing what is over there", 0.9f + reach / 45f));
            }

            // One body can own several colliders, so bodies are de-duplicated by native pointer.
            var seen = new HashSet<IntPtr>();
            int things = 0;
            foreach (Collider col in Physics.OverlapSphere(eye, Tuning.F("roam.thing.far", 40f), -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody body = col != null ? col.attachedRigidbody : null;
                // Kinematic bodies, bodies over 60 kg and anything under a RigManager (the player
                // or a bot) are not things to look at.
                if (body == null || body.isKinematic || !seen.Add(body.Pointer) || body.mass > 60f || body.GetComponentInParent<RigManager>() != null)
                    continue;
                string label = body.name.ToLowerInvariant();
                // Very light bodies, ammunition-like names and tools matched by NotForBots are
                // skipped.
                if (body.mass < 0.25f || label.Contains("cartridge") || label.Contains("casing") || label.Contains("shell") || label.Contains("bullet") || label.StartsWith("mag_") || NotForBots(body))
                    continue;
                Vector3 centre = body.worldCenterOfMass;
                // Objects within 3 m, more than 2.5 m above or below, or within 2 m of the player
                // are left out.
                if ((centre - feet).magnitude < 3f || Mathf.Abs(centre.y - feet.y) > 2.5f || Targets.NearPlayer(centre, 2f))
                    continue;
                // The stand spot is 1.1 m short of the object on the bot's side. Only ideas that
                // found ground count towards the cap of six.
                if (Ground(centre - Flat(centre - feet).normalized * 1.1f, out Vector3 byThing))
                {
                    ideas.Add((byThing, centre, Sight.Thing, "having a look at the " + ThingName(body), Tuning.F("roam.thing", 2.6f)));
                    if (++things >= 6)
                        break;
                }
            }

            foreach (Bot other in BotManager.All)
            {
                // Only living bots on the same side (equal enemy flag) between 5 and 45 m count;
                // the bot stands 2 m short of them.
                if (ReferenceEquals(other, this) || other.Head == null || other.dead || other.enemy != enemy)
                    continue;
                Vector3 toOther = other.Head.position - head.position;
                if (toOther.magnitude < 5f || toOther.magnitude > 45f)
                    continue;
                if (Ground(other.Head.position - Flat(toOther).normalized * 2f, out Vector3 byOther))
                    ideas.Add((byOther, other.Head.position, Sight.Bot, "going over to the other one", 0.8f));
            }

            if (FarPlace(feet, out Vector3 newPlace))
                ideas.Add((newPlace, newPlace + Vector3.up * 1.4f, Sight.New, "going somewhere new", 1.1f * personality.curiosity));

            // At most one bot drives at a time, so a drive is only offered when no other bot is
            // driving, the cooldown has passed and drive.want is positive.
            bool otherDriving = false;
            foreach (Bot other in BotManager.All)
                otherDriving |= !ReferenceEquals(other, this) && other.DrivingNow;
            if (Time.time > driveNextAt && Tuning.F("drive.want", 1.3f) > 0f && !otherDriving)
            {
                Lessons.Lesson drive = Lessons.Drive();
                // Without own spawns the bot needs an existing vehicle within drive.seek; the
                // approach spot is 1.3 m off the vehicle's left side.
                Poolee vehicle = drive != null && !BotManager.OwnSpawns ? AnyVehicle(Tuning.F("drive.seek", 60f)) : null;
                if (drive != null && !BotManager.OwnSpawns)
                {
                    if (vehicle != null && Ground(vehicle.transform.position - Flat(vehicle.transform.right).normalized * 1.3f + Vector3.up, out Vector3 door))
                        ideas.Add((door, vehicle.transform.position + Vector3.up * 0.6f, Sight.Drive, "going for a drive in the " + drive.name + " over there", Tuning.F("drive.want.map", 2.6f) * personality.curiosity));
                }
                else if (drive != null && FarPlace(feet, out Vector3 driveTo) && Flat(driveTo - feet).magnitude > 18f)
                {
                    // With own spawns the drive goes to a far place more than 18 m away; practice
                    // mode weight 1000 makes this idea all but certain after squaring.
                    ideas.Add((driveTo, driveTo + Vector3.up * 1.4f, Sight.Drive, DriveSkill.Practice ? "practising its driving" : "going for a drive in the " + drive.name, DriveSkill.Practice ? 1000f : Tuning.F("drive.want", 1.3f) * personality.energy));
                }
            }

            if (you != null)
            {
                float youFar = Flat(you.position - feet).magnitude;
                // The player counts from 6 to 40 m flat; the spot is 2.5 m short of them on the
                // bot's side.
                if (youFar > 6f && youFar < 40f && Ground(you.position - Vector3.up * 1.4f - Flat(you.position - feet).normalized * 2.5f, out Vector3 byYou))
                {
                    bool longStill = YouStoodFor > Tuning.F("you.still", 50f);
                    // Weight is 1.6 with StayNear. It is 1.4 when the player has stood still past
                    // you.still and the last visit was over you.still.every seconds ago. Otherwise
                    // it is 0.2.
                    ideas.Add((byYou, you.position, Sight.You, longStill ? "coming over, you have been there a while" : "coming to see what you are doing",
                        BotManager.StayNear ? 1.6f : longStill && Time.time - cameOverAt > Tuning.F("you.still.every", 150f) ? 1.4f : 0.2f));
                }
            }

            if (ideas.Count == 0)
                return false;

            float total = 0f;
            float[] weights = new float[ideas.Count];
            // Weighting example: base 1.5, unvisited cell times 1.5 gives 2.25; straight ahead
            // times 1.55 gives 3.49; no bad marks divides by 1. Squaring gives 12.2, while the
            // same idea behind the bot is scaled 0.45 first. Squaring sharpens these gaps.
            for (int i = 0; i < ideas.Count; i++)
            {
                var idea = ideas[i];
                Vector3 way = Flat(idea.place - feet);
                float want = idea.want;
                want *= visited.Contains(Cell(idea.place)) ? 0.6f : 1.5f;
                want *= 1f + 0.55f * Vector3.Dot(heading.normalized, way.normalized);
                want /= 1f + SelfTaught.BadAt(idea.place);
                // Repeating the last kind of idea cuts its weight to 0.45, except for the default
                // kind.
                if (idea.sight == lastSight && idea.sight != default(Sight))
                    want *= 0.45f;
                want *= UnityEngine.Random.Range(0.7f, 1.3f);
                weights[i] = want * want;
                total += weights[i];
            }
            // Roulette pick over the summed weights; pick starts at the last idea in case rounding
            // leaves roll above zero after the loop.
            float roll = UnityEngine.Random.value * total;
            int pick = ideas.Count - 1;
            for (int i = 0; i < ideas.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0f)
                {
                    pick = i;
                    break;
                }
            }
            if (ideas[pick].sight == Sight.You)
                cameOverAt = Time.time;
            planPlace = ideas[pick].place;
            planLook = ideas[pick].look;
            planSight = ideas[pick].sight;
            planWhy = ideas[pick].why;
            lastSight = planSight;

            float distance = Flat(planPlace - feet).magnitude;
            // Running is only possible beyond 22 m, with chance 0.18 times energy. Under 9 m the
            // bot strolls at the life.stroll push; farther off it walks at 80 to 100 percent of
            // WalkPush.
            planRun = distance > 22f && UnityEngine.Random.value < 0.18f * personality.energy;
            planPush = distance < 9f ? Tuning.F("life.stroll", 0.45f) * UnityEngine.Random.Range(0.9f, 1.3f) : MotionLibrary.WalkPush * UnityEngine.Random.Range(0.8f, 1f);
            // Detour and bend state belong to the previous plan and are cleared.
            detours = 0;
            onDetour = false;
            viaLeft = false;
            // A bend is only tried over 9 m with a clear straight line. It is a side offset of up
            // to roam.bend times distance, placed 40 to 60 percent along. Example: 30 m with
            // random 0.5 gives 1.95 m, which is kept because it is over 1.2 m, provided the ground
            // there is within 1.5 m height and in view.
            if (distance > 9f && !Physics.Linecast(eye, planPlace + Vector3.up * 1.2f, -1, QueryTriggerInteraction.Ignore))
            {
                Vector3 bend = Vector3.Cross(Vector3.up, Flat(planPlace - feet).normalized) * (distance * UnityEngine.Random.Range(-1f, 1f) * Tuning.F("roam.bend", 0.13f));
                Vector3 middle = feet + Flat(planPlace - feet) * UnityEngine.Random.Range(0.4f, 0.6f) + bend;
                if (bend.magnitude > 1.2f && Ground(middle, out Vector3 via) && Mathf.Abs(via.y - feet.y) < 1.5f && !Physics.Linecast(eye, via + Vector3.up * 1.2f, -1, QueryTriggerInteraction.Ignore))
                {
                    viaPlace = via;
                    viaLeft = true;
                }
            }
            // GoStep keeps the bot standing and turning towards the place until thinkUntil. This
            // is 0.9 to 2.4 s, scaled 0.8 to 1.3 as calm goes from 0.5 to 1.8.
            thinking2 = true;
            thinkUntil = Time.time + UnityEngine.Random.Range(0.9f, 2.4f) * Mathf.Lerp(0.8f, 1.3f, Mathf.InverseLerp(0.5f, 1.8f, personality.calm));
            actUntil = Time.time + 90f;
            planSince = Time.time;
            // The first pause check comes 6 to 14 s in, and the gaze outlasts the thinking by 0.6
            // s.
            pauseNext = Time.time + UnityEngine.Random.Range(6f, 14f);
            Look(planLook, null, "where it means to go", thinkUntil - Time.time + 0.6f);
            Lab.Event("roam: " + planWhy + " (" + distance.ToString("0") + " m" + (viaLeft ? ", round by the side" : "") + (planRun ? ", at a run" : "") + ")");
            return true;
        }

        public static bool NotForBots(Rigidbody rb)
        {
            try
            {
                // Spaces and underscores are stripped so "Spawn Gun" and "spawn_gun" both match;
                // any exception means the body is not excluded.
                string label = (ThingName(rb) + " " + rb.name).ToLowerInvariant().Replace(" ", "").Replace("_", "");
                return label.Contains("spawngun") || label.Contains("nimbus") || label.Contains("devmanipulator") || label.Contains("utilitygun");
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ThingName(Rigidbody rb)
        {
            try
            {
                // The crate's name is used when the body sits under a pooled spawn with a crate;
                // otherwise, or on an exception, the fixed fallback is returned.
                Poolee poolee = rb.GetComponentInParent<Poolee>();
                if (poolee != null && poolee.SpawnableCrate != null)
                    return Lessons.NameOf(poolee);
            }
            catch (Exception)
            {
            }
            return "thing there";
        }

        /// <summary>One frame of walking to the planned place: thinking first,
        /// pauses, the bend and detours on the way, and what to do on arrival.</summary>
        private void GoStep(Transform you, Transform head, float dt)
        {
            headYaw = 0f;
            // Distances are measured from the physics rig's centre of pressure when there is one.
            Vector3 at = rig.physicsRig != null && rig.physicsRig.centerOfPressure != null ? rig.physicsRig.centerOfPressure.position : Feet;
            if (thinking2)
            {
                walk = Vector2.zero;
                running = false;
                Face(planPlace, dt, 70f);
                if (Time.time < thinkUntil)
                    return;
                thinking2 = false;
                // The path is cleared once thinking ends, so no goal from an earlier plan
                // survives.
                nav.Clear();
                driveOnRoad = false;
                // With own spawns, a drive may first walk to the recorded road, with chance
                // drive.theirway, or always in practice. The nearest road point is found on the
                // flat plane.
                if (planSight == Sight.Drive && BotManager.OwnSpawns)
                {
                    Driving.Model road = Lessons.Road();
                    if (road != null && (DriveSkill.Practice || UnityEngine.Random.value < Tuning.F("drive.theirway", 0.7f)))
                    {
                        Vector3 nearest = road.road[0];
                        foreach (Vector3 point in road.road)
                        {
                            if (Flat(point - at).sqrMagnitude < Flat(nearest - at).sqrMagnitude)
                                nearest = point;
                        }
                        // Within 8 m of the road, driving starts at once; if DriveTheirWay fails
                        // the bot idles 1 to 2.5 s.
                        if (Flat(nearest - at).magnitude < 8f)
                        {
                            if (!DriveTheirWay())
                                Idle(UnityEngine.Random.Range(1f, 2.5f));
                            return;
                        }
                        // Farther away the bot walks to the road point first with driveOnRoad set,
                        // and the bend is dropped.
                        driveOnRoad = true;
                        viaLeft = false;
                        planPlace = Ground(nearest + Vector3.up, out Vector3 onRoad) ? onRoad : nearest;
                        Lab.Event("roam: to the way you drove first (" + Flat(planPlace - at).magnitude.ToString("0") + " m), to set off from there");
                    }
                    else
                    {
                        // Otherwise the bot drives straight to the planned place without walking.
                        if (!DriveTo(planPlace, planWhy, null))
                            Idle(UnityEngine.Random.Range(1f, 2.5f));
                        return;
                    }
                }
                // The bend point, when there is one, is the first goal.
                nav.SetGoal(viaLeft ? viaPlace : planPlace);
            }
            if (Time.time < pauseUntil)
            {
                walk = Vector2.zero;
                running = false;
                return;
            }
            // Every 7 to 16 s, when not climbing and more than 5 m remain, the bot may pause for
            // 1.2 to 3 s times calm, with chance roam.pause.
            if (Time.time >= pauseNext && !climbing)
            {
                pauseNext = Time.time + UnityEngine.Random.Range(7f, 16f);
                if (UnityEngine.Random.value < Tuning.F("roam.pause", 0.4f) && Flat(planPlace - at).magnitude > 5f)
                {
                    pauseUntil = Time.time + UnityEngine.Random.Range(1.2f, 3f) * personality.calm;
                    gazeUntil = 0f;
                    return;
                }
            }
            // The bend point is a loose waypoint: coming within roam.bend.round (4.5 m) is enough
            // before heading for the real place.
            if (viaLeft && Flat(viaPlace - at).magnitude < Tuning.F("roam.bend.round", 4.5f))
            {
                viaLeft = false;
                nav.SetGoal(planPlace);
            }
            // A detour spot counts as reached within 1.5 m, and the goal returns to what the
            // detour was for.
            if (onDetour && Flat(nav.Goal - at).magnitude < 1.5f)
            {
                onDetour = false;
                nav.SetGoal(detourFor);
            }
            if (!nav.HasGoal && !climbing)
                nav.SetGoal(planPlace);
            // Detours are walked, never run.
            running = planRun && !onDetour;
            float remaining = Flat(planPlace - at).magnitude;
            // The walking push eases from full to 75 percent over the last 3 m: with 1.5 m left it
            // is 0.875 of planPush.
            float push = running ? MotionLibrary.RunPush : planPush * Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(remaining / 3f));
            // Bots and the player are approached to 2.2 m so the bot stops short of them. Three
            // stuck counts also end the walk.
            bool ended = Travel(push, planSight == Sight.Bot || planSight == Sight.You ? 2.2f : 0.9f, dt) || nav.StuckCount >= 3;
            // This heading feeds BeginGo, so the next plan favours the way the bot was going.
            if (walk.sqrMagnitude > 0.01f)
                roamHeading = Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(walk.x, 0f, walk.y).normalized;
            if (!ended || climbing)
                return;
            running = false;
            // Arrival needs 3 m flat and 1.6 m height, with no bend or detour still pending.
            bool there = !viaLeft && !onDetour && Flat(planPlace - at).magnitude < 3f && Mathf.Abs(planPlace.y - at.y) < 1.6f;
            if (!there)
            {
                // A bend point that cannot be reached is simply dropped.
                if (viaLeft)
                {
                    viaLeft = false;
                    nav.Clear();
                    nav.SetGoal(planPlace);
                    return;
                }
                Vector3 aim = onDetour ? detourFor : planPlace;
                // Up to three detours per plan. A nested detour keeps aiming at the original
                // target through detourFor.
                if (detours < 3 && WayRound(at, aim, out Vector3 side))
                {
                    detours++;
                    onDetour = true;
                    detourFor = aim;
                    nav.Clear();
                    nav.SetGoal(side);
                    Lab.Event("roam: something in the way, going round");
                    return;
                }
                // A bot that stalls within 15 m of the road tries to drive from where it is.
                if (planSight == Sight.Drive && driveOnRoad && Flat(planPlace - at).magnitude < 15f && DriveTheirWay())
                    return;
                Lab.Event("roam: no way there, another idea (" + Flat(planPlace - at).magnitude.ToString("0") + " m short; walking ended: " + travelEnded + ", stuck " + nav.StuckCount + ")");
                // The failed place is marked, which divides its future weight in BeginGo by 1 plus
                // its mark count and makes WayRound avoid it at two marks.
                SelfTaught.Bad(planPlace);
                nav.Clear();
                Idle(UnityEngine.Random.Range(1f, 2.5f));
                return;
            }
            nav.Clear();
            // The visited cell makes later ideas here weigh 0.6 instead of 1.5.
            visited.Add(Cell(at));
            // The stay lasts 4 to 10 s, times calm.
            float stay = UnityEngine.Random.Range(4f, 10f) * personality.calm;
            switch (planSight)
            {
                case Sight.Thing:
                    // At a loose object the bot picks something to play with, with chance
                    // roam.take, and plays for 30 s.
                    if (UnityEngine.Random.value < Tuning.F("roam.take", 0.9f) && FindSomethingToPlayWith())
                    {
                        act = Act.Play;
                        actUntil = Time.time + 30f;
                        return;
                    }
                    break;
                case Sight.High:
                    stay *= 1.5f;
                    break;
                case Sight.Drive:
                    // Drive attempts in order: the road walk, then, without own spawns, the
                    // recorded road and then a far place; if all fail the bot idles.
                    if (driveOnRoad && DriveTheirWay())
                        return;
                    if (!BotManager.OwnSpawns)
                    {
                        if (Lessons.Road() != null && DriveTheirWay())
                            return;
                        if (FarPlace(at, out Vector3 far) && DriveTo(far, "going for a drive", null))
                            return;
                    }
                    break;
                case Sight.Tall:
                    // The wall values in planWall go to the climb; the bot idles if the climb does
                    // not start.
                    if (ClimbWithTool(planWall.Item1, planWall.Item2, planWall.Item3))
                        return;
                    break;
            }
            Idle(stay);
            // The gaze lasts the stay, but no longer than 2.5 to 5 s.
            Look(planLook, null, "what it came to see", Mathf.Min(stay, UnityEngine.Random.Range(2.5f, 5f)));
            Lab.Event("roam: there (" + planWhy + "), staying " + stay.ToString("0") + " s");
        }

        /// <summary>Looks to either side for a clear, walkable spot to go round
        /// what is in the way, preferring small turns and a clear view on.</summary>
        private bool WayRound(Vector3 feet, Vector3 goal, out Vector3 side)
        {
            // side stays at the feet and false is returned when no direction qualifies.
            side = feet;
            Vector3 eye = feet + Vector3.up * 1.2f;
            Vector3 toward = Flat(goal - feet).normalized;
            float best = 0f;
            // Angles alternate sides and widen from 40 to 130 degrees.
            foreach (float angle in new float[] { 40f, -40f, 70f, -70f, 100f, -100f, 130f, -130f })
            {
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * toward;
                // A 0.3 m sphere is swept up to 8 m, so narrow gaps count as blocked.
                float clear = Physics.SphereCast(eye, 0.3f, dir, out RaycastHit hit, 8f, -1, QueryTriggerInteraction.Ignore) ? hit.distance : 8f;
                // A direction is rejected under 2.5 m of clearance, with no ground at 75 percent
                // of the clearance (at most 6 m), more than 1.2 m of height change, or two or more
                // bad marks.
                if (clear < 2.5f || !Ground(feet + dir * Mathf.Min(clear * 0.75f, 6f), out Vector3 spot) || Mathf.Abs(spot.y - feet.y) > 1.2f || SelfTaught.BadAt(spot) >= 2)
                    continue;
                // Example: clear 8 at 40 degrees scores 6.55, plus 4 if the goal is in view from
                // the spot (10.55); 100 degrees in view scores 8.36, so small turns win. Any kept
                // spot scores above zero, so any kept spot returns true.
                float score = clear * (1f - Mathf.Abs(angle) / 220f) + (Physics.Linecast(spot + Vector3.up * 1.2f, goal + Vector3.up * 1.2f, -1, QueryTriggerInteraction.Ignore) ? 0f : 4f);
                if (score > best)
                {
                    best = score;
                    side = spot;
                }
            }
            return best > 0f;
        }

        public bool Sitting
        {
            get { return sitting; }
        }

        private void SitFrame()
        {
            // SitPose keeps the bot sitting only while this was called within the last two frames,
            // so callers must call it every frame they want the bot seated.
            sitLifeFrame = Time.frameCount;
        }

        public void LabSit(bool on)
        {
            // The manual sit overrides the frame-based one and logs a measurement.
            labSitting = on;
            LabSitSay(on ? "sit asked" : "stand asked");
        }

        private void SitPose(float t)
        {
            // sitSince records each change between sitting and standing.
            bool down = labSitting || Time.frameCount - sitLifeFrame <= 2;
            if (down != sitting)
            {
                sitting = down;
                sitSince = Time.time;
                Lab.Event(down ? "sit: down on the ground for a rest" : "sit: up again");
            }
            if (!sitting)
                return;
            walk = Vector2.zero;
            float sway = Mathf.Sin(t * 1.4f);
            // Height drops sit.drop below standing, with a 4 mm sway. The hands rest 0.32 m
            // forward and 0.5 m below that height, pitched 80 degrees.
            float height = standingHeight - Tuning.F("sit.drop", 1.3f) + sway * 0.004f;
            pose.height = height;
            pose.leftPos = new Vector3(-0.2f, height - 0.5f, 0.32f);
            pose.rightPos = new Vector3(0.2f, height - 0.5f, 0.32f);
            pose.leftRot = Quaternion.Euler(80f, 10f, 0f);
            pose.rightRot = Quaternion.Euler(80f, -10f, 0f);
        }

        public void LabSitSay(string when)
        {
            PhysicsRig physics = rig.physicsRig;
            Rigidbody pelvis = Pelvis();
            Vector3 ground = pelvis != null ? pelvis.position : Feet;
            // Keeps the lowest hit below the pelvis within 3 m that is not part of this bot's rig,
            // and measures heights from it.
            foreach (RaycastHit hit in Physics.RaycastAll(ground, Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider.GetComponentInParent<RigManager>() != rig && hit.point.y < ground.y)
                    ground = hit.point;
            }
            // "?" marks readings that are not available.
            string headset = controls.headset == null || controls.vrRoot == null
                ? "?"
                : controls.vrRoot.InverseTransformPoint(controls.headset.position).y.ToString("0.00");
            Lab.Event("sit (" + when + "): state " + rig.bodyState
                + ", loco " + (physics != null && physics.ballLocoEnabled)
                + ", hips " + (pelvis != null ? (pelvis.position.y - ground.y).ToString("0.00") : "?")
                + " m over the ground, head " + (physics != null && physics.m_head != null ? (physics.m_head.position.y - ground.y).ToString("0.00") : "?")
                + " m, headset at " + headset
                + " m, pose " + pose.height.ToString("0.00"));
        }

        private void WaveOfTheirs()
        {
            waveClip = MoveSlots.Pick(MoveSlots.Kind.Wave, null, avatarCode);
            // waveUntil is measured from waveStart, so waveStart must be set before this call;
            // Smooth treats the time before waveUntil as waving.
            if (waveClip != null)
                waveUntil = waveStart + waveClip[waveClip.Length - 1].time;
        }

        /// <summary>Blends a recorded clip over the current pose, fading in and
        /// out at its ends.</summary>
        private void OverClip(Frame[] from, float t, float head)
        {
            float end = from[from.Length - 1].time;
            Frame frame = MotionLibrary.Sample(from, t);
            // The weight ramps in over the clip's first 0.25 s and out over its last 0.25 s: at t
            // 0.1 the ramp is 0.4, which smoothstep turns into 0.352.
            float weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(t, end - t) / 0.25f));
            // Hand positions are scaled by the current height over the recorded height, when the
            // recorded height is above 0.3.
            float scale = frame.height > 0.3f ? pose.height / frame.height : 1f;
            pose.leftPos = Vector3.Lerp(pose.leftPos, frame.leftPos * scale, weight);
            pose.rightPos = Vector3.Lerp(pose.rightPos, frame.rightPos * scale, weight);
            pose.leftRot = Quaternion.Slerp(pose.leftRot, frame.leftRot, weight);
            pose.rightRot = Quaternion.Slerp(pose.rightRot, frame.rightRot, weight);
            // head scales only the head blend. Grips are copied from the frame, not blended.
            pose.head = Quaternion.Slerp(pose.head, frame.head, weight * head);
            curl = -1f;
            pose.leftGrip = frame.leftGrip;
            pose.rightGrip = frame.rightGrip;
        }

        private void JumpOfTheirs()
        {
            if (jumpClip == null)
                return;
            // Time runs from the clip's own jump moment, so the recorded take-off lines up with
            // the real jump.
            float t = Time.time - jumpedAt + MoveSlots.JumpAt(jumpClip);
            // The overlay ends at the clip's end or 3 s after the jump, whichever comes first.
            if (t >= jumpClip[jumpClip.Length - 1].time || Time.time - jumpedAt > 3f)
            {
                jumpClip = null;
                return;
            }
            OverClip(jumpClip, t, 0.6f);
        }

        private void StartCrouchOfTheirs()
        {
            crouchClip = MoveSlots.Pick(MoveSlots.Kind.Crouch, null, avatarCode);
            if (crouchClip == null)
            {
                // Without a clip the bot squats 2 to 5 s at depth 0.4 to 0.75, and actUntil is
                // stretched to cover it.
                float time = Random(2f, 5f);
                Squat(time, Random(0.4f, 0.75f));
                actUntil = Mathf.Max(actUntil, Time.time + time + 0.5f);
                Lab.Event("crouches");
                return;
            }
            crouchStart = Time.time;
            actUntil = Mathf.Max(actUntil, Time.time + crouchClip[crouchClip.Length - 1].time + 0.5f);
            Lab.Event("crouches as you do");
        }

        private void CrouchOfTheirs()
        {
            if (crouchClip == null)
                return;
            float t = Time.time - crouchStart;
            bool walking = walk.sqrMagnitude > 0.01f;
            // Walking, any act, playing or climbing cuts the clip short. crouchReset is then set
            // for the crouch state.
            if (t >= crouchClip[crouchClip.Length - 1].time || walking || act != default(Act) || Playing || climbing)
            {
                crouchClip = null;
                crouchReset = true;
                return;
            }
            Frame frame = MotionLibrary.Sample(crouchClip, t);
            // Height comes from the frame's height relative to the clip's first frame, clamped
            // 0.35 to 1.05. Example: first 1.6 and frame 0.96 give 0.6 times the current height.
            float height = pose.height;
            OverClip(crouchClip, t, 0.5f);
            float standing = crouchClip[0].height > 0.3f ? crouchClip[0].height : standingHeight;
            pose.height = height * Mathf.Clamp(frame.height / standing, 0.35f, 1.05f);
            crouching = true;
            crouch = frame.crouch;
            feet = frame.feet;
        }

        public void Preview(Frame[] clip)
        {
            // Busy bots and clips under two frames are refused.
            if (clip == null || clip.Length < 2 || dead || Down || climbing || InLesson)
                return;
            // The mode to return to is never Replay or Clone; Stand is used instead.
            Mode back = mode == Mode.Replay || mode == Mode.Clone ? Mode.Stand : mode;
            previewClip = clip;
            SetMode(Mode.Replay);
            // previewing is only set if SetMode actually switched to Replay.
            previewing = mode == Mode.Replay;
            previewBack = back;
            Lab.Event("moves: shown on a bot (" + clip[clip.Length - 1].time.ToString("0.0") + " s)");
        }

        private void SmoothReset()
        {
            // The next Smooth call copies the pose without easing.
            smoothHas = false;
        }

        /// <summary>How much of an eased change is still left after the given
        /// time, falling smoothly from 1 to 0.</summary>
        private static float Left(float since, float time)
        {
            // The 0.01 floor avoids division by zero; negative since clamps to 1 left.
            float x = Mathf.Clamp01(since / Mathf.Max(0.01f, time));
            // One minus smootherstep: halfway through (x 0.5) it gives 0.5, and at or after time
            // it gives 0.
            return 1f - x * x * x * (x * (x * 6f - 15f) + 10f);
        }

        /// <summary>Eases the hands, head and height towards the new pose so
        /// sudden jumps, such as a change of what the body is doing, blend.</summary>
        private void Smooth(float dt)
        {
            float time = Tuning.F("smooth.time", 0.32f);
            // A gap of more than two frames makes the stored output stale, so the pose is taken as
            // it is.
            if (Time.frameCount - smoothFrame > 2)
                smoothHas = false;
            smoothFrame = Time.frameCount;
            // Snap case: the pose is stored as is, ease flags are cleared, and easeHeightAt is set
            // far in the past so the height remainder is 0.
            if (time <= 0f || dt <= 0f || !smoothHas || Time.time < smoothSkipUntil)
            {
                smoothOut = pose;
                smoothHas = true;
                easeLeft.moving = easeLeft.turning = easeRight.moving = easeRight.turning = easeHead.turning = false;
                easeHeightAt = -10f;
                return;
            }
            // Each activity sets its own bit, with play from bit 8 up. Any change between frames
            // marks a change of what the body is doing.
            int doing = (handOverride ? 1 : 0) | (Reloading ? 2 : 0) | (Time.time < waveUntil ? 4 : 0) | (crouchClip != null ? 8 : 0) | (holdAimedNow ? 16 : 0) | (leftOverride ? 32 : 0) | (jumpClip != null ? 64 : 0) | (int)play << 8;
            bool changed = doing != smoothDoing;
            smoothDoing = doing;
            bool auto = Tuning.F("smooth.auto", 0f) > 0.5f;
            // These are the thresholds handed to EasePlace and EaseTurn: 0.02 m and 3 degrees on a
            // change, dt-scaled under smooth.auto, and float.MaxValue otherwise.
            float jump = changed ? 0.02f : auto ? Mathf.Max(Tuning.F("smooth.jump", 0.07f), Tuning.F("smooth.speed", 6.5f) * dt) : float.MaxValue;
            float turn = changed ? 3f : auto ? Mathf.Max(Tuning.F("smooth.turn", 22f), 900f * dt) : float.MaxValue;
            pose.leftPos = EasePlace(ref easeLeft, pose.leftPos, smoothOut.leftPos, jump, time);
            pose.rightPos = EasePlace(ref easeRight, pose.rightPos, smoothOut.rightPos, jump, time);
            pose.leftRot = EaseTurn(ref easeLeft, pose.leftRot, smoothOut.leftRot, turn, time);
            pose.rightRot = EaseTurn(ref easeRight, pose.rightRot, smoothOut.rightRot, turn, time);
            pose.head = EaseTurn(ref easeHead, pose.head, smoothOut.head, turn, time);
            float height = pose.height;
            // A height gap above the threshold starts an ease from the last output. Example: from
            // 1.6 to 1.0 gives a gap of 0.6, so halfway through time the height reads 1.3.
            if (Mathf.Abs(height - smoothOut.height) > (changed ? 0.02f : auto ? Mathf.Max(0.05f, 2.5f * dt) : float.MaxValue))
            {
                easeHeightFrom = smoothOut.height - height;
                easeHeightAt = Time.time;
            }
            float rest = Left(Time.time - easeHeightAt, time);
            if (rest > 0f)
                pose.height = height + easeHeightFrom * rest;
            // The eased result is kept so the next frame compares against what was actually shown.
            smoothOut = pose;
        }
    }
}
