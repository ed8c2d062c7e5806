using System;
using System.Linq;
using BoneLib;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;

namespace ValvaRel;

/// <summary>
/// The driving settings the bots practise: seven numbers, each indexed by one of the
/// constants below, kept and tuned by a <see cref="ValvaRel.Practice"/> from what
/// each round of driving scored.
/// </summary>
public static class DriveSkill
{
    /// <summary>
    /// Indexes into the array Begin returns, in the same order as the names given to the Practice
    /// below.
    /// </summary>
    public const int Pace = 0;
    public const int Side = 1;
    public const int Brake = 2;
    public const int Steer = 3;
    public const int Look = 4;
    public const int Grip = 5;
    public const int Early = 6;

    /// <summary>Whether the drive settings are being practised.</summary>
    public static bool Practice;

    public static void Reset() => core.Reset();

    public static string Said() => core.Said() + (Practice ? "; practising" : "");

    static readonly Practice core = new Practice("drive skill", "driveskill.txt",
        new string[] { "pace", "side", "brake", "steer", "look", "grip", "early" },
        first: new float[] { 0.8f, 0.8f, 3.0f, 1.3f, 0.7f, 0.9f, 1.0f },
        least: new float[] { 0.45f, 0.4f, 1.5f, 0.7f, 0.35f, 0.5f, 0.4f },
        most: new float[] { 1.05f, 1.6f, 7f, 2.4f, 1.4f, 1.6f, 2.2f },
        better: 0.12f, muchWorse: 0.8f);

    /// <param name="trying">Whether this round's drive settings differ from the usual ones, so
    /// its score can be counted against them instead of as another sample of them.</param>
    public static float[] Begin(IntPtr who, out bool trying) => core.Begin(who, out trying);

    /// <summary>
    /// What a round scored: the ground it covered over the time it took, with four seconds
    /// added for each back out, two for each turn round, and fifteen if it gave up. Rounds
    /// shorter than three seconds are not scored.
    /// </summary>
    public static void End(IntPtr who, bool trying, float covered, float seconds, int backs, int abouts, bool failed)
    {
        if (seconds < 3f)
            return;
        // Penalties lengthen the time: 100 m in 20 s with one back-out and one turn round scores
        // 100 / 26 = 3.85 m/s.
        float score = covered / (seconds + 4f * backs + 2f * abouts + (failed ? 15f : 0f));
        core.End(who, trying, score,
            covered.ToString("0") + " m in " + seconds.ToString("0") + " s, backed out " + backs + ", backed round " + abouts + (failed ? ", gave up" : "") + ": " + score.ToString("0.00") + " m/s");
    }
}
