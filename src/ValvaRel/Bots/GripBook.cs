using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    // The way a body holds things, taken from how you did.
    //
    // While recording, each of your hands on a grip is watched; where it sat is
    // averaged and kept in a book, by thing, grip and hand, and a body's hands
    // go to a grip the way yours did.
    public static partial class GripBook
    {
        public class Entry
        {
            public string item { get; set; }
            public string name { get; set; }
            public string grip { get; set; }
            public string gripName { get; set; }
            public string side { get; set; }
            public bool main { get; set; }
            public float[] pose { get; set; }
            public int n { get; set; }
            public float held { get; set; }
            public float[] fingers { get; set; }
        }

        public class Store
        {
            public List<Entry> grips { get; set; } = new List<Entry>();
        }

        private class Watch
        {
            public IntPtr grip;
            public float since;
            public float sampleAt;
            public float heldFrom;
            public bool done;
            public Grip g;
            public Transform thing;
            public string side;
            public readonly List<Bot.Pose> samples = new List<Bot.Pose>();
            public readonly float[] fingers = new float[5];
        }

        private static Store store;
        private static bool dirty;
        private static float savedAt;
        private const int Samples = 12;
        private static StreamWriter items;
        private static float itemsAt;
        private static float itemsRow;
        private static readonly Watch[] watching = { new Watch(), new Watch() };

        /// <summary>
        /// The grip book lives in the save folder as grips.json.
        /// </summary>
        private static string File => Path.Combine(AssetFiles.SaveFolder(""), "grips.json");

        /// <summary>
        /// Loaded on first use only. A missing or unreadable file leaves an empty book, so a bad
        /// file costs what was learned but never stops the game.
        /// </summary>
        private static Store Data
        {
            get
            {
                if (store != null)
                {
                    return store;
                }
                store = new Store();
                try
                {
                    if (System.IO.File.Exists(File))
                    {
                        store = JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(File)) ?? new Store();
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Bot Player: the grip book could not be read: " + e.Message);
                }
                return store;
            }
        }

        public static int Count => Data.grips.Count;

        public static void Save()
        {
            // Nothing is written until something was learned, or before the book was ever loaded.
            if (!dirty || store == null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(store));
                // Dirty is cleared only after a successful write, so a failed save is tried again
                // later.
                dirty = false;
                savedAt = Time.time;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Bot Player: the grip book could not be saved: " + e.Message);
            }
        }

        // What a grip belongs to: the entity it is on, or else the rigidbody it
        // hangs from.
        public static Transform ThingOf(Grip g)
        {
            if (g == null)
            {
                return null;
            }
            var owner = g.GetComponentInParent<MarrowEntity>();
            if (owner != null)
            {
                return owner.transform;
            }
            var rb = g.GetComponentInParent<Rigidbody>();
            return rb != null ? rb.transform : null;
        }

        // What a thing is called in the book: what the warehouse calls it when the
        // pool knows which thing this is, and otherwise what the scene gave it.
        public static string KeyOf(Transform thing)
        {
            if (thing == null)
            {
                return "";
            }
            try
            {
                // Anything thrown while asking the pool falls back to the plain scene name.
                var poolee = thing.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if (poolee != null && poolee.SpawnableCrate != null)
                {
                    return poolee.SpawnableCrate.Barcode.ID;
                }
            }
            catch (Exception) { }
            return Plain(thing.name);
        }

        public static string NameOf(Transform thing)
        {
            if (thing == null)
            {
                return "?";
            }
            try
            {
                var poolee = thing.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if (poolee != null && poolee.SpawnableCrate != null && !string.IsNullOrEmpty(poolee.SpawnableCrate.Title))
                {
                    return poolee.SpawnableCrate.Title;
                }
            }
            catch (Exception) { }
            return Plain(thing.name);
        }

        // "NPC Acid (Green) [5 | 0.233s]" or "Thing(Clone)" is what a spawned
        // transform is called. The book wants what the thing *is*, and a name
        // that moves with every spawn never fits again.
        private static string Plain(string name)
        {
            // The bracket must come after at least one character; a name starting with " [" is
            // kept whole.
            var bracket = name.IndexOf(" [", StringComparison.Ordinal);
            if (bracket > 0)
            {
                name = name.Substring(0, bracket);
            }
            return name.Replace("(Clone)", "").Trim();
        }

        // The route from the thing down to the grip, as names joined by '/'.
        public static string PathOf(Grip g, Transform thing)
        {
            var sb = new StringBuilder();
            // Walks up from the grip and stops at the thing, so the thing's own name is never in
            // the path; a grip on the thing itself gives "".
            for (var t = g.transform; t != null && t != thing; t = t.parent)
            {
                sb.Insert(0, sb.Length > 0 ? Plain(t.name) + "/" : Plain(t.name));
            }
            return sb.ToString();
        }

        // The rigidbody a grip moves with, or the grip itself where there is none.
        private static Transform BodyOf(Grip g)
        {
            var body = g.GetComponentInParent<Rigidbody>();
            return body != null ? body.transform : g.transform;
        }

        private static bool MainGrip(Grip g, Transform thing)
        {
            var gun = thing != null ? thing.GetComponentInChildren<Gun>() : null;
            return gun != null && gun.triggerGrip == g;
        }

        public static void Update()
        {
            // Saves at most once every ten seconds while there is something new.
            if (store != null && dirty && Time.time - savedAt > 10f)
            {
                Save();
            }
            // With recording off both hands are let go and the log file closed, every frame.
            if (!Recorder.Recording)
            {
                for (var i = 0; i < 2; i++)
                {
                    Let(watching[i]);
                }
                CloseItems();
                return;
            }
            try
            {
                Look(watching[0], Player.LeftHand, "L");
                Look(watching[1], Player.RightHand, "R");
                WriteItems();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Bot Player: watching your hands: " + e.Message);
            }
        }

        // What has a hand attached, and is one of the things a body could hold.
        private static Grip Held(Hand hand)
        {
            if (hand == null || hand.m_CurrentAttachedGO == null)
            {
                return null;
            }
            // AttachedReceiver is the grip the hand is actually on; where a thing
            // has more than one it is not always the first.
            Grip g = null;
            try
            {
                g = hand.AttachedReceiver != null ? hand.AttachedReceiver.TryCast<Grip>() : null;
            }
            catch (Exception) { }
            if (g == null)
            {
                g = hand.m_CurrentAttachedGO.GetComponent<Grip>();
            }
            // World grips, grips on a body and grips with no rigidbody above them are not things a
            // body could hold.
            if (g == null || g.TryCast<WorldGrip>() != null || g.GetComponentInParent<RigManager>() != null || g.GetComponentInParent<Rigidbody>() == null)
            {
                return null;
            }
            return g;
        }

        private static void Commit(Watch w, string side)
        {
            // Precondition: at least one sample, since samples[0] is read and counts divide by
            // samples.Count.
            if (w.g == null || w.thing == null)
            {
                return;
            }

            var at = Vector3.zero;
            var along = w.samples[0].rotation;
            for (var i = 0; i < w.samples.Count; i++)
            {
                at += w.samples[i].position;
                if (i > 0)
                {
                    // Weighting sample i by 1/(i+1) makes this an even average: the third sample
                    // gets a third.
                    along = Quaternion.Slerp(along, w.samples[i].rotation, 1f / (i + 1));
                }
            }
            at /= w.samples.Count;
            var mean = new Bot.Pose(at, along);

            var fingers = new float[5];
            for (var i = 0; i < 5; i++)
            {
                // Finger totals are summed per sample and divided here; 6 over 12 samples is 0.5.
                fingers[i] = Mathf.Clamp01(w.fingers[i] / w.samples.Count);
            }

            var item = KeyOf(w.thing);
            var path = PathOf(w.g, w.thing);
            var old = Find(item, path, side);
            var firstTime = old == null;
            if (firstTime)
            {
                old = new Entry
                {
                    item = item,
                    name = NameOf(w.thing),
                    grip = path,
                    gripName = Plain(w.g.name),
                    side = side,
                    main = MainGrip(w.g, w.thing),
                    pose = GunMoves.P(mean),
                    n = 0,
                    fingers = fingers,
                };
                Data.grips.Add(old);
            }
            else
            {
                // A running mean in which a new take keeps at least a quarter of the weight.
                var seen = GunMoves.U(old.pose, mean);
                // Weight is 1/(n+1) but never below 0.25: the second take counts half, the fifth
                // and later a quarter.
                var weight = Mathf.Max(1f / (old.n + 1), 0.25f);
                old.pose = GunMoves.P(Bot.Pose.Lerp(seen, mean, weight));
                if (old.fingers == null || old.fingers.Length < 5)
                {
                    old.fingers = fingers;
                }
                else
                {
                    for (var i = 0; i < 5; i++)
                    {
                        old.fingers[i] = Mathf.Lerp(old.fingers[i], fingers[i], weight);
                    }
                }
            }
            // n stops at 50; it counts takes and feeds the grip's score.
            old.n = Mathf.Min(old.n + 1, 50);
            dirty = true;
            var what = NameOf(w.thing) + ": " + (side == "L" ? "left" : "right") + " hand on " + Plain(w.g.name) + (firstTime ? "" : " (" + old.n + ")");
            Lab.Event("grips: learned " + what);
            MoveSlots.Note("<size=60%>learned " + what + "</size>", 2.5f);
        }

        // side null takes either
        private static Entry Find(string key, string path, string side)
        {
            foreach (var e in Data.grips)
            {
                if (e.item == key && e.grip == path && (side == null || e.side == side))
                {
                    return e;
                }
            }
            return null;
        }

        // Where one hand belongs on a grip for this body.
        //
        // Ask for the hand asked about first, and only then for the other one,
        // mirrored across the thing's own middle. Mirrored rather than just
        // copied, because a copied hand on the other side faces the wrong way.
        public static bool HandOn(Grip g, bool leftHand, out Bot.Pose hand, out bool mirrored)
        {
            hand = default;
            mirrored = false;
            // Setting grips.use below 0.5 switches the book off.
            if (g == null || Tuning.F("grips.use", 1f) < 0.5f)
            {
                return false;
            }
            var thing = ThingOf(g);
            if (thing == null)
            {
                return false;
            }
            var key = KeyOf(thing);
            var path = PathOf(g, thing);
            var e = Find(key, path, leftHand ? "L" : "R");
            if (e == null)
            {
                e = Find(key, path, leftHand ? "R" : "L");
                mirrored = e != null;
            }
            if (e == null)
            {
                return false;
            }

            // Stored poses are in the rigidbody's frame; the mirror is done in the thing's frame
            // instead.
            var at = GunMoves.U(e.pose, Bot.Pose.identity);
            if (mirrored)
            {
                var body = BodyOf(g);
                var t = thing;
                var local = Bot.Pose.Of(t).Inverse() * Bot.Pose.Of(body) * at;
                // Mirrored across the middle, which is across the thing's x.
                var across = new Bot.Pose(new Vector3(-local.position.x, local.position.y, local.position.z),
                    new Quaternion(local.rotation.x, -local.rotation.y, -local.rotation.z, local.rotation.w));
                hand = Bot.Pose.Of(t) * across;
                return true;
            }
            hand = Bot.Pose.Of(BodyOf(g)) * at;
            return true;
        }

        // How far each finger closed on a grip, for this hand or else the other one.
        public static float[] FingersOn(Grip g, bool leftHand)
        {
            if (g == null)
            {
                return null;
            }
            var thing = ThingOf(g);
            if (thing == null)
            {
                return null;
            }
            var key = KeyOf(thing);
            var path = PathOf(g, thing);
            // Mirroring is not applied to fingers; the other hand's values are used as they are.
            var e = Find(key, path, leftHand ? "L" : "R") ?? Find(key, path, leftHand ? "R" : "L");
            if (e == null || e.fingers == null || e.fingers.Length < 5)
            {
                return null;
            }
            return e.fingers;
        }

        // The grip a second hand takes on a thing: one the book has seen, but
        // not as the main one, and not the one the main hand is on.
        public static Grip Steadying(Transform thing, Grip main)
        {
            return Favourite(thing, main, false);
        }

        // The grip a main hand takes on a thing: one seen as the main grip, or
        // any seen one where the book knows no main grip of the thing.
        public static Grip Holding(Transform thing)
        {
            return Favourite(thing, null, true);
        }

        // The free, active grip of the thing the book has seen held the most.
        private static Grip Favourite(Transform thing, Grip except, bool mainWanted)
        {
            if (thing == null || Tuning.F("grips.use", 1f) < 0.5f)
            {
                return null;
            }
            var key = KeyOf(thing);
            Grip best = null;
            var bestScore = -1f;
            var all = thing.GetComponentsInChildren<Grip>(false);
            foreach (var e in Data.grips)
            {
                if (e.item != key)
                {
                    continue;
                }
                // Wanting a main grip skips non-main entries only where the thing has a main
                // entry; otherwise any seen grip will do.
                if (mainWanted ? !e.main && HasMain(key) : e.main)
                {
                    continue;
                }
                // Only an entry scoring strictly higher replaces the best, so ties keep the
                // earlier entry.
                var score = e.held + e.n;
                if (score <= bestScore)
                {
                    continue;
                }
                foreach (var c in all)
                {
                    // A grip matches an entry by its path, and must be active with no hand on it
                    // and not the excepted one.
                    if (c == null || c == except || c.HasAttachedHands() || !c.gameObject.activeInHierarchy || PathOf(c, thing) != e.grip)
                    {
                        continue;
                    }
                    best = c;
                    bestScore = score;
                    break;
                }
            }
            return best;
        }

        private static bool HasMain(string key)
        {
            foreach (var e in Data.grips)
            {
                if (e.item == key && e.main)
                {
                    return true;
                }
            }
            return false;
        }

        public static string Summary()
        {
            var things = new HashSet<string>();
            foreach (var e in Data.grips)
            {
                things.Add(e.item);
            }
            return Data.grips.Count + " grips on " + things.Count + " things";
        }

        // Your head, controllers and what each hand holds, one row per 30th of
        // a second while recording.
        private static void WriteItems()
        {
            if (Time.time < itemsAt)
            {
                return;
            }
            // Rows come at most every 1/30 s; frames in between write nothing.
            itemsAt = Time.time + 1f / 30f;
            var rig = Player.ControllerRig;
            if (rig == null || rig.vrRoot == null || rig.headset == null)
            {
                return;
            }
            if (items == null)
            {
                var folder = AssetFiles.SaveFolder("learn");
                Directory.CreateDirectory(folder);
                // A new file per recording run, named by local start time, written without a
                // byte-order mark.
                items = new StreamWriter(Path.Combine(folder, "items_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv"), false, new UTF8Encoding(false));
                items.WriteLine("t,head,left,right,lItem,lGrip,lThing,lHandInThing,lTrigger,rItem,rGrip,rThing,rHandInThing,rTrigger,shot");
                itemsRow = Time.time;
            }
            var root = rig.vrRoot;
            var line = new StringBuilder();
            line.Append(Time.time.ToString("0.000", CultureInfo.InvariantCulture));
            line.Append(',').Append(P(root, rig.headset));
            line.Append(',').Append(P(root, rig.leftController.transform));
            line.Append(',').Append(P(root, rig.rightController.transform));
            Hand(line, root, Player.LeftHand, rig.leftController);
            Hand(line, root, Player.RightHand, rig.rightController);
            // A shot is marked on the first row after firing, within 1/30 s or the time since the
            // previous row, so it appears on one row.
            line.Append(',').Append(Time.time - PlayerWatch.FiredAt < Mathf.Max(1f / 30f, Time.time - itemsRow) ? "1" : "0");
            itemsRow = Time.time;
            items.WriteLine(line.ToString());
        }

        private static void Hand(StringBuilder line, Transform root, Hand hand, BaseController controller)
        {
            var grip = Held(hand);
            var thing = ThingOf(grip);
            if (grip == null || thing == null)
            {
                // Five empty fields keep the column count the same as for a held hand, then the
                // trigger.
                line.Append(",,,,,");
                line.Append(controller != null ? controller._primaryAxis.ToString("0.00", CultureInfo.InvariantCulture) : "0");
                return;
            }
            // Commas are replaced with spaces so a name never adds a column.
            line.Append(',').Append(KeyOf(thing).Replace(',', ' '));
            line.Append(',').Append(PathOf(grip, thing).Replace(',', ' '));
            line.Append(',').Append(P(root, thing));
            // In the thing's own frame, so where it is in the room does not matter.
            var inThing = Bot.Pose.Of(thing).Inverse() * Bot.Pose.Of(hand.transform);
            line.Append(',').Append(Join(GunMoves.P(inThing)));
            line.Append(',').Append(controller != null ? controller._primaryAxis.ToString("0.00", CultureInfo.InvariantCulture) : "0");
        }

        private static string P(Transform root, Transform t)
        {
            return Join(GunMoves.P(new Bot.Pose(root.InverseTransformPoint(t.position), Quaternion.Inverse(root.rotation) * t.rotation)));
        }

        private static string Join(float[] v)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < v.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(v[i].ToString("0.####", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static void CloseItems()
        {
            if (items == null)
            {
                return;
            }
            try
            {
                items.Flush();
                items.Dispose();
            }
            catch (Exception) { }
            items = null;
        }

        public static void Shutdown()
        {
            CloseItems();
            Save();
        }
    }
}
