// Stand-in for Unity's Camera, Light, Graphics and RenderSettings: state holders with real
// projection maths (from the transform and the screen size); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> All = new List<Camera>();
        public Camera() { lock (All) All.Add(this); }

        // Caméras vivantes, actives et activées, par profondeur croissante (comme Unity).
        static List<Camera> Live()
        {
            var l = new List<Camera>();
            lock (All)
            {
                All.RemoveAll(c => !c);
                foreach (var c in All) if (c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy) l.Add(c);
            }
            l.Sort((a, b) => a.depth.CompareTo(b.depth));
            return l;
        }
        public static Camera main { get { foreach (var c in Live()) if (c.CompareTag("MainCamera")) return c; return null; } }
        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count;
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.30f, 0.47f, 0f);
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public int targetDisplay { get; set; }

        int FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int FullHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int pixelWidth => Math.Max(1, (int)Math.Round(FullWidth * rect.width));
        public int pixelHeight => Math.Max(1, (int)Math.Round(FullHeight * rect.height));
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public Rect pixelRect
        {
            get => new Rect(rect.x * FullWidth, rect.y * FullHeight, pixelWidth, pixelHeight);
            set => rect = new Rect(value.x / FullWidth, value.y / FullHeight, value.width / FullWidth, value.height / FullHeight);
        }

        float? _aspect;
        public float aspect { get => _aspect ?? pixelWidth / (float)pixelHeight; set => _aspect = value; }
        public void ResetAspect() => _aspect = null;

        Matrix4x4? _proj;
        public Matrix4x4 projectionMatrix
        {
            get => _proj ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => _proj = value;
        }
        public void ResetProjectionMatrix() => _proj = null;
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set { } }

        Matrix4x4? _view;
        // Espace caméra d'Unity (OpenGL): l'axe z regarde vers l'arrière.
        public Matrix4x4 worldToCameraMatrix
        {
            get => _view ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => _view = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public void ResetWorldToCameraMatrix() => _view = null;

        // Point monde -> espace caméra (x droite, y haut, z devant), sans échelle.
        Vector3 ToCam(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position);
        Vector3 FromCam(Vector3 c) => transform.position + transform.rotation * c;
        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            if (_proj != null || _view != null)
            {
                // Projection ou vue personnalisée: passage par les matrices.
                Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);
                Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
                float w = Math.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
                return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -v.z);
            }
            Vector3 c = ToCam(position);
            if (orthographic)
                return new Vector3(0.5f + 0.5f * c.x / (orthographicSize * aspect), 0.5f + 0.5f * c.y / orthographicSize, c.z);
            float z = Math.Abs(c.z) < 1e-12f ? 1e-12f : c.z, t = TanHalf;
            return new Vector3(0.5f + 0.5f * c.x / (z * t * aspect), 0.5f + 0.5f * c.y / (z * t), c.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float x = (position.x - 0.5f) * 2f, y = (position.y - 0.5f) * 2f;
            if (orthographic) return FromCam(new Vector3(x * orthographicSize * aspect, y * orthographicSize, position.z));
            float t = TanHalf;
            return FromCam(new Vector3(x * position.z * t * aspect, y * position.z * t, position.z));
        }
        public Vector3 ViewportToScreenPoint(Vector3 position) { var r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { var r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 o = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 d = orthographic ? transform.rotation * Vector3.forward : o - transform.position;
            return new Ray(o, d);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        // Boîte dans le champ: un coin ou le centre dans le volume de vue (sert à Renderer.isVisible).
        internal bool SeesBounds(Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            for (int i = 0; i < 9; i++)
            {
                Vector3 p = i == 8 ? c : new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z));
                Vector3 v = WorldToViewportPoint(p);
                if (v.z >= nearClipPlane && v.z <= farClipPlane && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f) return true;
            }
            return false;
        }

        // Aucun rendu: seul l'effacement de la cible (SolidColor) est appliqué à la RenderTexture.
        public void Render()
        {
            var prev = current; current = this;
            try
            {
                var rt = targetTexture;
                if (rt != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) rt.Fill(backgroundColor);
            }
            finally { current = prev; }
        }
        public void RenderWithShader(Shader shader, string replacementTag) => Render();
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public uint renderingLayerMask { get; set; } = 1;
    }

    public static class Graphics
    {
        // Rien n'est dessiné ni gardé: appels valides, sans effet visible.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => Check(mesh, material);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) => Check(mesh, material);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) => Check(mesh, material);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) => Check(mesh, material);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows = true, bool useLightProbes = true) => Check(mesh, material);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) => Check(mesh, material);
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) => Check(mesh, material);
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { if (mesh == null) throw new ArgumentNullException(nameof(mesh)); }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        static void Check(Mesh mesh, Material material)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
    }
}
