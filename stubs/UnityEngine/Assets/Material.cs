// Stand-in for Unity's Shader, Material and MaterialPropertyBlock, and the UnityEngine.Rendering enums
// they use: materials keep their property values and keywords; shaders are named property lists.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0, Subtract = 1, ReverseSubtract = 2, Min = 3, Max = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7 }
    [Flags] public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public sealed class Shader : Object
    {
        // Identifiants stables: un par nom, attribués dans l'ordre d'arrivée.
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> Names = new List<string>();
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) { id = Names.Count + 1; Ids[name] = id; Names.Add(name); }
                return id;
            }
        }
        internal static string IdToName(int id) { lock (Ids) return id >= 1 && id <= Names.Count ? Names[id - 1] : null; }

        internal struct Prop { public string Name; public ShaderPropertyType Type; public object Default; }
        internal readonly List<Prop> Props = new List<Prop>();
        public int renderQueue { get; private set; } = 2000;
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;

        Shader(string n) { name = n; }

        static readonly Color W = Color.white, K = Color.black;
        // Propriétés publiques des shaders intégrés que le mod demande par nom.
        static Shader Make(string n)
        {
            var s = new Shader(n);
            void P(string pn, ShaderPropertyType t, object d) => s.Props.Add(new Prop { Name = pn, Type = t, Default = d });
            var F = ShaderPropertyType.Float; var C = ShaderPropertyType.Color; var T = ShaderPropertyType.Texture; var R = ShaderPropertyType.Range;
            switch (n)
            {
                case "Standard":
                case "Standard (Specular setup)":
                    P("_Color", C, W); P("_MainTex", T, null); P("_Cutoff", R, 0.5f); P("_Glossiness", R, 0.5f); P("_GlossMapScale", R, 1f);
                    P("_Metallic", R, 0f); P("_MetallicGlossMap", T, null); P("_BumpScale", F, 1f); P("_BumpMap", T, null);
                    P("_Parallax", R, 0.02f); P("_ParallaxMap", T, null); P("_OcclusionStrength", R, 1f); P("_OcclusionMap", T, null);
                    P("_EmissionColor", C, K); P("_EmissionMap", T, null); P("_DetailMask", T, null); P("_DetailAlbedoMap", T, null);
                    P("_DetailNormalMapScale", F, 1f); P("_DetailNormalMap", T, null); P("_Mode", F, 0f);
                    P("_SrcBlend", F, 1f); P("_DstBlend", F, 0f); P("_ZWrite", F, 1f);
                    break;
                case "Hidden/Internal-Colored":
                    P("_Color", C, W); P("_SrcBlend", F, 5f); P("_DstBlend", F, 10f); P("_ZWrite", F, 1f); P("_ZTest", F, 4f); P("_Cull", F, 2f); P("_ZBias", F, 0f);
                    break;
                case "Sprites/Default":
                    P("_MainTex", T, null); P("_Color", C, W); P("_RendererColor", C, W); s.renderQueue = 3000;
                    break;
                case "UI/Default":
                    P("_MainTex", T, null); P("_Color", C, W); P("_StencilComp", F, 8f); P("_Stencil", F, 0f); P("_StencilOp", F, 0f);
                    P("_StencilWriteMask", F, 255f); P("_StencilReadMask", F, 255f); P("_ColorMask", F, 15f); s.renderQueue = 3000;
                    break;
                case "Legacy Shaders/Particles/Additive":
                case "Legacy Shaders/Particles/Alpha Blended":
                    P("_TintColor", C, new Color(0.5f, 0.5f, 0.5f, 0.5f)); P("_MainTex", T, null); P("_InvFade", R, 1f); s.renderQueue = 3000;
                    break;
                case "Mobile/Particles/Additive":
                    P("_MainTex", T, null); s.renderQueue = 3000;
                    break;
            }
            return s;
        }

        // Tout nom non vide donne un shader (ceux du jeu ne peuvent pas être listés ici); les intégrés ont leurs propriétés.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(name, out var s) || !s) Loaded[name] = s = Make(name);
                return s;
            }
        }

        public int GetPropertyCount() => Props.Count;
        public string GetPropertyName(int propertyIndex) => Props[propertyIndex].Name;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(Props[propertyIndex].Name);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => Props[propertyIndex].Type;
        public int FindPropertyIndex(string propertyName) => Props.FindIndex(p => p.Name == propertyName);
        internal bool Declares(int id) { string n = IdToName(id); return n != null && Props.Exists(p => p.Name == n); }
        internal object DefaultOf(int id) { string n = IdToName(id); foreach (var p in Props) if (p.Name == n) return p.Default; return null; }

        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalInt(string name, int value) => Globals[PropertyToID(name)] = (float)value;
        public static void SetGlobalColor(string name, Color value) => Globals[PropertyToID(name)] = (Vector4)value;
        public static void SetGlobalColor(int nameID, Color value) => Globals[nameID] = (Vector4)value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals[nameID] = value;
        public static float GetGlobalFloat(string name) => Globals.TryGetValue(PropertyToID(name), out var v) && v is float f ? f : 0f;
        public static Color GetGlobalColor(string name) => Globals.TryGetValue(PropertyToID(name), out var v) && v is Vector4 c ? (Color)c : new Color(0, 0, 0, 0);
        public static Vector4 GetGlobalVector(string name) => Globals.TryGetValue(PropertyToID(name), out var v) && v is Vector4 c ? c : Vector4.zero;
        public static Texture GetGlobalTexture(string name) => Globals.TryGetValue(PropertyToID(name), out var v) ? v as Texture : null;
    }

    // Magasin de propriétés commun au matériau et au bloc (flottants, vecteurs/couleurs, textures, matrices).
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        public void Set(int id, object v) => Values[id] = v;
        public bool TryGet(int id, out object v) => Values.TryGetValue(id, out v);
        public bool Has(int id) => Values.ContainsKey(id);
        public void CopyFrom(PropertyStore o) { Values.Clear(); foreach (var kv in o.Values) Values[kv.Key] = kv.Value; }
    }

    public class Material : Object
    {
        internal readonly PropertyStore Store = new PropertyStore();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        readonly HashSet<string> _disabledPasses = new HashSet<string>();
        int _queue = -1;
        Shader _shader;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material: shader is null");
            _shader = shader; name = "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader; name = source.name;
            CopyPropertiesFromMaterial(source);
            hideFlags = source.hideFlags;
        }

        public Shader shader { get => _shader; set { if (value != null) _shader = value; } }
        public int renderQueue { get => _queue >= 0 ? _queue : (_shader ? _shader.renderQueue : 2000); set => _queue = value; }
        public int rawRenderQueue => _queue;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }
        public int passCount => 1;

        public string[] shaderKeywords { get { var a = new string[_keywords.Count]; _keywords.CopyTo(a); return a; } set { _keywords.Clear(); if (value != null) foreach (var k in value) _keywords.Add(k); } }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) _tags.Remove(tag); else _tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => _tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) _disabledPasses.Remove(passName); else _disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !_disabledPasses.Contains(passName);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            Store.CopyFrom(mat.Store);
            _keywords.Clear(); foreach (var k in mat._keywords) _keywords.Add(k);
            _tags.Clear(); foreach (var kv in mat._tags) _tags[kv.Key] = kv.Value;
            _queue = mat._queue; globalIlluminationFlags = mat.globalIlluminationFlags; doubleSidedGI = mat.doubleSidedGI; enableInstancing = mat.enableInstancing;
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => (_shader && _shader.Declares(nameID)) || Store.Has(nameID);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasTexture(string name) => HasProperty(name);

        object Read(int id) => Store.TryGet(id, out var v) ? v : _shader ? _shader.DefaultOf(id) : null;
        static float AsFloat(object v) => v is float f ? f : v is Vector4 x ? x.x : 0f;
        static Vector4 AsVector(object v) => v is Vector4 x ? x : v is Color c ? (Vector4)c : v is float f ? new Vector4(f, f, f, f) : Vector4.zero;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Store.Set(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Store.Set(nameID, (Vector4)value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Store.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Store.Set(nameID, new TexRef { Tex = value });
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Store.Set(nameID, value);
        public void SetFloatArray(string name, float[] values) => Store.Set(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => Store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => AsFloat(Read(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInteger(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => (Color)AsVector(Read(nameID));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => AsVector(Read(nameID));
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Read(nameID) is TexRef t ? t.Tex : null;
        public Matrix4x4 GetMatrix(string name) => Read(Shader.PropertyToID(name)) is Matrix4x4 m ? m : Matrix4x4.identity;

        // Échelle et décalage d'une texture: la propriété « nom_ST » (xy échelle, zw décalage), comme Unity.
        Vector4 ST(string name) => Store.TryGet(Shader.PropertyToID(name + "_ST"), out var v) && v is Vector4 st ? st : new Vector4(1, 1, 0, 0);
        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); Store.Set(Shader.PropertyToID(name + "_ST"), new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); Store.Set(Shader.PropertyToID(name + "_ST"), new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public void Lerp(Material start, Material end, float t)
        {
            foreach (var kv in start.Store.Values)
            {
                end.Store.TryGet(kv.Key, out var e);
                if (kv.Value is float a && e is float b) Store.Set(kv.Key, a + (b - a) * Mathf.Clamp01(t));
                else if (kv.Value is Vector4 va && e is Vector4 vb) Store.Set(kv.Key, Vector4.Lerp(va, vb, t));
            }
        }

        internal sealed class TexRef { public Texture Tex; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Store = new PropertyStore();
        public bool isEmpty => Store.Values.Count == 0;
        public void Clear() => Store.Values.Clear();
        public bool HasProperty(string name) => Store.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Store.Has(nameID);
        public bool HasFloat(string name) => Store.TryGet(Shader.PropertyToID(name), out var v) && v is float;
        public bool HasColor(string name) => Store.TryGet(Shader.PropertyToID(name), out var v) && v is Vector4;
        public bool HasTexture(string name) => Store.TryGet(Shader.PropertyToID(name), out var v) && v is Texture;

        public void SetFloat(string name, float value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Store.Set(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => Store.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => Store.Set(nameID, (Vector4)value);
        public void SetVector(string name, Vector4 value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Store.Set(nameID, value);
        public void SetTexture(string name, Texture value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Store.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Store.Set(nameID, value);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Store.TryGet(nameID, out var v) && v is float f ? f : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Store.TryGet(nameID, out var v) && v is Vector4 c ? (Color)c : new Color(0, 0, 0, 0);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Store.TryGet(nameID, out var v) && v is Vector4 c ? c : Vector4.zero;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Store.TryGet(nameID, out var v) ? v as Texture : null;
        public Matrix4x4 GetMatrix(string name) => Store.TryGet(Shader.PropertyToID(name), out var v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
    }
}
