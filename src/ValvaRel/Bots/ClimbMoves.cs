using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// Climbing learned from you: while a recording runs, grabbing an edge starts watching, and what your head and hands do is stored relative to the edge you grabbed and your heading, so a bot can replay it at another edge.
    ///
    /// Nothing is generated. A climb is only kept once you have let go and actually come up.
    public static class ClimbMoves
    {
        public class Frame
        {
            public float t { get; set; }
            public float[] head { get; set; }
            public float[] left { get; set; }
            public float[] right { get; set; }
            public bool lh { get; set; }
            public bool rh { get; set; }
        }

        public class Climb
        {
            public float height { get; set; } // how high the edge was above your feet
            /// <summary>
            /// A climb's length is the time of its last frame, which starts near zero, so a climb
            /// of 90 frames at 30 a second lasts about 3 s; with no frames it is 0.
            /// </summary>
            public float Length => frames.Count > 0 ? frames[frames.Count - 1].t : 0f;
            /// <summary>
            /// -1 means no slot; ClearSlot and MoveSlot only touch climbs whose slot matches
            /// exactly.
            /// </summary>
            public int slot { get; set; } = -1;
            public List<Frame> frames { get; set; } = new List<Frame>();
        }

        public class Store
        {
            public List<Climb> climbs { get; set; } = new List<Climb>();
        }

        public static int Count => Data.climbs.Count;

        /// One of the three climbs whose edge height is nearest to the one asked for.
        public static Climb Pick(float height)
        {
            var all = Data.climbs;
            if (all.Count == 0) return null;
            // Sorting a copy leaves the stored order as it is, and that order matters: the oldest
            // climb is the one dropped past 20.
            var order = new List<Climb>(all);
            order.Sort((a, b) => Mathf.Abs(a.height - height).CompareTo(Mathf.Abs(b.height - height)));
            return order[UnityEngine.Random.Range(0, Mathf.Min(3, order.Count))];
        }

        static string File => System.IO.Path.Combine(AssetFiles.SaveFolder(""), "climbs.json");

        static Store Data
        {
            get
            {
                // Loaded on first use only; after Reset the empty store in memory is used, not the
                // file.
                if (store != null) return store;
                store = new Store();
                // A missing file, an unreadable one or one holding JSON null all leave an empty
                // store, so a bad file never stops the game.
                try { if (System.IO.File.Exists(File)) store = JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(File)) ?? new Store(); }
                catch (Exception e) { MelonLogger.Warning("Bot Player: the climbs could not be read: " + e.Message); }
                return store;
            }
        }

        static void Save()
        {
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File));
                  System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Data)); }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the climbs could not be saved: " + e.Message); }
        }

        /// <summary>
        /// Takes seven numbers in the order P writes them: position x, y, z, then rotation x, y, z,
        /// w.
        /// </summary>
        public static Bot.Pose Read(float[] v) => new Bot.Pose(new Vector3(v[0], v[1], v[2]), new Quaternion(v[3], v[4], v[5], v[6]));

        static Store store;
        static Climb taking;                       // what is being gathered while you do it
        static float startedAt, sampleAt, startHead;
        static Vector3 edge;                       // where it started: where your hand was holding
        static Quaternion facing;                  // your heading when it started
        static readonly bool[] holding = new bool[2];  // which hands are holding on now
        static float lastHeldAt;                   // when you last had a hand on while one was taking

        static void Begin(Hand hand)
        {
            Transform head = BoneLib.Player.Head;
            if (head == null) return;

            edge = hand.transform.position;
            // Only the yaw is kept, so looking up or down at the start does not tilt the stored
            // climb.
            facing = Quaternion.Euler(0f, Recorder.Yaw(head.forward), 0f);
            var physics = BoneLib.Player.PhysicsRig;
            // Without a physics rig the feet are put 1.6 m under the head; with the head at 1.7 m
            // and the edge at 2.1 m, height would be 2.0 m.
            float feet = physics != null && physics.centerOfPressure != null ? physics.centerOfPressure.position.y : head.position.y - 1.6f;
            taking = new Climb { height = edge.y - feet };
            startedAt = Time.time;
            sampleAt = 0f;
            startHead = head.position.y;
            Lab.Event("climb: watching (edge " + taking.height.ToString("0.00") + " m up)");
        }

        /// <summary>
        /// Your hands taking hold and letting go. Each is noted for the climb being taken; while
        /// learning, a grab on an edge (the world, or something that does not move) begins one.
        /// </summary>
        public static void OnGrip(Grip grip, Hand hand, bool on)
        {
            if (grip == null || hand == null) return;
            int h = hand == BoneLib.Player.LeftHand ? 0 : hand == BoneLib.Player.RightHand ? 1 : -1;
            if (h < 0) return;   // a bot's hand
            holding[h] = on;
            // A hand letting go was holding until now, so the moment counts as held.
            lastHeldAt = Time.time;
            if (!on || taking != null || !Learning) return;
            try
            {
                if (grip.GetComponentInParent<RigManager>() != null) return;
                var body = grip.GetComponentInParent<Rigidbody>();
                if (grip.TryCast<WorldGrip>() != null || body == null || body.isKinematic) Begin(hand);
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: a climb could not be begun: " + e.Message); }
        }

        public static void Update()
        {
            if (taking == null) return;
            float elapsed = Time.time - startedAt;
            // Anything still going after 12 s, or once learning stops, is dropped without being
            // saved.
            if (elapsed > 12f || !Learning) { taking = null; return; }

            var pose = BoneLib.Player.ControllerRig;
            if (pose == null || pose.headset == null) return;

            if (elapsed >= sampleAt)
            {
                // About 30 frames a second; the next one is due 1/30 s after this one, whatever
                // the frame rate, so slow frames give fewer samples, never duplicates.
                sampleAt = elapsed + 1f / 30f;
                // The inverse of the edge and heading turns world poses into ones relative to
                // them, so a bot can replay at any edge facing any way.
                var inverse = new Bot.Pose(edge, facing).Inverse();
                taking.frames.Add(new Frame
                {
                    t = elapsed,
                    head = P(inverse * Bot.Pose.Of(pose.headset)),
                    left = P(inverse * Bot.Pose.Of(pose.leftController.transform)),
                    right = P(inverse * Bot.Pose.Of(pose.rightController.transform)),
                    lh = holding[0], rh = holding[1],
                });
            }

            // Over when neither hand has held for a moment, and kept only if your head came up far enough.
            if (!holding[0] && !holding[1] && Time.time - lastHeldAt > 0.6f)
            {
                float rose = pose.headset.position.y - startHead;
                // The head must rise more than 0.35 m and there must be more than 10 frames, about
                // a third of a second, or the climb is thrown away.
                if (rose > 0.35f && taking.frames.Count > 10)
                {
                    // Tagged only when a climb slot is recording; otherwise it stays -1.
                    taking.slot = MoveSlots.RecordingSlot(MoveSlots.Kind.Climb) is int cs && cs >= 0 ? MoveSlots.Tag(MoveSlots.Kind.Climb, cs) : -1;
                    Data.climbs.Add(taking);
                    // At most 20 are kept; the oldest goes first.
                    if (Data.climbs.Count > 20) Data.climbs.RemoveAt(0);
                    // Kept with the time it was learned so ForgetSince can take back the latest
                    // ones.
                    learned.Add((Time.time, taking));
                    Save();
                    Lab.Event("climb: learned (" + taking.Length.ToString("0.0") + " s, rose " + rose.ToString("0.00") + " m)");
                    Spawnables.Notify("Learned how you climb");
                }
                taking = null;
            }
        }

        static bool Learning => Recorder.Recording || MoveSlots.Recording(MoveSlots.Kind.Climb);

        /// Forgets the climbs stored in a slot.
        public static void ClearSlot(int slot)
        {
            if (Data.climbs.RemoveAll(c => c.slot == slot) > 0) Save();
        }

        /// Re-tags the climbs of one slot with another.
        public static void MoveSlot(int from, int to)
        {
            bool changed = false;
            foreach (var c in Data.climbs) if (c.slot == from) { c.slot = to; changed = true; }
            if (changed) Save();
        }

        /// <summary>
        /// Only memory is cleared; the file is not rewritten until the next save.
        /// </summary>
        public static void Reset() { store = new Store(); learned.Clear(); taking = null; }

        /// <summary>Forgets the climbs learned since the given time; returns how many.</summary>
        public static int ForgetSince(float since)
        {
            int n = 0;
            // Walks back from the newest and stops at the first one older than since, which holds
            // because entries are added in time order.
            for (int i = learned.Count - 1; i >= 0 && learned[i].at >= since; i--) { Data.climbs.Remove(learned[i].climb); learned.RemoveAt(i); n++; }
            if (n > 0) Save();
            return n;
        }

        public static string Summary() => Count + " climbs";

        static float[] P(Bot.Pose p) => new[] { p.position.x, p.position.y, p.position.z, p.rotation.x, p.rotation.y, p.rotation.z, p.rotation.w };

        static readonly List<(float at, Climb climb)> learned = new List<(float at, Climb climb)>();
    }
}
