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
