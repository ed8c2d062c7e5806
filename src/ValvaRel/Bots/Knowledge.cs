/*
 * Keeps everything the bots learn in one Store, read lazily from brain.json the first time Data is
 * asked for and written back by Save only while something is marked dirty. Choices are scored by a
 * weight per feature in FeatureNames and nudged by Learn after each outcome. Guns are picked by
 * kill rate plus a pull towards seldom-taken ones. Kills and close calls move the fight distance.
 * Player style lists keep the newest Kept values. Tick counts minutes and forces a save every 30
 * seconds while any bot is about.
 */
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace ValvaRel.Bots;

/// Everything a fight has taught, kept on this computer.
public static class Knowledge
{
    /// The things every bot sees the fight as, one number each
    public static readonly string[] FeatureNames = new[]
    {
        "always", "enemy seen", "enemy close", "enemies many",
        "armed", "ammo low", "player far", "enemy lost", "close call lately", "player fighting"
    };

    /// <summary>
    /// Every weight array must be exactly this long; Weights swaps any other length for zeros, so
    /// adding a feature name resets what each choice has learned.
    /// </summary>
    public static int Features
    {
        get
        {
            {
                return FeatureNames.Length;
            }
        }
    }

    /// <summary>
    /// Most values each style list keeps; Style.Add drops the oldest past this.
    /// </summary>
    const int Kept = 300;

    /// <summary>
    /// Null until Data is first read; Tick does nothing before then.
    /// </summary>
    static Store store;
    /// <summary>
    /// Set by every change and cleared only by a save that succeeded, so a failed write is tried
    /// again on the next Save.
    /// </summary>
    static bool dirty;
    static float savedAt;

    static string File
    {
        get
        {
            return Path.Combine(AssetFiles.SaveFolder(""), "brain.json");
        }
    }

    /// The whole of it, read from disk the first time asked.
    public static Store Data
    {
        get
        {
            if (store == null)
            {
                Load();
            }
            return store;
        }
    }

    private static void Load()
    {
        store = new Store();
        try
        {
            if (System.IO.File.Exists(File))
            {
                var old = JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(File));
                // A file of version 2 or more is taken whole; a file whose version is below 2
                // keeps only its guns, distance and counts, and its weights, tries and player
                // style start afresh.
                if (old != null && old.version >= 2)
                {
                    store = old;
                }
                else if (old != null)
                {
                    store.guns = old.guns ?? store.guns;
                    store.fightDistance = old.fightDistance;
                    store.kills = old.kills;
                    store.closeCalls = old.closeCalls;
                    store.minutes = old.minutes;
                }
            }
        }
        catch (Exception e)
        {
            MelonLoader.MelonLogger.Warning("Bot Player: what it learned could not be read (starting afresh): " + e.Message);
            store = new Store();
        }
        // A stored null for these would break Style and Weights, so they are filled in again.
        if (store.player == null) store.player = new PlayerStyle();
        if (store.weights == null) store.weights = new Dictionary<string, float[]>();
    }

    public static void Save()
    {
        // Nothing is written unless something changed since the last save.
        if (store == null || !dirty)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
            dirty = false;
            savedAt = Time.time;
        }
        catch (Exception e)
        {
            MelonLoader.MelonLogger.Warning("Bot Player: what it learned could not be saved: " + e.Message);
        }
    }

    /// Counts the time, and now and then writes it
    public static void Tick(float dt, bool anyBot)
    {
        // Minutes are only counted while a bot is about and after the store has been loaded.
        if (!anyBot || store == null)
        {
            return;
        }
        store.minutes += dt / 60;
        // Marks dirty first so the minutes are written every 30 seconds even when nothing else
        // changed.
        if (Time.time - savedAt > 30)
        {
            dirty = true;
            Save();
        }
    }

    public static void Forget()
    {
        store = new Store();
        // Set so Save does not skip the fresh store and the old file is overwritten at once.
        dirty = true;
        Save();
    }

    static float[] Weights(string choice)
    {
        // Missing, null or wrongly sized weights become zeros; the array kept in the store is
        // returned, so Learn changes it in place.
        if (!Data.weights.TryGetValue(choice, out var w) || w == null || w.Length != Features)
        {
            Data.weights[choice] = w = new float[Features];
        }
        return w;
    }

    /// How well a choice has gone when things looked like this: between minus one and one, by how it seems it will go.
    /// Nought is "never tried", because a choice nobody has tried must look exactly as the rest do
    public static float Worth(string choice, float[] seen)
    {
        var w = Weights(choice);
        float score = 0;
        for (int i = 0; i < Features; i++)
        {
            // A dot product of weights and seen values. With weights 0.5 and 0.8 and both of those
            // features at 1, the score is 1.3 and is clamped to 1.
            score += w[i] * seen[i];
        }
        return Mathf.Clamp(score, -1, 1);
    }

    /// Tries it has had, so a new choice is looked at once or twice before the old favourite is taken again
    public static int Tries(string choice)
    {
        return Data.tries.TryGetValue(choice, out var n) ? n : 0;
    }

    /// Moves a choice's opinion towards an outcome (minus one to one) in proportion to how surprising it was.
    public static void Learn(string choice, float[] seen, float outcome)
    {
        var w = Weights(choice);
        float expected = Worth(choice, seen);
        float error = Mathf.Clamp(outcome, -1, 1) - expected;
        float length = 0;
        for (int i = 0; i < Features; i++)
        {
            length += seen[i] * seen[i];
        }
        // n is the number of tries before this one, and 0 for a choice never tried.
        Data.tries.TryGetValue(choice, out var n);
        Data.tries[choice] = n + 1;
        // The step starts at 0.5 and eases to 0.15 over the first 60 tries, divided by the squared
        // length of seen (at least 1). With n 0, two features at 1 and an outcome of 1 against an
        // expected 0, the step is 0.25, each of those weights rises by 0.25, and Worth becomes
        // 0.5.
        float step = Mathf.Lerp(0.5f, 0.15f, Mathf.Clamp01(n / 60f)) / Mathf.Max(length, 1);
        for (int i = 0; i < Features; i++)
        {
            // Each weight is kept between -2 and 2, so one lucky run cannot swamp the rest.
            w[i] = Mathf.Clamp(w[i] + step * error * seen[i], -2, 2);
        }
        dirty = true;
    }

    public static void HeldGun(string barcode, float seconds)
    {
        if (string.IsNullOrEmpty(barcode))
        {
            return;
        }
        // Seconds held are the divisor of the kill rate in PickGun and Summary.
        Gun(barcode).seconds += seconds;
        dirty = true;
    }

    public static void KilledWith(string barcode, float distance)
    {
        Data.kills++;
        if (!string.IsNullOrEmpty(barcode))
        {
            Gun(barcode).kills++;
        }
        float far = FightDistance;
        // Moves the distance a tenth of the way towards the kill's distance: from 9 m, a kill at
        // 19 m gives 10 m. The result always stays in 3 to 25 m.
        Data.fightDistance = Mathf.Clamp(far + 0.1f * (distance - far), 3, 25);
        dirty = true;
    }

    public static void CloseCall()
    {
        Data.closeCalls++;
        // Each close call makes bots stand 0.3 m further off, within the same range.
        Data.fightDistance = Mathf.Clamp(FightDistance + 0.3f, 3, 25);
        dirty = true;
    }

    static GunRecord Gun(string barcode)
    {
        {
            // A record is made the first time a gun is mentioned.
            if (!Data.guns.TryGetValue(barcode, out var g))
            {
                Data.guns[barcode] = g = new GunRecord();
            }
            return g;
        }
    }

    /// The gun to take when there is a choice of them lying around: the one that kills fastest, with a pull towards those seldom taken, by UCB
    public static string PickGun(List<string> have)
    {
        if (have.Count == 0)
        {
            return null;
        }
        // Starts at 1 and adds how often each gun on offer has been taken, so the logarithm below
        // is never of zero.
        int picked = 1;
        foreach (var g in have)
        {
            picked += Data.guns.TryGetValue(g, out var record) ? record.times : 0;
        }
        string best = have[0];
        float bestScore = float.MinValue;
        foreach (var g in have)
        {
            Data.guns.TryGetValue(g, out var record);
            float kills = record != null ? record.kills : 0;
            float minutes = record != null ? record.seconds / 60f : 0;
            int tried = record != null ? record.times : 0;
            // The kill rate has one added to kills and minutes, so an unused gun scores 1. With
            // picked at 1, its curiosity is 1.2 * sqrt(ln 2) ≈ 1.0. The random part up to 0.3
            // breaks ties.
            float ratePerMinute = (kills + 1) / (minutes + 1);
            float curiosity = 1.2f * Mathf.Sqrt(Mathf.Log(picked + 1f) / (tried + 1));
            float score = ratePerMinute + curiosity + UnityEngine.Random.value * 0.3f;
            if (score > bestScore)
            {
                bestScore = score;
                best = g;
            }
        }
        // Taking a gun counts as a try even without kills, which lowers its curiosity next time.
        Gun(best).times++;
        dirty = true;
        return best;
    }

    /// How far a bot likes to stand when it has found nowhere to go, metres
    public static float FightDistance
    {
        get
        {
            // A learned distance wins. Otherwise the median of the player's own fight distances is
            // used, clamped to 3 to 25 m, then the player's distance from MotionLibrary, then 9 m.
            if (Data.fightDistance > 0)
            {
                return Data.fightDistance;
            }
            float threshold = Style.Median(Style.fightDistance, -1);
            if (threshold > 0)
            {
                return Mathf.Clamp(threshold, 3, 25);
            }
            return MotionLibrary.PlayerFightDistance > 0 ? MotionLibrary.PlayerFightDistance : 9;
        }
    }

    /// A line about what it has learned so far, for the melonloader window
    public static string Summary()
    {
        var s = Data;
        string gun = "none yet";
        float best = -1;
        foreach (var kv in s.guns)
        {
            // Guns with no kills are left out; at least half a minute is counted, so a gun held a
            // moment cannot show a huge rate.
            if (kv.Value.kills == 0)
            {
                continue;
            }
            float rate = kv.Value.kills / Mathf.Max(kv.Value.seconds / 60f, 0.5f);
            if (rate > best)
            {
                best = rate;
                int dot = kv.Key.LastIndexOf('.');
                // Shows only the part of the barcode after its last dot.
                gun = dot >= 0 ? kv.Key.Substring(dot + 1) : kv.Key;
            }
        }
        {
            int howYouFight = s.player.gaps.Count + s.player.bursts.Count;
            return s.kills + " kills, " + s.closeCalls + " close calls, " + s.minutes.ToString("0", CultureInfo.InvariantCulture) + " min; fights at " + FightDistance.ToString("0", CultureInfo.InvariantCulture) + " m; best gun " + gun + "; watched " + howYouFight + " of your shots";
        }
    }

    public class Store
    {
        /// <summary>
        /// Written with every save, so the next Load takes the file whole.
        /// </summary>
        public int version { get; set; } = 2;
        public Dictionary<string, float[]> weights { get; set; } = new Dictionary<string, float[]>();
        public Dictionary<string, int> tries { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, GunRecord> guns { get; set; } = new Dictionary<string, GunRecord>();
        public PlayerStyle player { get; set; } = new PlayerStyle();
        /// <summary>
        /// -1 means nothing learned yet, and FightDistance falls back.
        /// </summary>
        public float fightDistance { get; set; } = -1;
        public int kills { get; set; }
        public int closeCalls { get; set; }
        public float minutes { get; set; }
    }

    public class GunRecord
    {
        public float seconds { get; set; }
        public int kills { get; set; }
        public int times { get; set; }
    }

    /// How the player fights, each a list of everything seen, newest last.
    public class PlayerStyle
    {
        public List<float> gaps { get; set; } = new List<float>();
        public List<float> bursts { get; set; } = new List<float>();
        public List<float> pauses { get; set; } = new List<float>();
        public List<float> fightDistance { get; set; } = new List<float>();
        public List<float> giveGround { get; set; } = new List<float>();
        public List<float> reloadAt { get; set; } = new List<float>();
        public List<float> burstRounds { get; set; } = new List<float>();
        public List<float> strafe { get; set; } = new List<float>();
    }

    public static class Style
    {
        public static List<float> gaps
        {
            get
            {
                return Data.player.gaps;
            }
        }

        public static List<float> bursts
        {
            get
            {
                return Data.player.bursts;
            }
        }

        public static List<float> pauses
        {
            get
            {
                return Data.player.pauses;
            }
        }

        public static List<float> fightDistance
        {
            get
            {
                return Data.player.fightDistance;
            }
        }

        public static List<float> giveGround
        {
            get
            {
                return Data.player.giveGround;
            }
        }

        public static List<float> reloadAt
        {
            get
            {
                return Data.player.reloadAt;
            }
        }

        public static List<float> burstRounds
        {
            get
            {
                // Recreated when the store read from disk holds null here.
                return Data.player.burstRounds ??= new List<float>();
            }
        }

        public static List<float> strafe
        {
            get
            {
                return Data.player.strafe ??= new List<float>();
            }
        }

        public static void Add(List<float> list, float value)
        {
            list.Add(value);
            if (list.Count > Kept)
            {
                // Keeps only the newest Kept values; the oldest is dropped first.
                list.RemoveAt(0);
            }
            dirty = true;
        }

        /// One remembered value with a little spread either side, once there are enough of them - so a bot plays the player's style.
        public static float Sample(List<float> list, float otherwise)
        {
            // Fewer than 8 values gives the fallback. Otherwise a random stored value is scaled by
            // 0.88 to 1.12, so 0.4 becomes something between 0.352 and 0.448.
            if (list.Count < 8)
            {
                return otherwise;
            }
            return list[UnityEngine.Random.Range(0, list.Count)] * UnityEngine.Random.Range(0.88f, 1.12f);
        }

        public static float Median(List<float> list, float otherwise)
        {
            if (list.Count < 8)
            {
                return otherwise;
            }
            var sorted = new List<float>(list);
            sorted.Sort();
            // Sorts a copy, so the stored order stays newest last. For an even count the upper
            // middle is taken: with 8 values, index 4, the fifth smallest.
            return sorted[sorted.Count / 2];
        }

        public static float Mean(List<float> list, float otherwise)
        {
            // Needs the same 8 values as Sample and Median before the list is trusted.
            if (list.Count < 8)
            {
                return otherwise;
            }
            float sum = 0;
            foreach (var v in list)
            {
                sum += v;
            }
            return sum / list.Count;
        }
    }
}
