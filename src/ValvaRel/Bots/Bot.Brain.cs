using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using Vector3 = UnityEngine.Vector3;

namespace ValvaRel.Bots
{
    // ---- choice ------------------------------------------------------------------
    public partial class Bot
    {
        // ammo fraction below which a magazine gets changed, taken from how the player does it
        private static float ReloadBelow => Mathf.Clamp(Knowledge.Style.Median(Knowledge.Style.reloadAt, 0.25f), 0.05f, 0.6f);

        /// <summary>
        /// The immediate appeal of a goal, 0 to about 1. 0 or less rules the goal out for this
        /// think. Think adds learned worth and stickiness on top.
        /// </summary>
        private float Fit(Goal g, out string reason)
        {
            bool hasSight = nearestSeen.transform != null;
            // A memory counts for 25 s after last sight; seen[7] uses the same window.
            bool rememberedEnemy = !hasSight && Time.time - lastEnemyTime < 25f;
            float playerDistance = Player.Head != null && Head != null ? Flat(Player.Head.position - Head.position).magnitude : 0f;
            bool lowAmmo = Armed && AmmoFraction() < 0.3f;
            reason = "";
            switch (g)
            {
                // fights while armed with something in sight, and holds on a while after losing it
                case Goal.Fight:
                    // The reason is set before the early returns, so the label shows even when the
                    // fit comes out as 0.
                    reason = hasSight ? "enemy " + nearestSeenDistance.ToString("0") + " m" + (seenEnemies.Count > 1 ? ", " + seenEnemies.Count + " seen" : "") : "";
                    if (hasSight && Armed) return 0.9f;
                    // a lull between targets is not the end of the fight
                    float hold = coverPhase != CoverPhase.None ? Tuning.F("cover.keep", 65f) : Tuning.F("brain.keep", 4.5f);
                    // 0.72 is below the 0.9 for a fight in sight, so a real sighting of another
                    // goal can still win during the lull.
                    if (Armed && Time.time - lastEnemyTime < hold) return 0.72f;
                    return 0f;
                case Goal.Retreat:
                    // Both reasons are worded for the two armed/unarmed branches below; the 1.8 m
                    // case reuses them.
                    reason = Reloading ? "too close to reload" : "too many";
                    // with something to shoot back with, a reload is what makes too close
                    // unbearable; without it, a crowd is
                    if (nearestAnyDistance < 3f && Armed && Reloading) return 0.95f;
                    // Unarmed, it retreats only when crowded by 3 or more; against one or two, the
                    // Brawl fits take over.
                    if (nearestAnyDistance < 3f && !Armed && seenEnemies.Count >= 3) return 0.9f;
                    if (nearestAnyDistance < 1.8f && Armed) return 0.6f;
                    return 0f;
                // reloading, low on ammo, or outnumbered: best found cover it goes to
                case Goal.TakeCover:
                    // Setting cover.on below 0.5 turns cover off.
                    if (Tuning.F("cover.on", 1f) < 0.5f) { reason = ""; return 0f; }
                    // The reason is picked before urgency is known, so "outnumbered" is also the
                    // label for a close call.
                    reason = Reloading ? "reloading" : lowAmmo ? "low on ammo" : "outnumbered";
                    // A close call within the last 4 s makes cover urgent even against a single
                    // target.
                    bool urgent = Reloading || lowAmmo || seenEnemies.Count >= 3 || Time.time - closeCallAt < 4f;
                    // one that has been hit, or is under a gun's threat, wants a wall between it and the gun
                    if (!urgent && WantsCover()) { urgent = true; reason = Time.time - hurtAt < 3f ? "hit, getting behind something" : "getting behind something"; }
                    // No cover is taken from something inside 3.5 m; up close, Retreat and Fight
                    // decide instead.
                    if (hasSight && Armed && urgent && nearestSeenDistance > 3.5f) return 0.8f;
                    return 0f;
                // The order matters: the melee wish and assisting come before the armed checks.
                case Goal.ArmUp:
                    reason = hasSight || rememberedEnemy ? "needs a gun" : "wants a gun";
                    // it wants to fight with its fists and is already getting ready for it
                    if (meleeWanted && Playing) return 0.92f;
                    // while assisting the player it does not go looking for a gun
                    if (Assisting) return 0f;
                    if (Armed) return 0f;
                    if (MeleeArmed) return 0f;
                    // a stowed weapon is drawn once something is in sight
                    if (HasStowed) return hasSight ? 0.97f : 0f;
                    // too close to go looking for one, or none to be had for a while
                    if (hasSight && nearestSeenDistance < Tuning.F("brain.tooclose", 2.2f) && seenEnemies.Count < 3) return 0f;
                    // noGunUntil is set by BrainStep when the search fails, so ArmUp stays quiet
                    // for that while.
                    if (Time.time < noGunUntil) return 0f;
                    // 0.85 when a target is in sight or remembered, 0.6 when hostiles exist but
                    // none is seen, 0.25 when there are none at all.
                    return hasSight || rememberedEnemy ? 0.85f : hostiles.Count > 0 ? 0.6f : 0.25f;
                // last seen something: head towards where it was, not where it is now
                case Goal.Investigate:
                    reason = enemy ? "after you" : "where it saw one";
                    // as the player's enemy it hunts the player while within range
                    if (enemy && Hunted != null && Head != null && (Hunted.position - Head.position).magnitude < Tuning.F("enemy.hunt", 90f)) return 0.62f;
                    return rememberedEnemy ? 0.6f : 0f;
                case Goal.Explore:
                    reason = "somewhere new";
                    return 0.3f;
                case Goal.Follow:
                    // only when told to stay near; the further off, the more it wants to catch up
                    reason = "keeping up with you";
                    if (!BotManager.StayNear) return 0f;
                    // The fit rises with distance: 0.7 beyond 18 m, 0.4 beyond 10 m, 0.05
                    // otherwise.
                    return playerDistance > 18f ? 0.7f : playerDistance > 10f ? 0.4f : 0.05f;
                // stays close to the player and watches their back
                case Goal.Guard:
                    reason = PlayerWatch.Fighting ? "watching your back" : "staying by you";
                    // Guarding needs a gun, and it drops the player once they are 25 m or more
                    // away.
                    if (!Armed || playerDistance >= 25f) return 0f;
                    if (!PlayerWatch.Fighting) return BotManager.StayNear ? (hostiles.Count > 0 ? 0.35f : 0.12f) : 0f;
                    return 0.65f;
                // fighting with its fists
                case Goal.Brawl:
                    // This check also makes sure nearestSeenDistance below holds a real distance,
                    // not 999.
                    if (nearestSeen.transform == null) { reason = "fists, nobody in sight"; return 0f; }
                    reason = "fists, " + nearestSeenDistance.ToString("0.0") + " m";
                    // already holding something to hit with
                    if (MeleeArmed) return hasSight ? 0.95f : 0.5f;
                    // assisting the player with something in sight
                    if (Assisting && hasSight) return 0.98f;
                    // no gun and something too close to go looking for one
                    if (hasSight && !Armed && nearestSeenDistance < Tuning.F("brain.tooclose", 2.2f) && seenEnemies.Count < 3) return 0.95f;
                    // Brawls while guns are unavailable only if the target is within 20
                    // metres.
                    return hasSight && !Armed && Time.time < noGunUntil && seenEnemies.Count < 3 && nearestSeenDistance < 20f ? 0.7f : 0f;
                // play for the sake of it; never over a real fight
                case Goal.Play: reason = "bored"; return !Armed && hostiles.Count == 0 ? 0.25f : 0f;
                case Goal.Practice: reason = "target practice"; return Armed && !hasSight && Targets.Practice ? 0.3f : 0f;
                // The default goal's fit is 0.15, a small fixed value.
                default: reason = "looking around"; return 0.15f;
            }
        }
    }
}
