using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// Everything that moves, gathered once: you, every other player, every bot.
    public static class Movers
    {
        public class Mover
        {
            public RigManager rig;
            public Transform head;
            public Bot bot;            // null for you and for other players
            public bool you;
            /// <summary>
            /// Zero on the first frame a rig is seen and after any jump of 3 m or more.
            /// </summary>
            public Vector3 velocity;   // how fast the head is moving, metres a second, smoothed
            internal Vector3 last;
            internal bool has;
            internal int seen;
        }

        /// Built once a frame.
        public static readonly List<Mover> All = new List<Mover>();
        /// <summary>
        /// Keyed by the rig's instance id, so the smoothed speed carries over from frame to frame.
        /// </summary>
        static readonly Dictionary<int, Mover> known = new Dictionary<int, Mover>();
        static int frame;

        public static void Update()
        {
            float dt = Time.deltaTime;
            // A zero time step would divide by zero in the speed, so nothing is updated, not even
            // the frame count.
            if (dt <= 0f) return;   // paused: nobody moved

            frame++;
            All.Clear();
            try
            {
                Add(BoneLib.Player.RigManager, BoneLib.Player.Head, null, true, dt);
                foreach (var rig in NetBots.OtherPlayers()) Add(rig, rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null, null, false, dt);
                // Any error leaves All holding only those added before it, for this frame.
                foreach (var b in BotManager.All) if (b.Alive) Add(b.rig, b.Head, b, false, dt);
            }
            catch (Exception) { }

            // Forget the rigs that are gone, every few seconds — not every frame, and not never.
            if (Time.time >= tidyAt)
            {
                tidyAt = Time.time + 5f;
                List<int> gone = null;
                // Seen in this frame means seen in the one Update where tidying happened, so a rig
                // missing just then is dropped and is started fresh if it returns.
                foreach (var kv in known) if (kv.Value.seen != frame) (gone ??= new List<int>()).Add(kv.Key);
                if (gone != null) foreach (var id in gone) known.Remove(id);
            }
        }

        static float tidyAt;

        static void Add(RigManager rig, Transform head, Bot bot, bool you, float dt)
        {
            if (rig == null || head == null) return;
            int id = rig.GetInstanceID();
            if (!known.TryGetValue(id, out var m)) known[id] = m = new Mover();
            m.rig = rig;
            m.head = head;
            m.bot = bot;
            m.you = you;
            m.seen = frame;

            Vector3 now = head.position;
            // A rig moved more than this in a frame has MOVED — followed onto a lift, put somewhere else — and is not walking.
            if (m.has && (now - m.last).magnitude < 3f) m.velocity = Vector3.Lerp(m.velocity, (now - m.last) / dt, Mathf.Clamp01(dt * 8f));
            else m.velocity = Vector3.zero;
            m.last = now;
            m.has = true;

            All.Add(m);
        }

        public static void Forget() { All.Clear(); known.Clear(); }
    }
}
