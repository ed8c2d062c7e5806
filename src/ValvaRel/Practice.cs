using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using BoneLib;

namespace ValvaRel;

/// <summary>
/// The small hill-climb the shooting and the driving both use: the same few numbers, each
/// kept between its least and most, saved in a file so they carry across launches. It is
/// here rather than in either skill so changing how rounds are compared never means
/// changing two places.
/// </summary>
public class Practice
{
    readonly string label, fileName;
    readonly string[] names;
    readonly float[] first, least, most;
    readonly float better, muchWorse;
    float[] best;
    /// <summary>
    /// Below zero means no round has been scored yet; Said shows it as "none yet".
    /// </summary>
    float bestScore = -1f;
    int runs, kept;
    float[] trial;
    string trialWhat = "";
    IntPtr trialBy;
    float trialSum;
    int trialRuns, sinceBase;
    /// <summary>Whether the change being tried is already the other way of one that did much worse.</summary>
    bool otherWay;

    /// <param name="better">Fraction better needed to keep a change.</param>
    /// <param name="muchWorse">Fraction worse that means try the other way instead.</param>
    public Practice(string label, string fileName, string[] names, float[] first,
                    float[] least, float[] most, float better, float muchWorse)
    {
        this.label = label;
        this.fileName = fileName;
        this.names = names;
        this.first = first;
        this.least = least;
        this.most = most;
        this.better = better;
        this.muchWorse = muchWorse;
    }

    string File => Path.Combine(AssetFiles.SaveFolder(""), fileName);

    void Load()
    {
        // Loads once, on first use; after that the values in memory are the ones that count.
        if (best != null)
            return;
        best = (float[])first.Clone();
        try
        {
            if (!System.IO.File.Exists(File))
                return;
            foreach (var line in System.IO.File.ReadAllLines(File))
            {
                var p = line.Split('=');
                // Lines that are not one name and one number in the invariant culture are skipped,
                // so a damaged line loses only itself.
                if (p.Length != 2 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    continue;
                int i = Array.IndexOf(names, p[0]);
                if (i >= 0)
                    best[i] = Mathf.Clamp(v, least[i], most[i]);
                else if (p[0] == "score")
                    bestScore = v;
                else if (p[0] == "runs")
                    runs = (int)v;
                else if (p[0] == "kept")
                    kept = (int)v;
            }
        }
        catch (Exception) { }
    }

    void Save()
    {
        try
        {
            var lines = new List<string>();
            for (int i = 0; i < names.Length; i++)
                lines.Add(names[i] + "=" + best[i].ToString("0.###", CultureInfo.InvariantCulture));
            lines.Add("score=" + bestScore.ToString("0.###", CultureInfo.InvariantCulture));
            lines.Add("runs=" + runs);
            lines.Add("kept=" + kept);
            System.IO.File.WriteAllLines(File, lines);
        }
        catch (Exception) { }
    }

    public void Reset()
    {
        best = (float[])first.Clone();
        bestScore = -1f;
        runs = kept = 0;
        // Drops any change being tried, so the next round starts from the starting values.
        trial = null;
        Save();
    }

    // ---------------------------------------------------------- the rounds

    /// <summary>
    /// The values for one round: the usual ones, or the change being tried. A change is begun
    /// once a usual score exists and a round at the usual values has been scored since the last
    /// one began; it goes to the one who began it, and is handed on to whoever asks once three
    /// rounds at the usual values have been scored without it, so a bot that went away cannot
    /// hold it for good.
    /// </summary>
    public float[] Begin(IntPtr who, out bool trying)
    {
        Load();
        if (trial == null && bestScore >= 0f && sinceBase >= 1)
        {
            // One value moved a sixth of its range, up or down at random; at a bound it goes the
            // way that is left.
            int i = UnityEngine.Random.Range(0, names.Length);
            float by = (most[i] - least[i]) / 6f * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            if (best[i] + by < least[i] || best[i] + by > most[i]) by = -by;
            Try(i, by, who);
            otherWay = false;
        }
        else if (trial != null && trialBy != who && sinceBase >= 3)
        {
            trialBy = who;
            sinceBase = 0;
        }
        trying = trial != null && trialBy == who;
        return (float[])(trying ? trial : best).Clone();
    }

    /// <summary>Begins trying the usual values with value i moved by the given amount.</summary>
    void Try(int i, float by, IntPtr who)
    {
        trial = (float[])best.Clone();
        trial[i] = Mathf.Clamp(best[i] + by, least[i], most[i]);
        trialWhat = names[i] + (by > 0f ? " up" : " down") + " to " + trial[i].ToString("0.00");
        trialBy = who;
        trialSum = 0f;
        trialRuns = 0;
        sinceBase = 0;
    }

    /// <summary>
    /// What a round scored. A round at the usual values folds into the usual score. A round of
    /// the change counts only for the one it was handed to; after two, the change is kept when
    /// its mean beats the usual score by the fraction better, tried the other way once when it
    /// is worse by the fraction muchWorse, and dropped otherwise.
    /// </summary>
    public void End(IntPtr who, bool trying, float score, string what)
    {
        Load();
        runs++;
        string said;
        if (!trying)
        {
            // The first score is taken whole; after that each round moves it a quarter of the way.
            bestScore = bestScore < 0f ? score : Mathf.Lerp(bestScore, score, 0.25f);
            sinceBase++;
            said = "usual score now " + bestScore.ToString("0.00");
        }
        else if (trial == null || trialBy != who)
            said = "its change is no longer tried, not counted";
        else
        {
            trialSum += score;
            trialRuns++;
            float mean = trialSum / trialRuns;
            // The value the change moved, and where the same step the other way would put it.
            int i = 0;
            while (i < names.Length - 1 && trial[i] == best[i]) i++;
            float back = 2f * best[i] - trial[i];
            if (trialRuns < 2)
                said = "trying " + trialWhat + " (1 of 2)";
            else if (mean > bestScore * (1f + better))
            {
                best = trial;
                trial = null;
                said = "kept " + trialWhat + ": " + mean.ToString("0.00") + " against " + bestScore.ToString("0.00");
                bestScore = mean;
                kept++;
            }
            else if (mean < bestScore * (1f - muchWorse) && !otherWay && back >= least[i] && back <= most[i])
            {
                said = trialWhat + " much worse (" + mean.ToString("0.00") + " against " + bestScore.ToString("0.00") + "): trying the other way";
                Try(i, back - best[i], who);
                otherWay = true;
            }
            else
            {
                said = trialWhat + " not kept: " + mean.ToString("0.00") + " against " + bestScore.ToString("0.00");
                trial = null;
            }
        }
        Save();
        MelonLogger.Msg(label + ": " + what + "; " + said);
    }

    public string Said()
    {
        Load();
        var parts = new List<string>();
        for (int i = 0; i < names.Length; i++)
            parts.Add(names[i] + " " + best[i].ToString("0.00")
                      + (Mathf.Abs(best[i] - first[i]) > 0.005f ? " (was " + first[i].ToString("0.00") + ")" : ""));
        return runs + " goes scored, " + kept + " changes kept, usual score "
               + (bestScore < 0f ? "none yet" : bestScore.ToString("0.00")) + ": " + string.Join(", ", parts)
               + (trial != null ? "; trying " + trialWhat + " (" + trialRuns + " of 2)" : "");
    }
}
