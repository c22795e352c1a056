/*
 * Wraps a BepInEx config entry, either float or bool, in one setting that keeps a float working
 * value V. Callers read and change V without touching the entry until Save writes it back. The
 * factories F and Bo bind the entry and register each new instance in a shared list. Bool settings
 * hold 1 or 0 and count as true above 0.5.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace NorteRix
{
    internal sealed class S : IFormattable
    {
        /// <summary>
        /// Both constructors append here, so the list holds every setting created.
        /// </summary>
        internal static readonly List<S> All = new List<S>();
        public readonly bool IsBool;
        private readonly ConfigEntry<float> f;
        private readonly ConfigEntry<bool> b;        // bool slot

        public float V;

        public override string ToString() => IsBool ? B.ToString() : V.ToString();
        public string ToString(string format, IFormatProvider p)
            => IsBool ? B.ToString() : V.ToString(format, p);

        /* float ctor */
        private S(ConfigEntry<float> f) { this.f = f; V = f.Value; All.Add(this); }
        /* bool ctor */
        private S(ConfigEntry<bool> b) { this.b = b; IsBool = true;
                                          V = b.Value ? 1f : 0f; All.Add(this); }

        /* convenience & conversions */
        public bool B => V > .5f;               // works for float and bool
        public static implicit operator float(S s) => s.V;
        /// <summary>
        /// Drops the local V and re-reads the stored entry; for a bool, true becomes 1 and false
        /// becomes 0.
        /// </summary>
        public void LoadLocal() => V = IsBool ? b.Value ? 1f : 0f : f.Value;
        public void Save(float v) {
            V = v;
            // This uses the same threshold as B: saving 0.6 stores true and saving 0.5 stores
            // false.
            if (IsBool)  b.Value = v > .5f;
            else         f.Value = v;
        }

        /// <summary>
        /// The min and max range is attached to the bound entry only; V itself is not clamped here.
        /// </summary>
        internal static S F(ConfigFile c, string sec, string key, float def, float min, float max, string desc)
            => new S(c.Bind(sec, key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max))));
        internal static S Bo(ConfigFile c, string sec, string key, bool def, string desc)
            => new S(c.Bind(sec, key, def, desc));
    }
}
