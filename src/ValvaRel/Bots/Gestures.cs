using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

// Sees the player wave: a hand held up in front of the head, swung from side
// to side a few times in quick succession.
namespace ValvaRel.Bots
{
    public static class Gestures
    {
        public static float WavedAt = -100f; // when you last waved
        public static Vector3 WaveFacing = Vector3.forward; // the way your head pointed then

        class Side
        {
            public Vector3 last;
            public bool has;
            public float way;
            public readonly System.Collections.Generic.List<float> turns = new System.Collections.Generic.List<float>();
        }
        static readonly Side left = new Side(), right = new Side();

        public static void Update()
        {
            var head = Player.Head;
            if (head == null) return;
            Watch(left, Player.LeftHand, head);
            Watch(right, Player.RightHand, head);
        }

        // Follows one hand's position as seen from the head, and counts the turns
        // of its sideways motion.
        static void Watch(Side side, Hand hand, Transform head)
        {
            // A lost hand or paused frame restarts tracking, so no speed comes from a stale point.
            if (hand == null || Time.deltaTime <= 0f) { side.has = false; return; }
            var at = head.InverseTransformPoint(hand.transform.position);
            var lastAt = side.last;
            side.last = at;
            // The first frame only takes a position; speed needs two.
            if (!side.has) { side.has = true; return; }

            // A wave is a hand in front of you, raised high enough - and never a
            // hand holding something.
            if (at.y <= Tuning.F("wave.see.height", -0.15f) || at.z <= -0.1f
                || hand.m_CurrentAttachedGO != null) { side.turns.Clear(); side.way = 0f; return; }

            float speed = (at.x - lastAt.x) / Time.deltaTime; // m/s, rightwards positive
            // Slow frames are skipped without changing direction, so the pause at each end of a
            // swing is not a turn.
            if (Mathf.Abs(speed) < Tuning.F("wave.see.speed", 0.5f)) return; // pauses at the ends of it
            float way = Mathf.Sign(speed);
            if (way == side.way) return; // same way as before - not a turn for sure
            side.way = way;
            side.turns.Add(Time.time);
            while (side.turns.Count > 0 && Time.time - side.turns[0] > 1.6f) side.turns.RemoveAt(0);

            // Three direction changes within that window make a wave; either hand shares one 2.5 s
            // cooldown.
            if (side.turns.Count >= 3 && Time.time - WavedAt > 2.5f)
            {
                WavedAt = Time.time; // when, and a cooldown before the next one
                WaveFacing = head.forward; // the way your head pointed at the wave
                side.turns.Clear();
                Lab.Event("you waved");
            }
        }
    }
}
