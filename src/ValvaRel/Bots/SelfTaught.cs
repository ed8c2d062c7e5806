using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace ValvaRel.Bots
{
    // Finds out by itself what the things in its world are for.
    //
    // Each action tried on an item is written down against the thing's barcode, with how much
    // it did, so the next time it is met it is not tried blind.  Throws are learnt per range,
    // and each level keeps its bad spots, failed climbs and high places.
    public static class SelfTaught
    {
        static string File => Path.Combine(AssetFiles.SaveFolder(""), "selftaught.json");

        static Store store;
        static bool  dirty;
        static float savedAt;

        public static UnityEngine.Vector3 NewsAt;

        public static Store Data
        {
            get
            {
                // Loaded on first use only; a file that cannot be read leaves an empty store,
                // which the next save will write over.
                if (store != null) return store;
                store = new Store();
                try
                {
                    if (System.IO.File.Exists(File))
                        store = JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(File)) ?? new Store();
                }
                catch (Exception e) { MelonLogger.Warning("Bot Player: what it taught itself could not be read: " + e.Message); }
                return store;
            }
        }

        public static void Save()
        {
            // Nothing is written until something was changed.
            if (store == null || !dirty) return;
            try
            {
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
                dirty = false;
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: what it taught itself could not be saved: " + e.Message); }
        }

        public static void Tick()
        {
            // Saves at most every 20 seconds while there are changes.
            if (dirty && Time.time - savedAt > 20f) { savedAt = Time.time; Save(); }
        }

        public static void Forget()
        {
            store = new Store();
            dirty = true; Save();
        }

        // Remembers a thing as seen, unless it is already known or was given up on.
        public static void Seen(string barcode, string name)
        {
            if (string.IsNullOrEmpty(barcode)) return;
            // Once given up on, a thing is never seen again.
            if (Data.seen.ContainsKey(barcode) || (Data.never != null && Data.never.Contains(barcode))) return;
            Data.seen[barcode] = name;
            dirty = true;
        }

        // A thing given up on is never tried again.
        public static void Never(string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return;
            if (Data.never == null) Data.never = new List<string>();
            if (!Data.never.Contains(barcode)) Data.never.Add(barcode);
            // Taking it out of seen keeps it in one list only.
            Data.seen.Remove(barcode);            // a thing cannot be both
            dirty = true;
        }
        public static bool IsNever(string barcode) => Data.never != null && Data.never.Contains(barcode);

        public static Item Of(string barcode, string name)
        {
            if (!Data.items.TryGetValue(barcode, out var item))
            {
                item       = new Item { name = name };
                Data.items[barcode] = item;
                dirty      = true;
            }
            return item;
        }

        // How much of it has been tried: each action counts for up to three tries.
        public static float Known(string barcode)
        {
            if (!Data.items.TryGetValue(barcode, out var item)) return 0f;
            int tried = 0;
            foreach (var a in Actions)
                tried += item.actions.TryGetValue(a, out var t) ? Mathf.Min(t.tries, 3) : 0;
            return tried / (3f * Actions.Length);
        }

        public static float Best(string barcode, out string action, out string what)
        {
            action = what = "";
            float best = 0f;
            if (!Data.items.TryGetValue(barcode, out var item)) return 0f;
            foreach (var pair in item.actions)
                if (pair.Value.tries > 0 && pair.Value.effect > best)
                    { best = pair.Value.effect; action = pair.Key; what = pair.Value.what; }
            return best;
        }

        public static bool Dull(string barcode)
        {
            // Known well and still doing little: more than 60% tried and nothing over 0.15.
            return Known(barcode) > 0.6f && Best(barcode, out _, out _) < 0.15f;
        }

        // Which thing to try next.  Anything not tried yet is worth trying; after that the one
        // that has looked like something is tried most, and the others just enough to know.
        public static string Choose(string barcode, string name, string not)
        {
            var item  = Of(barcode, name);
            var fresh = new List<string>();
            // Starts at 1, so Log(spent) is never below zero.
            int spent = 1;
            foreach (var action in Actions)
            {
                if (!item.actions.TryGetValue(action, out var t) || t.tries == 0) fresh.Add(action);
                else spent += t.tries;
            }
            // The action to avoid is never chosen from the untried ones; when it is the only
            // untried one, all the others are scored.
            fresh.Remove(not);
            if (fresh.Count > 0) return fresh[UnityEngine.Random.Range(0, fresh.Count)];

            // All tried once: the best so far, with a bonus for the ones tried less.
            string pick = Actions[0];
            float  bestScore = float.MinValue;
            foreach (var action in Actions)
            {
                if (action == not) continue;
                // Every action besides not has a try by now, so the lookup and the division by
                // tries always have something.
                var t = item.actions[action];
                // The bonus grows with all tries made and shrinks with this action's own; the
                // random part only breaks near ties.
                float score = t.effect + Tuning.F("curious.explore", 0.35f) * Mathf.Sqrt(Mathf.Log(spent) / t.tries)
                            + UnityEngine.Random.value * 0.1f;
                if (score > bestScore) { bestScore = score; pick = action; }
            }
            return pick;
        }

        // Returns true the first time something is found to do something, so the player hears
        // about it once and not every time.  The place is remembered so an errand can be made
        // of going back and looking at it again.
        public static bool Tried(string barcode, string name, string action, float effect, string what, UnityEngine.Vector3 at)
        {
            var item = Of(barcode, name);
            if (!item.actions.TryGetValue(action, out var t)) item.actions[action] = t = new Trial();

            // Taken before this try is counted, so the try cannot make itself known already.
            bool knownAlready = Best(barcode, out _, out _) >= 0.35f;
            // New: strong now, and either never tried or weak until now.
            bool first_ = effect >= 0.4f && (t.tries == 0 || t.effect < 0.2f);
            // Averages over up to six tries, then moves a sixth of the way each time, so old
            // results fade.
            t.effect = t.tries == 0 ? effect : Mathf.Lerp(t.effect, effect, 1f / Mathf.Min(t.tries + 1, 6));
            t.tries++;
            // An actual thing caught, when there was one.
            if (effect >= 0.3f && what.Length > 0) t.what = what;
            dirty = true;

            if (first_)
            {
                NewsItem  = barcode;
                NewsName  = name;
                NewsAt    = at;
                NewsTime  = Time.time;
            }
            // Only said when nothing this thing does was already known to work.
            return first_ && !knownAlready;
        }

        static string Band(float far)
        {
            // Four ranges: under 6, under 9, under 13, and all beyond.
            if (far < 6f)  return "5";
            if (far < 9f)  return "8";
            if (far < 13f) return "11";
            return "15";
        }

        // A throw to try at this range: what has worked, varied by how unsure it still is.
        public static void ThrowTry(float far, out float speed, out float loft)
        {
            string band = Band(far);
            if (!Data.throws.TryGetValue(band, out var t))
            {
                Data.throws[band] = t = new Throw();
                dirty = true;
            }
            // Spread scales the scatter, and the clamp keeps speed and loft possible.
            speed = Mathf.Clamp(t.speed + Gauss() * t.spread * 1.6f, 3f, 20f);
            loft  = Mathf.Clamp(t.loft  + Gauss() * t.spread * 7f,   3f, 65f);
        }

        public static string ThrowResult(float far, float speed, float loft, float miss)
        {
            // ThrowTry must have come first for this range, or the lookup fails.
            var t = Data.throws[Band(far)];
            // With no miss yet, the first throw is held to 1.2 times its own miss, so it always
            // counts as better.
            float usual = t.miss < 0f ? miss * 1.2f : t.miss;
            if (miss < usual)
            {
                // The larger the gain, the further it moves to this throw: 30% at least, up to
                // 80%.
                float pull = Mathf.Clamp01(0.3f + 0.5f * (usual - miss) / Mathf.Max(usual, 0.5f));
                t.speed  = Mathf.Lerp(t.speed, speed, pull);
                t.loft   = Mathf.Lerp(t.loft, loft, pull);
                // A better throw narrows the spread, no lower than 0.12; a worse one widens it, no
                // higher than 1.2.
                t.spread = Mathf.Max(0.12f, t.spread * 0.88f);
            }
            else t.spread = Mathf.Min(1.2f, t.spread * 1.04f);

            if (t.firstMiss < 0f) t.firstMiss = miss;
            // After the first throw, a moving average weighted 20% to the newest.
            t.miss = t.miss < 0f ? miss : Mathf.Lerp(t.miss, miss, 0.2f);
            t.tries++;
            dirty = true;
            return "missed by " + miss.ToString("0.0") + " m (usually " + usual.ToString("0.0") + "), throw " + t.tries.ToString() + " at that range";
        }

        static float Gauss()
        {
            float u = Mathf.Max(1e-5f, UnityEngine.Random.value);
            // Box–Muller from two uniform numbers; u is kept above zero so the log is finite.
            return Mathf.Sqrt(-2f * Mathf.Log(u)) * Mathf.Cos(2f * Mathf.PI * UnityEngine.Random.value);
        }

        /// <summary>
        /// The order counts: Choose falls back to the first one.
        /// </summary>
        public static readonly string[] Actions =
        {
            "trigger/ahead", "trigger/down", "hold trigger/ahead", "hold trigger/down", "A/ahead", "A/down",
            "B/ahead", "B/down", "menu/ahead", "click/ahead", "shake", "swing",
        };

        public static string NewsItem = "";
        public static string NewsName = "";
        public static float  NewsTime = -100f;

        public class Item    { public string name { get; set; } = ""; public int sessions { get; set; } public Dictionary<string, Trial> actions { get; set; } = new Dictionary<string, Trial>(); }
        public class Trial   { public string what { get; set; } = ""; public int tries { get; set; } public float effect { get; set; } }

        // What has been learnt about throwing at one range: the speed and loft that worked best,
        // how widely to vary them, and how far throws miss now and missed at first.
        public class Throw
        {
            public float speed  { get; set; } = 8f;
            public float loft   { get; set; } = 25f;
            public float spread { get; set; } = 1f;
            public int   tries  { get; set; }
            public float miss      { get; set; } = -1f;
            public float firstMiss { get; set; } = -1f;
        }

        // What this one place has been through: spots that were bad to stand in, the edges of
        // things that defeated it climbing, and somewhere up high it reached once.  All of it is
        // kept against the place, so it is learnt in one room and not learnt again the next time
        // that room is there.
        public class Level
        {
            public Dictionary<string, int>   bad         { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, int>   climbFails  { get; set; } = new Dictionary<string, int>();
            public List<float[]>             tops        { get; set; } = new List<float[]>();
        }

        public class Store
        {
            public Dictionary<string, Item>   items  { get; set; } = new Dictionary<string, Item>();
            public Dictionary<string, string> seen   { get; set; } = new Dictionary<string, string>();
            public List<string>               never  { get; set; } = new List<string>();
            public Dictionary<string, Throw>  throws { get; set; } = new Dictionary<string, Throw>();
            public Dictionary<string, Level>  levels { get; set; } = new Dictionary<string, Level>();
        }

        static Level Here
        {
            get
            {
                string level = Lessons.Level;
                if (!Data.levels.TryGetValue(level, out var l)) Data.levels[level] = l = new Level();
                return l;
            }
        }
        /// <summary>
        /// Cells two metres wide, so points in the same cell share a count.
        /// </summary>
        static string Cell(UnityEngine.Vector3 p) => Mathf.RoundToInt(p.x / 2f).ToString() + "_" + Mathf.RoundToInt(p.y / 2f).ToString() + "_" + Mathf.RoundToInt(p.z / 2f).ToString();
        public static void Bad(UnityEngine.Vector3 at)
        {
            var l = Here; var key = Cell(at);
            // Counts stop at six, so a spot can be forgiven again later.
            l.bad[key] = Mathf.Min(6, (l.bad.TryGetValue(key, out var n) ? n : 0) + 1);
            dirty = true;
        }
        public static int BadAt(UnityEngine.Vector3 at) => Here.bad.TryGetValue(Cell(at), out var n) ? n : 0;
        public static void ClimbFailed(UnityEngine.Vector3 edge)
        {
            var l = Here; var key = Cell(edge);
            l.climbFails[key] = (l.climbFails.TryGetValue(key, out var n) ? n : 0) + 1;
            dirty = true;
        }
        public static int ClimbFails(UnityEngine.Vector3 edge) => Here.climbFails.TryGetValue(Cell(edge), out var n) ? n : 0;

        public static void Top(UnityEngine.Vector3 at)
        {
            var l = Here;
            l.climbFails.Remove(Cell(at));                   // that edge is known to be climbable after all
            foreach (var t in l.tops)
                if ((new UnityEngine.Vector3(t[0], t[1], t[2]) - at).magnitude < 3f) return;
            l.tops.Add(new[] { at.x, at.y, at.z });
            // No more than 40; the oldest goes first.
            if (l.tops.Count > 40) l.tops.RemoveAt(0);
            dirty = true;
        }
        // A remembered high place a little way off, if there is one.
        public static bool KnownTop(UnityEngine.Vector3 from, float within, out UnityEngine.Vector3 top)
        {
            top = default;
            var near = new List<UnityEngine.Vector3>();
            foreach (var t in Here.tops)
            {
                var p = new UnityEngine.Vector3(t[0], t[1], t[2]);
                float d = (p - from).magnitude;
                // Tops within six metres are left out, so it always points somewhere worth going.
                if (d > 6f && d < within) near.Add(p);
            }
            if (near.Count == 0) return false;
            top = near[UnityEngine.Random.Range(0, near.Count)];
            return true;
        }

        public static string Summary()
        {
            int finished    = 0, friendly = 0;
            // Every item counts as tried; an action counts as one that works at 0.35 or more.
            foreach (var item in Data.items.Values) { finished++; foreach (var t in item.actions.Values) friendly  += t.tries > 0 && t.effect >= 0.35f ? 1 : 0; }
            float m = 0, f = 0; int n = 0;
            // Only ranges thrown at least twice are in the average.
            foreach (var t in Data.throws.Values) if (t.tries >= 2) { m += t.miss; f += t.firstMiss; n++; }
            var here = Here;
            return "by itself: tried " + finished + " things and found " + friendly + " that do something"
                + (n > 0 ? "; throws miss by " + (m / n).ToString("0.0") + " m (" + (f / n).ToString("0.0") + " at first)" : "")
                + "; here it knows " + here.bad.Count + " bad spots, " + here.tops.Count + " high places";
        }
    }
}
