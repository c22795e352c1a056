using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix
{
    // =====================================================================
    // Habillage optionnel de la Robe (Enemy - Robe) en "Soeur Agathe"
    // (poupee de bois sous robe noire, braises a l'interieur).
    //
    // DESIGN : ne pas toucher a l'existant. Shader, autres proprietes et
    // logique du jeu inchanges. On remplace uniquement les textures du
    // materiau : parametre par parametre (albedo, normal, emission), on note
    // la valeur d'origine puis on ecrit la notre, pour pouvoir restaurer.
    // Textures embarquees : agathe_albedo.jpg, agathe_normal.jpg,
    // agathe_emission.png.
    // =====================================================================
    internal static class RobeSkin
    {
        // Materiau impose en jeu.
        private const string MatName = "Enemy - Robe";

        /// <summary>
        /// Property IDs are resolved once. A material lacking one of these names is left untouched
        /// for that slot.
        /// </summary>
        private static readonly int PAlb = Shader.PropertyToID("_AlbedoTexture");
        private static readonly int PNrm = Shader.PropertyToID("_NormalTexture");
        private static readonly int PEmiTex = Shader.PropertyToID("_EmissionTexture");
        private static readonly int PEmiCol = Shader.PropertyToID("_EmissionColor");

        // materiau -> textures & emission d'origine (pour restaurer a la
        // desactivation du reglage).
        private sealed class Orig
        {
            public Texture Alb, Nrm, Emi;
            public Color EmiCol;
            /// <summary>
            /// True only when the material has both emission slots; restore touches emission only
            /// then.
            /// </summary>
            public bool HasEmi;
        }
        /// <summary>
        /// A key present here means its originals are already recorded, so a later scan never
        /// records our own textures as the originals.
        /// </summary>
        private static readonly Dictionary<Material, Orig> skinned = new Dictionary<Material, Orig>();

        private static Texture2D alb, nrm, emi;
        /// <summary>
        /// Load runs its attempt at most once per session; a failed load is never retried.
        /// </summary>
        private static bool loadTried;
        private static bool loggedOnce;
        private static float scanT;

        internal static bool Enabled => Cfg.SkinAgathe != null && Cfg.SkinAgathe.B;

        /// <summary>
        /// Called every frame. The first load attempt happens after 6 s of real time, even while
        /// the option is off.
        /// </summary>
        internal static void LateUpdate(CreatureManager m)
        {
            // Textures : chargement lazy; tentative unique un peu apres le
            // demarrage.
            if (!loadTried && Time.realtimeSinceStartup > 6f) Load();

            if (!Enabled)
            {
                // Switching the option off restores every skinned material in one pass and leaves
                // the dictionary empty.
                if (skinned.Count > 0) RestoreAll();
                return;
            }
            if (!Load()) return;

            // Scan de (re)application tous les 3 s : rattrape les materiaux
            // crees entre deux passages.
            scanT -= Time.unscaledDeltaTime;
            // Unscaled time, so the rescan still runs while the game's time scale is zero.
            if (scanT <= 0f) { scanT = 3f; Scan(m); }

            // Pulsation des braises (sinus + bruit Perlin) et boost en action.
            float f = 1.10f
                    + 0.35f * Mathf.Sin(Time.time * 1.3f)
                    + 0.15f * Mathf.PerlinNoise(Time.time * 2.7f, 0.3f);
            // The base glow runs from about 0.75 to 1.60 (1.10 ± 0.35, plus up to about 0.15 of
            // noise); the boost gives about 1.65 to 3.52. The pulse follows Time.time, so it stops
            // when the time scale is zero.
            if (m) { if (m.FocusActive || m.ScreamActive) f *= 2.2f; }
            var em = new Color(f, f, f, 1f);

            foreach (var kv in skinned)
            {
                var mat = kv.Key;
                // Destroyed materials are skipped here and purged at the next scan.
                if (mat) mat.SetColor(PEmiCol, em);
            }
        }

        // --------- (re)application ---------
        private static void Scan(CreatureManager m)
        {
            // 1) les renderers de l'ennemi en cours (instance vivante)
            var ep = (m && m.Monster && m.Monster.enemy) ? m.Monster.enemy.EnemyParent : null;
            if (ep)
            {
                foreach (var rd in ep.GetComponentsInChildren<Renderer>(true))
                {
                    if (!rd) continue;
                    foreach (var mat in rd.sharedMaterials) Apply(mat);
                }
            }
            // 2) tous les materiaux actuellement charges -> attrape aussi
            // les clones crees par le jeu entre deux scans.
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>()) Apply(mat);

            // 3) purge des cles detruites (restauration impossible).
            List<Material> dead = null;
            // Dead keys are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            foreach (var k in skinned.Keys)
                if (!k) (dead ??= new List<Material>()).Add(k);
            if (dead != null) foreach (var d in dead) skinned.Remove(d);
        }

        private static void Apply(Material mat)
        {
            // The name is matched by prefix so numbered and "(Instance)" copies are caught.
            if (!mat || skinned.ContainsKey(mat) || mat.name == null) return;
            if (!mat.name.StartsWith(MatName)) return;       // "Enemy - Robe (1) (Instance)"
            if (!mat.HasProperty(PAlb)) return;              // pas de texture albedo : on laisse

            // Originals are read before anything is written.
            var o = new Orig { Alb = mat.GetTexture(PAlb) };
            if (mat.HasProperty(PNrm)) o.Nrm = mat.GetTexture(PNrm);
            o.HasEmi = mat.HasProperty(PEmiTex) && mat.HasProperty(PEmiCol);
            if (o.HasEmi)
            {
                o.Emi = mat.GetTexture(PEmiTex);
                o.EmiCol = mat.GetColor(PEmiCol);
            }
            // Si ce materiau porte deja notre texture (copie d'un materiau
            // habille), on reprend un original connu -> sans ca, restaurer
            // remettrait notre texture comme "origine".
            foreach (var kv in skinned)
                if (kv.Value.Alb && o.Alb == alb)
                {
                    // When this material already carries our albedo, the originals come from the
                    // first entry with a known albedo. HasEmi still reflects this material.
                    o.Alb = kv.Value.Alb; o.Nrm = kv.Value.Nrm;
                    o.Emi = kv.Value.Emi; o.EmiCol = kv.Value.EmiCol;
                    break;
                }

            // Recorded before writing, so a restore has an entry for every material touched.
            skinned[mat] = o;

            // Parametre par parametre : seuls albedo / normal / emission
            // changent.
            mat.SetTexture(PAlb, alb);
            // Normal and emission are optional; if one is missing, the original texture stays in
            // that slot.
            if (nrm && mat.HasProperty(PNrm)) mat.SetTexture(PNrm, nrm);
            if (o.HasEmi && emi)
            {
                mat.SetTexture(PEmiTex, emi);
                // The keyword is switched on so shader variants that gate emission on it sample
                // the new texture.
                mat.EnableKeyword("_EMISSION");
            }
            if (!loggedOnce && mat)
            {
                // Logged once per session, for the first material only.
                loggedOnce = true;
                Plugin.Log.LogInfo($"[Skin] Soeur Agathe appliquee sur '{mat.name}' (shader {mat.shader?.name}, emission {(o.HasEmi ? "oui" : "non")}).");
            }
        }

        private static void RestoreAll()
        {
            foreach (var kv in skinned)
            {
                var mat = kv.Key; var o = kv.Value;
                if (!mat) continue;
                // Writes back whatever was recorded, null included.
                mat.SetTexture(PAlb, o.Alb);
                if (mat.HasProperty(PNrm)) mat.SetTexture(PNrm, o.Nrm);
                if (o.HasEmi) { mat.SetTexture(PEmiTex, o.Emi); mat.SetColor(PEmiCol, o.EmiCol); }
            }
            // Cleared so the next enable records the originals again.
            skinned.Clear();
            Plugin.Log.LogInfo("[Skin] textures d'origine de la Robe remises.");
        }

        // --------- textures (embarquees, lazy) ---------
        private static bool Load()
        {
            // Success depends only on the albedo; normal and emission may be null.
            if (alb) return true;
            if (loadTried) return false;
            loadTried = true;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            alb = Read("agathe_albedo.jpg", false, "CreatureAgatheCouleur");
            nrm = Read("agathe_normal.jpg", true, "CreatureAgatheRelief");
            emi = Read("agathe_emission.png", false, "CreatureAgatheBraise");
            if (!alb)
                Plugin.Log.LogWarning("[Skin] texture de Soeur Agathe introuvable dans le DLL : skin d'origine garde.");
            else
                Plugin.Log.LogInfo($"[Skin] textures Soeur Agathe chargees ({alb.width} px, relief {(nrm ? nrm.width : 0)} px) en {sw.ElapsedMilliseconds} ms.");
            return alb;
        }

        // sRGB pour couleur/braises, lineaire pour le relief; mips + aniso 8
        // pour la vue de loin. Pas de read/write au final (memoire CPU
        // liberee). Si la compression echoue, on garde la texture non
        // compressee.
        private static Texture2D Read(string file, bool normal, string name)
        {
            try
            {
                // Resource names are the default namespace plus the file name.
                using var st = typeof(RobeSkin).Assembly.GetManifestResourceStream("NorteRix." + file);
                if (st == null) return null;
                using var ms = new MemoryStream();
                st.CopyTo(ms);

                // 2x2 is only a placeholder; LoadImage resizes the texture to the image.
                var tmp = new Texture2D(2, 2, TextureFormat.RGB24, false, normal);
                if (!tmp.LoadImage(ms.ToArray()))
                { UnityEngine.Object.Destroy(tmp); return null; }

                Texture2D tex;
                if (!normal)
                {
                    // couleur/braises en sRGB, avec mips
                    tex = new Texture2D(tmp.width, tmp.height, TextureFormat.RGB24, true, false);
                    // Copied into a mip-mapped sRGB texture, since the loaded one has no mips.
                    tex.SetPixels32(tmp.GetPixels32());
                }
                else
                {
                    // relief lineaire : x passe en alpha, y en vert
                    tex = new Texture2D(tmp.width, tmp.height, TextureFormat.RGBA32, true, true);
                    var px = tmp.GetPixels32();
                    for (int j = 0; j < px.Length; j++)
                    {
                        var c = px[j];
                        // Red moves to alpha, green fills green and blue, and red is fixed at 255.
                        // Example: (r 200, g 90) becomes (255, 90, 90, 200).
                        px[j] = new Color32(255, c.g, c.g, c.r);
                    }
                    tex.SetPixels32(px);
                }
                UnityEngine.Object.Destroy(tmp);

                tex.name = name;
                // Hidden and not saved, so scene changes and unused-asset unloading leave it
                // alone.
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 8;
                // The first Apply keeps the pixels readable because Compress needs them on the
                // CPU.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                // Compression AVANT le passage en lecture seule.
                try { tex.Compress(highQuality: true); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Skin] compression impossible ({file}) : {e.Message}"); }
                // Drops the CPU copy; mips were already built before compression.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Skin] {file} illisible : {e.Message}");
                return null;
            }
        }

        // --------- test in-game : mannequin fige a deux pas ---------
        // Clone isole de la Robe : rendu + animation, joints / scripts / sons
        // / physique retires -> aucune attaque, zero effet sur la partie.
        // Verifie le skin a l'echelle.
        internal static GameObject DebugMannequin(Vector3 feet, Vector3 faceDir)
        {
            // Returns null before anything is created when no source visual is found.
            var src = WaitingDolls.RobeVisualSource();
            if (!src) { Plugin.Log.LogWarning("[Skin] test : visuel de la Robe introuvable."); return null; }

            var holder = new GameObject("SkinTestHolder");
            // The holder is inactive so the clone's scripts never reach Awake or OnEnable before
            // they are stripped.
            holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(src, holder.transform);

            // Passes repetees : les composants bloques par une dependance
            // sont retires au passage suivant.
            for (int pass = 0; pass < 4; pass++)
            {
                // DestroyImmediate, so the next GetComponentsInChildren no longer sees removed
                // components; a deferred Destroy would leave them in place for the rest of the
                // frame.
                foreach (var j in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                foreach (var mono in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mono) UnityEngine.Object.DestroyImmediate(mono);
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
                foreach (var l in go.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
                // Renderers go before their particle systems, because a system cannot be removed
                // while its renderer requires it.
                foreach (var pr in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) UnityEngine.Object.DestroyImmediate(pr);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(ps);
                foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
                    if (b && b.GetType().Name.EndsWith("Constraint")) UnityEngine.Object.DestroyImmediate(b);
            }

            // anim : rootMotion off = on ne bouge pas le mannequin d'un pouce.
            var anim = go.GetComponent<Animator>() ?? go.GetComponentInChildren<Animator>(true);
            if (anim)
            {
                anim.fireEvents = false;
                anim.applyRootMotion = false;
                // AlwaysAnimate keeps the pose updating when the dummy is off screen.
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            var defLayer = LayerMask.NameToLayer("Default");
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = defLayer;

            // Scale is read from the source because the detached clone no longer inherits its
            // parent's scale.
            var scale = src.transform.lossyScale;
            // With worldPositionStays false the local values are kept as they are.
            go.transform.SetParent(null, false);
            go.name = "CreatureSkinTest";
            UnityEngine.Object.Destroy(holder);

            var fig = new GameObject("CreatureSkinTest");
            faceDir.y = 0f;
            // A direction shorter than 0.1 after flattening falls back to world forward, so
            // LookRotation never gets a near-zero vector.
            if (faceDir.sqrMagnitude < 0.01f) faceDir = Vector3.forward;
            fig.transform.SetPositionAndRotation(feet, Quaternion.LookRotation(faceDir.normalized));
            go.transform.SetParent(fig.transform, false);
            go.transform.localPosition = Vector3.zero;
            // Same local rotation as the live visual.
            go.transform.localRotation = WaitingDolls.robeRot;   // = visuel vivant
            go.transform.localScale = scale;
            go.SetActive(true);

            // Calage des pieds sur le sol
            bool any = false; var b0 = new Bounds();
            // Only enabled renderers on active objects count towards the bounds.
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                if (!any) { b0 = r.bounds; any = true; } else b0.Encapsulate(r.bounds);
            }
            // Moves the figure so its lowest renderer point sits at feet.y; with no renderer it
            // stays at feet. Example: bottom at 1.2, feet.y 1.0 gives a shift of -0.2.
            if (any) fig.transform.position += Vector3.up * (feet.y - b0.min.y);

            scanT = 0f;   // (re)habille tout de suite si l'effet est actif
            Plugin.Log.LogInfo($"[Skin] test : Robe de test posee (hauteur {(any ? b0.size.y : 0f):0.00} m, {skinned.Count} materiau(x) habille(s)).");
            return fig;
        }

        // Bascule du reglage depuis le test en jeu.
        internal static void DebugToggle()
        {
            if (Cfg.SkinAgathe == null) return;
            // Writes the opposite of the current value: 0 when on, 1 when off.
            Cfg.SkinAgathe.Save(Cfg.SkinAgathe.B ? 0f : 1f);
            // Forces a scan on the next LateUpdate.
            scanT = 0f;
        }
    }
}
