// Stand-in for Unity's Animator, AnimationCurve/Keyframe and Gradient: the Animator keeps its parameters
// and state names (no animation is played); curves and gradients evaluate for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        // Paramètres déclarés par le contrôleur (un hôte peut en ajouter).
        public readonly List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid { get; set; } = true;
    }

    public struct AnimatorStateInfo
    {
        internal int _hash; internal float _time, _length; internal bool _loop;
        public bool IsName(string name) => Animator.StringToHash(name) == _hash;
        public int shortNameHash => _hash;
        public int fullPathHash => _hash;
        public float normalizedTime => _time;
        public float length => _length;
        public bool loop => _loop;
        public float speed => 1f;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();
        int _state; float _stateStart;

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public int layerCount => 1;

        // Vide sans contrôleur, comme Unity.
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? runtimeAnimatorController.Parameters.ToArray() : new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;

        static readonly Dictionary<string, int> Hashes = new Dictionary<string, int>();
        // Hachage stable d'un nom (CRC32 du texte UTF-8).
        public static int StringToHash(string name)
        {
            name ??= "";
            lock (Hashes)
            {
                if (Hashes.TryGetValue(name, out int h)) return h;
                uint crc = 0xFFFFFFFFu;
                foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
                h = (int)(crc ^ 0xFFFFFFFFu);
                Hashes[name] = h;
                return h;
            }
        }

        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => _ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => _ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => _triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public bool IsParameterControlledByCurve(string name) => false;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { _state = stateNameHash; _stateStart = Time.time - (float.IsInfinity(normalizedTime) ? 0f : normalizedTime); }
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName, layer);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => Play(stateName, layer);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { _hash = _state, _time = (Time.time - _stateStart) * speed, _length = 1f, _loop = true };
        public bool IsInTransition(int layerIndex) => false;
        public bool HasState(int layerIndex, int stateID) => stateID == _state;
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void Rebind() { _floats.Clear(); _ints.Clear(); _bools.Clear(); _triggers.Clear(); _state = 0; }
        public void Update(float deltaTime) { }
        public void WriteDefaultValues() { }
    }

    public enum HumanBodyBones { Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LastBone = 55 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) foreach (var k in keys) AddKey(k); }

        public Keyframe[] keys { get => _keys.ToArray(); set { _keys.Clear(); if (value != null) foreach (var k in value) AddKey(k); } }
        public int length => _keys.Count;
        public Keyframe this[int index] => _keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < key.time) i++;
            if (i < _keys.Count && _keys[i].time == key.time) return -1;
            _keys.Insert(i, key);
            return i;
        }
        public int MoveKey(int index, Keyframe key) { _keys.RemoveAt(index); return AddKey(key); }
        public void RemoveKey(int index) => _keys.RemoveAt(index);
        public void ClearKeys() => _keys.Clear();

        // Interpolation d'Hermite entre les clés avec leurs tangentes; valeur bloquée hors des clés.
        public float Evaluate(float time)
        {
            int n = _keys.Count;
            if (n == 0) return 0f;
            if (time <= _keys[0].time || n == 1) return _keys[0].value;
            if (time >= _keys[n - 1].time) return _keys[n - 1].value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float s = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => timeStart == timeEnd ? new AnimationCurve(new Keyframe(timeStart, valueStart))
             : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _c = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _a = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_c.Clone(); set => _c = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_a.Clone(); set => _a = Sorted(value, k => k.time); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        static T[] Sorted<T>(T[] a, Func<T, float> time)
        {
            if (a == null) return new T[0];
            var r = (T[])a.Clone();
            Array.Sort(r, (x, y) => time(x).CompareTo(time(y)));
            return r;
        }

        public Color Evaluate(float time)
        {
            Color c = Pick(_c, time, k => k.time, k => k.color, Color.white);
            float alpha = Pick(_a, time, k => k.time, k => new Color(k.alpha, 0, 0, 0), new Color(1, 0, 0, 0)).r;
            return new Color(c.r, c.g, c.b, alpha);
        }
        Color Pick<T>(T[] keys, float t, Func<T, float> time, Func<T, Color> col, Color def)
        {
            if (keys.Length == 0) return def;
            if (t <= time(keys[0])) return col(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > time(keys[i])) continue;
                if (mode == GradientMode.Fixed) return col(keys[i]);
                float span = time(keys[i]) - time(keys[i - 1]);
                Color a = col(keys[i - 1]), b = col(keys[i]); float f = span > 0f ? (t - time(keys[i - 1])) / span : 1f;
                return new Color(a.r + (b.r - a.r) * f, a.g + (b.g - a.g) * f, a.b + (b.b - a.b) * f, a.a + (b.a - a.a) * f);
            }
            return col(keys[keys.Length - 1]);
        }
    }
}
