// Stand-in for Unity's UnityEngine.Random (one shared seeded generator).
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { internal int seed; internal long draws; }

        static readonly object gate = new object();
        /// <summary>
        /// Numbers come from System.Random, so a given seed produces a different sequence than
        /// Unity's own generator.
        /// </summary>
        static System.Random rng = new System.Random(Environment.TickCount);
        static int seed;
        static long draws;

        public static void InitState(int seed)
        {
            lock (gate) { Random.seed = seed; draws = 0; rng = new System.Random(seed); }
        }
        // L'état = graine + nombre de tirages : le restaurer rejoue la même suite.
        public static State state
        {
            get { lock (gate) return new State { seed = seed, draws = draws }; }
            // Restoring reseeds and replays every recorded draw, so its cost grows with the draw
            // count, whereas Unity restores its generator words directly.
            set
            {
                lock (gate)
                {
                    seed = value.seed; rng = new System.Random(seed); draws = 0;
                    for (long i = 0; i < value.draws; i++) rng.NextDouble();
                    draws = value.draws;
                }
            }
        }

        static double Next() { lock (gate) { draws++; return rng.NextDouble(); } }

        /// <summary>
        /// Draws from [0, 1) before the float cast, whereas Unity's value may also return 1.
        /// </summary>
        public static float value => (float)Next();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (float)Next();
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)Math.Min(maxExclusive - minInclusive - 1, Math.Floor(Next() * ((long)maxExclusive - minInclusive)));
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                float r = (float)Math.Pow(Next(), 1.0 / 3.0);
                return dir * r;
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = (float)(Next() * 2.0 - 1.0);
                float a = (float)(Next() * Math.PI * 2.0);
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = (float)(Next() * Math.PI * 2.0);
                float r = (float)Math.Sqrt(Next());
                return new Vector2(r * (float)Math.Cos(a), r * (float)Math.Sin(a));
            }
        }
        public static Quaternion rotation
        {
            get
            {
                // Quaternion unitaire uniforme (méthode de Shoemake).
                double u1 = Next(), u2 = Next() * Math.PI * 2.0, u3 = Next() * Math.PI * 2.0;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
        /// <summary>
        /// Same as rotation here, so both are uniform; in Unity only rotationUniform is documented
        /// as uniformly distributed.
        /// </summary>
        public static Quaternion rotationUniform => rotation;
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax)
            => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
            => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value), s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            Color c = Color.HSVToRGB(h, s, v, true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
