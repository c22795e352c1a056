using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Modele procedural du generateur, construit depuis <see cref="GenArt"/>: quatre meshes
    /// (corps, capot, aiguille, griffure), textures generees, fumees et bruit spatial en boucle
    /// sur le groupe SFX du mixeur. Chaque impact sur le capot ajoute une griffure
    /// (<see cref="AddMark"/>) placee par raycast sur les triangles des deux corps.
    /// Si le chargement echoue, <see cref="Ready"/> reste faux.
    /// </summary>
    internal static class GeneratorModel
    {
        internal static Mesh GhostMesh;

        // Placement du modele dans la boite d'origine (0.96 x 0.84 x 0.62 centree en y=0.42).
        internal const float CenterHeight = 0.42f;

        private static Texture2D albedo, normalTex, emisTex, puffTex;
        private static Mesh bodyMesh, coverMesh, needleMesh, markMesh;
        private static Vector3[] solid;          // sommets des deux corps, pour les raycasts de griffure
        private static int coverFrom;            // triangles >= coverFrom sont sur le capot
        private static Vector3 hinge;            // pivot du capot
        private static AudioClip humClip;
        private static Shader standard;
        private static Material smokeMat;
        private static UnityEngine.Audio.AudioMixerGroup mixer;
        private static bool ready, failed;

        // Objets de decor, construits dans <see cref="GenArt"/>: deux materiaux partages
        // (le mobilier et la flamme auto-eclairee).
        internal static Mesh CrossMesh, CandleMesh, FlameMesh, PuddleMesh, HoleMesh, HoleMarksMesh;
        internal static Mesh[] RubbleMeshes;
        private static Material decorMat, flameMat;

        /// <summary>Position de l'objectif et du panache dans l'espace local du modele.</summary>
        internal static Vector3 LensLocal => U(GenArt.LensPos);
        internal static Vector3 SmokeLocal => U(GenArt.SmokeAt);

        internal static bool Ready
        {
            // Loading runs at most once: after a failure, failed stays true and Ready keeps
            // returning false without retrying.
            get { if (!ready && !failed) Load(); return ready; }
        }

        private static Vector3 U(V3 v) => new Vector3(v.x, v.y, v.z);

        /// <summary>A la premiere utilisation: shader <c>Standard</c> (repli: shader d'un cube
        /// primitif), textures procedurales, meshes et son.</summary>
        private static void Load()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                standard = Shader.Find("Standard");
                // When Standard cannot be found, the shader is borrowed from a temporary cube.
                if (!standard)
                {
                    var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    standard = probe.GetComponent<Renderer>().sharedMaterial.shader;
                    UnityEngine.Object.Destroy(probe);
                }
                // The throw lands in the catch below and marks the load as failed.
                if (!standard) throw new Exception("shader Standard introuvable");

                GenArt.BuildTextures();
                GenArt.BuildMeshes();

                albedo = ToTex("CreatureGenerateurCouleur", GenArt.Alb, false);
                emisTex = ToTex("CreatureGenerateurLumiere", GenArt.Emi, false);
                // la hauteur devient une carte de normales
                normalTex = ToTex("CreatureGenerateurRelief", GenArt.NormalMap(3f), true);
                // These arrays are read by the ToTex calls above, so the ToTex calls must run
                // before the arrays are cleared.
                GenArt.Alb = null; GenArt.Emi = null; GenArt.Hgt = null; // tableaux de travail rendus

                bodyMesh = ToMesh("CreatureGenerateurCorps", GenArt.Body, Vector3.zero);
                coverMesh = ToMesh("CreatureGenerateurCapot", GenArt.Cover, Vector3.zero);
                needleMesh = ToMesh("CreatureGenerateurAiguille", GenArt.Needle, Vector3.zero);
                markMesh = ToMesh("CreatureGenerateurGriffure", GenArt.Mark, Vector3.zero);

                // decor interieur
                CrossMesh = ToMesh("CreatureCroix", GenArt.Cross, Vector3.zero);
                CandleMesh = ToMesh("CreatureBougie", GenArt.Candle, Vector3.zero);
                FlameMesh = ToMesh("CreatureFlamme", GenArt.Flame, Vector3.zero);
                PuddleMesh = ToMesh("CreatureCire", GenArt.Puddle, Vector3.zero);
                HoleMesh = ToMesh("CreatureTrou", GenArt.Hole, Vector3.zero);
                HoleMarksMesh = ToMesh("CreatureTrouMarques", GenArt.HoleMarks, Vector3.zero);
                RubbleMeshes = new Mesh[GenArt.Rubble.Length];
                for (int i = 0; i < RubbleMeshes.Length; i++)
                    RubbleMeshes[i] = ToMesh("CreatureGravats" + i, GenArt.Rubble[i], Vector3.zero);

                hinge = U(GenArt.CoverHinge);
                // fantome: silhouette complete du generateur (corps + capot, sans griffures)
                GhostMesh = Merge("CreatureGenerateurFantome", GenArt.Body, GenArt.Cover, hinge);

                // triangles des deux corps pour les raycasts des griffures
                var solidList = new List<Vector3>();
                foreach (var s in GenArt.Body.Solid) solidList.Add(U(s));
                // solid holds three vertices per triangle, so the body's vertex count divided by 3
                // is the index of the first cover triangle; Raycast compares i / 3 against it.
                coverFrom = solidList.Count / 3;
                // Cover triangles are shifted by the hinge offset, so marks are placed against the
                // cover's closed rest pose, not its animated position.
                foreach (var s in GenArt.Cover.Solid) solidList.Add(U(s) + hinge);
                solid = solidList.ToArray();

                var hum = GenArt.Hum(44100);
                // A mono clip at 44100 Hz, fully loaded; its length in samples is hum.Length.
                humClip = AudioClip.Create("creature_generateur", hum.Length, 1, 44100, false);
                humClip.SetData(hum, 0);
                humClip.hideFlags = HideFlags.HideAndDontSave;

                puffTex = Puff();
                // shader de fumee: le premier trouve
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("UI/Default");
                if (sh)
                {
                    smokeMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, mainTexture = puffTex };
                    // 3000 is the transparent render queue.
                    smokeMat.renderQueue = 3000;
                }

                ready = true;
                Plugin.Log.LogInfo($"Creature : modele de generateur pret en {sw.ElapsedMilliseconds} ms " +
                    $"({bodyMesh.vertexCount} sommets, shader {standard.name}, fumee {(sh ? sh.name : "aucune")}).");
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Creature : modele de generateur indisponible, blocs simples a la place (" + e + ")");
            }
        }

        private static Texture2D ToTex(string name, float[] rgb, bool linear)
        {
            // rgb must hold 1024 * 1024 * 3 floats. Values are clamped to 0..1 and truncated, so
            // 0.5 becomes 127.
            const int S = 1024;
            var px = new Color32[S * S];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32((byte)(Mathf.Clamp01(rgb[i * 3]) * 255f), (byte)(Mathf.Clamp01(rgb[i * 3 + 1]) * 255f),
                                    (byte)(Mathf.Clamp01(rgb[i * 3 + 2]) * 255f), 255);
            // The normal map is linear so its values are not sRGB-converted.
            var t = new Texture2D(S, S, TextureFormat.RGBA32, mipChain: true, linear: linear) { name = name, hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            // Builds the mipmaps, then drops the CPU copy, so the texture is no longer readable.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        private static Mesh ToMesh(string name, MeshData d, Vector3 off)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            var v = new List<Vector3>(d.V.Count); var n = new List<Vector3>(d.V.Count); var u = new List<Vector2>(d.V.Count);
            for (int i = 0; i < d.V.Count; i++) { v.Add(U(d.V[i]) + off); n.Add(U(d.N[i])); u.Add(new Vector2(d.U[i].x, d.U[i].y)); }
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, u);
            // One submesh per triangle list in d.T.
            m.subMeshCount = d.T.Length;
            for (int s = 0; s < d.T.Length; s++) m.SetTriangles(d.T[s], s);
            // Tangents are needed for the normal map and are computed from the normals and UVs set
            // above.
            m.RecalculateBounds(); m.RecalculateTangents();
            return m;
        }

        private static Mesh Merge(string name, MeshData a, MeshData b, Vector3 bOff)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            foreach (var d in new[] { a, b })
            {
                // The object cast forces a reference comparison, so only the second mesh data gets
                // bOff.
                int baseV = v.Count; var off = (object)d == (object)b ? bOff : Vector3.zero;
                for (int i = 0; i < d.V.Count; i++) { v.Add(U(d.V[i]) + off); n.Add(U(d.N[i])); }
                // Indices are rebased onto the combined vertex list, and all submeshes are
                // flattened into one.
                foreach (var tri in d.T) foreach (var i in tri) t.Add(baseV + i);
            }
            m.SetVertices(v); m.SetNormals(n); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        private static Texture2D Puff()
        {
            const int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "CreatureFumee", hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[s * s];
            for (int j = 0; j < s; j++)
            {
                for (int i = 0; i < s; i++)
                {
                    // Maps pixel centers to -1..1. Corners have r above 1 and end fully
                    // transparent.
                    float x = (i + 0.5f) / s * 2f - 1f, y = (j + 0.5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(x * x + y * y);
                    float noise = Mathf.PerlinNoise(i * 0.11f, j * 0.11f);
                    // At the center, with noise 0.5, alpha is 0.775, which becomes 197.
                    float a = Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r) * (0.55f + 0.45f * noise);
                    px[j * s + i] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Materiau partage des objets de decor: non metallique, un peu brillant.</summary>
        internal static Material DecorMat
        {
            // Created lazily on first use. Stays null if loading failed.
            get { if (!decorMat && Ready) decorMat = NewMat(0f, 0.22f); return decorMat; }
        }

        /// <summary>Flammes des bougies: emission ambre forte, teinte chaude.</summary>
        internal static Material FlameMat
        {
            get
            {
                if (!flameMat && Ready)
                {
                    flameMat = NewMat(0f, 0f);
                    flameMat.SetColor("_EmissionColor", new Color(1f, 0.62f, 0.25f) * 2.5f);
                    flameMat.SetColor("_Color", new Color(1f, 0.8f, 0.5f));
                }
                return flameMat;
            }
        }

        private static Material NewMat(float metallic, float gloss)
        {
            // Uses standard and the three textures set by Load, so it may only run once Ready is
            // true. Create depends on this as well.
            var mat = new Material(standard) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetColor("_Color", Color.white);
            mat.SetTexture("_MainTex", albedo);
            mat.SetTexture("_BumpMap", normalTex); mat.SetFloat("_BumpScale", 1f); mat.EnableKeyword("_NORMALMAP");
            mat.SetTexture("_EmissionMap", emisTex); mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", Color.black);
            // Keeps the glow out of global illumination.
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            mat.SetFloat("_Metallic", metallic);
            mat.SetFloat("_Glossiness", gloss);
            return mat;
        }

        /// <param name="shadows">Non pour l'aiguille.</param>
        private static GameObject Part(string name, Transform parent, Vector3 pos, Mesh mesh, Material[] mats, bool shadows = true)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = g.AddComponent<MeshRenderer>();
            rend.sharedMaterials = mats;
            rend.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return g;
        }

        /// <summary>Monte le modele sous <paramref name="root"/>. Materiaux dedies a cette instance
        /// (chaque generateur a sa lueur propre).</summary>
        internal static GenModel Create(Transform root)
        {
            // Materials are per instance because Update writes _EmissionColor on Paint every
            // frame. Shared materials would make every generator glow alike. Destroy frees them.
            var g = new GenModel();
            // Body, cover, needle and marks all use Paint, so they all glow together.
            g.Paint = NewMat(0.05f, 0.32f);
            g.Metal = NewMat(0.55f, 0.42f); // un peu de reflet, pas un miroir

            // Materials map to submeshes by index, so the body mesh's first submesh gets Paint and
            // its second gets Metal.
            g.Body = Part("Corps", root, Vector3.zero, bodyMesh, new[] { g.Paint, g.Metal });
            // le capot pivote sur sa charniere: on l'anime, on ne le simule pas
            g.Cover = Part("Capot", g.Body.transform, hinge, coverMesh, new[] { g.Paint }).transform;
            g.Needle = Part("Aiguille", g.Body.transform, U(GenArt.NeedlePivot), needleMesh, new[] { g.Paint }, shadows: false).transform;

            g.Exhaust = MakeSmoke("Echappement", g.Body.transform, U(GenArt.ExhaustAt), U(GenArt.ExhaustDir), dark: false);
            g.Smoke = MakeSmoke("FumeeNoire", g.Body.transform, SmokeLocal, new Vector3(0f, 1f, 0.35f), dark: true);

            try
            {
                // A failure here loses only the sound; the model is still returned.
                var a = g.Body.AddComponent<AudioSource>();
                a.clip = humClip; a.loop = true; a.playOnAwake = false;
                a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Linear;
                // maxDistance is never below 1. It falls back to 5 when the setting is absent.
                a.maxDistance = Mathf.Max(1f, Cfg.GenPortee != null ? Cfg.GenPortee.Value : 5f);
                // portee courte: le bruit reste proche du generateur
                a.minDistance = Mathf.Min(0.8f, a.maxDistance * 0.3f);
                a.dopplerLevel = 0f; a.spread = 60f; a.priority = 160;
                // Starts silent; Update ramps the volume through HumVol.
                a.volume = 0f;
                a.outputAudioMixerGroup = Mixer();
                a.time = UnityEngine.Random.Range(0f, 0.95f); // dephasees a chaque generateur
                a.Play();
                g.Hum = a;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : bruit du generateur indisponible (" + e.Message + ")");
            }

            return g;
        }

        /// <summary>Groupe du mixeur pour le bruit: le premier groupe "sound"/"sfx" des sources de la
        /// scene, sinon le premier groupe hors musique, voix et micro.</summary>
        internal static UnityEngine.Audio.AudioMixerGroup Mixer()
        {
            // The result is cached. If no group is found it returns null and scans again on the
            // next call.
            if (mixer) return mixer;
            UnityEngine.Audio.AudioMixerGroup fallback = null;
            foreach (var s in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                var g = s ? s.outputAudioMixerGroup : null;
                if (!g) continue;
                string n = g.name.ToLowerInvariant();
                // Excluded groups are skipped before the fallback is taken, so they are never
                // used.
                if (n.Contains("music") || n.Contains("voice") || n.Contains("micro")) continue;
                if (!fallback) fallback = g;
                // The first group named sound or sfx wins. Otherwise the first non-excluded group
                // is used.
                if (n.Contains("sound") || n.Contains("sfx")) { mixer = g; break; }
            }
            if (!mixer) mixer = fallback;
            Plugin.Log.LogInfo("Creature : son des generateurs -> groupe " + (mixer ? mixer.name : "(aucun)"));
            return mixer;
        }

        /// <summary>Source de panache.</summary>
        private static ParticleSystem MakeSmoke(string name, Transform parent, Vector3 pos, Vector3 dir, bool dark)
        {
            // With no smoke shader, no smoke exists; SetRate and Update both accept a null system.
            if (!smokeMat) return null;
            var go = new GameObject(name);
            // Inactive while being configured, so the system never runs with default settings.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = Quaternion.LookRotation(dir.normalized);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // le défaut du module Emission est 10 par seconde
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // la fumee reste en place quand le generateur bouge
            main.startLifetime = dark ? new ParticleSystem.MinMaxCurve(2.5f, 4f) : new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = dark ? new ParticleSystem.MinMaxCurve(0.25f, 0.55f) : new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSize = dark ? new ParticleSystem.MinMaxCurve(0.18f, 0.32f) : new ParticleSystem.MinMaxCurve(0.07f, 0.12f);
            // 6.28 radians is about one full turn.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = dark ? new Color(0.06f, 0.06f, 0.06f, 0.6f) : new Color(0.35f, 0.35f, 0.35f, 0.22f);
            main.gravityModifier = dark ? -0.06f : -0.03f; // monte doucement
            main.maxParticles = dark ? 120 : 60;           // borne dure
            // Emission starts at zero; SetRate sets the rate each frame.
            var emission = ps.emission; emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = dark ? 25f : 12f; shape.radius = dark ? 0.08f : 0.01f;
            var size = ps.sizeOverLifetime; size.enabled = true;
            // Particles grow from 0.6x to 3.2x (dark) or from 0.5x to 3x of their start size over
            // their lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, dark ? 0.6f : 0.5f, 1f, dark ? 3.2f : 3f));
            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f); // rad/s
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = smokeMat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
            go.SetActive(true);
            ps.Play();
            return ps;
        }

        private static void SetRate(ParticleSystem ps, float rate, float light, float dark)
        {
            if (!ps) return;
            var em = ps.emission; em.rateOverTime = rate;
            var main = ps.main;
            // This overrides the start color set in MakeSmoke. With dark 1 and light 1: grey 0.06,
            // alpha 0.6. With dark 0: grey 0.35, alpha 0.22.
            float v = Mathf.Lerp(0.35f, 0.06f, dark) * light;
            main.startColor = new Color(v, v, v, Mathf.Lerp(0.22f, 0.6f, dark));
        }

        /// <summary>Un cycle par frame: aiguille, couvercle, emission, tremblement, fumees, son.
        /// <param name="state">0 en marche, 1 a bout, 2 en panne seche.</param>
        /// <param name="damage">0 neuf -> 1 demoli.</param>
        /// <param name="dt">Pas de temps de la frame.</param></summary>
        internal static void Update(GenModel g, int state, float damage, bool sputter, Vector3 joltPos, Quaternion joltRot, float t, float dt)
        {
            if (g == null || !g.Body) return;
            bool broken = state == 2;
            // The first frame snaps to the current state: the cover is already open if broken, and
            // the needle already rests at 0.767 if running.
            if (!g.Init) // premiere frame: ne pas animer l'allumage
            { g.Init = true; g.WasBroken = broken; g.CoverK = broken ? 1f : 0f; g.NeedleV = broken ? 0f : 0.767f; }
            // A broken-to-running transition starts the 1.6 s restart window. Emit pushes 12
            // particles at once, regardless of the emission rate.
            if (g.WasBroken && !broken) { g.RestartT = t; if (g.Exhaust) g.Exhaust.Emit(12); } // bouffee blanche du redemarrage
            g.WasBroken = broken;
            float sinceRestart = t - g.RestartT;
            bool restarting = sinceRestart >= 0f && sinceRestart < 1.6f;

            // Wear is frozen while broken and otherwise moves toward damage at 3 per second. A
            // jump from 0 to 0.9 takes 0.3 s.
            g.Loose = broken ? g.Loose : Mathf.MoveTowards(g.Loose, damage, dt * 3f); // le jeu ne monte pas en un clin d'oeil
            float loose = g.Loose;

            // emission de la lueur: baisse a bout, a la toux et selon l'usure, vacillements aleatoires
            Color emis = Color.black;
            if (!broken)
            {
                // Example: state 1 with loose 1 gives 0.45 * 0.65 = 0.2925.
                float f = (state == 1 ? 0.45f : 1f) * (1f - 0.35f * loose);
                if (sputter) f *= 0.1f;
                else if (loose > 0f && UnityEngine.Random.value < loose * 0.06f) f *= UnityEngine.Random.Range(0.2f, 0.6f); // coup de dent
                // During the first 1.2 s of a restart, 45% of frames are almost dark; the rest
                // ramp up with elapsed time.
                if (restarting) f *= sinceRestart < 1.2f ? (UnityEngine.Random.value < 0.45f ? 0.1f : Mathf.Clamp01(sinceRestart / 1.2f)) : 1f;
                emis = new Color(1f, 0.58f, 0.24f) * (1.5f * f); // ambre
            }
            g.Paint.SetColor("_EmissionColor", emis);

            // aiguille: 0 -> 1 sur 240°, oscillations selon l'usure, chute a la toux
            float targetV = broken ? 0f : 0.767f - 0.12f * loose + 0.012f * Mathf.Sin(t * 9f) + loose * 0.09f * Mathf.Sin(t * 17f) * Mathf.Sin(t * 5.3f)
                            - (sputter ? 0.3f : 0f);
            if (restarting) targetV *= Mathf.Clamp01(sinceRestart / 1.1f);
            // Exponential smoothing that does not depend on frame rate. At 60 fps with rate 7,
            // each frame closes about 11% of the gap.
            g.NeedleV = Mathf.Lerp(g.NeedleV, targetV, 1f - Mathf.Exp(-dt * (broken ? 3f : 7f))); // depart vif, arrivee molle
            if (g.Needle) g.Needle.localRotation = Quaternion.Euler(0f, 0f, -120f + 240f * g.NeedleV);

            // couvercle: ouverture en panne, petit sursaut au passage, vibrations selon l'usure
            g.CoverK = Mathf.MoveTowards(g.CoverK, broken ? 1f : 0f, dt * (broken ? 2.2f : 3f));
            if (g.Cover)
            {
                // Squaring gives a slow start to the opening motion.
                float open = g.CoverK * g.CoverK;
                // The kick is 0 at both ends and peaks at 0.02 when CoverK is 0.5.
                float kick = g.CoverK < 1f ? Mathf.Sin(g.CoverK * Mathf.PI) * 0.02f : 0f;
                float shake = broken ? 0f : Mathf.Sin(t * 37f) * Mathf.Sin(t * 3.1f) * 2.2f * loose * loose;
                float tilt = 4f + 14f * loose, slide = loose * (1f - open); // deux pieces qui frottent ne bougent pas a l'unisson
                g.Cover.localPosition = hinge + new Vector3(0.02f * open + 0.008f * slide, -0.185f * open + kick - 0.006f * slide, 0.04f * open + 0.012f * slide);
                // The pitch eases toward 95° open. While loose is at most 0.01, the closed tilt is
                // exactly 0.
                g.Cover.localRotation = Quaternion.Euler(Mathf.Lerp(loose > 0.01f ? tilt * loose + shake : 0f, 95f, open), 0f, Mathf.Lerp(9f * loose, 14f, open));
            }

            // le corps tremble en marche, par-dessus la secousse recue
            var jitter = Vector3.zero;
            if (!broken)
            {
                float j = (state == 1 ? 0.0006f : 0.001f) * (restarting ? 3f : 1f) * (1f + 2.5f * loose);
                jitter = new Vector3(UnityEngine.Random.Range(-j, j), UnityEngine.Random.Range(-j, j) * 0.6f, UnityEngine.Random.Range(-j, j));
            }
            // The position is rebuilt from the jolt every frame, so jitter never accumulates.
            g.Body.transform.localPosition = joltPos + jitter;
            g.Body.transform.localRotation = joltRot;

            // panaches: echappement selon le regime, plus fort au redemarrage; fumee noire selon l'usure et en panne.
            float light = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 4f + 0.12f, 0.12f, 1f);
            // Running with no wear gives 3.5 particles/s; a restart adds 8.
            SetRate(g.Exhaust, broken ? 0f : (state == 1 ? 1.5f : 3.5f) * (1f + loose) + (restarting ? 8f : 0f), light, loose * 0.7f);
            // Black smoke stays off below loose 0.01. Full wear gives 6/s, and broken gives 7/s.
            SetRate(g.Smoke, broken ? 7f : (loose > 0.01f ? 1f + 5f * loose * loose : 0f), light, broken ? 1f : 0.25f + 0.5f * loose);

            // bruit: volume selon le regime et l'usure, silence en panne
            float wantVol = broken ? 0f : (state == 1 ? 0.6f : 1f) * (sputter ? 0.5f : 1f) * (1f - 0.25f * loose * Mathf.Abs(Mathf.Sin(t * 2.7f)));
            // Fading out at 1.2 per second takes about 0.83 s from full volume. The broken pitch
            // follows HumVol down to 0.45.
            g.HumVol = Mathf.MoveTowards(g.HumVol, wantVol, dt * (broken ? 1.2f : 0.9f));
            if (g.Hum)
            {
                // Without config, the volume defaults to 0.5.
                float usr = Cfg.GenVolume != null ? Cfg.GenVolume.Value : 0.5f;
                g.Hum.volume = g.HumVol * usr;
                g.Hum.pitch = broken
                    ? Mathf.Lerp(0.45f, 1f, g.HumVol) // le moteur ralentit puis se tait
                    : restarting
                        ? Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(sinceRestart / 1.4f)) // le redemarrage commence grave et monte
                        : 1f - 0.08f * loose + 0.01f * Mathf.Sin(t * 0.7f) + 0.06f * loose * Mathf.Sin(t * 11f) * Mathf.Sin(t * 1.9f) // vibrations de jeu
                          - (sputter ? 0.2f : 0f);
            }
        }

        // === griffures ===

        internal static readonly Vector3 BoxCenter = new Vector3(0f, 0.42f, 0f);
        /// <summary>
        /// Matches the box described at CenterHeight.
        /// </summary>
        internal static readonly Vector3 BoxSize = new Vector3(0.96f, 0.84f, 0.62f);

        /// <summary>Un impact: une griffure plaquee sur une facette visible du sens du tir.</summary>
        internal static void AddMark(GenModel g, Transform root, Vector3 dirWorld)
        {
            // At most 10 marks per generator. Nothing happens until Load has filled solid.
            if (g == null || !g.Body || solid == null || g.Marks.Count >= 10) return;
            // Only the horizontal direction counts. A near-vertical or zero shot falls back to
            // local forward.
            var fwd = root.InverseTransformDirection(dirWorld); fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 1e-3f ? fwd.normalized : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, fwd).normalized;

            for (int tries = 0; tries < 6; tries++)
            {
                // tir parallele: le rayon entre par la face qui lui fait face
                var origin = new Vector3(0f, UnityEngine.Random.Range(0.18f, 0.72f), 0f) + side * UnityEngine.Random.Range(-0.3f, 0.3f) + fwd * 1.5f;
                var dir = -fwd;
                if (!Raycast(origin, dir, out var point, out var normal, out bool cover)) continue;
                // The face normal's sign depends on the triangle winding, so it is flipped to
                // point back toward the incoming shot.
                if (Vector3.Dot(normal, dir) > 0f) normal = -normal; // l'entree est toujours du cote du tir

                var go = new GameObject("Griffure");
                // worldPositionStays is true, and the world pose is set next anyway. Parenting to
                // the cover makes the mark follow the lid as it opens.
                go.transform.SetParent(cover && g.Cover ? g.Cover : g.Body.transform, true);
                go.AddComponent<MeshFilter>().sharedMesh = markMesh;
                var rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = g.Paint; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // orientee selon la normale, tournee au hasard autour d'elle
                var up = Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up;
                // The normal is in model space; multiplying by root.rotation brings the mark into
                // world space.
                var rot = root.rotation * Quaternion.LookRotation(normal, up)
                        * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(25f, 50f) * (UnityEngine.Random.value < 0.5f ? 1f : -1f));
                // Lifting by 0.004 along the normal keeps the mark from z-fighting with the
                // surface.
                go.transform.SetPositionAndRotation(root.TransformPoint(point + normal * 0.004f), rot);
                go.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.85f, 1.15f);
                g.Marks.Add(go);
                return;
            }
            // six tirs qui ratent les facettes: pas de griffure
        }

        internal static void ClearMarks(GenModel g)
        {
            if (g == null) return;
            // Skips marks that are already destroyed.
            foreach (var m in g.Marks) if (m) UnityEngine.Object.Destroy(m);
            g.Marks.Clear();
        }

        /// <summary>Intersection rayon / triangles des deux corps, en local: Moeller-Trumbore,
        /// le point le plus proche gagne.</summary>
        private static bool Raycast(Vector3 o, Vector3 d, out Vector3 hit, out Vector3 nrm, out bool onCover)
        {
            hit = nrm = Vector3.zero; onCover = false;
            const float eps = 1e-7f;
            float best = float.MaxValue;
            for (int i = 0; i + 2 < solid.Length; i += 3)
            {
                var v0 = solid[i]; var e1 = solid[i + 1] - v0; var e2 = solid[i + 2] - v0;
                var p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // A determinant near zero means the ray runs parallel to the triangle's plane.
                if (Mathf.Abs(det) < eps) continue;
                float inv = 1f / det;
                var t = o - v0;
                float u = Vector3.Dot(t, p) * inv; if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(t, e1);
                float v = Vector3.Dot(d, q) * inv; if (v < 0f || u + v > 1f) continue;
                float dist = Vector3.Dot(e2, q) * inv;
                // Rejects hits at or behind the origin (within 1e-3) and any hit farther than the
                // best so far, so the nearest triangle wins.
                if (dist <= 1e-3f || dist >= best) continue;
                best = dist; hit = o + d * dist;
                var f = Vector3.Cross(e1, e2); nrm = f.normalized;
                // Triangles past coverFrom belong to the cover, which decides whether the mark is
                // parented to the lid.
                onCover = i / 3 >= coverFrom;
            }
            return best < float.MaxValue;
        }

        internal static void Destroy(GenModel g)
        {
            if (g == null) return;
            if (g.Paint) UnityEngine.Object.Destroy(g.Paint);
            if (g.Metal) UnityEngine.Object.Destroy(g.Metal);
            // les meshes et les textures restent: partages entre les generateurs
        }
    }
}
