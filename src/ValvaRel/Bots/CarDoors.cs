using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace ValvaRel.Bots;

/// <summary>
/// Sewn car doors: the sim car's doors are hinged Rigidbodies, so a driving puppeteered ragdoll would swing the open door around and brain its occupant.
/// Collision is cut between every puppeteered part and each car's door bodies (found by name, "...door...", under each seat's Poolee),
/// so the door just ignores them.
/// Sweeps at most every 2 seconds.
/// </summary>
public static class CarDoors
{
    /// <summary>
    /// Starting at -10 lets the first call sweep at once.
    /// </summary>
    private static float sweptAt = -10f;
    private static readonly HashSet<(nint, nint)> done = new();

    public static void Sweep()
    {
        if (Time.time - sweptAt < 2f || Tuning.F("doors.through", 1f) < 0.5f) return;
        sweptAt = Time.time;

        // the car door bodies, found from every seat's car on each sweep, not once per car ever, so a car spawned later
        // still gets its doors sewn
        var doors = new List<Rigidbody>();
        var seenPoolees = new HashSet<nint>();

        foreach (var seat in Object.FindObjectsOfType<Seat>())
        {
            var pooled = seat != null ? seat.GetComponentInParent<Poolee>() : null;
            // Several seats share one car's Poolee, so each car is scanned once per sweep.
            if (pooled == null || !seenPoolees.Add(pooled.Pointer)) continue;
            foreach (var r in pooled.GetComponentsInChildren<Rigidbody>(true))
            {
                if (r != null && r.name.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0) doors.Add(r);
            }
        }

        // With no doors there is nothing to pair, and the bot loop and log are skipped.
        if (doors.Count == 0) return;

        int sewn = 0;
        foreach (var bot in BotManager.All)
        {
            var rig = bot.rig != null ? bot.rig.physicsRig : null;
            if (rig == null) continue;
            Collider[] botCols = null;
            foreach (var door in doors)
            {
                // Each bot-door pair is keyed by native pointers and sewn again only if the ignore
                // state was lost (the colliders were deactivated, e.g. pooled and respawned); a
                // recycled pointer from a destroyed rig or door would be checked the same way.
                // Bot colliders are fetched lazily, only when the bot has some door to look at.
                botCols ??= rig.GetComponentsInChildren<Collider>(true);
                if (!done.Add((bot.rig.Pointer, door.Pointer)) && StillSewn(door, botCols)) continue;
                foreach (var (dc, bc) in SolidPairs(door, botCols)) Physics.IgnoreCollision(dc, bc, true);
                sewn++;
            }
        }
        if (sewn > 0)
            Lab.Event($"doors: {doors.Count} car doors of {seenPoolees.Count} cars, bots now pass through them ({sewn} new bot-door pairs)");
    }

    private static bool StillSewn(Rigidbody door, Collider[] botCols)
    {
        foreach (var (dc, bc) in SolidPairs(door, botCols)) return Physics.GetIgnoreCollision(dc, bc);
        return true;
    }

    private static IEnumerable<(Collider, Collider)> SolidPairs(Rigidbody door, Collider[] botCols)
    {
        foreach (var dc in door.GetComponentsInChildren<Collider>(true))
        {
            // Only solid colliders owned by this exact door body are cut, so frame or seat
            // colliders under the same door object still collide.
            if (dc == null || dc.isTrigger || dc.attachedRigidbody != door) continue;
            foreach (var bc in botCols)
                if (bc != null && !bc.isTrigger) yield return (dc, bc);
        }
    }
}
