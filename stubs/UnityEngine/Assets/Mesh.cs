// Stand-in for Unity's Mesh (UnityEngine.CoreModule): a data holder that keeps vertices,
// attributes and per-submesh indices, with real normals, bounds, tangents and CombineMeshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
        public Vector4 lightmapScaleOffset;
        public Vector4 realtimeLightmapScaleOffset;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0], _uv3 = new Vector2[0], _uv4 = new Vector2[0];
        Color[] _colors = new Color[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        readonly List<int[]> _indices = new List<int[]> { new int[0] };
        readonly List<MeshTopology> _topology = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(_vertices); set { _vertices = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector4[] tangents { get => Copy(_tangents); set => _tangents = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Vector2[] uv2 { get => Copy(_uv2); set => _uv2 = Copy(value); }
        public Vector2[] uv3 { get => Copy(_uv3); set => _uv3 = Copy(value); }
        public Vector2[] uv4 { get => Copy(_uv4); set => _uv4 = Copy(value); }
        public Color[] colors { get => Copy(_colors); set => _colors = Copy(value); }
        public Color32[] colors32
        {
            get { var r = new Color32[_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = _colors[i]; return r; }
            set { _colors = new Color[value?.Length ?? 0]; for (int i = 0; i < _colors.Length; i++) _colors[i] = value[i]; }
        }
        public BoneWeight[] boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (_indices.Count > value) { _indices.RemoveAt(_indices.Count - 1); _topology.RemoveAt(_topology.Count - 1); }
                while (_indices.Count < value) { _indices.Add(new int[0]); _topology.Add(MeshTopology.Triangles); }
            }
        }

        // Tous les triangles de tous les sous-maillages, comme Unity.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < _indices.Count; s++) if (_topology[s] == MeshTopology.Triangles) all.AddRange(_indices[s]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0];
            _uv = new Vector2[0]; _uv2 = new Vector2[0]; _uv3 = new Vector2[0]; _uv4 = new Vector2[0];
            _colors = new Color[0]; _boneWeights = new BoneWeight[0];
            _indices.Clear(); _topology.Clear(); subMeshCount = 1;
            bounds = default;
        }

        // Copie complète des données (MeshFilter.mesh, BakeMesh, Instantiate).
        internal void CopyTo(Mesh m)
        {
            m._vertices = Copy(_vertices); m._normals = Copy(_normals); m._tangents = Copy(_tangents);
            m._uv = Copy(_uv); m._uv2 = Copy(_uv2); m._uv3 = Copy(_uv3); m._uv4 = Copy(_uv4);
            m._colors = Copy(_colors); m._boneWeights = Copy(_boneWeights); m._bindposes = Copy(_bindposes);
            m._indices.Clear(); foreach (var t in _indices) m._indices.Add((int[])t.Clone());
            m._topology.Clear(); m._topology.AddRange(_topology);
            m.bounds = bounds; m.indexFormat = indexFormat;
        }
        internal Mesh Duplicate(string newName) { var m = new Mesh { name = newName }; CopyTo(m); return m; }

        public void MarkDynamic() { }
        public void MarkModified() { }
        public void Optimize() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void SetVertices(List<Vector3> v) => vertices = v?.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(_vertices); }
        public void SetNormals(List<Vector3> v) => _normals = v?.ToArray() ?? new Vector3[0];
        public void SetNormals(Vector3[] v) => normals = v;
        public void GetNormals(List<Vector3> v) { v.Clear(); v.AddRange(_normals); }
        public void SetTangents(List<Vector4> v) => _tangents = v?.ToArray() ?? new Vector4[0];
        public void SetTangents(Vector4[] v) => tangents = v;
        public void GetTangents(List<Vector4> v) { v.Clear(); v.AddRange(_tangents); }
        public void SetColors(List<Color> v) => _colors = v?.ToArray() ?? new Color[0];
        public void SetColors(Color[] v) => colors = v;
        public void SetColors(List<Color32> v) => colors32 = v?.ToArray();
        public void SetColors(Color32[] v) => colors32 = v;
        public void GetColors(List<Color> v) { v.Clear(); v.AddRange(_colors); }

        public void SetUVs(int channel, List<Vector2> v) => SetUVs(channel, v?.ToArray());
        public void SetUVs(int channel, Vector2[] v)
        {
            var a = Copy(v);
            switch (channel) { case 0: _uv = a; break; case 1: _uv2 = a; break; case 2: _uv3 = a; break; case 3: _uv4 = a; break; }
        }
        public void SetUVs(int channel, List<Vector3> v) => SetUVs(channel, ToV2(v));
        public void SetUVs(int channel, List<Vector4> v) => SetUVs(channel, ToV2(v));
        static Vector2[] ToV2(List<Vector3> v) { if (v == null) return null; var r = new Vector2[v.Count]; for (int i = 0; i < r.Length; i++) r[i] = new Vector2(v[i].x, v[i].y); return r; }
        static Vector2[] ToV2(List<Vector4> v) { if (v == null) return null; var r = new Vector2[v.Count]; for (int i = 0; i < r.Length; i++) r[i] = new Vector2(v[i].x, v[i].y); return r; }
        public void GetUVs(int channel, List<Vector2> v)
        {
            v.Clear();
            v.AddRange(channel == 0 ? _uv : channel == 1 ? _uv2 : channel == 2 ? _uv3 : _uv4);
        }

        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(t, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(t?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> t, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(t?.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] t, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _indices.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            var a = t == null ? new int[0] : (int[])t.Clone();
            for (int i = 0; i < a.Length; i++)
            {
                a[i] += baseVertex;
                if (a[i] < 0 || a[i] >= _vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            }
            if (topology == MeshTopology.Triangles && a.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            _indices[submesh] = a;
            _topology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => _topology[submesh] == MeshTopology.Triangles ? (int[])_indices[submesh].Clone() : new int[0];
        public void GetTriangles(List<int> t, int submesh) { t.Clear(); t.AddRange(GetTriangles(submesh)); }
        public int[] GetIndices(int submesh) => (int[])_indices[submesh].Clone();
        public void GetIndices(List<int> t, int submesh) { t.Clear(); t.AddRange(_indices[submesh]); }
        public MeshTopology GetTopology(int submesh) => _topology[submesh];
        public uint GetIndexCount(int submesh) => (uint)_indices[submesh].Length;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 mn = _vertices[0], mx = _vertices[0];
            foreach (var v in _vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        // Normales lissées: somme des normales de face (pondérées par l'aire) par sommet.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _indices.Count; s++)
            {
                if (_topology[s] != MeshTopology.Triangles) continue;
                var t = _indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Tangentes à partir des UV du canal 0 (méthode de Lengyel), w = signe de la bitangente.
        public void RecalculateTangents()
        {
            int vc = _vertices.Length;
            var tan = new Vector3[vc]; var bit = new Vector3[vc];
            bool hasUv = _uv.Length == vc;
            for (int s = 0; s < _indices.Count; s++)
            {
                if (_topology[s] != MeshTopology.Triangles || !hasUv) continue;
                var t = _indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sd = (e1 * d2.y - e2 * d1.y) * r, td = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += sd; tan[b] += sd; tan[c] += sd;
                    bit[a] += td; bit[b] += td; bit[c] += td;
                }
            }
            var res = new Vector4[vc];
            for (int i = 0; i < vc; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 tt = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (tt.sqrMagnitude < 1e-12f) tt = Math.Abs(n.x) < 0.9f ? Vector3.Cross(n, Vector3.right) : Vector3.Cross(n, Vector3.up);
                tt = tt.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tt), bit[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            _tangents = res;
        }

        // Fusionne les maillages en appliquant la matrice de chaque instance aux sommets.
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var tg = new List<Vector4>();
            var u = new List<Vector2>(); var u2 = new List<Vector2>(); var c = new List<Color>();
            bool anyN = false, anyT = false, anyU = false, anyU2 = false, anyC = false;
            foreach (var ci in combine) if (ci.mesh != null)
            {
                anyN |= ci.mesh._normals.Length > 0; anyT |= ci.mesh._tangents.Length > 0; anyU |= ci.mesh._uv.Length > 0;
                anyU2 |= ci.mesh._uv2.Length > 0; anyC |= ci.mesh._colors.Length > 0;
            }
            var subs = new List<int[]>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int baseV = v.Count, vc = m._vertices.Length;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                for (int i = 0; i < vc; i++)
                {
                    v.Add(useMatrices ? mat.MultiplyPoint3x4(m._vertices[i]) : m._vertices[i]);
                    if (anyN) n.Add(i < m._normals.Length ? (useMatrices ? mat.MultiplyVector(m._normals[i]).normalized : m._normals[i]) : Vector3.zero);
                    if (anyT)
                    {
                        Vector4 t = i < m._tangents.Length ? m._tangents[i] : default;
                        Vector3 d = useMatrices ? mat.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized : new Vector3(t.x, t.y, t.z);
                        tg.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (anyU) u.Add(i < m._uv.Length ? m._uv[i] : Vector2.zero);
                    if (anyU2) u2.Add(i < m._uv2.Length ? m._uv2[i] : Vector2.zero);
                    if (anyC) c.Add(i < m._colors.Length ? m._colors[i] : Color.white);
                }
                int first = ci.subMeshIndex, last = ci.subMeshIndex;
                for (int s = first; s <= last && s < m._indices.Count; s++)
                {
                    var src = m._indices[s]; var dst = new int[src.Length];
                    for (int i = 0; i < src.Length; i++) dst[i] = src[i] + baseV;
                    subs.Add(dst);
                }
            }
            Clear();
            _vertices = v.ToArray(); _normals = n.ToArray(); _tangents = tg.ToArray();
            _uv = u.ToArray(); _uv2 = u2.ToArray(); _colors = c.ToArray();
            if (mergeSubMeshes)
            {
                var all = new List<int>(); foreach (var s in subs) all.AddRange(s);
                subMeshCount = 1; _indices[0] = all.ToArray();
            }
            else
            {
                subMeshCount = Math.Max(1, subs.Count);
                for (int s = 0; s < subs.Count; s++) _indices[s] = subs[s];
            }
            RecalculateBounds();
        }
    }
}
