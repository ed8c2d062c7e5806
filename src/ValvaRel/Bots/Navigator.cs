using System;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.AI;

namespace ValvaRel.Bots
{
    /// <summary>Leads one bot across the level: it keeps the route to its goal, built from the level's
    /// navigation mesh where there is one, and answers each step with the flat direction to walk.
    ///
    /// On the mesh the bot follows a point a little way down the route, so corners are rounded off.
    /// Off it the bot steers straight at the goal by feel: a wall ahead is skirted along its face,
    /// ground ahead sets how far the feet should rise, and no ground ahead is reported as a drop.</summary>
    public class Navigator
    {
        private readonly NavMeshPath path = new NavMeshPath();
        private Vector3[] corners = new Vector3[0];
        private float offMeshFrom = -1f;
        private float offMeshSince = -10f;
        private int next;
        private const float Repath = 0.5f;
        private const float CornerReached = 0.45f;
        private float repathAt;
        private Vector3 lastPlace;
        private float lastPlaceAt;
        private float pushedFor;
        private bool gaveUp;
        private Vector3 firstLeg;
        private float wayKeptSince;
        private Vector3 wayGoal;
        private Vector3 lastDir;
        private Vector3 lastGoal;
        private float lastDirAt;
        private float turnSaidAt;
        private bool wasMesh;
        private int lastNext, lastCorners;
        private float slideSide;
        private float slideUntil;
        private float sideUntil;
        private Vector3 slideDir;

        public Vector3 Goal { get; private set; }
        public bool HasGoal { get; private set; }
        public bool OnMesh { get; private set; }
        public int StuckCount { get; private set; }
        public void SetGoal(Vector3 goal)
        {
            // A goal within 3 m of the current one, with a route of at least two corners, counts
            // as the same goal.
            bool repeat = HasGoal && Flat(goal - Goal).magnitude < 3f && corners.Length >= 2;
            Goal = goal; HasGoal = true;
            // A goal close to the current one keeps the route and only brings the next re-plan forward;
            // a new goal forces a re-plan at once and forgets how stuck the bot was.
            repathAt = repeat ? Mathf.Min(repathAt, Time.time + 0.25f) : 0f;
            if (!repeat) { StuckCount = 0; gaveUp = false; }
        }
        /// <summary>Marks the current goal as unreachable: the stuck count is raised to at least three
        /// and is no longer reset by movement until a new goal is set.</summary>
        public void GiveUp()
        {
            gaveUp = true;
            StuckCount = Mathf.Max(StuckCount, 3);
        }
        public int Swerves { get; private set; }
        public int MeshFlips { get; private set; }
        public void Clear()
        {
            HasGoal = false;
            corners = new Vector3[0];
            StuckCount = 0;
            gaveUp = false;
        }
        public float Remaining(Vector3 feet)
        {
            if (!HasGoal) return 0f;
            float d = 0f; Vector3 prev = feet;
            // Sums the flat distance from the feet through each remaining corner; heights are
            // ignored, so stairs add nothing.
            for (int i = next; i < corners.Length; i++) { d += Flat(corners[i] - prev).magnitude; prev = corners[i]; }
            // With no corners left the answer is the straight flat distance to the goal, never
            // zero while a goal is set.
            return next < corners.Length ? d : Flat(Goal - feet).magnitude;
        }

        /// <summary>The flat direction to walk this step. <paramref name="rise"/> is how far the feet
        /// should rise to the ground ahead, and <paramref name="drop"/> tells that no ground was found
        /// ahead, in which case <see cref="DropDepth"/> says how far down the ground is.
        ///
        /// The heading may only turn a limited number of degrees per second, unless a drop was found.
        /// Sudden large turns are written to the log with what caused them.</summary>
        public Vector3 Steer(Vector3 feet, Vector3 chest, Vector3 facing, out float rise, out bool drop)
        {
            rise = 0f; drop = false; DropDepth = 0f;
            if (!HasGoal) return Vector3.zero;
            // Re-plan when the route is used up, the goal has moved, the bot has strayed from the
            // route, or the re-plan timer has run out.
            bool done = corners.Length < 2 || next >= corners.Length;
            // The goal the route was built for is compared with the current goal, so slow drift
            // below 1.5 m never forces a re-plan by itself.
            bool refashion = Flat(Goal - wayGoal).magnitude > Tuning.F("nav.regoal", 1.5f);
            bool stray = !done && OffWay(feet) > Tuning.F("nav.stray", 2f);
            if (done || refashion || stray || Time.time >= repathAt)
            {
                repathAt = Time.time + Tuning.F("nav.again", 2.5f);
                // Only a used-up route or a stray asks for a fresh start; a timer or goal-change
                // re-plan may still keep the old route if the new one swerves.
                FindWay(feet, done || stray);
                wayGoal = Goal;
            }
            // Skip corners already within reach, and also a corner that lies behind the bot
            // relative to the next leg when it is within 1.6 m, so the bot never doubles back to
            // touch it. The last corner is never skipped.
            while (next < corners.Length - 1
                && (Flat(corners[next] - feet).magnitude < Tuning.F("nav.corner", 0.8f)
                    || Vector3.Dot(Flat(corners[next] - feet), Flat(corners[next + 1] - corners[next])) < 0f
                       && Flat(corners[next] - feet).magnitude < 1.6f))
                next++;
            Vector3 corner = next < corners.Length ? corners[next] : Goal;
            float dist = Flat(corner - feet).magnitude;
            Vector3 dir = Flat((OnMesh ? LookAhead(feet, Tuning.F("nav.ahead", 1.3f)) : corner) - feet);
            // A look-ahead point within 5 cm of the feet (0.05 squared is 0.0025) falls back to
            // the corner itself.
            if (dir.sqrMagnitude < 0.0025f) dir = Flat(corner - feet);
            if (dir.sqrMagnitude < 0.0025f) return Vector3.zero;
            dir.Normalize();
            // Rise comes from the route only near a corner (under 1.2 m); farther away it is left
            // to the ground probe off the mesh.
            rise = dist < 1.2f ? corner.y - feet.y : 0f;
            // The route heading before wall steering, kept so the log can tell how far a wall bent
            // it.
            Vector3 route = dir;
            if (!OnMesh)
            {
                dir = Feel(feet, chest, dir, ref rise, out drop);
                if (drop) DropDepth = Depth(feet, dir);
            }
            // Limit how fast the heading may turn while steering is continuous.
            if (lastDir.sqrMagnitude > 0.01f && Time.time - lastDirAt < 0.3f && !drop)
            {
                // At the default 170 deg/s and 60 frames a second this allows about 2.8 degrees
                // per frame; the 0.005 s floor keeps a tiny frame from freezing the turn.
                float room = Tuning.F("nav.turn", 170f) * Mathf.Max(Time.deltaTime, 0.005f);
                dir = Flat(Vector3.RotateTowards(lastDir, dir, room * Mathf.Deg2Rad, 0f)).normalized;
            }
            // Log a sudden large turn together with what may have caused it.
            if (lastDir.sqrMagnitude > 0.01f && Time.time - lastDirAt < 0.3f && Vector3.Angle(lastDir, dir) > 50f && Time.time - turnSaidAt > 0.4f)
            {
                turnSaidAt = Time.time;
                Lab.Event("nav: its way turned " + Vector3.SignedAngle(lastDir, dir, Vector3.up).ToString("0") + " deg at once: "
                    + (OnMesh ? "on the level's ways" : "by feel") + (wasMesh != OnMesh ? " (was " + (wasMesh ? "on them" : "by feel") + ")" : "")
                    + ", corner " + next + " of " + corners.Length + (lastNext != next ? " (was " + lastNext + ")" : "")
                    + (lastCorners != corners.Length ? ", new way" : "") + (Vector3.Angle(route, dir) > 10f ? ", turned " + Vector3.Angle(route, dir).ToString("0") + " by a wall" : "")
                    + ", " + dist.ToString("0.0") + " m to the corner, goal " + Flat(Goal - feet).magnitude.ToString("0") + " m"
                    + (Flat(Goal - lastGoal).magnitude > 0.5f ? ", goal moved " + Flat(Goal - lastGoal).magnitude.ToString("0.0") + " m" : ""));
            }
            lastDir = dir; lastDirAt = Time.time; wasMesh = OnMesh; lastNext = next; lastCorners = corners.Length; lastGoal = Goal;
            return dir;
        }

        /// <summary>How far the feet are, sideways, from the current leg of the route (from the previous
        /// corner to the next one).</summary>
        private float OffWay(Vector3 feet)
        {
            // Before the first corner is passed, or past the last, there is no leg to stray from.
            if (next <= 0 || next >= corners.Length) return 0f;
            Vector3 a = corners[next - 1], b = corners[next], span = Flat(b - a);
            // Projects the feet onto the leg and clamps to its ends, so standing beyond a corner
            // measures the distance to that corner.
            float t = span.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(Flat(feet - a), span) / span.sqrMagnitude) : 0f;
            return Flat(feet - (a + (b - a) * t)).magnitude;
        }

        /// <summary>How far a route runs from where the bot stands.</summary>
        private static float Length(Vector3[] way, int from, Vector3 start)
        {
            float d = 0f; Vector3 prev = start;
            for (int i = from; i < way.Length; i++) { d += Flat(way[i] - prev).magnitude; prev = way[i]; }
            return d;
        }

        /// <summary>Asks the navigation mesh for a route to the goal and keeps it when there is one;
        /// otherwise the route is a straight line from the feet to the goal.</summary>
        private void FindWay(Vector3 feet, bool afresh = true)
        {
            // Shadows the field so the grace period below knows whether the previous route came
            // from the mesh.
            bool wasMesh = OnMesh;
            OnMesh = false;
            try
            {
                // The feet may be up to 2.2 m from the mesh and the goal up to 3 m; a partial path
                // is accepted, only an invalid one is not.
                if (NavMesh.SamplePosition(feet, out var a, 2.2f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(Goal, out var b, 3f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path)
                    && path.status != NavMeshPathStatus.PathInvalid)
                {
                    Vector3[] c = path.corners;
                    if (c != null && c.Length >= 2)
                    {
                        Vector3 fresh = Flat(c[1] - c[0]);
                        // The heading of the route being walked, only while the bot is still on it.
                        Vector3 old = wasMesh && corners.Length >= 2 && next < corners.Length ? Flat(corners[next] - feet) : Vector3.zero;
                        // A new route that sets off in a sharply different direction to the same place is
                        // refused unless it is clearly shorter than what is left of the old one.
                        bool hold;
                        if (!afresh && old.sqrMagnitude > 0.2f && fresh.sqrMagnitude > 0.01f
                            && Vector3.Angle(old, fresh) > Tuning.F("nav.swerve", 40f)
                            && Flat(corners[corners.Length - 1] - Goal).magnitude < Tuning.F("nav.keep.end", 5f))
                            hold = Length(c, 1, c[0]) > Length(corners, next, feet) * Tuning.F("nav.keep.shorter", 0.75f) - 1f;
                        else hold = false;
                        if (hold) { Swerves++; OnMesh = true; return; }
                        // The time a route has been kept restarts only when its first leg turns by
                        // more than 55 degrees.
                        if (firstLeg.sqrMagnitude < 0.01f || Vector3.Angle(firstLeg, fresh) > 55f) wayKeptSince = Time.time;
                        firstLeg = fresh;
                        // Index 0 is the start point sampled under the feet, so walking begins at
                        // corner 1.
                        corners = c; next = 1; OnMesh = true; offMeshFrom = -1f; return;
                    }
                }
            }
            catch (Exception) { }
            if (wasMesh)
            {
                // Losing the mesh route: keep the old route for a short grace period before falling
                // back to steering by feel, but not again too soon after the last fallback.
                MeshFlips++;
                // A further fallback within 1.5 s of the last one gets no grace period.
                if (corners.Length >= 2 && next < corners.Length && Time.time - offMeshSince > 1.5f)
                {
                    if (offMeshFrom < 0f) offMeshFrom = Time.time;
                    // For 1.2 s after the mesh was lost the old route is kept and still counted as
                    // on the mesh.
                    if (Time.time - offMeshFrom < 1.2f) { OnMesh = true; return; }
                    offMeshSince = Time.time;
                }
            }
            offMeshFrom = -1f;
            firstLeg = Vector3.zero;
            // The straight-line route from the feet to the goal.
            corners = new[] { feet, Goal };
            next = 1;
        }

        /// <summary>The point along the route a distance ahead of the feet, gathering the corners as
        /// the distance runs past them — smoother than steering to each corner as it comes.</summary>
        public Vector3 LookAhead(Vector3 feet, float distance)
        {
            if (!HasGoal) return feet;
            Vector3 at = feet; float len = distance;
            for (int i = next; i < corners.Length; i++)
            {
                Vector3 to = Flat(corners[i] - at);
                float d = to.magnitude;
                // Ends part-way along this leg; legs shorter than 1 mm are stepped over.
                if (d >= len && d > 0.001f) return at + to / d * len;
                len -= d;
                // The height is kept from the feet; only the corner's horizontal position is taken.
                at = new Vector3(corners[i].x, at.y, corners[i].z);
            }
            // A distance reaching past the last corner ends at the goal itself.
            return Goal;
        }

        /// <summary>How far below the feet the ground lies just ahead, when the last step found a drop;
        /// 99 when no ground was found at all.</summary>
        public float DropDepth { get; private set; }
        private static float Depth(Vector3 feet, Vector3 dir)
        {
            // Cast from half a metre up, 0.9 m ahead, down to 30 m.
            return Physics.Raycast(feet + dir * 0.9f + Vector3.up * 0.5f, Vector3.down, out var hit, 30f, -1, QueryTriggerInteraction.Ignore)
                ? feet.y - hit.point.y : 99f;
        }

        /// <summary>Steering off the mesh. A wall ahead of the chest (other than a player rig) is skirted
        /// along its face; the side is chosen by the heading, or, when walking straight at the wall, by
        /// which side has more room, and it is kept for a while. The ground just ahead sets the rise;
        /// no ground ahead is a drop.</summary>
        private Vector3 Feel(Vector3 feet, Vector3 chest, Vector3 dir, ref float rise, out bool drop)
        {
            drop = false;
            // The 0.18 m sphere probes 0.9 m ahead of the chest.
            if (Physics.SphereCast(chest, 0.18f, dir, out var wall, 0.9f, -1, QueryTriggerInteraction.Ignore) && !IsBot(wall))
            {
                Vector3 free = Flat(wall.normal);
                if (free.sqrMagnitude > 0.01f)
                {
                    // The direction along the wall face, at right angles to its flat normal.
                    Vector3 along = Vector3.Cross(Vector3.up, free.normalized);
                    // A side chosen earlier holds until its time runs out; otherwise the side
                    // follows which way the heading already leans along the wall.
                    float side = Time.time < sideUntil && slideSide != 0f ? slideSide
                        : Vector3.Dot(along, dir) < 0f ? -1f : 1f;
                    if (Time.time >= sideUntil || slideSide == 0f)
                    {
                        // Walking within about 17 degrees of straight at the wall is head-on.
                        if (Mathf.Abs(Vector3.Dot(along, dir)) < 0.3f)
                        {
                            // Head-on: measure the room on either side, up to three metres.
                            bool hitRight = Physics.SphereCast(chest, 0.18f, along, out var right, 3f, -1, QueryTriggerInteraction.Ignore);
                            bool hitLeft = Physics.SphereCast(chest, 0.18f, -along, out var leftward, 3f, -1, QueryTriggerInteraction.Ignore);
                            float rside = hitRight ? right.distance : 3f, lside = hitLeft ? leftward.distance : 3f;
                            // A difference of 0.3 m or less leaves the side to the heading.
                            if (Mathf.Abs(rside - lside) > 0.3f) side = rside > lside ? 1f : -1f;
                        }
                        slideSide = side;
                    }
                    // Every wall contact renews the hold on the side, so the bot keeps one side
                    // while it stays against the wall.
                    sideUntil = Time.time + Tuning.F("nav.side.keep", 2.5f);
                    // Slides along the wall with a slight push away from it, so the next cast does
                    // not hit the same face at once.
                    dir = (along * side + free.normalized * 0.4f).normalized;
                    slideDir = dir; slideUntil = Time.time + Tuning.F("nav.slide.on", 0.35f);
                }
            }
            else if (Time.time < slideUntil && slideDir.sqrMagnitude > 0.01f) dir = (slideDir + dir * 0.5f).normalized;
            // Looks 0.7 m ahead from 1.4 m up, down to 2 m below the feet; nothing found there is
            // a drop.
            if (Physics.Raycast(feet + dir * 0.7f + Vector3.up * 1.4f, Vector3.down, out var foot, 3.4f, -1, QueryTriggerInteraction.Ignore))
                rise = Mathf.Max(rise, foot.point.y - feet.y);
            else drop = true;
            return dir;
        }

        /// <summary>Whether what was hit belongs to a player rig, which is not treated as a wall.</summary>
        private static bool IsBot(RaycastHit hit)
        {
            return hit.collider != null
                && hit.collider.GetComponentInParent<RigManager>() != null;
        }

        /// <summary>Moves a place up onto static, walkable ground above it, when the place lies well away
        /// from the given height; places close to that height are returned unchanged.</summary>
        public static Vector3 Surface(Vector3 place, float level)
        {
            try
            {
                // Within 0.6 m of the height the place is left alone.
                if (Mathf.Abs(place.y - level) < 0.6f) return place;
                // Looks down from 2.5 m above the higher of the two heights, over 9 m.
                foreach (var hit in Physics.RaycastAll(new Vector3(place.x, Mathf.Max(level, place.y) + 2.5f, place.z),
                    Vector3.down, 9f, -1, QueryTriggerInteraction.Ignore))
                    if (hit.collider != null && hit.collider.attachedRigidbody == null && hit.normal.y >= 0.6f
                        && hit.point.y > place.y + 0.4f && hit.point.y < level + 2.5f)
                        place = hit.point;
            }
            catch (Exception) { }
            return place;
        }

        /// <summary>Counts the bot as stuck when it has been pushing for a while without moving far; each
        /// check spans at least a second. The count is reset by movement unless the goal was given up.</summary>
        public bool CheckStuck(Vector3 feet, float push, float dt)
        {
            // A push under 0.25 clears the timer and moves the reference point, so standing still
            // on purpose is never stuck.
            if (push < 0.25f) { pushedFor = 0f; lastPlace = feet; lastPlaceAt = Time.time; return false; }
            pushedFor += dt;
            if (Time.time - lastPlaceAt < 1f) return false;
            // For example, at full push (1) moving less than 0.2 m in a second or more counts as
            // stuck.
            bool stuck = pushedFor > 0.9f && Flat(feet - lastPlace).magnitude < 0.2f * push;
            lastPlace = feet; lastPlaceAt = Time.time;
            if (stuck) StuckCount++; else if (!gaveUp) StuckCount = 0;
            return stuck;
        }

        /// <summary>A random place between two distances from a point, for wandering: a spot on the
        /// navigation mesh when there is one nearby, otherwise ground in plain sight of the point.</summary>
        public static bool RandomPlace(Vector3 around, float near, float far, out Vector3 place)
        {
            // Up to 20 tries; failing all of them returns the point itself and false.
            for (int i = 0; i < 20; i++)
            {
                // The normalized circle point fixes only the direction, so the distance is even
                // between near and far.
                Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(near, far);
                var where = around + new Vector3(r.x, 0f, r.y);
                try
                {
                    if (NavMesh.SamplePosition(where, out var hit, 2.5f, NavMesh.AllAreas))
                    {
                        place = Surface(hit.position, around.y);
                        return true;
                    }
                }
                catch (Exception) { }
                Vector3 top = around + Vector3.up * 1.2f, there2 = where + Vector3.up * 1.2f;
                // A place hidden from 1.2 m above the point is skipped.
                if (Physics.Linecast(top, there2, -1, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Raycast(there2, Vector3.down, out var floor, 3f, -1, QueryTriggerInteraction.Ignore))
                {
                    place = floor.point; return true;
                }
            }
            place = around; return false;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
