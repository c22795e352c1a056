using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // FEU VIVANT — des flammes animées, posées à un endroit fixe ou accrochées à un objet qui bouge.
    // Aucun préfab importé : chaque langue est un mesh croisé (une forme de flamme qui pompe et
    // vacille), la lueur est une vraie Light. Les braises, la fumée, les gouttes et les ondes sont des
    // particules dessinées à la main (aucun préfab), partagées par toutes les flammes du monde.
    // Le son : un grésillement synthétisé en boucle (PCM pur) dont le volume suit l'intensité de la
    // flamme, passant par le Mixer de jeu et ramené sur le réglage de volume du client.
    internal static class HolyFire
    {
        /// <summary>
        /// Keyed by source mesh. An entry whose white copy was destroyed is rebuilt on the next
        /// call.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> whiteMeshes = new Dictionary<Mesh, Mesh>();
        // version blanche d'un mesh : vertex colors blanches, pour que la couleur du material passe
        // telle quelle, sans toucher au mesh d'origine
        internal static Mesh White(Mesh src)
        {
            // A null or destroyed mesh is returned as it is, not whitened.
            if (!src) return src;
            if (whiteMeshes.TryGetValue(src, out var m) && m) return m;
            m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + "Blanc";
            m.hideFlags = HideFlags.DontSave;
            var cs = new Color[m.vertexCount];
            for (int i = 0; i < cs.Length; i++) cs[i] = Color.white;
            m.colors = cs;
            whiteMeshes[src] = m;
            return m;
        }
        // rend une hiérarchie monochrome : chaque mesh devient sa version blanche
        internal static void Whiten(GameObject go)
        {
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                if (mf && mf.sharedMesh) mf.sharedMesh = White(mf.sharedMesh);
        }

        internal sealed class Tongue
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 Off;
            public float Phase;
            public float Rate;
            public float Size;
            public float Seed;
            public float Yaw;
        }
        internal sealed class Fire
        {
            internal Light L;
            internal AudioSource Snd;
            internal float EmberAcc;
            internal float SmokeAcc;
            internal float Seed;
            public Transform Anchor;
            public Vector3 Local;
            /// <summary>
            /// Follows the anchor while it exists. Otherwise, or if it is destroyed, the fixed Pos
            /// is used.
            /// </summary>
            internal Vector3 Base => Anchor ? Anchor.TransformPoint(Local) : Pos;
            public Vector3 Pos;
            public float Radius;
            public float Height;
            public float Smoke = 1f;
            public float Embers = 1f;
            public float Volume = 0.6f;
            public float Power;
            public float Cur;
            public bool Dead;
            public bool Dying;
            public bool Anchored;
            public void Stop() => Dying = true;
            internal readonly List<Tongue> Tongues = new List<Tongue>();
        }
        static readonly List<Fire> fires = new List<Fire>();

        // ---------- matériaux ----------
        static Shader colored;
        static Material addMat, alphaMat;
        internal static Material NewMat(bool additive, int queue)
        {
            if (!colored) colored = Shader.Find("Hidden/Internal-Colored");
            // Without the shader NewMat returns null. Ignite then makes no tongues, and Spawn and
            // Rings make nothing.
            if (!colored) return null;
            var mat = new Material(colored) { hideFlags = HideFlags.HideAndDontSave, renderQueue = queue };
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)(additive
                ? UnityEngine.Rendering.BlendMode.One
                : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            // No culling, because each flame sheet and ring is seen from both sides. No depth
            // write, so overlapping transparent parts do not hide one another.
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            mat.SetColor("_Color", Color.white);
            return mat;
        }
        static Material Add()
        {
            // Queue 3120 draws additive flames and sparks after the alpha-blended smoke at 3110.
            if (!addMat) addMat = NewMat(true, 3120);
            return addMat;
        }
        static Material Alpha()
        {
            if (!alphaMat) alphaMat = NewMat(false, 3110);
            return alphaMat;
        }
        /// <summary>
        /// One block is shared by every renderer. Each use sets _Color just before
        /// SetPropertyBlock.
        /// </summary>
        static MaterialPropertyBlock Mpb() => mpb ?? (mpb = new MaterialPropertyBlock());
        static MaterialPropertyBlock mpb;

        // ---------- mesh d'une langue ----------
        // trois nappes croisées à 60°, chaque nappe large en bas qui se resserre puis pointe. Sommets en
        // coordonnées locales avec le foyer en (0,0,0) et la flamme qui monte en +Y de 0 à 1 ; la couleur
        // du sommet porte la teinte selon la hauteur, les bords de chaque nappe presque transparents.
        static Mesh flameMesh;
        /// <summary>
        /// Each sheet has 11 rows of 3 vertices. The three sheets make 99 vertices and 120
        /// triangles.
        /// </summary>
        const int Segs = 10;
        static Mesh FlameMesh()
        {
            if (flameMesh) return flameMesh;
            var v = new List<Vector3>();
            var c = new List<Color>();
            var tri = new List<int>();
            for (int p = 0; p < 3; p++)
            {
                // Sheets at 0, 60 and 120 degrees. Being drawn two-sided, they look alike from
                // every side.
                var rot = Quaternion.Euler(0f, p * 60f, 0f);
                int start = v.Count;
                for (int j = 0; j <= Segs; j++)
                {
                    float y = j / (float)Segs;
                    // profil : largeur max dans le bas, fondant vers la pointe
                    float half = 0.5f * Mathf.Sin(Mathf.PI * Mathf.Pow(y, 0.62f)) * (1f - 0.25f * y);
                    var col = FlameCol(y);
                    var colSide = col; colSide.a *= 0.08f;
                    v.Add(rot * new Vector3(-half, y, 0));
                    c.Add(colSide);
                    v.Add(rot * new Vector3(0f, y, 0));
                    c.Add(col);
                    v.Add(rot * new Vector3(half, y, 0));
                    c.Add(colSide);
                }
                for (int j = 0; j < Segs; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        // Row j holds left, centre and right at start+j*3. k 0 fills the left half
                        // and k 1 the right half, each with two triangles to row j+1.
                        int a = start + j * 3 + k;
                        int b = a + 1, cc = a + 3, d = cc + 1;
                        tri.Add(a); tri.Add(cc); tri.Add(b);
                        tri.Add(b); tri.Add(cc); tri.Add(d);
                    }
            }
            flameMesh = new Mesh { name = "CreatureFlamme", hideFlags = HideFlags.DontSave };
            flameMesh.SetVertices(v);
            flameMesh.SetColors(c);
            flameMesh.SetTriangles(tri, 0);
            flameMesh.RecalculateBounds();
            return flameMesh;
        }
        // couleur de la flamme selon la position dans la hauteur : jaune-blanc à la base, jaune franc
        // dans le milieu, orangé puis rouge éteint vers la pointe, qui s'efface enfin
        static Color FlameCol(float y)
        {
            var white = new Color(1f, 0.92f, 0.62f, 0.55f);
            var yellow = new Color(1f, 0.72f, 0.25f, 0.95f);
            var orange = new Color(1f, 0.42f, 0.08f, 0.7f);
            var ember = new Color(0.85f, 0.18f, 0.04f, 0.3f);
            var gone = new Color(0.5f, 0.08f, 0.02f, 0f);
            // The bands are 0 to 0.15, 0.15 to 0.45, 0.45 to 0.75 and 0.75 to 1. Alpha reaches 0
            // exactly at the tip.
            if (y < 0.15f) return Color.Lerp(white, yellow, y / 0.15f);
            if (y < 0.45f) return Color.Lerp(yellow, orange, (y - 0.15f) / 0.30f);
            if (y < 0.75f) return Color.Lerp(orange, ember, (y - 0.45f) / 0.30f);
            return Color.Lerp(ember, gone, (y - 0.75f) / 0.25f);
        }

        // anneau d'onde à plat : 32 segments, trois cercles concentriques, seul celui du milieu opaque
        static Mesh ringMesh;
        static Mesh RingMesh()
        {
            if (ringMesh) return ringMesh;
            const int seg = 32;
            float[] r = { 0.86f, 0.94f, 1f };        // rayon de chacun des trois cercles concentriques
            float[] a = { 0f, 1f, 0f };              // alpha : seul le cercle du milieu est visible
            var v = new List<Vector3>();
            var c = new List<Color>();
            // The first column is repeated at 2π, so the ring closes without wrapping its indices.
            for (int j = 0; j <= seg; j++)
            {
                float th = j / (float)seg * Mathf.PI * 2f;
                for (int k = 0; k < 3; k++)
                {
                    v.Add(new Vector3(Mathf.Cos(th) * r[k], 0, Mathf.Sin(th) * r[k]));
                    c.Add(new Color(1f, 1f, 1f, a[k]));
                }
            }
            var tri = new List<int>();
            for (int j = 0; j < seg; j++)
                for (int k = 0; k < 2; k++)
                {
                    int o = j * 3 + k;
                    int o1 = o + 1, o3 = o + 3, o31 = o3 + 1;
                    tri.Add(o); tri.Add(o3); tri.Add(o1);
                    tri.Add(o1); tri.Add(o3); tri.Add(o31);
                }
            ringMesh = new Mesh { name = "CreatureRide", hideFlags = HideFlags.DontSave };
            ringMesh.SetVertices(v);
            ringMesh.SetColors(c);
            ringMesh.SetTriangles(tri, 0);
            ringMesh.RecalculateBounds();
            return ringMesh;
        }

        // ---------- allumer une flamme ----------
        // tongues : nombre de langues
        // power : l'intensité visée ; le feu s'y met à mesure, il ne saute pas
        // le lieu : ancre (suit un objet qui bouge) ou position fixe
        internal static Fire Ignite(Transform anchor, Vector3 local, Vector3 pos,
            float radius, float height, int tongues, float power, bool light = true, float volume = 0.6f)
        {
            var f = new Fire
            {
                Anchored = anchor != null, Anchor = anchor, Local = local,
                Pos = pos, Radius = radius, Height = height, Power = power,
                Seed = UnityEngine.Random.Range(0f, 100f),
                Volume = volume
            };
            // If setup throws, the fire is still listed and returned with whatever was built.
            // KillFire later removes those parts.
            try
            {
                var flame = Add();
                for (int i = 0; i < tongues && flame; i++)
                {
                    // la première langue au centre du foyer, les autres au hasard dans le rayon
                    var go = new GameObject("CreatureFlamme");
                    var mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = FlameMesh();
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = flame;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    var tg = new Tongue
                    {
                        T = go.transform, R = mr,
                        Phase = UnityEngine.Random.value,
                        Rate = UnityEngine.Random.Range(1.2f, 2.1f),
                        Seed = UnityEngine.Random.Range(0f, 100f),
                        Yaw = UnityEngine.Random.Range(0f, 360f)
                    };
                    // Respawn places the tongue and sets its size, rate and yaw. The first tongue
                    // goes at the centre.
                    Respawn(f, tg, i == 0);
                    f.Tongues.Add(tg);
                }
                if (light)
                {
                    var lg = new GameObject("CreatureFeuLumiere");
                    f.L = lg.AddComponent<Light>();
                    // orange chaud : un feu
                    f.L.type = LightType.Point;
                    f.L.color = new Color(1f, 0.55f, 0.22f);
                    f.L.shadows = LightShadows.None;
                    // Example: radius 0.2 and height 0.5 give a range of 4.3.
                    f.L.range = 2.5f + radius * 4f + height * 2f;
                    f.L.intensity = 0f; // c'est l'Update qui règle l'intensité selon la flamme
                }
                // A volume of 0 or less creates no sound source. The hearing distance is 10 +
                // 6*height.
                if (volume > 0f) f.Snd = Loop(Crackle(), f.Base, volume, 10f + height * 6f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Feu] impossible (" + e.Message + ")"); }
            fires.Add(f);
            return f;
        }
        // nouvelle naissance : position et taille dans le foyer — au centre si demandé, sinon
        // partout où le hasard veut dans le rayon
        static void Respawn(Fire f, Tongue t, bool center)
        {
            var o = center ? Vector2.zero : UnityEngine.Random.insideUnitCircle * f.Radius;
            t.Off = new Vector3(o.x, 0f, o.y);
            // plus loin du centre, plus petite la langue
            float edge = f.Radius > 0.001f ? o.magnitude / f.Radius : 0f;
            t.Size = UnityEngine.Random.Range(0.75f, 1.15f) * (1f - edge * 0.45f);
            t.Rate = UnityEngine.Random.Range(1.1f, 2.2f);
            t.Yaw = UnityEngine.Random.Range(0f, 360f);
        }

        /// <summary>
        /// Intensity moves 1.6 per second up and 0.9 per second down. Going from 0 to power 1 takes
        /// 0.625 s, and fading out from 1 takes about 1.1 s.
        /// </summary>
        const float RiseRate = 1.6f;
        const float FallRate = 0.9f;

        static void UpdateFires(float dt)
        {
            float now = Time.time;
            var prop = Mpb();
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int n = fires.Count - 1; n >= 0; n--)
            {
                var f = fires[n];
                // An anchored fire whose anchor is destroyed is removed at once, with no fade.
                // Anchored is kept apart from Anchor so this case differs from a fire that was
                // never anchored.
                bool lost = f.Dead || (f.Anchored && !f.Anchor);
                if (lost) { KillFire(f); fires.RemoveAt(n); continue; }

                // l'intensité rejoint sa cible à mesure ; à l'arrêt elle descend à zéro, puis le feu s'éteint
                {
                    float target = f.Dying ? 0f : f.Power;
                    f.Cur = Mathf.MoveTowards(f.Cur, target,
                        dt * (target > f.Cur ? RiseRate : FallRate));
                    // The fire is removed only once a dying fire's intensity has fallen to about
                    // zero. Stop() alone never removes it.
                    if (f.Dying && f.Cur <= 0.001f) { KillFire(f); fires.RemoveAt(n); continue; }
                }
                var cur = f.Base;
                // Wind stays between 0.82 and 1.0, so the glow dips but never goes dark.
                float wind = 0.82f + 0.18f * Mathf.PerlinNoise(f.Seed, now * 7f);
                foreach (var t in f.Tongues)
                {
                    if (!t.T) continue;
                    t.Phase += dt * t.Rate;
                    // Phase runs from 0 to 1 once per tongue cycle. At Rate 1.1 to 2.2 a tongue
                    // lives 0.45 to 0.9 s. Subtracting 1 keeps any overshoot from a long frame.
                    if (t.Phase >= 1f)
                    {
                        t.Phase -= 1f;
                        Respawn(f, t, false); // nouvelle langue : ailleurs dans le foyer, taille nouvelle
                    }
                    // pulsation de vie (perlin par langue) + flamme qui s'élève et grossit puis se retire
                    float pulse = Mathf.Pow(Mathf.Sin(t.Phase * Mathf.PI), 0.55f); // monte vite, s'éteint lentement
                    float breathe = Mathf.PerlinNoise(t.Seed, now * 3.1f);
                    // Sqrt(Cur) shrinks a weak fire gently: at Cur 0.25 tongues are half size.
                    // Example: Height 1, Size 1, breathe 0.5, pulse 1, Cur 1 gives 0.925.
                    float hh = f.Height * t.Size * (0.65f + 0.55f * breathe) * (0.35f + 0.65f * pulse) * Mathf.Sqrt(f.Cur);
                    // la base garde presque la même largeur dans le temps
                    float ww = f.Height * 0.42f * t.Size * (0.8f + 0.3f * Mathf.PerlinNoise(t.Seed + 7f, now * 4f))
                               * Mathf.Sqrt(f.Cur);
                    // la langue monte un peu au fil de sa phase
                    t.T.position = cur + t.Off * Mathf.Lerp(0.6f, 1f, f.Cur) + Vector3.up * (t.Phase * hh * 0.12f);
                    // vacillement : légère inclinaison sur deux axes
                    float ox = (Mathf.PerlinNoise(t.Seed + 3f, now * 2.3f) - 0.5f) * 26f;
                    float oz = (Mathf.PerlinNoise(t.Seed + 5f, now * 2.1f) - 0.5f) * 26f;
                    // Tilt stays within plus or minus 13 degrees on each axis. The yaw also turns
                    // 20 degrees a second, so the crossed sheets never show a fixed edge.
                    t.T.rotation = Quaternion.Euler(ox, t.Yaw + now * 20f, oz);
                    // The floor of 0.001 keeps the scale from reaching zero when Cur is 0.
                    t.T.localScale = new Vector3(Mathf.Max(0.001f, ww), Mathf.Max(0.001f, hh), Mathf.Max(0.001f, ww));
                    // Tongues are fully opaque once Cur reaches about 0.83, then scaled by 0.75 to
                    // 1 with the pulse.
                    prop.SetColor("_Color", new Color(1f, 1f, 1f, Mathf.Clamp01(f.Cur * 1.2f) * (0.75f + 0.25f * pulse)));
                    t.R.SetPropertyBlock(prop);
                }
                // la lueur suit le foyer et danse avec le vent
                if (f.L)
                {
                    f.L.transform.position = cur + Vector3.up * f.Height * 0.45f;
                    // Example: Cur 1 and Height 0.5 give intensity 1.8 times the wind.
                    f.L.intensity = f.Cur * (1.1f + f.Height * 1.4f) * wind;
                }
                if (f.Snd)
                {
                    f.Snd.transform.position = cur;
                    // The sound reaches its full level once Cur is about 0.77. The level is the
                    // fire's Volume times the client volume.
                    f.Snd.volume = Mathf.Clamp01(f.Volume * Master() * Mathf.Clamp01(f.Cur * 1.3f));
                }
                // braises + fumée, au prorata de l'intensité
                f.EmberAcc += dt * f.Cur * f.Embers * (6f + f.Height * 10f);
                // The accumulators carry fractional particles from frame to frame. A long frame
                // may spawn several at once. Example: Cur 1, Embers 1, Height 0.5 gives 11 embers
                // a second.
                while (f.EmberAcc >= 1f)
                {
                    f.EmberAcc -= 1f;
                    var e = UnityEngine.Random.insideUnitCircle * f.Radius;
                    Spark(cur + new Vector3(e.x, f.Height * UnityEngine.Random.Range(0.1f, 0.5f), e.y),
                        new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.7f, 1.6f), UnityEngine.Random.Range(-0.3f, 0.3f)),
                        UnityEngine.Random.Range(0.7f, 1.5f), UnityEngine.Random.Range(0.008f, 0.02f),
                        new Color(1f, UnityEngine.Random.Range(0.4f, 0.7f), 0.12f));
                }
                // Same scheme for smoke. Example: Cur 1, Smoke 1, Height 0.5 gives 3 puffs a
                // second.
                f.SmokeAcc += dt * f.Cur * f.Smoke * (1.5f + f.Height * 3f);
                while (f.SmokeAcc >= 1f)
                {
                    f.SmokeAcc -= 1f;
                    var p = UnityEngine.Random.insideUnitCircle * f.Radius * 0.6f;
                    Puff(cur + new Vector3(p.x, f.Height * UnityEngine.Random.Range(0.6f, 0.9f), p.y),
                        new Vector3(UnityEngine.Random.Range(-0.08f, 0.08f), UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.Range(-0.08f, 0.08f)),
                        UnityEngine.Random.Range(1.6f, 2.6f), f.Height * UnityEngine.Random.Range(0.25f, 0.4f),
                        new Color(0.32f, 0.3f, 0.29f, 0.07f));
                }
            }
        }

        /// <summary>
        /// KillFire only destroys the objects and sets Dead. Removing the fire from the list is
        /// left to the caller.
        /// </summary>
        static void KillFire(Fire f)
        {
            foreach (var t in f.Tongues) if (t.T) UnityEngine.Object.Destroy(t.T.gameObject);
            f.Tongues.Clear();
            if (f.L) UnityEngine.Object.Destroy(f.L.gameObject);
            if (f.Snd) UnityEngine.Object.Destroy(f.Snd.gameObject);
            f.Dead = true;
        }

        // ---------- particules ----------
        sealed class Bit
        {
            public Transform T;
            public Renderer R;
            public Vector3 V;
            public float Age;
            public float Life;
            public float S;
            public float Grow;
            public float Grav;
            public float Drag;
            public Color C;
            public bool Flick;
        }
        static readonly List<Bit> bits = new List<Bit>();

        static void Spawn(Vector3 at, Vector3 v, float life, float size, Color c, bool additive,
            float grav, float grow, float drag, bool flick)
        {
            var mat = additive ? Add() : Alpha();
            // Once more than 260 particles are alive, new ones are dropped without a message.
            if (!mat || bits.Count > 260) return;
            var go = new GameObject("CreatureParticule");
            var mf = go.AddComponent<MeshFilter>();
            // The mesh is whitened so the particle's colour comes only from _Color in the property
            // block.
            mf.sharedMesh = White(DollVisual.Mesh(1));
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.transform.position = at;
            go.transform.localScale = Vector3.one * size;
            bits.Add(new Bit
            {
                T = go.transform, R = mr, V = v, Life = life, S = size, C = c,
                Grav = grav, Grow = grow, Drag = drag, Flick = flick
            });
        }
        /// <summary>
        /// A negative Grav lifts the particle, because Grav is applied downward. Sparks rise and
        /// drops fall at 9.81.
        /// </summary>
        internal static void Spark(Vector3 at, Vector3 v, float life, float size, Color c)
            => Spawn(at, v, life, size, c, true, -0.2f, 0f, 1.2f, true);
        internal static void Puff(Vector3 at, Vector3 v, float life, float size, Color c)
            => Spawn(at, v, life, size, c, false, -0.05f, 2.2f, 0.6f, false);
        internal static void Drop(Vector3 at, Vector3 v, float life, float size, Color c)
            => Spawn(at, v, life, size, c, true, 9.81f, 0f, 0.2f, false);

        // bulle d'air qui crève à la surface
        internal static void Bubble(Vector3 at, float size)
            => Spawn(at, new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f), UnityEngine.Random.Range(0.05f, 0.18f), UnityEngine.Random.Range(-0.05f, 0.05f)),
                UnityEngine.Random.Range(0.18f, 0.4f), size, new Color(0.9f, 0.97f, 1f, 0.8f), true, 0f, 1.2f, 2f, false);
        // dernier bouillonnement à la surface : bulles montantes autour du point, puis des anneaux d'ondes
        internal static void LastBubbles(Vector3 water, Vector3 at)
        {
            for (int i = 0; i < 18; i++)
            {
                var o = new Vector3(UnityEngine.Random.Range(-0.06f, 0.06f), 0, UnityEngine.Random.Range(-0.06f, 0.06f));
                // Bubbles always start at the water's height. Later bubbles in the loop rise a
                // little faster.
                Spawn(new Vector3(at.x, water.y + 0.01f, at.z) + o, new Vector3(0, UnityEngine.Random.Range(0.05f, 0.4f) + i * 0.01f, 0),
                    UnityEngine.Random.Range(0.3f, 0.9f), UnityEngine.Random.Range(0.01f, 0.03f),
                    new Color(0.9f, 0.97f, 1f, 0.85f), true, 0f, 1.5f, 1.5f, false);
            }
            Rings(water, at, 0.4f, 2);
        }

        // scintillement d'eau
        internal static void Glint(Vector3 at, Vector3 v, float life, float size, Color c)
            => Spawn(at, v, life, size, c, true, -0.15f, 0f, 1.5f, true);

        static void UpdateBits(float dt)
        {
            if (bits.Count == 0) return;
            var prop = Mpb();
            for (int n = bits.Count - 1; n >= 0; n--)
            {
                var b = bits[n];
                b.Age += dt;
                if (!b.T || b.Age >= b.Life)
                {
                    if (b.T) UnityEngine.Object.Destroy(b.T.gameObject);
                    bits.RemoveAt(n);
                    continue;
                }
                float u = b.Age / b.Life;
                // dérive : freinage doux + portance (braises/fumée) ou gravité + chute (gouttes)
                b.V *= 1f - b.Drag * dt;
                b.V += Vector3.down * b.Grav * dt;
                // The particle's list index seeds the drift noise and the flicker phase. When
                // earlier particles are removed, the index and so the pattern shift.
                b.V += new Vector3(Mathf.PerlinNoise(n * 0.7f, Time.time * 1.7f) - 0.5f, 0,
                    Mathf.PerlinNoise(Time.time * 1.9f, n * 0.3f) - 0.5f) * (dt * 0.8f);
                b.T.position += b.V * dt;
                // Particles with Grow at 0 shrink to nothing as 1-u². Growing ones reach
                // S*(1+Grow): a Puff ends at 3.2 times its size.
                float s = b.Grow > 0f ? b.S * (1f + b.Grow * u) : b.S * (1f - u * u);
                b.T.localScale = Vector3.one * s;
                // Growing particles fade in over the first sixth of their life, then fade out
                // linearly.
                float alpha = b.C.a * (b.Grow > 0f ? Mathf.Clamp01(u * 6f) * (1f - u) : (1f - u));
                // The flicker swings between 0.4 and 1.0 at about 5.9 Hz.
                if (b.Flick) alpha *= 0.7f + 0.3f * Mathf.Sin(b.Age * 37f + n);
                prop.SetColor("_Color", new Color(b.C.r, b.C.g, b.C.b, alpha));
                b.R.SetPropertyBlock(prop);
            }
        }

        // ---------- ondes sur l'eau ----------
        sealed class Ripple
        {
            public Transform T;
            public Renderer R;
            public float Age;
            public float Life;
            public float Max; // rayon final, mètres
        }
        static readonly List<Ripple> ripples = new List<Ripple>();

        // n cercles concentriques à plat sur l'eau, décalés de 0,22 s chacun
        internal static void Rings(Vector3 waterCenter, Vector3 at, float maxR, int n)
        {
            var mat = Add();
            if (!mat) return;
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("CreatureRide");
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = RingMesh();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // The ring sits 4 mm above the water's height. It takes its height from
                // waterCenter, not from at.
                go.transform.position = new Vector3(at.x, waterCenter.y + 0.004f, at.z);
                go.transform.localScale = Vector3.one * 0.01f;
                ripples.Add(new Ripple
                {
                    T = go.transform, R = mr, Age = -i * 0.22f, Life = 1.1f + i * 0.2f,
                    Max = maxR * (1f - i * 0.15f)
                });
            }
        }

        static void UpdateRipples(float dt)
        {
            var prop = Mpb();
            for (int n = ripples.Count - 1; n >= 0; n--)
            {
                var r = ripples[n];
                r.Age += dt;
                if (!r.T || r.Age >= r.Life) { if (r.T) UnityEngine.Object.Destroy(r.T.gameObject); ripples.RemoveAt(n); continue; }
                // While Age is negative, u clamps to 0, so the ring stays at scale 0.01 with alpha
                // 0. The radius grows as sqrt(u): half size at a quarter of its life.
                float u = Mathf.Clamp01(r.Age / r.Life);
                r.T.localScale = Vector3.one * Mathf.Max(0.01f, r.Max * Mathf.Sqrt(u));
                prop.SetColor("_Color", new Color(0.75f, 0.9f, 1f, r.Age < 0 ? 0f : 0.55f * (1f - u)));
                r.R.SetPropertyBlock(prop);
            }
        }

        // l'éclaboussure du bénitier : des gouttes bleutées rapides, des reflets, un anneau d'ondes,
        // un plouf synthétisé
        internal static void Splash(Vector3 waterCenter, Vector3 at, float basinR)
        {
            try
            {
                var p = new Vector3(at.x, waterCenter.y + 0.02f, at.z);
                for (int i = 0; i < 26; i++)
                {
                    var o = UnityEngine.Random.insideUnitCircle * 0.12f;
                    Drop(p + new Vector3(o.x, 0, o.y),
                        new Vector3(o.x * 9f + UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(1.4f, 3f), o.y * 9f + UnityEngine.Random.Range(-0.5f, 0.5f)),
                        UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(0.012f, 0.028f),
                        new Color(0.75f, 0.9f, 1f, 0.85f));
                }
                for (int i = 0; i < 10; i++)
                    Glint(p + UnityEngine.Random.insideUnitSphere * 0.15f, Vector3.up * UnityEngine.Random.Range(0.2f, 0.6f),
                        UnityEngine.Random.Range(0.8f, 1.4f), UnityEngine.Random.Range(0.01f, 0.02f), new Color(0.7f, 0.88f, 1f, 1f));
                Rings(waterCenter, p, basinR * 0.95f, 3);
                Play(SplashClip(), p, 0.8f, 14f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Benitier] eclaboussure impossible (" + e.Message + ")"); }
        }

        // une gerbe d'étincelles et un souffle synthétisé
        internal static void Whoosh(Vector3 at, float size)
        {
            try
            {
                for (int i = 0; i < 28; i++)
                    Spark(at + UnityEngine.Random.insideUnitSphere * 0.15f * size,
                        UnityEngine.Random.insideUnitSphere * 1.6f * size + Vector3.up * 1.4f,
                        UnityEngine.Random.Range(0.5f, 1.1f), UnityEngine.Random.Range(0.01f, 0.025f),
                        new Color(1f, UnityEngine.Random.Range(0.45f, 0.8f), 0.15f));
                Play(WhooshClip(), at, 0.85f, 18f);
            }
            catch { }
        }

        internal static void LogCrackle(Vector3 at)
        {
            try { Play(LogCrackleClip(), at, 0.7f, 12f); } catch { }
        }

        // fumée qui s'élève à l'extinction
        internal static void SmokeOut(Vector3 at, float size)
        {
            for (int i = 0; i < 9; i++)
                Puff(at + UnityEngine.Random.insideUnitSphere * 0.12f,
                    new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(0.4f, 0.8f), UnityEngine.Random.Range(-0.15f, 0.15f)),
                    UnityEngine.Random.Range(1.5f, 2.6f), size * UnityEngine.Random.Range(0.2f, 0.32f),
                    new Color(0.4f, 0.39f, 0.38f, 0.1f));
        }

        // ---------- cycle, appelé à chaque image ----------
        internal static void Update(float dt)
        {
            if (fires.Count == 0 && bits.Count == 0 && ripples.Count == 0) return;
            // An exception stops the remaining updates for this frame only. They run again on the
            // next frame.
            try { UpdateFires(dt); UpdateBits(dt); UpdateRipples(dt); }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Feu] " + e.Message); }
        }

        internal static void Clear()
        {
            foreach (var f in fires) KillFire(f);
            fires.Clear();
            foreach (var b in bits) if (b.T) UnityEngine.Object.Destroy(b.T.gameObject);
            bits.Clear();
            foreach (var r in ripples) if (r.T) UnityEngine.Object.Destroy(r.T.gameObject);
            ripples.Clear();
        }

        // volume réel d'un foyer : le réglage de volume du client, 0.8 par défaut
        internal static float Master()
            => Cfg.SourisVolume != null ? Cfg.SourisVolume.Value : 0.8f;

        // ---------- sons ----------
        static AudioSource Source(AudioClip clip, Vector3 at, float vol, float maxD)
        {
            var go = new GameObject("CreatureSonFeu");
            go.transform.position = at;
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            // Fully 3D with linear rolloff, so the sound is silent beyond maxD. Doppler is off, so
            // moving anchors do not bend the pitch.
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 1.2f;
            a.maxDistance = maxD;
            a.dopplerLevel = 0f;
            a.volume = Mathf.Clamp01(vol * Master());
            a.outputAudioMixerGroup = GeneratorModel.Mixer();
            return a;
        }
        internal static void Play(AudioClip clip, Vector3 at, float vol, float maxD)
        {
            // When the client volume is 0, no AudioSource is created at all.
            if (!clip || Master() <= 0f) return;
            var a = Source(clip, at, vol, maxD);
            a.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            a.Play();
            // The lifetime is divided by pitch because a higher pitch plays faster. Example: a 1.1
            // s clip at pitch 1.06 lasts about 1.04 s, plus a 0.2 s margin.
            UnityEngine.Object.Destroy(a.gameObject, clip.length / a.pitch + 0.2f);
        }
        static AudioSource Loop(AudioClip clip, Vector3 at, float vol, float maxD)
        {
            if (!clip) return null;
            var a = Source(clip, at, vol, maxD);
            a.loop = true;
            // Loop sets volume to 0 after Source has scaled it. UpdateFires sets the real level
            // each frame.
            a.volume = 0f; // l'Update monte le curseur avec l'intensité de la flamme
            // Starts at a random point in the first 90 % of the clip. Fires sharing the one
            // crackle clip then do not sound in step.
            a.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            a.Play();
            return a;
        }

        const int Rate = 44100;
        static AudioClip crackle, whoosh, splash, logCrackle; // partagés par tous les feux

        /// <summary>
        /// Scales in place so the loudest sample equals gain. The peak floor avoids dividing by
        /// zero on silence.
        /// </summary>
        static AudioClip Make(string name, float[] d, float gain = 0.9f)
        {
            float peak = 0.0001f;
            foreach (var s in d) peak = Mathf.Max(peak, Mathf.Abs(s));
            for (int i = 0; i < d.Length; i++) d[i] = d[i] / peak * gain;
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        // LE FEU QUI CRÉPITE : un fond continu de flamme (bruit filtré par deux passes douces, enveloppe
        // qui module lentement) et des crépitements brefs, passés au passe-haut, semés au hasard dans la boucle.
        internal static AudioClip Crackle()
        {
            if (crackle) return crackle;
            // A fixed seed gives the same clip every run.
            var rnd = new System.Random(700);
            int total = Rate * 4;
            float[] d = new float[total];
            float lo = 0f, lo2 = 0f;
            // --- fond continu de flamme : bruit filtré par deux passes peu fortes, enveloppe qui module ---
            for (int n = 0; n < total; n++)
            {
                float wn = (float)rnd.NextDouble() * 2f - 1f;
                // These are one-pole low-passes. At 44.1 kHz, coefficients 0.02 and 0.05 cut at
                // roughly 140 and 350 Hz.
                lo += (wn - lo) * 0.02f;          // première passe
                lo2 += (lo - lo2) * 0.05f;        // seconde passe
                float env = (float)n / total;
                // The swell makes exactly 3 cycles over the 4 s, so its value is the same at both
                // ends of the loop. It keeps the bed between 0.6 and 1.0 of its level.
                d[n] = lo2 * 3.2f * (0.8f + 0.2f * Mathf.Sin(env * Mathf.PI * 2 * 3)); // fond continu de flamme, enveloppe qui module
            }
            // crépitements : bruit passé au passe-haut, qui s'amortit vite
            int crepN = 88;
            for (int k = 0; k < crepN; k++)
            {
                int pos = rnd.Next(total);
                // Squaring biases crackles toward quiet ones, and one in six is at full strength.
                // Lengths run 4 to 16 ms, 176 to 705 samples.
                float amp = (float)System.Math.Pow(rnd.NextDouble(), 2.2) * (rnd.Next(6) == 0 ? 1f : 0.45f);
                int len = (int)(Rate * (0.004f + 0.012f * (float)rnd.NextDouble()));
                float lp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float wn = (float)rnd.NextDouble() * 2f - 1f;
                    // The difference of successive noise samples is a high-pass, which gives the
                    // crackle its bite.
                    float hp = wn - lp;
                    lp = wn;                        // passe-haut : le crépitement mord
                    // The index wraps with a modulo, so a crackle that starts near the end carries
                    // on at the start and the loop has no seam. The decay reaches e^-5, about 0.7
                    // %, at the crackle's end.
                    d[(pos + i) % total] += hp * amp * Mathf.Exp(-i / (float)len * 5f);
                }
            }
            return crackle = Make("FeuCrepite", d, 0.8f);
        }

        // LE SOUFFLE : un bruit filtré qui s'assombrit en retombant, plus un battement grave qui glisse vers le bas
        static AudioClip WhooshClip()
        {
            if (whoosh) return whoosh;
            var rnd = new System.Random(710);
            float[] d = new float[(int)(Rate * 1.1f)];
            float lo = 0f, lo2 = 0f;
            for (int n = 0; n < d.Length; n++)
            {
                float t = n / (float)Rate;
                float wn = (float)rnd.NextDouble() * 2f - 1f;
                // The filter coefficient falls from 0.28 to about 0.03, so the noise darkens as it
                // fades.
                float k = 0.03f + 0.25f * Mathf.Exp(-t * 4f); // filtre qui se ferme avec le temps
                lo += (wn - lo) * k;
                lo2 += (lo - lo2) * k;
                // 50 ms attack, then an exponential decay.
                float env = Mathf.Clamp01(t / 0.05f) * Mathf.Exp(-t * 3.2f);
                float thump = Mathf.Sin(t * 2f * Mathf.PI * (70f - 30f * t)) * Mathf.Exp(-t * 9f);
                d[n] = lo2 * env * 2.5f + thump * 0.6f;
            }
            return whoosh = Make("FeuWhoosh", d, 0.9f);
        }

        // LA BÛCHE : un souffle sourd qui monte puis retombe, semé de claquements brefs
        static AudioClip LogCrackleClip()
        {
            if (logCrackle) return logCrackle;
            var rnd = new System.Random(730);
            int total = (int)(Rate * 1.8f);
            float[] d = new float[total];
            float lo = 0f, lo2 = 0f;
            for (int n = 0; n < total; n++)
            {
                float t = n / (float)Rate;
                float wn = (float)rnd.NextDouble() * 2f - 1f;
                lo += (wn - lo) * 0.06f; lo2 += (lo - lo2) * 0.08f;
                float env = Mathf.Clamp01(t / 0.12f) * Mathf.Exp(-t * 2.2f);
                d[n] = lo2 * env * 2.2f;
            }
            // claquements : bruit passé au passe-haut comme dans Crackle, plus serrés au début
            int n2 = 46;
            for (int i = 0; i < n2; i++)
            {
                float amp = (float)System.Math.Pow(rnd.NextDouble(), 1.8);
                // amp is drawn first to place the clap, then reused as its loudness. Pow 1.8
                // bunches the draws near 0, so claps crowd the start (0.03 s to 1.73 s), and later
                // claps come out quieter through (1 - amp*0.7).
                int pos = (int)(Rate * (0.03f + amp * 1.7f));
                amp = (0.35f + 0.65f * (float)rnd.NextDouble()) * (1f - amp * 0.7f) * (rnd.Next(5) == 0 ? 1.4f : 0.7f);
                int len = (int)(Rate * (0.003f + 0.01f * (float)rnd.NextDouble()));
                float prev = 0f;
                for (int k = 0; k < len && pos + k < total; k++)
                {
                    float wn = (float)rnd.NextDouble() * 2f - 1f;
                    float hp = wn - prev;
                    prev = wn;
                    d[pos + k] += hp * amp * Mathf.Exp(-k / (float)len * 5f);
                }
            }
            // Fades the last 2000 samples (about 45 ms) linearly to zero, so the clip does not end
            // on a click.
            for (int i = total - 2000; i < total; i++) d[i] *= (total - i) / 2000f;
            return logCrackle = Make("FeuBuche", d, 0.75f);
        }

        // LE PLOUF : un ton qui plonge de 520 à 170 Hz, un remous de bruit, puis quelques gouttes qui tintent
        static AudioClip SplashClip()
        {
            if (splash) return splash;
            var rnd = new System.Random(720);
            float[] d = new float[Rate];
            double ph = 0;
            float hp = 0f, prev = 0f, soft = 0f;
            for (int n = 0; n < d.Length; n++)
            {
                float t = n / (float)Rate;
                // The tone falls from 520 to 170 Hz over 90 ms, then holds at 170 Hz.
                float freq = Mathf.Lerp(520f, 170f, Mathf.Clamp01(t / 0.09f));
                // The phase is accumulated sample by sample, so the falling sweep stays
                // continuous. It is a double so the sum keeps its precision.
                ph += freq / (float)Rate;
                float tone = Mathf.Sin((float)(ph * 2.0 * Math.PI)) * Mathf.Exp(-t * 18f);
                float wn = (float)rnd.NextDouble() * 2f - 1f;
                hp = wn - prev;
                prev = wn;
                soft += (hp - soft) * 0.5f;
                float noise = soft * Mathf.Clamp01(t / 0.01f) * Mathf.Exp(-t * 7f);
                d[n] = tone * 0.9f + noise * 0.8f;
            }
            // gouttes : petits tintements brefs qui montent en glissant
            for (int k = 0; k < 9; k++)
            {
                int pos = (int)(Rate * (0.12f + (float)rnd.NextDouble() * 0.7f));
                float freq = 900f + (float)rnd.NextDouble() * 1600f;
                // The bound stops drops that start near the end from writing past the buffer.
                for (int i = 0; i < 2205 && pos + i < d.Length; i++) // 50 ms
                {
                    float u = i / (float)Rate;
                    // The pitch rises as u grows, so each drop glides upward.
                    d[pos + i] += Mathf.Sin(u * 2f * Mathf.PI * freq * (1f + u * 14f)) * Mathf.Exp(-u * 70f) * 0.35f;
                }
            }
            return splash = Make("BenitierPlouf", d, 0.9f);
        }
    }
}
