using System;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using BoneLib;

namespace ValvaRel;

/// <summary>
/// The shooting settings the bots practise: four numbers, each indexed by one of the
/// constants below, kept and tuned by a <see cref="Practice"/> from what each round of
/// shooting scored.
///
/// Scored from what was managed: hits per second of shooting, weighted by the square root
/// of the share of shots that hit, so firing faster while missing more does not pay.
/// </summary>
public static class ShootSkill
{
    /// <summary>
    /// Indexes into the array Begin returns, in the same order as the names below.
    /// </summary>
    public const int Within = 0;
    public const int Size = 1;
    public const int Gap = 2;
    public const int Burst = 3;
    /// <summary>
    /// Not used by the Practice below.
    /// </summary>
    public const int Window = 15;

    static readonly Practice core = new Practice("shoot skill", "shootskill.txt",
        new string[] { "within", "size", "gap", "burst" },
        first: new float[] { 4f, 0.30f, 1f, 1f },
        least: new float[] { 2.5f, 0.22f, 0.6f, 0.5f },
        most: new float[] { 7f, 0.6f, 2.5f, 2f },
        better: 0.05f, muchWorse: 0.35f);

    public static void Reset() => core.Reset();

    public static string Said() => core.Said();

    public static float[] Begin(IntPtr who, out bool trying) => core.Begin(who, out trying);

    public static void End(IntPtr who, bool trying, int shots, int hits, float seconds)
    {
        // Fewer than 5 shots or under half a second of shooting is too little to score.
        if (shots < 5 || seconds < 0.5f)
            return;
        // hits per second, weighted by the square root of the share that hit
        float accuracy = (float)hits / shots;
        // 10 hits of 16 shots in 4 s scores 2.5 × √0.625 ≈ 1.98.
        float score = hits / seconds * Mathf.Sqrt(accuracy);
        core.End(who, trying, score,
            hits + " of " + shots + " shots on it in " + seconds.ToString("0.0") + " s of shooting: " + score.ToString("0.00"));
    }
}
