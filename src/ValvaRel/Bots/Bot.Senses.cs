using System;
using System.Collections.Generic;
using System.Text.Json;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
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
    // ---- senses: everything it knows comes from here, as a player would --------------
    public partial class Bot
    {
        private void Sense()
        {
            // No head means nothing to sense from, so the last frame's picture is kept as it was.
            var head = Head;
            if (head == null) return;
            var from = head.position;
            // Rebuilt from nothing each time, so a target that has gone from the lists stops
            // counting at once.
            hostiles.Clear();
            if (!enemy)
                hostiles.AddRange(Targets.Hostiles());
            else
            {
                // as the player's enemy it fights the player, and any other players too
                if (Targets.PlayerTarget(out var player)) hostiles.Add(player);
                hostiles.AddRange(Targets.OtherPlayers());
            }
            // Bots on the other side are added in both modes, so bots can fight each other as well
            // as the player.
            hostiles.AddRange(Targets.OtherSide(rig));

            seenEnemies.Clear();
            nearestSeen = default;
            mostDangerous = default;
            // 999 stands for nothing near; the first hostile found always comes in under it.
            nearestSeenDistance = nearestAnyDistance = 999f;
            float worstDanger = -1f;
            foreach (var t in hostiles)
            {
                var spot = t.Point;
                // This is the straight-line distance, height included, from its own head to the
                // target's point.
                float d = (spot - from).magnitude;
                // Nearest-any is taken before the range and sight checks, so something unseen
                // behind a wall still counts as close.
                if (d < nearestAnyDistance) { nearestAnyDistance = d; nearestAnyAt = spot; }
                if (d > Tuning.F("brain.see.far", 55f)) continue;
                // Targets without a transform share the zero key, so they also share one sight
                // memory.
                var key = t.transform != null ? t.transform.Pointer : IntPtr.Zero;
                // A target that has never been seen, or was last seen more than brain.sight
                // seconds ago (1.3 by default), is skipped.
                if (Targets.InSight(from, spot, t.transform, rig))
                    sightAt[key] = Time.time;
                else if (!sightAt.TryGetValue(key, out float last) || Time.time - last > Tuning.F("brain.sight", 1.3f)) continue;

                // seen or remembered clearly; memory fades after a short while
                seenEnemies.Add(spot);
                // The nearest and the most dangerous can be two different targets: it reports the
                // nearest but keeps track of the dangerous one.
                if (d < nearestSeenDistance) { nearestSeenDistance = d; nearestSeen = t; }
                float danger = Tactics.Danger(t, from);
                if (danger > worstDanger) { worstDanger = danger; mostDangerous = t; }
            }
            // Orders are applied after the sight pass, so they act on what was just seen.
            ObeyOrder(from);
            if (nearestSeen.transform != null)
            {
                if (!wasSeen && goal == Goal.Investigate) Feel("found");
                // The last known place and velocity belong to the most dangerous target, not the
                // nearest; Investigate later heads for them.
                lastEnemyAt = mostDangerous.Point;
                lastEnemyVelocity = Tactics.Velocity(mostDangerous);
                lastEnemyTime = Time.time;
            }
            // seeing one for the first time is worth saying once
            if (nearestSeen.transform != null && !wasSeen) Call("spot");
            // Updated only after the "found" and "spot" checks, so those fire once, on the tick
            // where sight begins.
            wasSeen = nearestSeen.transform != null;
            // the player just fired and nothing is in sight: look where the shot went
            if (Time.time - PlayerWatch.FiredAt < 0.5f && nearestSeen.transform == null)
            {
                lookAt = PlayerWatch.ShotAt;
                lookUntil = Time.time + 2.5f;
            }
            // a hostile that came too close to this one
            if (nearestAnyDistance < CloseCallRange && Time.time - closeCallAt > 2.5f)
            {
                closeCallAt = Time.time;
                Feel("close call");
                Knowledge.CloseCall();
            }
            // HashSet.Add returns true only for a cell not yet visited, so "new place" is felt
            // once for each 5 m cell.
            if (visited.Add(Cell(Feet)) && goal == Goal.Explore) Feel("new place");
            if (engaged.transform != null && !Targets.Alive(engaged))
            {
                // A kill only counts if this bot engaged the target within the last 2 s; a target
                // that died later is just forgotten.
                if (Time.time - engagedAt < 2f)
                {
                    // a prop it shot apart is its own feeling; an enemy hit here
                    // is a claimed kill, and it says what that kill was worth
                    if (engaged.prop != null) Feel("prop");
                    else
                    {
                        Feel("kill");
                        // None left in sight means this was the last, so it calls the area
                        // clear.
                        if (seenEnemies.Count == 0) Call("clear");
                        Knowledge.KilledWith(heldBarcode, (engaged.Point - from).magnitude);
                    }
                }
                // Cleared whether or not the kill was claimed, so a single death is never counted
                // twice.
                engaged = default;
            }
            var gid = Armed ? BarcodeOf(gun) : null;
            if (gid != heldBarcode)
            {
                // The time spent with the old gun is reported on every change, including to empty
                // hands and to another gun.
                if (heldBarcode != null)
                    Knowledge.HeldGun(heldBarcode, Time.time - heldSince);
                // "armed" is felt only when going from no gun to a gun, not when swapping one gun
                // for another.
                if (gid != null && heldBarcode == null) Feel("armed");
                heldBarcode = gid;
                heldSince = Time.time;
            }
            float playerDistance = Player.Head != null ? Flat(Player.Head.position - from).magnitude : 0f;
            // Slot 0 is always 1, a constant input for the learned worth; the other slots are 0/1
            // flags or a 0..1 fraction.
            seen[0] = 1f;
            seen[1] = nearestSeen.transform != null ? 1f : 0f;
            seen[2] = nearestSeenDistance < 5f ? 1f : 0f;
            // Four or more enemies seen saturates at 1, so 2 seen gives 0.5.
            seen[3] = Mathf.Clamp01(seenEnemies.Count / 4f);
            seen[4] = Armed ? 1f : 0f;
            seen[5] = Armed && AmmoFraction() < 0.3f ? 1f : 0f;
            seen[6] = playerDistance > 10f ? 1f : 0f;
            seen[7] = nearestSeen.transform == null && Time.time - lastEnemyTime < 25f ? 1f : 0f;
            seen[8] = Time.time - closeCallAt < 5f ? 1f : 0f;
            seen[9] = PlayerWatch.Fighting ? 1f : 0f;
        }

        /// <summary>
        /// Makes a 5 m grid cell key: the x index sits in the high 32 bits, the z index in the low
        /// 32. The mask stops a negative z from filling the high half with sign bits. For example,
        /// (12, 0, -3) gives x 2 and z -1, so the key is 0x2_FFFFFFFF.
        /// </summary>
        private static long Cell(Vector3 p)
            => ((long)Mathf.FloorToInt(p.x / CellSize) << 32) ^ (Mathf.FloorToInt(p.z / CellSize) & 0xffffffffL);

        // what the gun is, as the catalogue knows it: the crate barcode, shared by
        // everything stamped with it, and the object's own name as a fallback
        private static string BarcodeOf(Gun g)
        {
            try
            {
                var poolee = g.GetComponentInParent<Poolee>();
                // With no crate, the name is the fallback, so copies of one gun spawned without a
                // crate may not share an ID.
                return poolee != null && poolee.SpawnableCrate != null ? poolee.SpawnableCrate.Barcode.ID : g.name;
            }
            catch (Exception) { return g.name; }
        }

        private float AmmoFraction()
        {
            try
            {
                // Falls back to 15 rounds when there is no default magazine. The Max(1, ...) keeps
                // the division off zero.
                int full = gun.defaultMagazine != null ? Mathf.Max(1, gun.defaultMagazine.rounds) : 15;
                // For example, 6 rounds left out of 15 gives 0.4, which is above the 0.3 low-ammo
                // mark.
                return Mathf.Clamp01(gun.AmmoCount() / (float)full);
            }
            catch (Exception) { return 1f; }
        }
    }
}
