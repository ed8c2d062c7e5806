using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ValvaRel.Bots;

/// The way you have shown. Every other moment of a recording of you holding an item: where that item was against your head, and where your other hand was on it when you held it with both.
public static class HoldLibrary
{
    public class Frame
    {
        public Bot.Pose thingInHead;
        public bool two;
        public Bot.Pose leftInThing;
    }

    static readonly Dictionary<string, List<Frame>> byItem = new Dictionary<string, List<Frame>>();

    /// How many recordings were last read, so a new one is taken up without the game being restarted
    private static int filesRead = -1;

    private static float checkAt;

    /// The moments recorded for an item, or null when there are fewer than 20; the recordings are looked at again at most every 20 seconds.
    public static List<Frame> For(string key)
    {
        if (Time.time >= checkAt)
        {
            checkAt = Time.time + 20;
            Load();
        }
        return byItem.TryGetValue(key, out var frames) && frames.Count >= 20 ? frames : null;
    }

    /// Reads all the recordings again when their number has changed since last time,
    /// so a player who has just waved something around is shown it once they have put it down
    private static void Load()
    {
        try
        {
            string folder = AssetFiles.SaveFolder("learn");
            if (!Directory.Exists(folder))
            {
                return;
            }
            string[] files = Directory.GetFiles(folder, "items_*.csv");
            // Only the file count is compared, so a recording that grows or is replaced under the
            // same count is not read again.
            if (files.Length == filesRead)
            {
                return;
            }
            filesRead = files.Length;
            // Cleared before reading, so a file that throws part way leaves only what was read
            // before it.
            byItem.Clear();
            int n = 0;
            foreach (string path in files)
            {
                int line = 0;
                // Opened with FileShare.ReadWrite so a recording still being written can be read.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var stream = new StreamReader(fs);
                // The first line is a header.
                stream.ReadLine();
                string report;
                while ((report = stream.ReadLine()) != null)
                {
                    // Only every other data row is taken, counted per file, halving the moments
                    // kept.
                    if (line++ % 2 != 0)
                    {
                        continue;
                    }
                    var cells = report.Split(',');
                    // Cell 9 names the held item; rows holding nothing are skipped, as are rows
                    // with fewer than 15 cells.
                    if (cells.Length < 15 || cells[9].Length == 0)
                    {
                        continue;
                    }
                    if (!P(cells[1], out var head) || !P(cells[11], out var thing))
                    {
                        continue;
                    }
                    // The head pose is inverted first so the item is stored relative to the head,
                    // not the world.
                    var frame = new Frame { thingInHead = head.Inverse() * thing };
                    // The left hand counts as on the item only when the item it holds, cell 4, is
                    // the same one.
                    if (cells[4] == cells[9] && P(cells[7], out var left))
                    {
                        frame.two = true;
                        frame.leftInThing = left;
                    }
                    if (!byItem.TryGetValue(cells[9], out var list))
                    {
                        byItem[cells[9]] = list = new List<Frame>();
                    }
                    list.Add(frame);
                    n++;
                }
            }
            MelonLogger.Msg("Bot Player: your holds read: " + n + " moments of " + byItem.Count + " things");
            Lab.Event("holds: read " + n + " moments of " + byItem.Count + " things from " + files.Length + " recording(s)");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Bot Player: your holds could not be read: " + e.Message);
        }
    }

    static bool P(string s, out Bot.Pose p)
    {
        p = default;
        var f = s.Split(' ');
        // A pose needs seven numbers, position then rotation; extra fields are ignored.
        if (f.Length < 7)
        {
            return false;
        }
        float[] n = new float[7];
        for (int i = 0; i < 7; i++)
        {
            if (!float.TryParse(f[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n[i]))
            {
                return false;
            }
        }
        // Quaternion parts come as x y z w and are normalised against rounding in the text.
        p = new Bot.Pose(new Vector3(n[0], n[1], n[2]), new Quaternion(n[3], n[4], n[5], n[6]).normalized);
        return true;
    }

}
