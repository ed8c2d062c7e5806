using System;
using System.Linq;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using BoneLib;

namespace ValvaRel.Bots;

/// <summary>
/// Learning from how the player fights. Two ways in. Whenever the player is fighting, each
/// shot teaches the bots how they shoot: the gaps between single shots, how long bursts run,
/// when they reload, how far off they fight and whether they strafe or give ground. And
/// <see cref="GunMoves.Teaching"/> turns on the bots copying the player's choices: twice a
/// second it writes down what the player could see and hold, together with a label for what
/// the player was doing, so the bots can learn which choice goes with which situation.
/// </summary>
public static class PlayerWatch
{
    const float BurstGap = 0.16f;

    /// <summary>
    /// Starts ten seconds in the past so the first shot's gap is large and counts as neither a
    /// single-shot gap nor the end of a burst.
    /// </summary>
    static float lastShot = -10f;
    static bool lastAuto;
    static float burstStart = -10f;
    static int burstRounds;
    static float lastAmmoFraction = 1f;
    static float lastNearDistance = -1f;
    public static float FiredAt { get; private set; } = -10f;

    public static Vector3 ShotAt { get; private set; }
    public static Vector3 AimFrom { get; private set; }
    public static Vector3 AimAlong { get; private set; }
    /// <summary>
    /// True for six seconds after the player's last shot; the style sampling and the copying's
    /// fighting flag both hang on it.
    /// </summary>
    public static bool Fighting => Time.time - FiredAt < 6f;

    public static void OnGunFired(Gun gun)
    {
        // Only shots from a gun in one of the player's own hands teach anything, so bots' gunfire
        // never counts as the player's style.
        if (gun == null || !HeldByPlayer(gun))
            return;
        ShotsSeen++;

        float now = Time.time;
        bool auto = gun.fireMode == Gun.FireMode.AUTOMATIC;

        var tip = gun.firePointTransform;
        if (tip != null)
        {
            AimFrom = tip.position;
            AimAlong = tip.forward;
            // Where the shot landed: the first hit within 80 m, ignoring triggers, or else a point
            // 30 m along the barrel.
            ShotAt = Physics.Raycast(tip.position, tip.forward, out var hit, 80f,
                -1, QueryTriggerInteraction.Ignore)
                ? hit.point : tip.position + tip.forward * 30f;
        }

        float gap = now - lastShot;
        if (auto)
        {
            // An automatic shot more than 0.16 s after the last one, or the first automatic shot
            // after a single shot, opens a new burst.
            if (gap > BurstGap || !lastAuto)
            {
                // the last burst is over: note how long it ran, its rounds and the pause after it
                if (lastAuto && burstRounds > 0)
                {
                    // The 0.08 s stands for the last round of the burst, which the gap from first
                    // to last shot leaves out.
                    Knowledge.Style.Add(Knowledge.Style.bursts, lastShot - burstStart + 0.08f);
                    Knowledge.Style.Add(Knowledge.Style.burstRounds, burstRounds);
                    // Pauses of 3 s or more are not recorded, since they are taken as a break in
                    // fighting rather than a pause between bursts.
                    if (gap < 3f) Knowledge.Style.Add(Knowledge.Style.pauses, gap);
                }
                burstStart = now;
                burstRounds = 0;
            }
            burstRounds++;
        }
        else if (!lastAuto && gap > 0.05f && gap < 2.5f)
        {
            Knowledge.Style.Add(Knowledge.Style.gaps, gap);
        }
        // Kept for the next shot, so switching between single and automatic fire ends a burst
        // instead of mixing the two.
        lastAuto = auto;

        lastShot = now;
        FiredAt = now;
    }

    /// <summary>How many actions the bot has copied off the player.</summary>
    public static int Imitated { get; private set; }

    /// <summary>Shots the player has fired.</summary>
    public static float ShotsSeen { get; private set; }

    // ---------------------------------------------------------- the copying

    /// <summary>
    /// What goes in a sample, in the order the bot tests it: what the player can see, what
    /// they hold, how low it is, whether it has gone quiet, and whether a bot put them on a
    /// knuckle recently.
    /// </summary>
    static readonly float[] seenByPlayer = new float[Knowledge.Features];

    static float seenAt = -100f;

    /// <summary>How near the nearest bot was a moment ago, for whether one keeps coming.</summary>
    static float nearestBefore = -1f;
    static float nearestBeforeAt;

    static Vector3 placeBefore;
    static float placeBeforeAt;

    static float chooseAt;
    static bool wasArmed;
    static float armedSince = -100f;
    static float closeCallAt = -100f;

    static void Choose(Gun gun)
    {
        if (Time.time < chooseAt)
            return;
        // Sets the next time first, so a missing head still waits half a second before trying
        // again.
        chooseAt = Time.time + 0.5f;

        var head = Player.Head;
        if (head == null)
            return;
        var eye = head.position;
        bool armed = gun != null;

        if (armed && !wasArmed)
            armedSince = Time.time;
        wasArmed = armed;

        // what the player can see from where they stand, and how many are near
        int sees = 0;
        int near = 0;
        float nearest = 999f;
        float nearestAnyway = 999f;
        foreach (var target in Targets.Hostiles())
        {
            float d = (target.Point - eye).magnitude;
            // Hostiles farther than 45 m count for nothing, neither as near nor as seen.
            if (d > 45f)
                continue;
            near++;
            // Includes hostiles out of sight, so a close call is noted even when the player cannot
            // see the bot.
            nearestAnyway = Mathf.Min(nearestAnyway, d);
            if (!Targets.InSight(eye, target.Point, target.transform, Player.RigManager))
                continue;
            sees++;
            nearest = Mathf.Min(nearest, d);
        }

        bool seesNow = sees > 0;
        if (seesNow)
            seenAt = Time.time;
        if (nearestAnyway < 1.6f)
            closeCallAt = Time.time;

        // Ground speed since the last sample; counts as zero if that sample is over 1.5 s old, so
        // a long gap does not read as a dash.
        float movingToKn = Time.time - placeBeforeAt < 1.5f
            ? Flat(eye - placeBefore).magnitude / Mathf.Max(Time.time - placeBeforeAt, 0.1f) : 0f;
        // Positive when the nearest seen bot got farther away: from 5 m to 5.5 m over 0.5 s gives
        // 1 m/s, over the Retreat threshold of 0.6.
        float closingOn = nearestBefore > 0f && seesNow && Time.time - nearestBeforeAt < 1.5f
            ? (nearest - nearestBefore) / Mathf.Max(Time.time - nearestBeforeAt, 0.1f) : 0f;
        placeBefore = eye;
        placeBeforeAt = Time.time;
        nearestBefore = seesNow ? nearest : -1f;
        nearestBeforeAt = Time.time;

        // A constant 1 in the first slot, so a feature is always on whatever else is off.
        seenByPlayer[0] = 1f;
        seenByPlayer[1] = seesNow ? 1f : 0f;
        seenByPlayer[2] = nearest < 5f ? 1f : 0f;
        seenByPlayer[3] = Mathf.Clamp01(sees / 4f);
        seenByPlayer[4] = armed ? 1f : 0f;
        seenByPlayer[5] = armed && AmmoFraction(gun) < 0.3f ? 1f : 0f;
        // Slot 6 is always written as 0 here.
        seenByPlayer[6] = 0f;
        seenByPlayer[7] = !seesNow && Time.time - seenAt < 25f ? 1f : 0f;
        seenByPlayer[8] = Time.time - closeCallAt < 5f ? 1f : 0f;
        seenByPlayer[9] = Fighting ? 1f : 0f;

        // what the player is doing now, and the clearest label for it
        string label = null;
        // How strongly each copied choice is learnt, tuned by "teach.imitate", 0.6 when unset.
        float confidence = Tuning.F("teach.imitate", 0.6f);
        // The labels are tried in order, so the first that fits wins: a punch beats a firefight,
        // and so on down to standing idle.
        if (Time.time - GunMoves.PlayerPunchedAt < 1f && !armed)
            label = "Brawl";
        else if (seesNow && armed && Time.time - FiredAt < 1.5f)
            label = "Fight";
        else if (!seesNow && near > 0 && Time.time - seenAt < 4f && Time.time - seenAt > 0.4f)
            label = "TakeCover";
        else if (seesNow && nearest < 7f && closingOn > 0.6f)
            label = "Retreat";
        else if (armed && Time.time - armedSince < 2f)
            label = "ArmUp";
        else if (!seesNow && Time.time - seenAt < 25f && movingToKn > 0.8f)
            label = "Investigate";
        else if (near == 0 && movingToKn > 0.8f)
            label = "Explore";
        else if (!seesNow && movingToKn < 0.3f) // standing still with nothing in sight
            label = "Idle";

        // A situation that fits no label teaches nothing, which keeps unclear moments out of the
        // learning.
        if (label == null)
            return;

        Knowledge.Learn(label, seenByPlayer, confidence);
        Imitated++;
        // Reports every twentieth copied choice, not each one.
        if (Imitated % 20 == 0)
            Lab.Event("teach: learned " + Imitated + " of your choices (last: " + label + ")");
    }

    // -------------------------------------------------------- the styles

    static void Strafing()
    {
        var head = Player.Head;
        // Strafing is judged only within 2 s of a shot; outside that the clock is cleared so the
        // next measure starts fresh.
        if (head == null || Time.time - FiredAt > 2f)
        {
            movedFromAt = 0f;
            return;
        }

        // Measures over spans of at least half a second; the first call only notes where the
        // player stood.
        if (movedFromAt <= 0f || Time.time - movedFromAt < 0.5f)
        {
            if (movedFromAt <= 0f)
            {
                movedFrom = head.position;
                movedFromAt = Time.time;
            }
            return;
        }

        var speed = Flat(head.position - movedFrom) / (Time.time - movedFromAt);
        movedFrom = head.position;
        movedFromAt = Time.time;
        // Slower than 0.5 m/s is standing, and says nothing about strafing.
        if (speed.magnitude < 0.5f)
            return;

        // sideways against where the player is shooting
        var shootingDir = Flat(AimAlong).sqrMagnitude > 0.01f ? Flat(AimAlong).normalized : Flat(head.forward).normalized;
        // 1 when moving straight across the line of fire, 0 when moving along it; above 0.6 counts
        // as a strafe.
        float sideness = Mathf.Abs(Vector3.Dot(speed.normalized, Vector3.Cross(Vector3.up, shootingDir)));
        Knowledge.Style.Add(Knowledge.Style.strafe, sideness > 0.6f ? 1f : 0f);
    }

    static float movedFromAt;
    static Vector3 movedFrom;

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    static Gun watchedGun;
    static bool hadMagazine;
    static float sampleAt;

    public static void Update()
    {
        // copying takes its sample every half second on its own clock, ahead of the
        // sampling below
        if (GunMoves.Teaching)
            Choose(HeldGun());
        Strafing();

        var gun = HeldGun();
        // On a change of gun the magazine state is only taken in, so the new gun's missing
        // magazine is not read as a reload.
        if (gun != watchedGun)
        {
            // picking up another gun is not a reload
            watchedGun = gun;
            hadMagazine = gun != null && SafeHasMagazine(gun);
            lastAmmoFraction = gun != null ? AmmoFraction(gun) : 1f;
        }
        else if (gun != null)
        {
            bool hasMag = SafeHasMagazine(gun);
            // Losing the magazine is a reload, recorded at the ammo left then; near-full
            // magazines, 95% or more, are left out.
            if (hadMagazine && !hasMag && lastAmmoFraction < 0.95f)
                Knowledge.Style.Add(Knowledge.Style.reloadAt, lastAmmoFraction);
            hadMagazine = hasMag;
            // Updated only while a magazine is in, so the value at removal is the one kept.
            if (hasMag)
                lastAmmoFraction = AmmoFraction(gun);
        }

        if (Time.time < sampleAt)
            return;
        sampleAt = Time.time + 0.5f;

        var head = Player.Head;
        // Clearing the last distance stops give-ground being judged across a break in the fight.
        if (head == null || gun == null || !Fighting)
        {
            lastNearDistance = -1f;
            return;
        }

        float nearest = float.MaxValue;
        foreach (var target in Targets.Hostiles())
            nearest = Mathf.Min(nearest, (target.Point - head.position).magnitude);
        if (nearest > 60f)
        {
            lastNearDistance = -1f;
            return; // not in the fight, nothing to say about how they fight
        }

        Knowledge.Style.Add(Knowledge.Style.fightDistance, nearest);
        // Give-ground is judged only within 6 m, and only against a distance from the previous
        // half-second sample.
        if (lastNearDistance > 0f && nearest < 6f)
        {
            // backing off while shooting, against holding their ground
            float closing = nearest - lastNearDistance;
            Knowledge.Style.Add(Knowledge.Style.giveGround, closing > 0.1f ? 1f : 0f);
        }
        lastNearDistance = nearest;
    }

    static Gun HeldGun()
    {
        var r = Player.GetComponentInHand<Gun>(Player.RightHand);
        // The right hand is looked at first; the left only when the right holds no gun.
        return r != null ? r : Player.GetComponentInHand<Gun>(Player.LeftHand);
    }

    // whether the grip a Gun is being held in belongs to one of the player's own hands
    static bool HeldByPlayer(Gun gun)
    {
        var grip = gun.triggerGrip;
        if (grip == null || grip.attachedHands == null)
            return false;
        var hands = new Hand[] { Player.LeftHand, Player.RightHand };
        foreach (var h in hands)
            if (h != null && grip.attachedHands.Contains(h)) return true;
        return false;
    }

    // ---------------------------------------------------------- the gun

    static bool SafeHasMagazine(Gun gun)
    {
        // A failing check counts as having a magazine, so an error is never taken for a reload.
        try { return gun.HasMagazine(); } catch (Exception) { return true; }
    }

    static float AmmoFraction(Gun gun)
    {
        try
        {
            // Full is the default magazine's rounds, at least 1, or 15 when it has none; 5 rounds
            // of 15 gives 0.33.
            int full = gun.defaultMagazine != null ? Math.Max(1, gun.defaultMagazine.rounds) : 15;
            return Mathf.Clamp01((float)gun.AmmoCount() / full);
        }
        catch (Exception) { return 1f; }
    }
}
