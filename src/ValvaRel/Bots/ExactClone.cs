using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ValvaRel;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValvaRel.Bots
{
    // Records an exact clone of the player: where the rig, head and controllers are every frame, every controller value that
    // can be read and written, what is in each hand, what was spawned and every grab and let go. The controller values are
    // taken from the properties of BaseController, and their names are written into the take with it.
    public static class ExactClone
    {
        static PropertyInfo[] props;
        static Sort[] sorts;
        /// <summary>
        /// Slots per controller frame: one per value, two for a Vector2, so 3 floats and 2 Vector2s
        /// make 7.
        /// </summary>
        static int width;

        public static Take Last;
        static Take taking;
        static float startedAt;
        static Vector2 move;
        static bool moving;
        static int nextId;

        const int Version = 2;

        static readonly Dictionary<IntPtr, Item> live = new Dictionary<IntPtr, Item>();

        enum Sort { Float, Bool, Int, Vector2 }

        // Works out once which controller properties are copied: public, readable, writable, not indexed, named with a
        // leading underscore, not about haptics or the menu, and a float, bool, int or Vector2.
        public static void Fields()
        {
            // The list is worked out once per load; every take written and read in this run uses
            // the same order.
            if (props != null) return;
            var found = new List<PropertyInfo>();
            var sorted = new List<Sort>();
            foreach (PropertyInfo p in typeof(BaseController).GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.Name.StartsWith("_")) continue;
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                string low = p.Name.ToLowerInvariant();
                if (low.Contains("haptic") || low.Contains("menu")) continue;
                Type t = p.PropertyType;
                Sort? s = t == typeof(float) ? Sort.Float : t == typeof(bool) ? Sort.Bool : t == typeof(int) ? Sort.Int
                        : t == typeof(Vector2) ? Sort.Vector2 : (Sort?)null;
                if (s == null) continue;
                found.Add(p);
                sorted.Add(s.Value);
            }
            props = found.ToArray();
            sorts = sorted.ToArray();
            width = 0;
            foreach (Sort s in sorts) width += s == Sort.Vector2 ? 2 : 1;
            MelonLogger.Msg("Bot Player: exact clone copies " + props.Length + " controller values: "
                + string.Join(" ", Array.ConvertAll(props, p => p.Name)));
        }

        // the names of the copied controller values, written into each take
        public static string[] FieldNames => Array.ConvertAll(props, p => p.Name);

        // One controller's values at one instant, in the order of the list above (a Vector2 takes two slots).
        static float[] Read(BaseController c)
        {
            var o = new float[width];
            // A missing controller gives an all-zero row of the right width, so frames stay the
            // same size.
            if (c == null) return o;
            int i = 0;
            for (int p = 0; p < props.Length; p++)
            {
                try
                {
                    object v = props[p].GetValue(c);
                    switch (sorts[p])
                    {
                        case Sort.Float: o[i] = (float)v; break;
                        case Sort.Bool: o[i] = (bool)v ? 1 : 0; break;
                        case Sort.Int: o[i] = (int)v; break;
                        case Sort.Vector2: Vector2 v2 = (Vector2)v; o[i] = v2.x; o[i + 1] = v2.y; break;
                    }
                }
                catch (Exception) { }
                i += sorts[p] == Sort.Vector2 ? 2 : 1;
            }
            return o;
        }

        // what the playback writes onto the clone's own controller for one instant (floats and sticks are lerped between two
        // of the kept frames)
        public static void Put(BaseController c, Take take, int from, int a, int b, float k, bool left)
        {
            // Frames are read by this run's slot layout, not by take.fields, so a take made with
            // another list of values is applied position by position.
            if (c == null || props == null || take.fields == null) return;
            float[] pa = left ? take.frames[a].leftIn : take.frames[a].rightIn;
            float[] pb = left ? take.frames[b].leftIn : take.frames[b].rightIn;
            int i = 0;
            for (int p = 0; p < props.Length; p++)
            {
                try
                {
                    switch (sorts[p])
                    {
                        case Sort.Float: props[p].SetValue(c, Mathf.Lerp(pa[i], pb[i], k)); break;
                        // Ints and bools are taken from frame a alone; only floats and sticks are
                        // blended by k.
                        case Sort.Int: props[p].SetValue(c, (int)pa[i]); break;
                        case Sort.Vector2: props[p].SetValue(c, Vector2.Lerp(new Vector2(pa[i], pa[i + 1]), new Vector2(pb[i], pb[i + 1]), k)); break;
                        case Sort.Bool:
                            // a Down, Up or Tap value is true for one frame only: one set in any frame after the previous call
                            // up to this one is still written, so it is not missed
                            bool v = pa[i] > 0.5f;
                            if (!v && (props[p].Name.EndsWith("Down") || props[p].Name.EndsWith("Up") || props[p].Name.EndsWith("Tap")))
                                for (int k2 = Mathf.Max(from + 1, 0); k2 <= a && !v; k2++)
                                    v = (left ? take.frames[k2].leftIn : take.frames[k2].rightIn)[i] > 0.5f;
                            props[p].SetValue(c, v);
                            break;
                    }
                }
                catch (Exception) { }
                i += sorts[p] == Sort.Vector2 ? 2 : 1;
            }
        }

        // --- recording ---

        public static bool Recording => taking != null;

        // spawns within the next second are not recorded
        public static void Suppress() => suppressUntil = Time.time + 1f;
        static float suppressUntil;

        public static void Set(bool on)
        {
            if (on) Start(); else Stop();
        }

        public static void Start()
        {
            var performer = Player.RigManager;
            // A second Start while recording is ignored and the running take goes on.
            if (performer == null || taking != null) return;
            Fields();
            taking = new Take { fields = FieldNames };
            startedAt = Time.time;
            nextId = 0;
            live.Clear();
            var rig = Player.PhysicsRig;
            // Without a center of pressure, the feet are taken as 1.6 units below the head.
            taking.startFeet = rig != null && rig.centerOfPressure != null ? rig.centerOfPressure.position : Player.Head.position - Vector3.up * 1.6f;
            taking.avatar = BotRig.AvatarOf(performer);
            if (performer.avatar != null) taking.avatarScale = performer.avatar.transform.localScale;
            // everything already in the scene (not part of a rig) is known by where it was
            foreach (Poolee p in Object.FindObjectsOfType<Poolee>())
            {
                // Things inside a rig are left out, so bodies and their parts are never recorded.
                if (p == null || p.SpawnableCrate == null || !p.gameObject.activeInHierarchy || p.GetComponentInParent<RigManager>() != null) continue;
                // Things already in the scene keep spawnT at -1, so the pouch rule in OnGrip never
                // applies to them.
                live[p.Pointer] = new Item { id = nextId++, barcode = p.SpawnableCrate.Barcode.ID, at = Bot.Pose.Of(p.transform) };
            }
            // whatever is already in a hand when the mode turns on counts as already taken out of the pouch by that hand
            for (int h = 0; h < 2; h++)
            {
                var hand = h == 0 ? Player.LeftHand : Player.RightHand;
                GameObject g = hand != null ? hand.m_CurrentAttachedGO : null;
                Poolee held = g != null ? g.GetComponentInParent<Poolee>() : null;
                Grip grip = g != null ? g.GetComponent<Grip>() ?? g.GetComponentInParent<Grip>() : null;
                if (held != null && grip != null && live.TryGetValue(held.Pointer, out Item already))
                { already.touched = already.pouch = true; already.pouchHand = h; already.pouchGrip = grip.name; already.pouchT = 0; already.handAt = Bot.Pose.Of(hand.transform); }
            }
            Spawnables.Notify("Recording an exact clone of you");
            Lab.Event("exact: recording (" + live.Count + " things about)");
        }

        public static void Stop()
        {
            Take take = taking;
            // Cleared before anything else, so NoteFrame, OnSpawn and OnGrip stop adding to the
            // take at once, and a second Stop does nothing.
            taking = null;
            if (take == null) return;
            // only things that were touched are kept, each once, in the order they were spawned
            var taken = new HashSet<Item>();
            foreach (Item i in live.Values) if (i.touched) taken.Add(i);
            // The HashSet keeps an item once even when it is both still live and already in the
            // list.
            foreach (Item i in take.items) if (i.touched) taken.Add(i);
            take.items.Clear();
            take.items.AddRange(taken);
            // Things that were already there have spawnT -1, so they sort before anything spawned.
            take.items.Sort((x, y) => x.spawnT.CompareTo(y.spawnT));
            live.Clear();
            // Fewer than ten frames drops the take: Last and the file on disk keep the previous
            // take.
            if (take.frames.Count < 10) { Spawnables.Notify("Exact clone too short, not kept"); return; }
            Last = take;
            try { Save(take, Path.Combine(AssetFiles.SaveFolder("clones"), "exact_last.bin")); }
            catch (Exception e) { MelonLogger.Warning("Bot Player: exact clone not saved: " + e.Message); }
            int weapons = 0;
            foreach (Item i in take.items) if (i.pouch) weapons++;
            // Notified even when saving failed; the take is still kept in memory as Last.
            Spawnables.Notify("Exact clone kept: " + take.Length.ToString("0") + " s");
            Lab.Event("exact: kept " + take.Length.ToString("0.0") + " s, " + take.frames.Count + " frames, " + take.items.Count + " things (" + weapons
                + " from your pouch), " + take.grabs.Count + " grabs and lets go");
        }

        // where the player is pushing the stick at this instant, kept with the next frame
        public static void NoteMove(Vector2 axis, bool pressed) { move = axis; moving = pressed; }

        // One kept frame: the rig root in world space, the head and controllers relative to it, the controller values, the
        // pelvis, and each hand with what it holds. A recording stops on its own after ten minutes.
        public static void NoteFrame(OpenControllerRig controls)
        {
            Take take = taking;
            if (take == null || controls == null || controls.vrRoot == null || controls.headset == null) return;
            float t = Time.time - startedAt;
            // At most one frame per distinct time, so a second call in the same frame, or a time
            // that goes back, adds nothing.
            if (take.frames.Count > 0 && t <= take.frames[take.frames.Count - 1].t) return;
            // 600 seconds in, the take is stopped and kept; the frame that would have passed the
            // limit is not added.
            if (t > 600f) { Stop(); return; }
            Bot.Pose stage = Bot.Pose.Of(controls.vrRoot);
            // Head and controllers are stored relative to the rig root so they can be replayed
            // from another starting place.
            Bot.Pose local = stage.Inverse();
            var f = new Frame
            {
                t = t,
                root = stage,
                head = local * Bot.Pose.Of(controls.headset),
                left = local * Bot.Pose.Of(controls.leftController.transform),
                right = local * Bot.Pose.Of(controls.rightController.transform),
                move = move,
                moving = moving,
                leftIn = Read(controls.leftController),
                rightIn = Read(controls.rightController)
            };
            var rig = Player.PhysicsRig;
            if (rig != null && rig.m_pelvis != null) f.pelvis = rig.m_pelvis.position;
            var lh = Player.LeftHand;
            var rh = Player.RightHand;
            if (lh != null) { f.leftHand = Bot.Pose.Of(lh.transform); f.leftHeld = HeldId(lh); }
            if (rh != null) { f.rightHand = Bot.Pose.Of(rh.transform); f.rightHeld = HeldId(rh); }
            take.frames.Add(f);
        }

        static int HeldId(Hand hand)
        {
            GameObject g = hand.m_CurrentAttachedGO;
            Poolee p = g != null ? g.GetComponentInParent<Poolee>() : null;
            // -1 stands for an empty hand or something not known to this recording.
            return p != null && live.TryGetValue(p.Pointer, out Item item) ? item.id : -1;
        }

        public class Frame
        {
            public float t;
            public Bot.Pose root;               // the rig root, in world space
            public Bot.Pose head;               // relative to root
            public Bot.Pose left, right;        // the controllers, relative to root
            public Vector2 move;
            public bool moving;
            public float[] leftIn, rightIn;     // controller values, in the order of the properties list
            public Vector3 pelvis;
            public Bot.Pose leftHand, rightHand;    // where each hand is; ids of what it holds match Item.id
            public int leftHeld = -1, rightHeld = -1;
        }

        public class Item
        {
            public int id;
            public string barcode;
            public Bot.Pose at;                 // where it was when it came into the recording
            public float spawnT = -1;           // when it was spawned, or -1 for one that was there already
            public bool pouch;                  // taken out of the player's pouch
            public int pouchHand = -1;          // which hand took it
            public string pouchGrip;            // which grip it was taken by
            public float pouchT;                // when it was taken hold of
            public bool touched;                // a grip was on it at some point
            public Bot.Pose handAt;
        }

        public class Grab
        {
            public float t;
            public int hand;                    // 0 left, 1 right
            public int item;                    // ExactClone.Item.id
            public string grip;                 // which grip on the thing got taken hold of or let go of
            public bool on;                     // taken hold of (false: let go of)
            public IntPtr thing;
        }

        public class Take
        {
            public string avatar;
            public Vector3 avatarScale = Vector3.one;
            public Vector3 startFeet;
            public string[] fields;             // the controller values this take was recorded with (the properties list above)
            public readonly List<Frame> frames = new List<Frame>();
            public readonly List<Item> items = new List<Item>();
            public readonly List<Grab> grabs = new List<Grab>();

            /// <summary>
            /// The time of the last frame, measured from the start of recording, not the number of
            /// frames.
            /// </summary>
            public float Length => frames.Count > 0 ? frames[frames.Count - 1].t : 0;
        }

        // --- persistence ---

        static void Save(Take take, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var w = new BinaryWriter(File.Create(file)))
            {
                // The field order below is the file layout; Load must read back exactly the same
                // order, and any change needs a new Version.
                w.Write(Version);
                w.Write(take.avatar ?? "");
                V(w, take.avatarScale);
                V(w, take.startFeet);
                w.Write(take.fields.Length);
                foreach (string f in take.fields) w.Write(f);
                w.Write(take.frames.Count);
                foreach (Frame f in take.frames)
                {
                    w.Write(f.t);
                    P(w, f.root); P(w, f.head); P(w, f.left); P(w, f.right);
                    w.Write(f.move.x); w.Write(f.move.y); w.Write(f.moving);
                    // One count serves both rows, since both are read with the same width.
                    w.Write(f.leftIn.Length);
                    foreach (float v in f.leftIn) w.Write(v);
                    foreach (float v in f.rightIn) w.Write(v);
                    V(w, f.pelvis);
                    P(w, f.leftHand); P(w, f.rightHand); w.Write(f.leftHeld); w.Write(f.rightHeld);
                }
                w.Write(take.items.Count);
                foreach (Item i in take.items)
                {
                    // touched is not written; every saved item was touched, and Load sets it back
                    // to true.
                    w.Write(i.id); w.Write(i.barcode); P(w, i.at); w.Write(i.spawnT);
                    w.Write(i.pouch); w.Write(i.pouchHand); w.Write(i.pouchGrip ?? ""); w.Write(i.pouchT); P(w, i.handAt);
                }
                w.Write(take.grabs.Count);
                foreach (Grab g in take.grabs)
                {
                    w.Write(g.t); w.Write(g.hand); w.Write(g.item); w.Write(g.grip ?? ""); w.Write(g.on);
                }
            }
        }

        // a file written with another version is not read
        public static Take Load(string file)
        {
            using (var r = new BinaryReader(File.OpenRead(file)))
            {
                // Another version gives null rather than an exception, so Latest then returns
                // null.
                if (r.ReadInt32() != Version) return null;
                var take = new Take { avatar = r.ReadString(), avatarScale = V(r), startFeet = V(r) };
                take.fields = new string[r.ReadInt32()];
                for (int i = 0; i < take.fields.Length; i++) take.fields[i] = r.ReadString();
                int frames = r.ReadInt32();
                for (int i = 0; i < frames; i++)
                {
                    var f = new Frame { t = r.ReadSingle(), root = P(r), head = P(r), left = P(r), right = P(r) };
                    f.move = new Vector2(r.ReadSingle(), r.ReadSingle()); f.moving = r.ReadBoolean();
                    int n = r.ReadInt32(); f.leftIn = new float[n]; f.rightIn = new float[n];
                    for (int j = 0; j < n; j++) f.leftIn[j] = r.ReadSingle();
                    for (int j = 0; j < n; j++) f.rightIn[j] = r.ReadSingle();
                    f.pelvis = V(r);
                    f.leftHand = P(r); f.rightHand = P(r); f.leftHeld = r.ReadInt32(); f.rightHeld = r.ReadInt32();
                    take.frames.Add(f);
                }
                int things = r.ReadInt32();
                for (int i = 0; i < things; i++)
                    take.items.Add(new Item { id = r.ReadInt32(), barcode = r.ReadString(), at = P(r), spawnT = r.ReadSingle(), pouch = r.ReadBoolean(),
                        pouchHand = r.ReadInt32(), pouchGrip = r.ReadString(), pouchT = r.ReadSingle(), handAt = P(r), touched = true });
                things = r.ReadInt32();
                for (int i = 0; i < things; i++)
                    take.grabs.Add(new Grab { t = r.ReadSingle(), hand = r.ReadInt32(), item = r.ReadInt32(), grip = r.ReadString(), on = r.ReadBoolean() });
                return take;
            }
        }

        // the most recent finished take, in memory or else read back from disk
        public static Take Latest()
        {
            if (Last != null) return Last;
            try
            {
                string file = Path.Combine(AssetFiles.SaveFolder("clones"), "exact_last.bin");
                // A file that fails to read is logged and Last stays null, so the next call tries
                // the disk again.
                if (File.Exists(file)) Last = Load(file);
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: exact clone not read: " + e.Message); }
            return Last;
        }

        static void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

        static void P(BinaryWriter w, Bot.Pose p)
        {
            V(w, p.position);
            w.Write(p.rotation.x); w.Write(p.rotation.y); w.Write(p.rotation.z); w.Write(p.rotation.w);
        }

        static Vector3 V(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        static Bot.Pose P(BinaryReader r) => new Bot.Pose(V(r), new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));

        public static void OnSpawn(Poolee p)
        {
            Take take = taking;
            // Nothing spawned in the second after Suppress is recorded.
            if (take == null || p == null || p.SpawnableCrate == null || Time.time < suppressUntil) return;
            string barcode = p.SpawnableCrate.Barcode.ID;
            if (Clone.IsBody(barcode, p.gameObject.name)) return;
            var item = new Item { id = nextId++, barcode = barcode, at = Bot.Pose.Of(p.transform), spawnT = Time.time - startedAt };
            // a Poolee put back in the pool and spawned again is a new Item; the old one is kept if it was touched
            if (live.TryGetValue(p.Pointer, out Item old) && old.touched && !take.items.Contains(old)) take.items.Add(old);
            live[p.Pointer] = item;
            take.items.Add(item);
        }

        public static void OnGrip(Grip grip, Hand hand, bool on)
        {
            Take take = taking;
            if (take == null || grip == null || hand == null) return;
            int h = hand == Player.LeftHand ? 0 : hand == Player.RightHand ? 1 : -1;
            // Only the player's own two hands are recorded.
            if (h < 0 || grip.GetComponentInParent<RigManager>() != null) return;       // grips on a body are not recorded
            Poolee p = grip.GetComponentInParent<Poolee>();
            if (p == null || !live.TryGetValue(p.Pointer, out Item item)) return;       // only what is known this recording
            float t = Time.time - startedAt;
            if (on)
            {
                // a thing grabbed within a quarter of a second of being spawned, close to the hand, came out of the pouch
                if (!item.touched && item.spawnT >= 0 && t - item.spawnT < 0.25f && (item.at.position - hand.transform.position).magnitude < 0.3f)
                { item.pouch = true; item.pouchHand = h; item.pouchGrip = grip.name; item.pouchT = t; }
                item.touched = true;
            }
            take.grabs.Add(new Grab { t = t, hand = h, item = item.id, grip = grip.name, on = on });
        }
    }
}
