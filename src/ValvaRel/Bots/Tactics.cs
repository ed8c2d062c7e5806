using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Il2CppSLZ.Marrow;
using BoneLib;

namespace ValvaRel.Bots;

/// Things that are not about getting a target or drawing it: predicting where a mover is going,
/// knowing whether something is about to hit us, finding a wall to hide behind, knowing where
/// the player is pointing. Kept apart so the seeing, thinking, and fighting read on their own.
public static class Tactics
{
    // ---- moving targets ----

    static readonly Dictionary<IntPtr, (Vector3 at, float time, Vector3 vel)> tracks = new();

    /// Forget every track when leaving a level.
    public static void ForgetLevel() => tracks.Clear();

    /// How a thing is moving, in metres a second, measured between sightings. Smoothed, since
    /// one reading can be pure noise. Nothing that has not been seen just now is said to be
    /// moving at all.
    public static Vector3 Velocity(Targets.Target t)
    {
        if (t.aim == null) return Vector3.zero;
        var pointer = t.aim.Pointer;
        var now = t.Point;
        if (tracks.TryGetValue(pointer, out var last))
        {
            var dt = Time.time - last.time;
            // Two sightings closer than 0.05 s apart give a jumpy division, so the last smoothed
            // speed is returned and the track is not updated.
            if (dt < 0.05f) return last.vel;
            // A track older than 1.5 s says nothing about motion now, so it restarts at zero.
            // Otherwise half old, half new: a last speed of 2 m/s and a fresh reading of 4 m/s
            // give 3 m/s.
            var seen = dt < 1.5f ? Vector3.Lerp(last.vel, (now - last.at) / dt, 0.5f) : Vector3.zero;
            tracks[pointer] = (now, Time.time, seen);
            return seen;
        }
        // The first sighting has no earlier point to measure from, so it counts as standing still.
        tracks[pointer] = (now, Time.time, Vector3.zero);
        return Vector3.zero;
    }

    /// How much to worry about a thing, from where it is, where it is heading, and what the
    /// player has just done. Nearer is worse, and so is moving at us.
    public static float Danger(Targets.Target t, Vector3 from)
    {
        var there = t.Point - from;
        var distance = there.magnitude;
        var vel = Velocity(t);
        // Only the part of the speed aimed straight at us counts. Moving away scores zero, never a
        // negative amount.
        var coming = distance > 0.01f ? Mathf.Max(0f, -Vector3.Dot(vel, there / distance)) : 0f;
        // At 0 m the nearness term is 10, at 9 m it is 1. A thing 4 m off coming at us at 2 m/s
        // scores 10/5 + 3 = 5.
        var score = 10f / (distance + 1f) + coming * 1.5f;

        // The player has just fired at a spot near this thing.
        if (Time.time - PlayerWatch.FiredAt < 2.5f && (PlayerWatch.ShotAt - t.Point).magnitude < 2.5f) score += 3f;
        return score;
    }

    // ---- cover ----

    /// A point the body can stand on from which none of the enemies can be seen.
    /// False if there is nowhere.
    public static bool FindCover(Vector3 feet, List<Vector3> enemies, out Vector3 cover)
    {
        cover = feet;
        if (enemies.Count == 0) return false;
        var best = float.MaxValue;

        // Twenty-four tries, one every 15 degrees with up to 6 degrees of jitter, cover the full
        // circle at 2.5 to 10 m out.
        for (var i = 0; i < 24; i++)
        {
            var angle = i * 15f + UnityEngine.Random.Range(-6f, 6f);
            var dist = UnityEngine.Random.Range(2.5f, 10f);
            var candidate = feet + Quaternion.Euler(0, angle, 0) * Vector3.forward * dist;

            bool onNav = false;
            try
            {
                // Snapping to the navmesh puts the point on ground the body can walk to. If there
                // is no navmesh here the call can throw, which is treated as a miss.
                if (NavMesh.SamplePosition(candidate, out var hit, 1.5f, NavMesh.AllAreas))
                {
                    candidate = hit.position;
                    onNav = true;
                }
            }
            catch (Exception) { }

            if (!onNav)
            {
                // Off the navmesh, demand a floor that is actually there.
                if (!Physics.Raycast(candidate + Vector3.up * 1.5f, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.7f) continue;
                candidate = hit.point;
                // A floor more than 1.2 m above or below the feet is taken to be another storey.
                if (Mathf.Abs(candidate.y - feet.y) > 1.2f) continue;   // another storey
            }

            // Roughly head height for a crouching body, so cover only as high as the waist does
            // not count.
            var eye = candidate + Vector3.up * 1.2f;
            bool hidden = true;
            foreach (var e in enemies)
            {
                // A line that reaches the enemy without hitting anything leaves this point in the
                // open.
                if (Physics.Linecast(eye, e, out var h, ~0, QueryTriggerInteraction.Ignore))
                {
                    // A fixed wall close by hides me; a loose object or a far one does not.
                    if ((h.point - eye).magnitude <= 3f
                        && (h.rigidbody == null || h.rigidbody.isKinematic)) continue;
                }
                hidden = false;
                break;
            }
            if (!hidden) continue;

            // Nearer is cheaper; standing close to a seen enemy is not safer than it looks.
            var score = (candidate - feet).magnitude;
            // Each enemy within 6 m adds twice its shortfall. An enemy 2 m away adds 8, the same
            // as standing 8 m further off.
            foreach (var e in enemies) score += Mathf.Max(0, 6f - (e - candidate).magnitude) * 2f;
            if (score < best) { best = score; cover = candidate; }
        }
        // The best score is only lowered when some candidate passed every check.
        return best < float.MaxValue;
    }

    // ---- the player's own line of fire ----

    /// True if the player's weapon is pointed at this point, with which way out of it.
    public static bool InPlayersLine(Vector3 point, out Vector3 outOfIt)
    {
        outOfIt = Vector3.zero;
        var gun = Player.GetComponentInHand<Gun>(Player.RightHand);
        if (gun == null) gun = Player.GetComponentInHand<Gun>(Player.LeftHand);
        Transform muzzle = gun != null ? gun.firePointTransform : null;
        if (muzzle == null) return false;

        var to = point - muzzle.position;
        var along = Vector3.Dot(to, muzzle.forward);
        // Only from 0.3 m to 40 m out along the barrel. Anything behind the muzzle or further away
        // is not counted.
        if (along < 0.3f || along > 40f) { return false; }
        var across = to - muzzle.forward * along;
        // Only the sideways part counts, so the way out is a step left or right, never up or down.
        across.y = 0;
        // The allowed band widens with distance: 0.8 m at the muzzle, 1.6 m at 40 m.
        if (across.magnitude > 0.8f + along * 0.02f) { return false; }
        // Dead centre gives no sideways direction, so the muzzle's right-hand side is used
        // instead.
        outOfIt = across.sqrMagnitude > 0.0001f ? across.normalized : Vector3.Cross(Vector3.up, muzzle.forward).normalized;
        return true;
    }

    /// True if a point is in the line of fire of the given muzzle.
    public static bool InLineOf(Transform muzzle, Vector3 point, float wide, out Vector3 outOfIt)
    {
        outOfIt = Vector3.zero;
        if (muzzle == null) return false;
        var to = point - muzzle.position;
        var along = Vector3.Dot(to, muzzle.forward);
        if (along < 0.3f || along > 60f) { return false; }
        var across = to - muzzle.forward * along;
        across.y = 0;
        // Spreads twice as fast as the player's band. At 60 m it is wide + 2.4 m.
        if (across.magnitude > wide + along * 0.04f) { return false; }
        outOfIt = across.sqrMagnitude > 0.0001f ? across.normalized : Vector3.Cross(Vector3.up, muzzle.forward).normalized;
        return true;
    }

    /// The player's gun's muzzle, if he has one in his hand.
    public static Transform PlayersMuzzle()
    {
        var gun = Player.GetComponentInHand<Gun>(Player.RightHand);
        if (gun == null) gun = Player.GetComponentInHand<Gun>(Player.LeftHand);
        return gun != null ? gun.firePointTransform : null;
    }

    /// True if there is room to step back in the given direction.
    public static bool RoomBehind(Vector3 chest, Vector3 back)
    {
        // A 0.2 m sphere swept 1.2 m back, so a narrow gap a step could not pass through still
        // counts as blocked.
        return !Physics.SphereCast(chest, 0.2f, back, out _, 1.2f, ~0, QueryTriggerInteraction.Ignore);
    }
}
