// Stands in for the engine's clock and random numbers (UnityEngine.Time, UnityEngine.Random); the stand-in game loop advances the clock.
namespace UnityEngine
{
    public static class Time
    {
        private static float frameTime, frameDelta, fixedTime;
        private static bool inFixedStep;

        /// <summary>Game time in seconds: the frame's time, or the fixed step's time while a fixed step runs.</summary>
        public static float time => inFixedStep ? fixedTime : frameTime;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup { get; private set; }

        public static float timeScale { get; set; } = 1f;

        /// <summary>Game loop: starts the next frame, dt real seconds after the last (game time moves dt × timeScale);
        /// the objects passed to Object.Destroy during the frame that ended are destroyed first.</summary>
        public static void Advance(float dt)
        {
            Object.DestroyDoomed();
            inFixedStep = false;
            frameCount++;
            realtimeSinceStartup += dt;
            frameDelta = dt * timeScale;
            frameTime += frameDelta;
        }

        /// <summary>Game loop: enters the next fixed step and returns true while one is due in this frame
        /// (call `while (Time.AdvanceFixed()) …` each frame); returns false, back in frame time, when none is left.</summary>
        public static bool AdvanceFixed()
        {
            inFixedStep = fixedTime + fixedDeltaTime <= frameTime && fixedDeltaTime > 0f;
            if (inFixedStep) fixedTime += fixedDeltaTime;
            return inFixedStep;
        }
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();

        /// <summary>Game loop/tests: restarts the random numbers from a seed, so a run can be repeated.</summary>
        public static void InitState(int seed) => rng = new System.Random(seed);

        /// <summary>A number in [0, 1].</summary>
        public static float value => (float)rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
