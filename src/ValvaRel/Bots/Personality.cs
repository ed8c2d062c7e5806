using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>A bot's character: how fast it walks, how it holds its gun, how quickly it reacts,
    /// how close it fights, how long it fires, how well it aims, and which moves it currently favours.
    /// All of it is rolled from one seed, so the same seed always gives the same character.</summary>
    public class Personality
    {
        /// <summary>The seed this was rolled from.</summary>
        public readonly int seed;

        /// <summary>The chance that a move is one of the bot's favourites in a given era
        /// (see <see cref="Likes"/>).</summary>
        public readonly float favourites;

        /// <summary>Above 0.5 the bot is left-handed.</summary>
        public readonly float mirror;

        /// <summary>Rolled between 0.9 and 1.1.</summary>
        public readonly float tempo;

        /// <summary>Scales how fast this bot walks.</summary>
        public readonly float pace;

        /// <summary>How much higher or lower than standing it holds its gun; never above, at most
        /// slightly below.</summary>
        public readonly float posture;

        /// <summary>Scales how quickly it acquires a target it has turned towards.</summary>
        public readonly float reaction;

        /// <summary>Scales how close it will stand before opening fire.</summary>
        public readonly float distance;

        /// <summary>Scales the length of its bursts.</summary>
        public readonly float burst;

        /// <summary>Restlessness.</summary>
        public readonly float energy;

        /// <summary>Eagerness to climb and explore.</summary>
        public readonly float curiosity;

        /// <summary>Eagerness to shoot.</summary>
        public readonly float shooter;

        /// <summary>Ease; shows when the bot is not restless.</summary>
        public readonly float calm;

        /// <summary>Seconds an era of favourite moves lasts.</summary>
        public const float Drift = 150f;
        public Personality(int seed)
        {
            this.seed = seed;
            // Every roll is drawn from this one generator in a set order, so inserting or
            // reordering rolls changes the character of every seed.
            var rnd = new Dice { r = new System.Random(seed) };
            favourites = Roll(0.3f, 0.6f, ref rnd);
            // About one bot in four falls in the left-handed range.
            mirror = rnd.r.NextDouble() < 0.25 ? Roll(0.7f, 0.9f, ref rnd) : Roll(0.1f, 0.4f, ref rnd);
            tempo = Roll(0.9f, 1.1f, ref rnd);
            pace = Roll(0.85f, 1.12f, ref rnd);
            posture = Roll(-0.06f, 0.0f, ref rnd);
            reaction = Roll(0.7f, 1.4f, ref rnd);
            distance = Roll(0.75f, 1.3f, ref rnd);
            burst = Roll(0.6f, 1.5f, ref rnd);
            energy = Roll(0.4f, 1.6f, ref rnd);
            curiosity = Roll(0.3f, 1.6f, ref rnd);
            shooter = Roll(0.2f, 1.6f, ref rnd);
            calm = Roll(0.5f, 1.8f, ref rnd);
            // Rolled last, after the other rolls.
            aim = Roll(0.15f, 1f, ref rnd);
        }

        /// <summary>How well it aims.</summary>
        public readonly float aim;

        /// <summary>One line describing the character, for the log.</summary>
        public string Describe()
        {
            return (mirror > 0.5f ? "left-handed" : "right-handed")
                + (pace > 1.04f ? ", quick on its feet" : pace < 0.93f ? ", unhurried" : "")
                + (reaction < 0.9f ? ", fast trigger" : reaction > 1.2f ? ", careful shot" : "")
                + (distance < 0.9f ? ", fights up close" : distance > 1.15f ? ", keeps its distance" : "")
                + (burst > 1.2f ? ", long bursts" : burst < 0.8f ? ", short bursts" : "")
                + (energy > 1.2f ? ", restless" : calm > 1.4f ? ", laid-back" : "")
                + (curiosity > 1.2f ? ", a climber" : "")
                + (shooter > 1.2f ? ", trigger-happy" : "")
                + (aim > 0.8f ? ", a sharp shot" : aim < 0.4f ? ", a poor shot" : "");
        }

        /// <summary>Name prefix of the child object that stores a bot's seed on its rig.</summary>
        public const string Mark = "BotSeed_";

        /// <summary>The personality of a rig: read from the seed stored on it, or rolled from a fresh
        /// seed that is then stored on the rig, so the rig keeps the same personality.</summary>
        public static Personality Of(Il2CppSLZ.Marrow.RigManager rig)
        {
            var trunk = rig.transform;
            for (int i = 0; i < trunk.childCount; i++)
            {
                string name = trunk.GetChild(i).name;
                if (name.StartsWith(Mark, StringComparison.Ordinal)
                    && int.TryParse(name.Substring(Mark.Length), out int seed))
                    return new Personality(seed);
            }
            // Starts at 1 so a fresh seed is always positive and parses back from the name.
            int fresh = UnityEngine.Random.Range(1, int.MaxValue);
            // The seed lives in the child's name, so the rig gives the same personality on every
            // later call.
            new GameObject(Mark + fresh).transform.SetParent(trunk, false);
            return new Personality(fresh);
        }

        /// <summary>How much the bot likes a move right now: its taste for the move in the current era,
        /// blending smoothly into the next one. Eras last <see cref="Drift"/> seconds and are offset
        /// per seed.</summary>
        public float Likes(string move)
        {
            // The seed shifts the era boundaries by up to one era, so bots do not all change
            // favourites together; for example seed 1250 adds 0.25.
            float span = Time.time / Drift + seed % 1000 / 1000f;
            int era = Mathf.FloorToInt(span);
            // Smoothed so the taste eases between eras with no sudden jumps.
            float t = Mathf.SmoothStep(0, 1, span - era);
            return Mathf.Lerp(Taste(move, era), Taste(move, era + 1), t);
        }

        /// <summary>The taste for a move in one era: 3 if the move is a favourite, else 0.4, decided by
        /// a hash of the move, the seed and the era.</summary>
        private float Taste(string move, int era)
        {
            uint key = 2166136261;
            // FNV-1a over the characters of the move, then the seed and the era.
            foreach (char c in move) key = (key ^ c) * 16777619;
            key = (key ^ (uint)seed) * 16777619;
            key = (key ^ (uint)era) * 16777619;
            // Mixes the bits so neighbouring eras and seeds give unrelated values.
            key ^= key >> 15; key *= 2246822519; key ^= key >> 13;
            // The hash becomes a fraction between 0 and 1, so a move is a favourite with a chance
            // equal to favourites.
            return (float)(key / 4294967295.0) < favourites ? 3f : 0.4f;
        }

        /// <summary>The random source the rolls are drawn from.</summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Dice { public System.Random r; }

        /// <summary>A value between two bounds.</summary>
        private static float Roll(float min, float max, ref Dice s)
            => min + (float)s.r.NextDouble() * (max - min);
    }
}
