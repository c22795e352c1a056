/*
 * Builds a procedural rag doll from Unity primitive meshes and then animates and restyles it at
 * runtime. Build seeds every random choice from one integer and creates a transform tree of hips,
 * torso, neck and four limbs, each made of many small pieces. BuildGore adds stumps and stains
 * that start hidden. Apply eases the rig toward a target Pose each frame. SetGore, SetSoul,
 * SetEvilEyes and SetLocalHidden change visibility or material colours, and each of them skips
 * work when its inputs have not changed. Meshes, textures and materials are held in static caches
 * shared by all dolls, while SetSoul and SetEvilEyes give renderers private material copies that
 * each of them reuses from the other.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace NorteRix
{
    /// <summary>
    /// Procedural rag doll built from primitives: a posed rig with fabric textures,
    /// dismemberment pieces, soul-drain tinting and glowing eyes.
    /// </summary>
    internal sealed class DollVisual
    {
        // Target pose; Apply eases the rig toward it.
        internal struct Pose
        {
            /// <summary>
            /// Sit lowers the hips by 0.17 per unit and Bob raises them; Lean and Twist are hip
            /// Euler angles in degrees, the Head fields rotate the neck node, and Breath scales the
            /// torso.
            /// </summary>
            public float Sit, Bob, Lean, Twist, HeadPitch, HeadRoll, HeadYaw, Breath;
            /// <summary>
            /// Per-joint X and Z Euler angles in degrees; Apply subtracts Lean from each leg's X.
            /// </summary>
            public float ArmLX, ArmLZ, ArmRX, ArmRZ, LegLX, LegLZ, LegRX, LegRZ;
        }
        /// <summary>
        /// Uniformly scaled by the height passed to Build, so every local position in the rig is in
        /// units of that height.
        /// </summary>
        public GameObject Root;
        /// <summary>
        /// Same value as the root scale; JointWorld uses it for its fallback point.
        /// </summary>
        public float H;
        public Color Dress;
        /// <summary>
        /// Filled by Build in side order: index 0 is the black button on the -X side and index 1
        /// the eyeCol button on the +X side.
        /// </summary>
        private readonly List<Renderer> eyes = new List<Renderer>();
        /// <summary>
        /// A starting value of -1 makes the first SetSoul call differ from the cache by at least 1,
        /// so the snapshot is always built on that call.
        /// </summary>
        private float soulDrain = -1f;
        private float soulGlow = -1f;
        private float soulChar = -1f;
        private Transform hips, torso, neck, armL, armR, legL, legR;
        /// <summary>
        /// Smoothed pose, all zero until Apply moves it toward its targets.
        /// </summary>
        private Pose cur;
        /// <summary>
        /// Parallel arrays indexed by position in soulR, filled once on the first SetSoul call.
        /// </summary>
        private Renderer[] soulR;
        private Material[] soulM;
        private Color[] soulC;
        private float[] soulG;
        private bool[] soulEye;
        private bool[] soulGore;
        /// <summary>
        /// Built-in primitive meshes in the order capsule, sphere, cylinder, cube, fetched once by
        /// Mesh.
        /// </summary>
        private static Mesh[] meshes;
        private static Texture2D fabric;
        private static Shader standard;
        /// <summary>
        /// These indices are also the bit positions in SetGore's missing mask and the order of the
        /// limbs and stumps arrays.
        /// </summary>
        internal const int LimbArmL = 0, LimbArmR = 1, LimbLegL = 2, LimbLegR = 3, LimbHead = 4;
        /// <summary>
        /// Reads 0 until SetGore has run once, when goreMissing leaves -1.
        /// </summary>
        internal int Missing { get { return goreMissing >= 0 ? goreMissing : 0; } }
        /// <summary>
        /// Returns null before BuildGore has filled limbs and for any index outside 0..4.
        /// </summary>
        internal Transform Limb(int i) { return limbs == null || i < 0 || i >= limbs.Length ? null : limbs[i]; }
        internal Transform Hips { get { return hips; } }

        // Eyes shift toward a glowing red as k rises.
        private float evilK = -1f;
        /// <summary>
        /// Eye materials and their original colours, kept in the same order as eyes.
        /// </summary>
        private Material[] evilM;
        private Color[] evilC;
        /// <summary>
        /// k is a red blend factor; 0 gives the original colour and 1 full red.
        /// </summary>
        internal void SetEvilEyes(float k)
        {
            // The first call always passes, because evilK starts at -1.
            if (Mathf.Abs(k - evilK) < 0.01f) return;
            // A zero k before any instances exist only records the value, so no per-renderer
            // material copies are made for dolls that never turn red.
            if (evilM == null && k <= 0.001f) { evilK = k; return; }
            evilK = k;
            if (evilM == null)
            {
                evilM = new Material[eyes.Count];
                evilC = new Color[eyes.Count];
                for (int i = 0; i < eyes.Count; i++) if (eyes[i])
                {
                    // Renderer.material gives this renderer its own instance, so the red tint
                    // never reaches the shared button material.
                    // When SetSoul already gave this eye a private copy, that copy is shared.
                    int si = soulM != null ? Array.IndexOf(soulR, eyes[i]) : -1;
                    // When SetSoul already made a private copy, this reuses it so both effects
                    // write to one material, and the base colour comes from SetSoul's snapshot
                    // instead of the current tint.
                    evilM[i] = si >= 0 && soulM[si] ? soulM[si] : eyes[i].material;
                    evilC[i] = si >= 0 && soulM[si] ? soulC[si] : evilM[i].color;
                    evilM[i].EnableKeyword("_EMISSION");
                }
            }
            // Null entries are skipped, whether the eye renderer was gone when the arrays were
            // built or its material was destroyed since.
            for (int i = 0; i < evilM.Length; i++) if (evilM[i])
            {
                // Lerp clamps k, so values above 1 keep the full red; at k = 0.5 each channel sits
                // halfway between the original and (1, 0.12, 0.06).
                evilM[i].color = Color.Lerp(evilC[i], new Color(1f, 0.12f, 0.06f), k);
                // Emission is not clamped: k = 1 gives an intensity of 3.5 and k = 2 gives 7.
                evilM[i].SetColor("_EmissionColor", new Color(1f, 0.05f, 0.02f) * (k * 3.5f));
            }
        }

        internal int EyeCount { get { return eyes.Count; } }
        /// <summary>
        /// Uses the renderer's bounds centre in world space; a bad index or a destroyed eye falls
        /// back to the root position, or to the origin when no root exists.
        /// </summary>
        internal Vector3 EyePos(int i) { return i >= 0 && i < eyes.Count && eyes[i] ? eyes[i].bounds.center : (Root ? Root.transform.position : Vector3.zero); }
        /// <summary>
        /// Every eye is a child of the neck, so the neck's forward axis is the gaze direction;
        /// without a neck this returns world forward.
        /// </summary>
        internal Vector3 EyeFwd(int i) { return i >= 0 && i < eyes.Count && eyes[i] && neck ? neck.forward : Vector3.forward; }
        /// <summary>First-person local silhouette: every renderer of this rig switches to
        /// shadows-only, so the body still casts its shadow but is never drawn in our own
        /// frame. Turning it off restores each renderer's previous mode.</summary>
        internal void SetLocalHidden(bool on)
        {
            // Called after Destroy this does nothing, and any modes still recorded in hiddenR stay
            // recorded.
            if (!Root) return;
            if (on)
            {
                // Includes inactive children such as hidden stumps. Renderers that are already
                // ShadowsOnly are skipped, so a second call with on never overwrites the recorded
                // original mode with ShadowsOnly.
                foreach (Renderer r in Root.GetComponentsInChildren<Renderer>(true))
                    if (r && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                    { hiddenR[r] = r.shadowCastingMode; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly; }
            }
            else if (hiddenR.Count > 0)
            {
                // Renderers destroyed while hidden are skipped, and the map is cleared so the next
                // hide starts fresh.
                foreach (KeyValuePair<Renderer, UnityEngine.Rendering.ShadowCastingMode> kv in hiddenR)
                    if (kv.Key) kv.Key.shadowCastingMode = kv.Value;
                hiddenR.Clear();
            }
        }
        /// <summary>
        /// Maps each renderer that was hidden to the shadow mode it had before.
        /// </summary>
        private readonly Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode> hiddenR = new Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode>();

        /// <summary>
        /// World position of a limb pivot, which stays valid while the limb is deactivated; with no
        /// limb it falls back to half the height above the root, for example 0.6 for H = 1.2.
        /// </summary>
        internal Vector3 JointWorld(int i)
        {
            Transform t = Limb(i);
            return t ? t.position : (Root ? Root.transform.position + Vector3.up * H * 0.5f : Vector3.zero);
        }

        // Dismemberment visuals: a missing limb is hidden and its stump shown, with a
        // pale cap, loose threads and optional blood; the body can wear a few stains.
        private readonly HashSet<Renderer> goreR = new HashSet<Renderer>();
        /// <summary>
        /// Indexed by the Limb constants; entry 4 is the neck node, which carries the whole head.
        /// </summary>
        private Transform[] limbs;
        private GameObject[] stumps, stumpBlood;
        private GameObject[] stains;
        /// <summary>
        /// A value of -1 means SetGore has never run, so the first call always applies.
        /// </summary>
        private int goreMissing = -1, goreStains = -1;
        /// <summary>
        /// missing is a bit mask over the Limb constants, for example 17 (bits 0 and 4) removes the
        /// left arm and the head; bloody adds blood to the shown stumps, and nStains shows the
        /// first nStains of the six stains.
        /// </summary>
        internal void SetGore(int missing, bool bloody, int nStains)
        {
            // Nothing exists to toggle before BuildGore has run.
            if (limbs == null) return;
            // Repeating the same arguments costs nothing, so this can be called every frame.
            if (missing == goreMissing && bloody == goreBloody && nStains == goreStains) return;
            goreMissing = missing; goreBloody = bloody; goreStains = nStains;
            for (int i = 0; i < limbs.Length; i++)
            {
                // Bits above 4 fall outside the loop and are ignored.
                bool miss = (missing & (1 << i)) != 0;
                // The limb is deactivated when missing and its stump is shown in its place;
                // SetActive is only called when the state has to change.
                if (limbs[i] && limbs[i].gameObject.activeSelf == miss) limbs[i].gameObject.SetActive(!miss);
                if (stumps[i] && stumps[i].activeSelf != miss) stumps[i].SetActive(miss);
                // Blood shows only on a stump that is visible and only when bloody is set.
                if (stumpBlood[i] && stumpBlood[i].activeSelf != (miss && bloody)) stumpBlood[i].SetActive(miss && bloody);
            }
            // Values of nStains at 0 or below hide every stain, and values of 6 or more show all
            // of them.
            for (int i = 0; i < stains.Length; i++)
                if (stains[i] && stains[i].activeSelf != (i < nStains)) stains[i].SetActive(i < nStains);
        }
        private bool goreBloody = false;

        /// <summary>
        /// Makes a free-standing world-space copy of one limb or of the head, for example to fling
        /// away when it is severed; returns null for an index that Limb rejects.
        /// </summary>
        internal GameObject DetachCopy(int i, bool bloody)
        {
            Transform src = Limb(i);
            if (!src) return null;
            // The clone takes the source's active state, so copying a limb that SetGore already
            // hid needs the SetActive below.
            GameObject g = UnityEngine.Object.Instantiate(src.gameObject, src.position, src.rotation);
            g.name = "CreatureMembre";
            // A severed copy drops any held knife and gets a capped end with a loose thread.
            foreach (Transform t in g.GetComponentsInChildren<Transform>(true))
                if (t && t.name == "CreatureCouteau") UnityEngine.Object.Destroy(t.gameObject);
            // Destroy on the knife pieces is deferred until the end of the frame, so they still
            // exist during this call.
            g.SetActive(true);
            // The copy has no parent, so it takes the source's world scale to keep its size
            // outside the height-scaled root.
            g.transform.localScale = src.lossyScale;
            // Same cap sizes as BuildGore's stumps: 0.085 for arms, 0.1 for legs and 0.13 for the
            // head.
            float cap = i == LimbHead ? 0.13f : i >= LimbLegL ? 0.1f : 0.085f;
            // The cap sits at the copy's pivot, which is the joint it was cut from; the head's cap
            // is lifted by 0.02.
            Part(g.transform, Mesh(1), Cloth(new Color(0.96f, 0.94f, 0.88f)),
                i == LimbHead ? new Vector3(0f, 0.02f, 0f) : Vector3.zero,
                Vector3.one * cap);
            if (bloody)
            {
                // A flattened blood disc set just above the cap.
                Part(g.transform, Mesh(1), Mat(GoreArt.BloodCol, 0.85f, false), i == LimbHead ? new Vector3(0f, 0.01f, 0f) : new Vector3(0f, 0.008f, 0f),
                    new Vector3(cap * 0.95f, cap * 0.45f, cap * 0.95f));
                // Drip hanging from the cap's edge.
                Part(g.transform, Mesh(3), Mat(new Color(0.45f, 0.05f, 0.06f), 0.3f, false), new Vector3(0.01f, -0.02f, 0f),
                    new Vector3(0.008f, 0.06f, 0.008f), Quaternion.Euler(0f, 0f, 20f));
            }
            // Added whether or not the copy is bloody.
            Part(g.transform, Mesh(3), Cloth(new Color(0.3f, 0.06f, 0.08f)), new Vector3(-0.015f, 0.025f, 0.01f),
                new Vector3(0.005f, 0.07f, 0.005f), Quaternion.Euler(30f, 0f, -25f)); // loose thread pull
            // Resets shadows on every piece, including ones cloned while SetLocalHidden had them
            // set to ShadowsOnly.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return g;
        }

        // Stumps at each joint (with a separate blood piece) and body stains, all built
        // hidden; SetGore turns them on.
        private void BuildGore(Color dress)
        {
            // Must run after Build has created the joint transforms, or every entry is null.
            limbs = new[] { armL, armR, legL, legR, neck };
            stumps = new GameObject[5];
            stumpBlood = new GameObject[5];
            Material capMat = Cloth(new Color(0.96f, 0.94f, 0.88f));
            Material bloodMat = Mat(GoreArt.BloodCol, 0.85f, false);
            Material threadMat = Cloth(new Color(0.3f, 0.06f, 0.08f));
            // These match the joint positions Build uses for the limbs; the head stump sits at
            // 0.325, just under the neck node at 0.33.
            Vector3[] joints = { new Vector3(0.15f, 0.3f, 0f), new Vector3(-0.15f, 0.3f, 0f),
                new Vector3(0.075f, -0.005f, 0f), new Vector3(-0.075f, -0.005f, 0f), new Vector3(0f, 0.325f, 0f) };
            float[] caps = { 0.085f, 0.085f, 0.1f, 0.1f, 0.13f };
            // The loop count of 5 matches the limbs array built above.
            for (int i = 0; i < 5; i++)
            {
                // Stumps hang from the hips and not from the limb, so they stay visible when
                // SetGore deactivates the limb.
                GameObject stump = Node("Moignon", hips, joints[i]).gameObject;
                // Outward direction for each stump: straight up for the head, sideways and
                // slightly up for the arms (the sign of the joint's x picks the side), and
                // straight down for the legs.
                Vector3 dir = i == LimbHead ? Vector3.up : i < LimbLegL ? new Vector3(Mathf.Sign(joints[i].x) * 0.6f, 0.2f, 0f) : Vector3.down;
                // Every gore renderer goes into goreR, which SetSoul reads so these pieces keep
                // their colour while the body drains.
                goreR.Add(Part(stump.transform, Mesh(1), capMat, dir * 0.012f, Vector3.one * caps[i]));
                goreR.Add(Part(stump.transform, Mesh(3), threadMat, dir * 0.03f + new Vector3(0.012f, 0f, 0.01f), new Vector3(0.005f, 0.06f, 0.005f), Quaternion.Euler(25f, 0f, 35f)));
                goreR.Add(Part(stump.transform, Mesh(3), threadMat, dir * 0.03f + new Vector3(-0.012f, 0f, -0.008f), new Vector3(0.005f, 0.045f, 0.005f), Quaternion.Euler(-20f, 0f, -30f)));
                // Blood gets its own child object so SetGore can show a stump with or without it.
                GameObject blood = Node("Sang", stump.transform, dir * 0.018f).gameObject;
                // FromToRotation turns the blob's up axis to point along the stump's outward
                // direction.
                goreR.Add(Part(blood.transform, Mesh(1), bloodMat, Vector3.zero, new Vector3(caps[i] * 0.9f, caps[i] * 0.55f, caps[i] * 0.9f), Quaternion.FromToRotation(Vector3.up, dir.normalized)));
                goreR.Add(Part(blood.transform, Mesh(0), bloodMat, dir * 0.02f - Vector3.up * 0.03f, new Vector3(0.014f, 0.035f, 0.014f)));
                // Both are built hidden; SetGore turns them on.
                blood.SetActive(false);
                stump.SetActive(false);
                stumps[i] = stump;
                stumpBlood[i] = blood;
            }
            // Seeded from the root's instance ID, so the stain sizes and spins stay the same for
            // this rig but can differ between dolls built from one seed.
            System.Random rnd = new System.Random(Root.GetInstanceID());
            stains = new GameObject[6];
            Vector3[] spots = { new Vector3(0.06f, 0.21f, 0.105f), new Vector3(-0.09f, 0.1f, 0.15f), new Vector3(0.12f, 0.05f, -0.12f),
                new Vector3(-0.05f, 0.24f, -0.1f), new Vector3(0.14f, 0.18f, 0.03f), new Vector3(-0.15f, 0.02f, 0.02f) };
            Material dried = Mat(new Color(0.22f, 0.01f, 0.015f), 0.55f, false);
            for (int i = 0; i < stains.Length; i++)
            {
                GameObject stain = Node("Tache", hips, spots[i]).gameObject;
                // Horizontal direction from the hips' centre to the stain, used to face the flat
                // stain outward.
                Vector3 outward = new Vector3(spots[i].x, 0f, spots[i].z).normalized;
                // Stain radius lies in [0.05, 0.1).
                float r = 0.05f + (float)rnd.NextDouble() * 0.05f;
                // Even-indexed stains use fresh blood and odd ones dried blood; each is a thin
                // ellipse 0.012 deep, spun at random about its facing axis.
                goreR.Add(Part(stain.transform, Mesh(1), i % 2 == 0 ? bloodMat : dried, Vector3.zero, new Vector3(r, r * 1.3f, 0.012f),
                    Quaternion.LookRotation(outward) * Quaternion.Euler(0f, 0f, (float)rnd.NextDouble() * 180f)));
                // A streak below the stain, pushed out by 0.004 so it sits just in front of it.
                goreR.Add(Part(stain.transform, Mesh(1), dried, new Vector3(0f, -r * 0.8f, 0f) + outward * 0.004f, new Vector3(r * 0.35f, r * 0.9f, 0.01f), Quaternion.LookRotation(outward)));
                stain.SetActive(false);
                stains[i] = stain;
            }
        }

        /// <summary>
        /// drain fades colours toward a cool grey and dulls gloss, glow drives eye emission, and
        /// charred darkens everything toward near black; each is a 0 to 1 factor.
        /// </summary>
        internal void SetSoul(float drain, float glow, float charred = 0f)
        {
            if (!Root) return;
            // Changes under 0.004 on all three inputs are ignored, so the call can run every
            // frame.
            if (Mathf.Abs(drain - soulDrain) < 0.004f && Mathf.Abs(glow - soulGlow) < 0.004f
                && Mathf.Abs(charred - soulChar) < 0.004f) return;
            soulDrain = drain; soulGlow = glow; soulChar = charred;
            // The renderer list is taken once, so renderers added under Root later are never
            // tinted.
            if (soulR == null)
            {
                // First touch snapshot: each renderer's material becomes a PRIVATE copy,
                // cached once - never allocated per tick, never persisted into the scene.
                soulR = Root.GetComponentsInChildren<Renderer>(true);
                soulM = new Material[soulR.Length];
                soulC = new Color[soulR.Length];
                soulG = new float[soulR.Length];
                soulEye = new bool[soulR.Length];
                soulGore = new bool[soulR.Length];
                for (int i = 0; i < soulR.Length; i++)
                {
                    Material shared = soulR[i].sharedMaterial;
                    // A renderer without a material keeps a null entry and is skipped on every
                    // later call.
                    if (!shared) continue;
                    // The copy is DontSave, so scene unloads never free it; Destroy must release
                    // it.
                    // Eyes already given their own instance by SetEvilEyes reuse that instance.
                    int ei = evilM != null ? eyes.IndexOf(soulR[i]) : -1;
                    soulM[i] = ei >= 0 && evilM[ei] ? evilM[ei] : new Material(shared) { hideFlags = HideFlags.DontSave };
                    // An eye already turned red by SetEvilEyes takes its original colour from that
                    // snapshot, so draining starts from the real colour and not from the red.
                    soulC[i] = ei >= 0 && evilM[ei] ? evilC[ei] : shared.color;
                    // Falls back to a gloss of 0.1 when the shader has no _Glossiness property.
                    soulG[i] = shared.HasProperty("_Glossiness") ? shared.GetFloat("_Glossiness") : 0.1f;
                    soulEye[i] = eyes.Contains(soulR[i]);
                    soulGore[i] = goreR.Contains(soulR[i]);
                    if (soulEye[i]) soulM[i].EnableKeyword("_EMISSION");
                    // From here the renderer draws the private copy, so tinting never reaches the
                    // cached material shared with other dolls.
                    soulR[i].sharedMaterial = soulM[i];
                }
            }
            for (int i = 0; i < soulR.Length; i++)
            {
                Material m = soulM[i];
                if (!m) continue;
                Color p = soulC[i];
                // Example: a white source (grayscale 1) fades to (0.58, 0.61, 0.69), a blue-grey;
                // a black source fades to (0.03, 0.04, 0.06).
                float gr = p.grayscale;
                Color faded = new Color(gr * 0.55f + 0.03f, gr * 0.57f + 0.04f, gr * 0.63f + 0.06f, p.a);
                // Gore pieces keep their colour while the body drains.
                float d = soulGore[i] ? 0f : drain;
                // Drain is applied first and char second, so charred = 1 gives the near-black
                // colour whatever the drain value.
                m.color = Color.Lerp(Color.Lerp(p, faded, d), new Color(0.05f, 0.04f, 0.035f, p.a), charred);
                m.SetFloat("_Glossiness", Mathf.Lerp(soulG[i], 0.02f, d));
                // For eyes this rewrites the colour and emission that SetEvilEyes wrote, so
                // whichever of the two ran last decides how the eyes look.
                if (soulEye[i]) m.SetColor("_EmissionColor", DollSoul.SoulCol * (glow * 2.4f));
            }
        }

        /// <summary>
        /// Material cache shared by every doll, keyed by MatK's packed colour, gloss and kind.
        /// </summary>
        private static readonly Dictionary<int, Material> mats = new Dictionary<int, Material>();

        /// <summary>
        /// seed drives every random choice, size 0 alone adds the golden bow, and height sets the
        /// root scale.
        /// </summary>
        internal static DollVisual Build(int seed, int size, float height)
        {
            // The same seed always yields the same doll, because every choice comes from this one
            // generator.
            System.Random rnd = new System.Random(seed * 7919 + 17);
            // Each Pick call consumes one random number, so changing the order of the calls below
            // changes every doll built from a given seed.
            Color Pick(Color[] options) { return options[rnd.Next(options.Length)]; }
            Color[] palette = { // dress colours
                new Color(0.72f, 0.22f, 0.2f), new Color(0.85f, 0.64f, 0.2f),
                new Color(0.18f, 0.55f, 0.55f), new Color(0.6f, 0.5f, 0.76f),
                new Color(0.3f, 0.42f, 0.66f), new Color(0.42f, 0.6f, 0.3f), new Color(0.9f, 0.55f, 0.62f) };
            Color[] skin = { new Color(0.93f, 0.84f, 0.7f), new Color(0.86f, 0.74f, 0.6f), new Color(0.95f, 0.9f, 0.82f) };
            Color[] yarn = { new Color(0.86f, 0.36f, 0.14f), new Color(0.13f, 0.1f, 0.1f),
                new Color(0.95f, 0.8f, 0.36f), new Color(0.45f, 0.28f, 0.15f), new Color(0.95f, 0.55f, 0.7f) };
            Color[] instinct = { new Color(0.15f, 0.12f, 0.12f), new Color(0.36f, 0.21f, 0.12f), new Color(0.55f, 0.12f, 0.14f) };
            Color[] eye = { new Color(0.75f, 0.1f, 0.12f), new Color(0.15f, 0.35f, 0.8f), new Color(0.1f, 0.55f, 0.3f) };
            DollVisual d = new DollVisual { H = height };
            Color dress = Pick(palette); Color muslin = Pick(skin); Color yarnCol = Pick(yarn);
            Color instinctCol = Pick(instinct); Color shirt = Pick(palette);
            // Keeps the shirt distinct from the dress by stepping three entries on; for example a
            // dress at index 5 gives a shirt at (5 + 3) % 7 = 1.
            if (shirt == dress) shirt = palette[(Array.IndexOf(palette, dress) + 3) % palette.Length];
            Color blackU = new Color(0.3f, 0.06f, 0.08f); // dark red thread
            Color button = new Color(0.95f, 0.92f, 0.82f);
            Color black = new Color(0.05f, 0.05f, 0.06f); // pupil / shoe button
            // One chance in three of black eyes; otherwise one of the three eye colours.
            Color eyeCol = rnd.Next(3) == 0 ? black : Pick(eye);
            d.Dress = dress;
            GameObject root = new GameObject("CreaturePoupee");
            // The root survives scene loads, so only Destroy removes it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.transform.localScale = Vector3.one * height;
            d.Root = root;

            // Same base height of 0.28 that Apply writes back each frame.
            d.hips = Node("Hanches", root.transform, new Vector3(0f, 0.28f, 0f));
            Part(d.hips, Mesh(1), Cloth(dress), new Vector3(0, 0.05f, 0), new Vector3(0.4f, 0.24f, 0.33f));
            // petticoat ruffle ring under the skirt, then an apron at the front
            Color lace = new Color(0.9f, 0.86f, 0.76f);
            // Fourteen ruffle pieces on an ellipse with radius 0.178 in X and 0.145 in Z, each
            // turned to follow the ring.
            for (int i = 0; i < 14; i++)
            {
                float ang = i * Mathf.PI * 2f / 14f;
                Part(d.hips, Mesh(1), Muslin(lace), new Vector3(Mathf.Sin(ang) * 0.178f, -0.045f, Mathf.Cos(ang) * 0.145f), new Vector3(0.075f, 0.045f, 0.06f), Quaternion.Euler(0, ang * Mathf.Rad2Deg, 0));
            }
            // The apron sits at z 0.135, on the front of the skirt.
            Part(d.hips, Mesh(1), Muslin(button), new Vector3(0f, 0.035f, 0.135f), new Vector3(0.2f, 0.17f, 0.06f));

            d.torso = Node("Torse", d.hips, new Vector3(0f, 0.19f, 0f));
            Part(d.torso, Mesh(1), Cloth(dress), Vector3.zero, new Vector3(0.32f, 0.3f, 0.24f));
            // patch on the chest
            Part(d.torso, Mesh(3), Cloth(shirt), new Vector3(0.055f, 0.02f, 0.112f), new Vector3(0.08f, 0.08f, 0.012f), Quaternion.Euler(0, 0, 14));
            // crossed stitch over the chest, then stitch marks down each side
            Part(d.torso, Mesh(3), Cloth(blackU), new Vector3(-0.05f, 0.03f, 0.114f), new Vector3(0.075f, 0.009f, 0.008f), Quaternion.Euler(0, 0, 40));
            Part(d.torso, Mesh(3), Cloth(blackU), new Vector3(-0.05f, 0.03f, 0.114f), new Vector3(0.075f, 0.009f, 0.008f), Quaternion.Euler(0, 0, -40));
            // Four stitches on each side (side -1 and +1), leaning in opposite directions.
            for (int side = -1; side <= 1; side += 2) for (int k = 0; k < 4; k++)
                    Part(d.torso, Mesh(3), Cloth(blackU), new Vector3(0.155f * side, -0.07f + k * 0.045f, 0.020f), new Vector3(0.006f, 0.022f, 0.006f), Quaternion.Euler(0, 0, 25 * side));
            // lace collar ruffle
            for (int i = 0; i < 11; i++)
            {
                // Eleven pieces spread from -1.35 to 1.35 radians around the front of the neck.
                float ang = (i - 5) * 0.27f;
                Part(d.torso, Mesh(1), Muslin(lace), new Vector3(Mathf.Sin(ang) * 0.115f, 0.125f, Mathf.Cos(ang) * 0.088f), new Vector3(0.06f, 0.028f, 0.05f), Quaternion.Euler(-25, ang * Mathf.Rad2Deg, 0));
            }
            // Two chest buttons in the eye colour, or in a pale cream when the eyes are black.
            for (int i = 0; i < 2; i++) Part(d.torso, Mesh(2), Button(eyeCol == black ? new Color(0.85f, 0.8f, 0.7f) : eyeCol), new Vector3(0f, 0.06f - i * 0.065f, 0.119f), new Vector3(0.028f, 0.006f, 0.028f), Quaternion.Euler(90, 0, 0));

            // The neck node is the head's pivot, and the head sphere sits 0.16 above it, so head
            // rotation in Apply turns about the neck.
            d.neck = Node("Cou", d.hips, new Vector3(0f, 0.33f, 0f));
            Part(d.neck, Mesh(1), Muslin(muslin), new Vector3(0, 0.16f, 0), new Vector3(0.36f, 0.34f, 0.32f));
            // A yarn cap over the top and back of the head
            Part(d.neck, Mesh(1), Yarn(yarnCol), new Vector3(0, 0.205f, -0.025f), new Vector3(0.39f, 0.31f, 0.34f));
            for (int i = 0; i < 6; i++) // wispy fringe curling down over the forehead
            {
                // Six strands spaced 0.04 apart from x = -0.1, each with a small random jitter;
                // the outer strands sit further back to follow the curve of the head.
                float px = -0.1f + i * 0.04f + (float)rnd.NextDouble() * 0.01f;
                Part(d.neck, Mesh(0), Yarn(yarnCol), new Vector3(px, 0.265f, 0.125f - Mathf.Abs(px) * 0.25f), new Vector3(0.026f, 0.042f + (float)rnd.NextDouble() * 0.012f, 0.026f), Quaternion.Euler(-28, 0, px * 90f));
            }
            for (int i = 0; i < 9; i++) // neck seam stitches
            {
                // Nine stitches around the front of the neck, 0.36 radians apart.
                float ang = (i - 4) * 0.36f;
                Part(d.neck, Mesh(3), Cloth(blackU), new Vector3(Mathf.Sin(ang) * 0.085f, 0, Mathf.Cos(ang) * 0.075f), new Vector3(0.006f, 0.026f, 0.006f), Quaternion.Euler(0, ang * Mathf.Rad2Deg, 18));
            }
            // nose
            Part(d.neck, Mesh(1), Muslin(muslin * 0.95f), new Vector3(0, 0.14f, 0.158f), new Vector3(0.03f, 0.028f, 0.022f));
            for (int side = -1; side <= 1; side += 2)
            {
                // The -X eye is always black and the +X eye uses eyeCol, so the two match only
                // when eyeCol is black.
                Color glint = side < 0 ? black : eyeCol; // mismatched button eyes
                // Only the button pieces are recorded as eyes; the thread crosses over them are
                // not.
                d.eyes.Add(Part(d.neck, Mesh(2), Button(glint), new Vector3(0.066f * side, 0.18f, 0.146f), new Vector3(0.072f, 0.012f, 0.072f), Quaternion.Euler(90, 0, 0)));
                // Two thin bars at +45 and -45 degrees form an X of thread over the button, set
                // slightly in front of it.
                Part(d.neck, Mesh(3), Cloth(button), new Vector3(0.066f * side, 0.18f, 0.159f), new Vector3(0.048f, 0.006f, 0.004f), Quaternion.Euler(0, 0, 45));
                Part(d.neck, Mesh(3), Cloth(button), new Vector3(0.066f * side, 0.18f, 0.159f), new Vector3(0.048f, 0.006f, 0.004f), Quaternion.Euler(0, 0, -45));
                // cheek blush, yarn pigtails and a bow
                Part(d.neck, Mesh(1), Cloth(new Color(0.95f, 0.55f, 0.58f)), new Vector3(0.105f * side, 0.125f, 0.124f), new Vector3(0.05f, 0.03f, 0.012f), Quaternion.Euler(0, 40 * side, 0));
                // Two stacked yarn puffs per side form a pigtail, and the box after them is the
                // bow.
                Part(d.neck, Mesh(0), Yarn(yarnCol), new Vector3(0.175f * side, 0.12f, -0.03f), new Vector3(0.055f, 0.085f, 0.055f), Quaternion.Euler(0, 0, 22 * side));
                Part(d.neck, Mesh(0), Yarn(yarnCol), new Vector3(0.205f * side, 0.035f, -0.035f), new Vector3(0.042f, 0.06f, 0.042f), Quaternion.Euler(0, 0, 10 * side));
                Part(d.neck, Mesh(1), Cloth(shirt), new Vector3(0.16f * side, 0.215f, -0.03f), new Vector3(0.05f, 0.04f, 0.04f));
            }
            // stitched mouth
            Part(d.neck, Mesh(3), Cloth(blackU), new Vector3(0f, 0.095f, 0.149f), new Vector3(0.11f, 0.006f, 0.006f));
            for (int i = 0; i < 4; i++)
            {
                // Four vertical stitches from x = -0.042 to 0.042, set back slightly toward the
                // edges to follow the face.
                float mx = -0.042f + i * 0.028f;
                Part(d.neck, Mesh(3), Cloth(blackU), new Vector3(mx, 0.095f, 0.148f - Mathf.Abs(mx) * 0.12f), new Vector3(0.006f, 0.03f, 0.006f));
            }
            // -- the smallest size wears a golden bow
            if (size == 0)
            {
                Color bronze = new Color(1f, 0.78f, 0.22f);
                Part(d.neck, Mesh(1), Button(bronze), new Vector3(0.05f, 0.35f, 0f), new Vector3(0.08f, 0.055f, 0.035f), Quaternion.Euler(0, 0, -18));
                Part(d.neck, Mesh(1), Button(bronze), new Vector3(-0.05f, 0.35f, 0f), new Vector3(0.08f, 0.055f, 0.035f), Quaternion.Euler(0, 0, 18));
                Part(d.neck, Mesh(1), Button(bronze), new Vector3(0f, 0.345f, 0f), new Vector3(0.035f, 0.035f, 0.035f));
            }
            // -- arms and legs ------------------
            d.armL = Limb(d.hips, new Vector3(0.15f, 0.3f, 0f), muslin, muslin, 0.075f, 0.26f, 0.08f);
            d.armR = Limb(d.hips, new Vector3(-0.15f, 0.3f, 0f), muslin, muslin, 0.075f, 0.26f, 0.08f);
            d.legL = Limb(d.hips, new Vector3(0.075f, -0.005f, 0f), muslin, instinctCol, 0.09f, 0.26f, 0.1f, foot: true);
            d.legR = Limb(d.hips, new Vector3(-0.075f, -0.005f, 0f), muslin, instinctCol, 0.09f, 0.26f, 0.1f, foot: true);
            // Stocking bands are an off-white or the dress colour lightened 55% toward white.
            Color stockBands = rnd.Next(2) == 0 ? new Color(0.92f, 0.9f, 0.84f) : Color.Lerp(dress, Color.white, 0.55f);
            foreach (Transform sl in new[] { d.armL, d.armR })
            {
                Part(sl, Mesh(1), Cloth(dress), new Vector3(0, -0.035f, 0), new Vector3(0.12f, 0.11f, 0.12f)); // puffed sleeve
            }
            foreach (Transform leg in new[] { d.legL, d.legR })
            {
                // striped stocking and a shoe strap
                Part(leg, Mesh(0), Stripes(stockBands), new Vector3(0f, -0.16f, 0f), new Vector3(0.096f, 0.1f, 0.096f));
                Part(leg, Mesh(3), Button(instinctCol * 0.7f), new Vector3(0f, -0.235f, 0.04f), new Vector3(0.105f, 0.012f, 0.03f));
            }
            // Must run last, after every joint transform exists.
            d.BuildGore(dress); // hidden stumps and stains, shown by SetGore
            return d;
        }

        /// <summary>One limb: a capsule rod ending in a foot (legs) or a mitten hand (arms).</summary>
        private static Transform Limb(Transform parent, Vector3 at, Color c, Color end, float thick, float len, float endSize, bool foot = false)
        {
            Transform t = Node("Membre", parent, at);
            Part(t, Mesh(0), Muslin(c), new Vector3(0, -len * 0.5f, 0), new Vector3(thick, len * 0.5f, thick));
            if (foot)
            {
                // The foot is stretched forward (Z scale 1.45) and pushed 0.025 toward the front.
                Part(t, Mesh(1), Cloth(end), new Vector3(0, -len, 0.025f), new Vector3(endSize, endSize * 0.6f, endSize * 1.45f));
            }
            else
            {
                Part(t, Mesh(1), Muslin(end), new Vector3(0, -len - 0.01f, 0), new Vector3(endSize * 0.8f, endSize * 1.2f, endSize * 0.55f)); // hand
                // A small thumb piece tilted forward on the front of the hand.
                Part(t, Mesh(1), Muslin(end), new Vector3(0, -len + 0.005f, endSize * 0.32f), new Vector3(endSize * 0.36f, endSize * 0.5f, endSize * 0.36f), Quaternion.Euler(-25, 0, 0));
            }
            return t;
        }

        private static Transform Node(string name, Transform parent, Vector3 pos)
        {
            Transform t = new GameObject(name).transform;
            // SetParent with false keeps local values, so pos is read in the parent's space.
            t.SetParent(parent, false); t.localPosition = pos;
            return t;
        }

        /// <summary>
        /// Uses the shared mesh and shared material, so every piece built from the same cached
        /// material shares it until SetSoul or SetEvilEyes gives it a copy.
        /// </summary>
        private static MeshRenderer Part(Transform parent, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Quaternion? rot = null)
        {
            GameObject g = new GameObject("Piece"); g.transform.SetParent(parent, false);
            g.transform.localPosition = pos; g.transform.localRotation = rot ?? Quaternion.identity;
            g.transform.localScale = scale;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; mr.receiveShadows = true;
            return mr;
        }

        /// <summary>
        /// Requires a rig made by Build; dt is in seconds and every pose field eases toward its
        /// target at the same rate.
        /// </summary>
        internal void Apply(Pose p, float dt)
        {
            // Frame-rate independent smoothing: at dt = 1/60, s = 1 - e^(-0.233), about 0.208, so
            // each frame closes about 21% of the gap; dt = 0 leaves the pose unchanged.
            float s = 1f - Mathf.Exp(-dt * 14f);
            cur.Sit = Mathf.Lerp(cur.Sit, p.Sit, s); cur.Bob = Mathf.Lerp(cur.Bob, p.Bob, s);
            cur.Lean = Mathf.Lerp(cur.Lean, p.Lean, s); cur.Twist = Mathf.Lerp(cur.Twist, p.Twist, s);
            cur.HeadPitch = Mathf.Lerp(cur.HeadPitch, p.HeadPitch, s); cur.HeadRoll = Mathf.Lerp(cur.HeadRoll, p.HeadRoll, s);
            cur.HeadYaw = Mathf.Lerp(cur.HeadYaw, p.HeadYaw, s); cur.Breath = Mathf.Lerp(cur.Breath, p.Breath, s);
            cur.ArmLX = Mathf.Lerp(cur.ArmLX, p.ArmLX, s); cur.ArmLZ = Mathf.Lerp(cur.ArmLZ, p.ArmLZ, s);
            cur.ArmRX = Mathf.Lerp(cur.ArmRX, p.ArmRX, s); cur.ArmRZ = Mathf.Lerp(cur.ArmRZ, p.ArmRZ, s);
            cur.LegLX = Mathf.Lerp(cur.LegLX, p.LegLX, s); cur.LegLZ = Mathf.Lerp(cur.LegLZ, p.LegLZ, s);
            cur.LegRX = Mathf.Lerp(cur.LegRX, p.LegRX, s); cur.LegRZ = Mathf.Lerp(cur.LegRZ, p.LegRZ, s);

            // For example Sit = 1 with no Bob lowers the hips from 0.28 to 0.11.
            hips.localPosition = new Vector3(0, 0.28f + cur.Bob - cur.Sit * 0.17f, 0);
            hips.localRotation = Quaternion.Euler(cur.Lean, cur.Twist, 0);
            // Breath 0.05 gives a torso scale of (1.05, 1.025, 1.05), which also scales the chest
            // details parented to it.
            torso.localScale = new Vector3(1f + cur.Breath, 1f + cur.Breath * 0.5f, 1f + cur.Breath);
            neck.localRotation = Quaternion.Euler(cur.HeadPitch, cur.HeadYaw, cur.HeadRoll);
            armL.localRotation = Quaternion.Euler(cur.ArmLX, 0, cur.ArmLZ);
            armR.localRotation = Quaternion.Euler(cur.ArmRX, 0, cur.ArmRZ);
            // Subtracting the hip lean from the leg pitch cancels the hips' X rotation, so a
            // leaning body does not swing its legs with it.
            legL.localRotation = Quaternion.Euler(cur.LegLX - cur.Lean, 0, cur.LegLZ);
            legR.localRotation = Quaternion.Euler(cur.LegRX - cur.Lean, 0, cur.LegRZ);
        }

        /// <summary>
        /// Frees the DontSave material copies from SetSoul, which scene unloads leave alive, then
        /// the root; the static caches stay for other dolls.
        /// </summary>
        internal void Destroy()
        {
            if (soulM != null) foreach (Material m in soulM) if (m) UnityEngine.Object.Destroy(m);
            soulM = null;
            // Root is cleared even when it was already gone.
            if (Root) UnityEngine.Object.Destroy(Root); Root = null;
        }

        /// <summary>
        /// Index 0 is a capsule, 1 a sphere, 2 a cylinder and 3 a cube.
        /// </summary>
        internal static Mesh Mesh(int i)
        {
            if (meshes == null)
            {
                meshes = new Mesh[4];
                PrimitiveType[] p = { PrimitiveType.Capsule, PrimitiveType.Sphere, PrimitiveType.Cylinder, PrimitiveType.Cube };
                for (int k = 0; k < 4; k++)
                {
                    // A temporary primitive is built only to take its built-in mesh, then
                    // destroyed at once so no stray object remains.
                    GameObject g = GameObject.CreatePrimitive(p[k]);
                    meshes[k] = g.GetComponent<MeshFilter>().sharedMesh;
                    UnityEngine.Object.DestroyImmediate(g);
                }
            }
            return meshes[i];
        }

        /// <summary>
        /// Every preset ends in MatK, so equal colour, gloss and pattern give one shared material.
        /// </summary>
        private static Material Cloth(Color c) { return Mat(c, 0.06f, true); }
        private static Material Muslin(Color c) { return MatK(c, 0.05f, 2); }
        private static Material Yarn(Color c) { return MatK(c, 0.03f, 3); }
        private static Material Stripes(Color c) { return MatK(c, 0.05f, 4); }
        private static Material Button(Color c) { return Mat(c, 0.72f, false); }
        /// <summary>
        /// tex true picks texture kind 1; false gives an untextured material.
        /// </summary>
        internal static Material Mat(Color c, float gloss, bool tex) { return MatK(c, gloss, tex ? 1 : 0); }
        /// <summary>
        /// Builds and caches a 128 x 128 greyscale albedo and a matching normal map for one pattern
        /// kind; a cache entry whose albedo was destroyed is rebuilt.
        /// </summary>
        private static TexPair Tex(int kind)
        {
            TexPair tp;
            if (texs.TryGetValue(kind, out tp) && tp.Alb) return tp;
            Color[] px = new Color[128 * 128];
            float[] relief = new float[128 * 128];
            for (int py = 0; py < 128; py++) for (int pxx = 0; pxx < 128; pxx++)
            {
                float u = pxx / 128f, v = py / 128f;
                float a, r; TexPixel(kind, pxx, py, u, v, out a, out r);
                // The albedo is grey, so the material colour supplies the hue.
                px[py * 128 + pxx] = new Color(a, a, a, 1f);
                relief[py * 128 + pxx] = r;
            }
            tp = new TexPair();
            tp.Alb = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            { name = "CreaturePoupeeTex" + kind, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.DontSave };
            // Builds mipmaps and then drops the CPU copy of the pixels.
            tp.Alb.SetPixels(px); tp.Alb.Apply(true, true);
            // The height field becomes a normal map; if that fails the material stays flat.
            try
            {
                // The relief strength is 3 for the candy stripe and 2 for the other patterns.
                Color[] nrm = ChapelPaint.Normal(128, 128, relief, kind == 3 ? 3f : 2f, true);
                // The last constructor argument makes the texture linear, as a normal map needs.
                tp.Nrm = new Texture2D(128, 128, TextureFormat.RGBA32, true, true)
                { name = "CreaturePoupeeRelief" + kind, wrapMode = TextureWrapMode.Repeat,
                  filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave };
                tp.Nrm.SetPixels(nrm); tp.Nrm.Apply(true, true);
            } catch { tp.Nrm = null; }
            texs[kind] = tp;
            return tp;
        }

        /// <summary>
        /// Tileable noise: four samples offset by one period are blended by u and v, so u = 0 and u
        /// = 1 (and likewise v) give the same value and the texture wraps without a seam; sx shifts
        /// each layer to its own region of the noise.
        /// </summary>
        private static float PN(float u, float v, float f, float sx = 0f)
        {
            float a = Mathf.PerlinNoise(u * f + sx, v * f);
            float b = Mathf.PerlinNoise((u - 1f) * f + sx, v * f);
            float d = Mathf.PerlinNoise(u * f + sx, (v - 1f) * f);
            float c = Mathf.PerlinNoise((u - 1f) * f + sx, (v - 1f) * f);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(d, c, u), v);
        }

        /// <summary>
        /// a is the albedo brightness and h the height used for relief; both are clamped to 0..1 at
        /// the end.
        /// </summary>
        private static void TexPixel(int kind, int x, int y, float u, float v, out float a, out float h)
        {
            // Three noise layers at frequencies 4, 2 and 24, shared by every pattern.
            float n1 = PN(u, v, 4f, 3.1f);
            float n2 = PN(u, v, 2f, 11.7f);
            float n3 = PN(u, v, 24f, 5.5f);
            switch (kind)
            {
                case 1: // dimity: alternating tiles of vertical and horizontal ribs
                    {
                        // 4-pixel tiles in a checkerboard, 32 tiles per side across the 128-pixel
                        // texture.
                        int ti = x / 4, tj = y / 4;
                        bool flower = (ti + tj) % 2 == 0;
                        float fu = (x % 4 + 0.5f) / 4f, fv = (y % 4 + 0.5f) / 4f;
                        // Each tile has one rib, running across it in one checkerboard colour and
                        // down it in the other.
                        float pet = flower ? Mathf.Sin(fv * Mathf.PI) : Mathf.Sin(fu * Mathf.PI);
                        // Rows or columns whose noise exceeds 0.68 get a small raised bump of
                        // 0.08.
                        float dotC = (flower ? Mathf.PerlinNoise(tj * 0.7f, 3f) : Mathf.PerlinNoise(ti * 0.7f, 9f)) > 0.68f ? 0.08f : 0f;
                        h = 0.35f + 0.55f * pet + dotC;
                        // Darkened by the rib, a little fine noise, patches where n2 is high, and
                        // the broad layer.
                        a = (0.7f + 0.3f * pet) * (0.92f + 0.08f * n3) - 0.16f * Mathf.Clamp01(n2 * 2.4f - 1.45f) - 0.05f * n1; break;
                    }
                case 2: // cretonne: fine lattice with folds and a small stitched cross
                    {
                        float a1 = 0.5f + 0.5f * Mathf.Sin(x * Mathf.PI), a2 = 0.5f + 0.5f * Mathf.Sin(y * Mathf.PI);
                        // Picks between the two waves by the parity of x + y.
                        float lat = ((x + y) % 2 == 0) ? a1 : a2;
                        float fold = Mathf.Clamp01(n2 * 2.2f - 1.2f);
                        // Only pixels where n2 lies within 0.012 of 0.62 are darkened, which draws
                        // a thin line along one noise contour.
                        float mark = Mathf.Abs(n2 - 0.62f) < 0.012f ? 0.07f : 0f; // one thin crease across it
                        h = 0.5f + 0.18f * lat + 0.1f * n3;
                        a = 0.9f + 0.06f * lat - 0.17f * fold - mark - 0.05f * n1;
                        float across = u - 0.25f, vert = v - 0.30f;
                        // Inside a 0.1 by 0.07 box centred at (0.25, 0.30), pixels near either
                        // diagonal are darkened by 25% and raised, forming a small X.
                        if (Mathf.Abs(across) < 0.05f && Mathf.Abs(vert) < 0.035f)
                        {
                            if (Mathf.Abs(across - vert) < 0.005f || Mathf.Abs(across + vert) < 0.005f) { a *= 0.75f; h += 0.2f; }
                        }
                        break;
                    }
                case 3: // candy stripe
                    {
                        // 8-pixel columns, 16 stripes across the texture, with uu running 0..1
                        // inside each column.
                        float t0 = (x + 0.5f) / 8f, uu = t0 - Mathf.Floor(t0);
                        // The y term shifts the sine down the texture, which slants the pattern
                        // within each stripe.
                        float spiral = Mathf.Abs(Mathf.Sin(((uu * 8f + y * 0.9f) / 6f) * Mathf.PI));
                        float top = Mathf.Sin(uu * Mathf.PI);
                        h = 0.2f + 0.6f * top * (0.6f + 0.4f * spiral);
                        a = 0.55f + 0.4f * top * (0.7f + 0.3f * spiral) + 0.08f * (n3 - 0.5f);
                        break;
                    }
                default: // herringbone tweed with alternating dark and light bands
                    {
                        // 6-pixel cells; rows are grouped in fours, so bands 24 pixels tall
                        // alternate between dark (0.32) and light (0.95).
                        int r = y / 6; float fy = (y % 6 + 0.5f) / 6f, fx = (x % 6 + 0.5f) / 6f;
                        // A V shape peaks where |fx - 0.5| * 2 equals 1 - fy, giving the chevron
                        // of the weave.
                        float tr = 1f - Mathf.Abs(Mathf.Abs(fx - 0.5f) * 2f - (1f - fy));
                        bool wf = (r / 4) % 2 == 1;
                        h = 0.3f + 0.6f * Mathf.Clamp01(tr);
                        a = (wf ? 0.32f : 0.95f) * (0.82f + 0.18f * Mathf.Clamp01(tr)) - 0.08f * n1; break;
                    }
            }
            a = Mathf.Clamp01(a); h = Mathf.Clamp01(h);
        }

        // Plain woven canvas texture, built once.
        private static Texture2D Fabric()
        {
            if (fabric) return fabric;
            fabric = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            { name = "CreatureToile", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[64 * 64];
            System.Random rnd = new System.Random(4242);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                bool warp = ((x >> 1) + (y >> 1)) % 2 == 0;
                float across = 0.5f + 0.5f * Mathf.Cos((x % 2) * Mathf.PI);
                float down = 0.5f + 0.5f * Mathf.Cos((y % 2) * Mathf.PI);
                float weave = warp ? 0.82f + 0.18f * down : 0.82f + 0.18f * across;
                float wear = 0.94f + 0.06f * Mathf.PerlinNoise(x * 0.09f + 3.1f, y * 0.09f + 7.7f)
                    - 0.1f * Mathf.Clamp01(Mathf.PerlinNoise(x * 0.05f, y * 0.05f) * 2.2f - 1.4f);
                byte g = (byte)(Mathf.Clamp01(weave * wear * (0.96f + 0.04f * (float)rnd.NextDouble())) * 255f);
                px[y * 64 + x] = new Color32(g, g, g, 255);
            }
            fabric.SetPixels32(px);
            fabric.Apply(true, false);
            return fabric;
        }

        /// <summary>
        /// Materials are cached by key; a cached material that has since been destroyed is rebuilt
        /// and replaces its entry.
        /// </summary>
        private static Material MatK(Color c, float gloss, int kind)
        {
            // Packs the colour channels, pattern kind and gloss into one int; for example pure red
            // with kind 0 and gloss 0.72 gives (255 << 17) ^ (36 << 3) = 33423648.
            int key = ((int)(c.r * 255f) << 17) ^ ((int)(c.g * 255f) << 9) ^ (int)(c.b * 255f) ^ (kind << 27) ^ ((int)(gloss * 50f) << 3);
            Material m;
            if (mats.TryGetValue(key, out m) && m) return m;
            // Looked up once and reused for every later material.
            if (!standard) standard = Shader.Find("Standard");
            // DontSave keeps the cached material alive across scene unloads.
            m = new Material(standard) { name = "CreaturePoupeeTissu", color = c, hideFlags = HideFlags.DontSave };
            m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", 0f);
            if (kind > 0) // 1 = dimity, 2 = cretonne, 3 = candy stripe, 4 = tweed
            {
                TexPair tx = Tex(kind);
                m.mainTexture = tx.Alb;
                // Tweed tiles once across the mesh and the other patterns twice.
                m.mainTextureScale = kind == 4 ? new Vector2(1f, 1f) : kind == 3 ? new Vector2(2f, 2f) : new Vector2(2f, 2f);
                // The normal map is only set when Tex built one, and the candy stripe gets a
                // stronger bump of 1.2.
                if (tx.Nrm) { m.SetTexture("_BumpMap", tx.Nrm); m.SetFloat("_BumpScale", kind == 3 ? 1.2f : 0.8f); m.EnableKeyword("_NORMALMAP"); }
            }
            mats[key] = m; return m;
        }
        /// <summary>
        /// Albedo and normal map for one pattern kind; Nrm is null when building it failed.
        /// </summary>
        private sealed class TexPair { public Texture2D Alb, Nrm; }
        /// <summary>
        /// Texture cache keyed by pattern kind, shared by every material that uses that kind.
        /// </summary>
        private static readonly Dictionary<int, TexPair> texs = new Dictionary<int, TexPair>();
    }
}
