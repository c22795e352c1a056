/*
 * Builds and caches, on the first read of Ready, the puppet's textures, per-bone meshes, seated
 * mesh, glow disc, materials, particle system and two audio clips, then offers static helpers that
 * draw, emit grains or build a puppet from them. Each drawing, emitting and building entry point
 * checks Ready first, so the first such call pays the whole load cost. A load that throws sets
 * failed, and Ready never retries it. The draw helpers queue Graphics.DrawMesh calls for one
 * camera, passing matrices through Project so that distant pieces stay inside the far clip plane.
 * Knock, Clatter and Chime are built on their own first read, apart from Load.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix
{
    // Le pantin du Veilleur : textures PBR, un mesh par os + mesh assis,
    // verres-oeil emissifs (vraie source de lumiere), aura, disque-lueur,
    // grains en particules worldSpace + Mote(), sons synthetises.
    internal static class PuppetModel
    {
        /// <summary>
        /// Three 512x512 textures made from PuppetArt float arrays; NewMat reads these fields, so
        /// they must be assigned before any Standard material is made.
        /// </summary>
        static Texture2D alb, nrm, emi;
        static Material wood, brass, auraMat, glowMatNear, glowMatFar, wispMat;
        /// <summary>
        /// One mesh per bone, indexed like PuppetArt.BoneName, Parent and Local and like the
        /// puppet's bone transforms, with 17 entries.
        /// </summary>
        static Mesh[] parts;
        internal static Mesh SitMesh, Disc;
        static ParticleSystem motes;
        /// <summary>
        /// Load sets exactly one of these; once failed is true, Ready returns false without calling
        /// Load again.
        /// </summary>
        static bool ready, failed;
        internal static AudioClip Creak, Gulp;
        // Les sons lus hors du modele sont faits a la premiere lecture, modele charge ou non.
        static AudioClip knock, clatter, chime;
        /// <summary>
        /// Unity's bool conversion is false for a destroyed clip as well as a null one, so a clip
        /// that has been destroyed is synthesized again on the next read.
        /// </summary>
        internal static AudioClip Knock => knock ? knock : knock = MakeKnock();
        internal static AudioClip Clatter => clatter ? clatter : clatter = MakeClatter();
        internal static AudioClip Chime => chime ? chime : chime = MakeChime();
        internal static readonly Color Spirit = new Color(0.62f, 0.86f, 1f);
        /// <summary>
        /// One block shared by every draw; each call to Mpb overwrites its _Color just before the
        /// block is passed to DrawMesh.
        /// </summary>
        static MaterialPropertyBlock mpb;
        /// <summary>
        /// All clips are mono at this rate, so a clip of Len seconds holds Len*Rate samples, e.g.
        /// 0.9 s gives 39690.
        /// </summary>
        const int Rate = 44100;

        internal static bool Ready
        {
            // Reading this property can run the full load, so the first caller on a frame may pay
            // for texture, mesh and audio generation.
            get { if (!ready && !failed) Load(); return ready; }
        }

        static Vector3 U(V3 v) { return new Vector3(v.x, v.y, v.z); }

        static void Load()
        {
            try
            {
                // ready is set only after every step succeeds, so an exception part way leaves the
                // model unavailable even though some objects were already created.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var std = Shader.Find("Standard");
                var ic = Shader.Find("Hidden/Internal-Colored");
                // Shader.Find gives no shader when the name is unknown; throwing here sends the
                // missing-shader case into the catch that sets failed.
                if (!std || !ic) throw new Exception("shaders introuvables");
                PuppetArt.BuildTextures();
                float[] normal = PuppetArt.NormalMap(4f);
                PuppetArt.BuildMeshes();
                alb = ToTex("CreatureVeilleurCouleur", PuppetArt.Alb, false);
                nrm = ToTex("CreatureVeilleurRelief", normal, true);
                emi = ToTex("CreatureVeilleurLumiere", PuppetArt.Emi, false);
                // The 17 must match the length of PuppetArt.BoneName and Parts, or the loop throws
                // and the load fails.
                parts = new Mesh[17];
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = ToMesh("CreatureVeilleur" + PuppetArt.BoneName[i], PuppetArt.Parts[i]);
                // The seated pose is flattened into one submesh with white vertex colours; it is
                // drawn only with auraMat in this class.
                SitMesh = ToMesh("CreatureVeilleurAssis", PuppetArt.Compose(PuppetArt.Sit(), false), true);
                Disc = MakeDisc();
                wood = NewMat(std, 0f, 0.42f);
                brass = NewMat(std, 0.85f, 0.62f);
                // Aura, far glow and wisp test depth with Always and so show through scenery,
                // while the near glow uses LessEqual and is hidden by anything in front of it.
                auraMat = AddMat(ic, CompareFunction.Always, BlendMode.One);
                glowMatNear = AddMat(ic, CompareFunction.LessEqual, BlendMode.One);
                glowMatFar = AddMat(ic, CompareFunction.Always, BlendMode.One);
                wispMat = AddMat(ic, CompareFunction.Always, BlendMode.One);
                MakeMotes();
                Creak = MakeCreak(); Gulp = MakeGulp();
                ready = true;
                Plugin.Log.LogInfo("Creature : [Veilleur] modele pret (" + sw.ElapsedMilliseconds + " ms)");
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Creature : [Veilleur] modele indisponible (" + e + ")");
            }
        }

        /// <summary>
        /// rgb holds 3 floats per pixel and must have at least 786432 values; each is clamped to
        /// 0..1 and truncated, e.g. 0.5 becomes 127, with alpha fixed at 255.
        /// </summary>
        static Texture2D ToTex(string name, float[] rgb, bool linear)
        {
            const int n = 512;
            var px = new Color32[n * n];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32((byte)(Mathf.Clamp01(rgb[i * 3]) * 255f),
                    (byte)(Mathf.Clamp01(rgb[i * 3 + 1]) * 255f),
                    (byte)(Mathf.Clamp01(rgb[i * 3 + 2]) * 255f), 255);
            // linear is true only for the normal map, so its values are not treated as sRGB
            // colour.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, linear)
                { name = name, hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            // Apply(true, true) builds the mip chain and then drops the CPU copy, so the texture
            // can't be read or edited afterwards.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// The vertex, normal and UV lists are read in parallel by index, and each entry of the
        /// triangle array becomes one submesh unless single merges them all.
        /// </summary>
        static Mesh ToMesh(string name, MeshData d, bool single = false)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices can't
            // reach past 65535.
            if (d.V.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            var vs = new List<Vector3>(d.V.Count);
            var ns = new List<Vector3>(d.V.Count);
            var us = new List<Vector2>(d.V.Count);
            for (int i = 0; i < d.V.Count; i++)
            {
                vs.Add(U(d.V[i])); ns.Add(U(d.N[i])); us.Add(new Vector2(d.U[i].x, d.U[i].y));
            }
            m.SetVertices(vs); m.SetNormals(ns); m.SetUVs(0, us);
            // Merged mode puts every triangle list into submesh 0 and adds white vertex colours.
            if (single)
            {
                var all = new List<int>();
                foreach (var t in d.T) all.AddRange(t);
                m.SetTriangles(all, 0);
                var cc = new Color[vs.Count];
                for (int i = 0; i < cc.Length; i++) cc[i] = Color.white;
                m.colors = cc;
            }
            else { m.subMeshCount = d.T.Length; for (int i = 0; i < d.T.Length; i++) m.SetTriangles(d.T[i], i); }
            m.RecalculateBounds();
            // Tangents are only needed for the normal-mapped Standard materials on the bone
            // meshes; the merged seated mesh skips them.
            if (!single) m.RecalculateTangents();
            return m;
        }

        /// <summary>
        /// The emission map and keyword are enabled but the emission colour is black, so nothing
        /// glows until a material's _EmissionColor is raised.
        /// </summary>
        static Material NewMat(Shader sh, float metallic, float gloss)
        {
            var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            m.SetColor("_Color", Color.white);
            m.SetTexture("_MainTex", alb);
            m.SetTexture("_BumpMap", nrm); m.SetFloat("_BumpScale", 1f); m.EnableKeyword("_NORMALMAP");
            m.SetTexture("_EmissionMap", emi); m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", Color.black);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            m.SetFloat("_Metallic", metallic); m.SetFloat("_Glossiness", gloss);
            return m;
        }

        /// <summary>
        /// Source-alpha blending with an added destination (One at every call here) gives additive
        /// light; no culling and no depth writes, so overlapping pieces stack.
        /// </summary>
        static Material AddMat(Shader ic, CompareFunction z, BlendMode dst)
        {
            var m = new Material(ic) { hideFlags = HideFlags.HideAndDontSave };
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); m.SetInt("_DstBlend", (int)dst);
            m.SetInt("_Cull", (int)CullMode.Off); m.SetInt("_ZWrite", 0); m.SetInt("_ZTest", (int)z);
            // Always-tested materials render at queue 4000, after other transparent geometry; the
            // depth-tested one at 3100.
            m.renderQueue = z == CompareFunction.Always ? 4000 : 3100;
            return m;
        }

        /// <summary>
        /// Center vertex with alpha 1, an inner ring at radius 0.35 with alpha 0.55, and an outer
        /// ring at radius 1 with alpha 0, for 41 vertices and 60 triangles, so the glow fades
        /// outward.
        /// </summary>
        static Mesh MakeDisc()
        {
            var m = new Mesh { name = "CreatureVeilleurLueur", hideFlags = HideFlags.HideAndDontSave };
            int seg = 20;
            var vs = new List<Vector3> { Vector3.zero };
            var cs = new List<Color> { Color.white };
            var tris = new List<int>();
            for (int ring = 1; ring <= 2; ring++)
                for (int i = 0; i < seg; i++)
                {
                    float a = i * Mathf.PI * 2f / seg;
                    float r = ring == 1 ? 0.35f : 1f;
                    vs.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f));
                    cs.Add(new Color(1, 1, 1, ring == 1 ? 0.55f : 0f));
                }
            for (int i = 0; i < seg; i++)
            {
                // The modulo wraps the last segment, e.g. i = 19 gives b = 1, the first inner
                // vertex; c and d index the outer ring at 21..40.
                int a = 1 + i, b = 1 + (i + 1) % seg, c = 1 + seg + i, d = 1 + seg + (i + 1) % seg;
                tris.Add(0); tris.Add(a); tris.Add(b);
                tris.Add(a); tris.Add(c); tris.Add(d);
                tris.Add(a); tris.Add(d); tris.Add(b);
            }
            m.SetVertices(vs); m.SetColors(cs); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        static MaterialPropertyBlock Mpb(Color c)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", c);
            return mpb;
        }

        // ramene vers la camera ce qui depasserait le plan lointain
        // (80 % de farClipPlane, au moins 2 m), en conservant la taille apparente
        internal static Matrix4x4 Project(Camera cam, Matrix4x4 world, Vector3 center, float extent)
        {
            // Example: farClipPlane 1000 gives far 800; a center at 1000 m with extent 0.4 gives s
            // = 799.6/1000 = 0.7996, so scaling about the eye moves it to 799.6 m and shrinks it
            // by the same ratio.
            Vector3 eye = cam.transform.position;
            float dist = Vector3.Distance(eye, center);
            float far = Mathf.Max(2f, cam.farClipPlane * 0.8f);
            // Below 1 cm there is no useful direction to pull along, and the later division by
            // dist would blow up.
            if (dist + extent <= far || dist < 0.01f) return world;
            // The extent subtracted is capped at half of far, and s stays within 0.02..1, so the
            // matrix never enlarges the object.
            float s = Mathf.Clamp(Mathf.Max(0.02f, (far - Mathf.Min(extent, far * 0.5f)) / dist), 0.02f, 1f);
            return Matrix4x4.Translate(eye) * Matrix4x4.Scale(Vector3.one * s)
                * Matrix4x4.Translate(-eye) * world;
        }

        // aura du pantin assis : le mesh assis rendu avec le materiau additif
        internal static void DrawAura(Camera cam, Vector3 feet, float yaw, float scale, Color c)
        {
            if (!Ready || !cam) return;
            // Only yaw is applied, so the seated aura always stands upright.
            var m = Matrix4x4.TRS(feet, Quaternion.Euler(0f, yaw, 0f), Vector3.one * scale);
            Graphics.DrawMesh(SitMesh, Project(cam, m, feet + Vector3.up * 0.25f, 0.4f), auraMat, 0, cam, 0, Mpb(c), false, false);
        }

        // meme aura, mais suivant les os vivants du PuppetVis
        internal static void DrawAuraLive(Camera cam, PuppetVis v, Color c)
        {
            if (!Ready || !cam || v == null || !v.Root || v.B == null) return;
            // Falls back to 0.4 m above the root when bone 0 is missing; every bone uses this one
            // center, so all bones get the same scale and the figure keeps its shape.
            Vector3 r = v.B[0] ? v.B[0].position : v.Root.transform.position + Vector3.up * 0.4f;
            var mp = Mpb(c);
            for (int i = 0; i < 17 && i < parts.Length; i++)
            {
                Mesh m = parts[i]; Transform b = v.B[i];
                if (!m || !b) continue;
                var mtx = Project(cam, b.localToWorldMatrix, r, 0.6f);
                // Every submesh of a bone is drawn with the single aura material, in place of its
                // wood, brass or eye material.
                for (int s = 0; s < m.subMeshCount; s++)
                    Graphics.DrawMesh(m, mtx, auraMat, 0, cam, s, mp, false, false);
            }
        }

        // lueur des yeux : disque tourne vers la camera ; au-dela du plan
        // lointain, seulement si rien ne la masque
        internal static void DrawEyeGlow(Camera cam, Vector3 pos, Color c, float k)
        {
            if (!Ready || !cam || k <= 0.01f) return;
            Vector3 eye = cam.transform.position;
            float dist = Vector3.Distance(eye, pos);
            // The disc grows with distance beyond 4.5 m, where dist*0.01 passes 0.045, e.g. 20 m
            // gives 0.2, which keeps its on-screen size roughly constant.
            float baseS = Mathf.Max(0.045f, dist * 0.01f);
            var rot = Quaternion.LookRotation(pos - eye);
            float far = Mathf.Max(2f, cam.farClipPlane * 0.8f);
            if (dist < far)
            {
                // Moved 3 cm toward the camera so the depth-tested disc sits in front of the eye
                // surface rather than inside it.
                var wm = Matrix4x4.TRS(pos - (pos - eye).normalized * 0.03f, rot, Vector3.one * baseS);
                Graphics.DrawMesh(Disc, wm, glowMatNear, 0, cam, 0, Mpb(new Color(c.r, c.g, c.b, 0.9f * k)), false, false);
                return;
            }
            // The far material ignores depth, so occlusion is checked by a linecast against the
            // Default layer; any hit means nothing is drawn.
            int vis = UnityEngine.LayerMask.GetMask("Default");
            if (Physics.Linecast(eye, pos, vis, QueryTriggerInteraction.Ignore)) return;
            var dm = Matrix4x4.TRS(pos, rot, Vector3.one * baseS);
            Graphics.DrawMesh(Disc, Project(cam, dm, pos, baseS), glowMatFar, 0, cam, 0, Mpb(new Color(c.r, c.g, c.b, 0.85f * k)), false, false);
        }

        // disque additif tourne vers la camera
        internal static void DrawWisp(Camera cam, Vector3 pos, float size, Color c)
        {
            if (!Ready || !cam) return;
            Vector3 eye = cam.transform.position;
            var rot = Quaternion.LookRotation(pos - eye);
            Graphics.DrawMesh(Disc, Project(cam, Matrix4x4.TRS(pos, rot, Vector3.one * size), pos, size),
                wispMat, 0, cam, 0, Mpb(c), false, false);
        }

        // grains : un ParticleSystem WorldSpace sans emission propre,
        // alimente par Mote()
        static void MakeMotes()
        {
            // Falls back to the UI shader; with neither, motes stays null and Mote does nothing.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (!shader) return;
            float[] star = HudArt.Star();
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[n * n];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(star[i * 4 + 3]) * 255f));
            tex.SetPixels32(px); tex.Apply(true, true);
            var m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, mainTexture = tex, renderQueue = 3100 };
            var go = new GameObject("CreatureVeilleurPoussiere");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The object stays inactive while the system is set up, then is turned on and played;
            // DontDestroyOnLoad keeps it across scene loads.
            go.SetActive(false);
            motes = go.AddComponent<ParticleSystem>();
            motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = motes.main;
            main.playOnAwake = false; main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            // Grains keep moving even when the system is off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // With emission and shape off, particles come only from Mote, up to 600 alive at once.
            var em = motes.emission; em.enabled = false;
            var shape = motes.shape; shape.enabled = false;
            var col = motes.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to full by 20% of lifetime, drops to 0.6 at 60% and reaches 0 at
            // death.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = m;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            go.SetActive(true);
            motes.Play();
        }

        internal static void Mote(Vector3 pos, Vector3 vel, float size, float life, Color c)
        {
            if (!Ready || !motes) return;
            var p = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size,
                startLifetime = life, startColor = c, applyShapeToPosition = false
            };
            // Each call adds one particle at the given world position, with the shape module
            // ignored.
            motes.Emit(p, 1);
        }

        // clips fabriques
        static AudioClip Clip(string name, float[] d)
        {
            // Mono clip, not streamed, with one sample per array entry.
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }
        /// <summary>
        /// Uniform value in [-1, 1); each clip uses a fixed seed, so the same sound is produced on
        /// every run.
        /// </summary>
        static float Noise(System.Random r) { return (float)r.NextDouble() * 2f - 1f; }

        // craquement : train d'impulsions a frequence ondulante, lisse
        static AudioClip MakeCreak()
        {
            const float Len = 0.9f;
            int n = (int)(Len * Rate);
            var d = new float[n];
            var r = new System.Random(5);
            float phase = 0f, smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Pitch wanders between 50 and 230 Hz as two sines add to the 140 Hz base.
                float hz = 140f + 60f * Mathf.Sin(t * 7f) + 30f * Mathf.Sin(t * 23f);
                phase += hz / Rate;
                // A click fires during the first 6% of each cycle; the one-pole smoothing below,
                // factor 0.35, softens each click and adds random level.
                float pulse = phase % 1f < 0.06f ? 1f : 0f;
                smooth += (pulse * (0.6f + 0.4f * Noise(r)) - smooth) * 0.35f;
                // Half a sine across the clip, so it swells in and fades to silence at 0.9 s.
                float env = Mathf.Sin(Mathf.Clamp01(t / Len) * Mathf.PI);
                d[i] = smooth * env * 0.9f;
            }
            return Clip("CreatureVeilleurCraque", d);
        }

        // trois coups sourds puis une pluie de petits tintements
        static AudioClip MakeKnock()
        {
            const float Len = 1.4f;
            int n = (int)(Len * Rate);
            var d = new float[n];
            var r = new System.Random(9);
            // Three thuds at 0, 0.22 and 0.4 s, each up to 0.25 s long, so their tails overlap and
            // add together.
            foreach (float at in new[] { 0f, 0.22f, 0.4f })
            {
                int start = (int)(at * Rate);
                for (int i = 0; i < Rate / 4 && start + i < n; i++)
                {
                    float t = i / (float)Rate;
                    float tone = Mathf.Sin(t * 2f * Mathf.PI * 210f) * Mathf.Exp(-t * 38f)
                        + 0.5f * Mathf.Sin(t * 2f * Mathf.PI * 520f) * Mathf.Exp(-t * 60f);
                    float hit = Noise(r) * Mathf.Exp(-t * 300f);
                    d[start + i] += tone * 0.8f + hit * 0.6f;
                }
            }
            for (int j = 0; j < 9; j++)
            {
                // Nine tinkles start near 0.6 + 0.07j s with up to 40 ms jitter; the latest lands
                // around 1.2 s, inside the 1.4 s clip.
                int start = (int)((0.6f + j * 0.07f + (float)r.NextDouble() * 0.04f) * Rate);
                float hz = 1400f + (float)r.NextDouble() * 900f;
                for (int i = 0; i < Rate / 20 && start + i < n; i++)
                {
                    float t = i / (float)Rate;
                    d[start + i] += Mathf.Sin(t * 2f * Mathf.PI * hz) * Mathf.Exp(-t * 120f) * 0.25f;
                }
            }
            return Clip("CreatureVeilleurToc", d);
        }

        // dislocation : 22 chocs de plus en plus espaces et faibles
        static AudioClip MakeClatter()
        {
            const float Len = 1.6f;
            int n = (int)(Len * Rate);
            var d = new float[n];
            var r = new System.Random(13);
            for (int j = 0; j < 22; j++)
            {
                // Raising a uniform value to the 1.6 power packs hits near the start, and amp
                // falls from 0.5 at 0 s to about 0.07 at 1.2 s.
                float at = (float)Math.Pow(r.NextDouble(), 1.6) * 1.2f;
                int start = (int)(at * Rate);
                float hz = 300f + (float)r.NextDouble() * 900f;
                float amp = 0.5f * (1f - at / 1.4f);
                // 5292 samples is 0.12 s per hit, cut off at the end of the clip.
                for (int i = 0; i < 5292 && start + i < n; i++)
                {
                    float t = i / (float)Rate;
                    d[start + i] += (Mathf.Sin(t * 2f * Mathf.PI * hz) * Mathf.Exp(-t * 45f)
                        + Noise(r) * Mathf.Exp(-t * 200f) * 0.5f) * amp;
                }
            }
            return Clip("CreatureVeilleurDislocation", d);
        }

        // gorgee : glissando descendant, bruit grave filtre, deux bouffees
        static AudioClip MakeGulp()
        {
            const float Len = 1.3f;
            int n = (int)(Len * Rate);
            var d = new float[n];
            var r = new System.Random(21);
            float phase = 0f, rumble = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Pitch slides from 180 to 55 Hz over the first 0.5 s and then holds.
                float hz = Mathf.Lerp(180f, 55f, Mathf.Clamp01(t / 0.5f));
                phase += hz / Rate;
                float tone = Mathf.Sin(phase * 2f * Mathf.PI);
                // A slow one-pole filter with factor 0.04 turns the noise into a low rumble.
                rumble += (Noise(r) - rumble) * 0.04f;
                // Two bell curves peaking at 0.25 s and 0.75 s give the two gulps, the second at
                // 0.6 of the first.
                float env = Mathf.Exp(-Mathf.Pow((t - 0.25f) / 0.18f, 2f))
                    + 0.6f * Mathf.Exp(-Mathf.Pow((t - 0.75f) / 0.1f, 2f));
                // The hiss ramps in over 50 ms and then decays.
                float hiss = Noise(r) * Mathf.Exp(-t * 6f) * 0.25f * Mathf.Clamp01(t / 0.05f);
                d[i] = (tone * 0.7f + rumble * 3f) * env * 0.8f + hiss;
            }
            return Clip("CreatureVeilleurGorgee", d);
        }

        // carillon : quatre notes decalees de 0.12 s, leger vibrato
        static AudioClip MakeChime()
        {
            const float Len = 1.8f;
            int n = (int)(Len * Rate);
            var d = new float[n];
            float[] notes = { 880f, 1318.5f, 1760f, 2217f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float sum = 0f;
                for (int j = 0; j < notes.Length; j++)
                {
                    float delay = j * 0.12f;
                    if (t < delay) continue;
                    float u = t - delay;
                    // Each note wobbles by 0.3% of its pitch and decays at 2.6 per second from its
                    // own start.
                    sum += Mathf.Sin(u * 2f * Mathf.PI * notes[j] * (1f + 0.003f * Mathf.Sin(u * 30f)))
                        * Mathf.Exp(-u * 2.6f) * 0.22f;
                }
                d[i] = sum;
            }
            return Clip("CreatureVeilleurCarillon", d);
        }

        /// <summary>
        /// Returns null when the model isn't ready, so callers must handle a missing puppet.
        /// </summary>
        internal static PuppetVis Create()
        {
            if (!Ready) return null;
            var v = new PuppetVis();
            v.Root = new GameObject("CreatureVeilleur");
            v.B = new Transform[17];
            // Each puppet gets its own clone of wood with higher gloss, so its eye emission can
            // change without touching other puppets.
            v.EyeMat = new Material(wood) { hideFlags = HideFlags.HideAndDontSave };
            v.EyeMat.SetFloat("_Glossiness", 0.96f);
            var mats = new[] { wood, brass, v.EyeMat };
            for (int i = 0; i < 17; i++)
            {
                var go = new GameObject(PuppetArt.BoneName[i]);
                int p = PuppetArt.Parent[i];
                // A parent bone must come before its child in PuppetArt.Parent, since B[p] has to
                // exist already; entries with no parent hang from Root.
                go.transform.SetParent(p < 0 ? v.Root.transform : v.B[p], false);
                go.transform.localPosition = U(PuppetArt.Local[i]);
                go.AddComponent<MeshFilter>().sharedMesh = parts[i];
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = ShadowCastingMode.On;
                v.B[i] = go.transform;
            }
            // vraie source de lumiere, portee par la tete devant les yeux
            var go2 = new GameObject("YeuxLumiere");
            go2.transform.SetParent(v.B[3], false);
            // The light is centered on x, at the left eye's height and 6 cm in front of it, on
            // bone 3.
            go2.transform.localPosition = new Vector3(0f, PuppetArt.EyeL.y, PuppetArt.EyeL.z + 0.06f);
            v.EyeLight = go2.AddComponent<Light>();
            v.EyeLight.type = LightType.Point;
            v.EyeLight.color = Spirit;
            v.EyeLight.range = 3.2f;
            // Starts off with zero intensity before the eye level is set and the seated pose is
            // applied.
            v.EyeLight.intensity = 0f;
            v.EyeLight.shadows = LightShadows.None;
            v.EyeLight.enabled = false;
            v.Eyes(0f);
            v.Apply(PuppetArt.Sit());
            return v;
        }
    }
}
