// Stand-in for Unity's renderers (Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LineRenderer,
// TrailRenderer): they keep their materials, blocks and settings; bounds come from the mesh and transform.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        readonly HashSet<Material> _instances = new HashSet<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public bool staticShadowCaster { get; set; }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set => _shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Règle d'Unity: le premier accès à .material copie le matériau partagé pour ce seul renderer.
        Material Own(int i)
        {
            var m = _shared[i];
            if (m == null || _instances.Contains(m)) return m;
            var inst = new Material(m) { name = m.name + " (Instance)" };
            _instances.Add(inst);
            _shared[i] = inst;
            return inst;
        }
        public Material material
        {
            get => _shared.Length > 0 ? Own(0) : null;
            set { sharedMaterial = value; if (value != null) _instances.Add(value); }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _shared.Length; i++) Own(i); return (Material[])_shared.Clone(); }
            set { sharedMaterials = value; foreach (var m in _shared) if (m != null) _instances.Add(m); }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_shared); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> m) => sharedMaterials = m.ToArray();
        public void SetMaterials(List<Material> m) => materials = m.ToArray();

        static MaterialPropertyBlock CopyBlock(MaterialPropertyBlock b) { var c = new MaterialPropertyBlock(); c.Store.CopyFrom(b.Store); return c; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _blocks.Remove(materialIndex); else _blocks[materialIndex] = CopyBlock(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (_blocks.TryGetValue(materialIndex, out var b)) dest.Store.CopyFrom(b.Store); else dest.Clear();
        }
        public bool HasPropertyBlock() => _blocks.Count > 0;

        // Boîte englobante locale: celle du maillage (ou des points pour les lignes et particules).
        public virtual Bounds localBounds { get => LocalMeshBounds(); set { } }
        protected virtual Bounds LocalMeshBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default;
        }
        protected virtual bool HasGeometry => GetComponent<MeshFilter>()?.sharedMesh != null;

        // Boîte englobante monde: les 8 coins de la boîte locale passés par la matrice du transform.
        public virtual Bounds bounds
        {
            get
            {
                if (!HasGeometry) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(localBounds, transform.localToWorldMatrix);
            }
            set { }
        }
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 mn = default, mx = default;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z)));
                if (i == 0) { mn = p; mx = p; } else { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            }
            return new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        // Visible quand une caméra active a la boîte (un coin ou le centre) dans son champ.
        public bool isVisible
        {
            get
            {
                if (!enabled || forceRenderingOff || gameObject == null || !gameObject.activeInHierarchy) return false;
                var b = bounds;
                foreach (var cam in Camera.allCameras)
                    if ((cam.cullingMask & (1 << gameObject.layer)) != 0 && cam.SeesBounds(b)) return true;
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public int subMeshStartIndex => 0;
    }

    public class MeshFilter : Component
    {
        Mesh _mesh;
        bool _owned;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _owned = false; } }
        // Règle d'Unity: le premier accès à .mesh copie le maillage partagé pour ce seul filtre.
        public Mesh mesh
        {
            get
            {
                if (_mesh == null) { _mesh = new Mesh(); _owned = true; }
                else if (!_owned) { _mesh = _mesh.Duplicate(_mesh.name + " Instance"); _owned = true; }
                return _mesh;
            }
            set { _mesh = value; _owned = true; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Bounds _local; bool _localSet;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }

        readonly Dictionary<int, float> _blend = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => _blend[index] = value;
        public float GetBlendShapeWeight(int index) => _blend.TryGetValue(index, out var v) ? v : 0f;

        protected override bool HasGeometry => sharedMesh != null;
        public override Bounds localBounds
        {
            get => _localSet ? _local : sharedMesh != null ? sharedMesh.bounds : default;
            set { _local = value; _localSet = true; }
        }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                var t = rootBone != null ? rootBone : transform;
                return TransformBounds(localBounds, t.localToWorldMatrix);
            }
            set { }
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        // Recopie le maillage; avec os, poids et bindposes, applique le skinning linéaire dans l'espace du renderer.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) { mesh.Clear(); return; }
            sharedMesh.CopyTo(mesh);
            var bw = sharedMesh.boneWeights; var bp = sharedMesh.bindposes;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var b = bones;
            if (b == null || b.Length == 0 || bw.Length != mesh.vertexCount || bp.Length == 0) return;
            var skin = new Matrix4x4[b.Length];
            for (int i = 0; i < b.Length; i++) skin[i] = b[i] != null && i < bp.Length ? toLocal * b[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
            var v = mesh.vertices; var n = mesh.normals;
            for (int i = 0; i < v.Length; i++)
            {
                var w = bw[i];
                Vector3 pv = Vector3.zero, nv = Vector3.zero;
                void Add(int bi, float wt)
                {
                    if (wt <= 0f || bi < 0 || bi >= skin.Length) return;
                    pv += skin[bi].MultiplyPoint3x4(v[i]) * wt;
                    if (i < n.Length) nv += skin[bi].MultiplyVector(n[i]) * wt;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                v[i] = pv; if (i < n.Length) n[i] = nv.normalized;
            }
            mesh.vertices = v; mesh.normals = n;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _pos = new Vector3[0];
        public int positionCount { get => _pos.Length; set => Array.Resize(ref _pos, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _pos[index] = position;
        public Vector3 GetPosition(int index) => _pos[index];
        public void SetPositions(Vector3[] positions) { _pos = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, _pos.Length); Array.Copy(_pos, positions, n); return n; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        protected override bool HasGeometry => _pos.Length > 0;
        protected override Bounds LocalMeshBounds()
        {
            if (_pos.Length == 0) return default;
            var b = new Bounds(_pos[0], Vector3.zero); foreach (var p in _pos) b.Encapsulate(p); return b;
        }
        public override Bounds bounds
        {
            get => !HasGeometry ? new Bounds(transform.position, Vector3.zero) : useWorldSpace ? LocalMeshBounds() : TransformBounds(LocalMeshBounds(), transform.localToWorldMatrix);
            set { }
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount => 0;
        public void Clear() { }
    }
}
