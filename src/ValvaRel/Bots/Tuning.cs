using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;
using Il2CppSLZ.Marrow;
using BoneLib;
using UnityEngine;
using UnityEngine.AI;

namespace ValvaRel.Bots;

/// <summary>Named numbers read from tuning.txt, with every name asked for written back to it.</summary>
public static class Tuning
{
    /// <summary>Value by name, as read from the file.</summary>
    static readonly Dictionary<string, float> values = new();
    /// <summary>Every name seen, whether or not the file has an entry: written back, value and all.</summary>
    static readonly SortedDictionary<string, float> known = new();
    /// <summary>The file's write time when it was last read.</summary>
    static System.DateTime readAt;
    /// <summary>When the file is next looked at.</summary>
    static float checkAt;
    /// <summary>Whether a default in tuning.txt is missing and should be added.</summary>
    static bool unwritten;
    static string File => Path.Combine(Lab.Folder, "tuning.txt");

    /// <summary>A number, used where it is needed. Any default not already in the file is added to it.</summary>
    public static float F(string name, float otherwise)
    {
        // Asking for a name is what records it: a name first asked for here is marked for writing,
        // so the file grows to list every setting the code has used.
        if (!known.ContainsKey(name)) { known[name] = otherwise; unwritten = true; }
        // A value in the file wins over the default; without one, the default is returned each
        // time and nothing is stored in values.
        return values.TryGetValue(name, out var v) ? v : otherwise;
    }

    /// <summary>A vector: name.x, name.y and name.z in the file.</summary>
    public static Vector3 V(string name, Vector3 otherwise)
        => new(F(name + ".x", otherwise.x), F(name + ".y", otherwise.y), F(name + ".z", otherwise.z));

    /// <summary>Once a second: the file is read if it has been saved since, and names not yet in it are added.</summary>
    public static void Update()
    {
        if (Time.time < checkAt) return;
        // The file is looked at no more than once a second, so a save shows up within about a
        // second and the disk is not touched every frame.
        checkAt = Time.time + 1f;
        try
        {
            if (System.IO.File.Exists(File))
            {
                var saved = System.IO.File.GetLastWriteTimeUtc(File);
                // Any change of write time, earlier or later, counts as a new save.
                if (saved != readAt) { readAt = saved; Read(); }
            }
            // New names are written after any read, so values just saved by hand are the ones
            // written back.
            if (unwritten) Write();
        }
        catch (System.Exception e) { MelonLogger.Warning("Bot Player: tuning file: " + e.Message); }
    }

    /// <summary>Names and numbers from the file: "clock.step = 0.25", # opening a comment.</summary>
    static void Read()
    {
        // Names removed from the file fall back to their defaults, though they stay in known and
        // are written back.
        values.Clear();
        foreach (var raw in System.IO.File.ReadAllLines(File))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal)) continue;
            var cut = line.IndexOf('=');
            // A line with no '=', or with '=' first so there is no name, is skipped.
            if (cut <= 0) continue;
            var name = line[..cut].Trim();
            // Parsing is culture-invariant, so "0.25" reads the same on every locale; a line whose
            // value does not parse is ignored.
            if (float.TryParse(line[(cut + 1)..].Trim(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            { values[name] = v; if (!known.ContainsKey(name)) known[name] = v; }
        }
        Lab.Event("tuning read (" + values.Count + " values)");
    }

    /// <summary>Every name used this session, each with its current value, as a list sorted by name under a header line.</summary>
    static void Write()
    {
        unwritten = false;
        System.IO.Directory.CreateDirectory(Lab.Folder);
        var box = new StringBuilder("# Bot Player tuning: change a value and save; the game reads it within a second.\n");
        foreach (var kv in known)
            box.Append(kv.Key).Append(" = ")
               .Append((values.TryGetValue(kv.Key, out var v) ? v : kv.Value)
                   .ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
               .Append('\n');
        System.IO.File.WriteAllText(File, box.ToString());
        // The file's own write time is taken as already read, so the next check does not read back
        // what was just written.
        readAt = System.IO.File.GetLastWriteTimeUtc(File);
    }
}
