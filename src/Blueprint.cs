/*
 * Shows a translucent preview of a piece that the player aims, rotates and then confirms or
 * cancels. Start builds the preview from the Spec's Build callback, adds a direction arrow,
 * removes its colliders and stores everything in static fields. Update runs the per-frame loop: it
 * aims with raycasts, applies the player's rotation, tints red on overlap and passes position and
 * yaw to Spec.Confirm on left click. Because all state is static, only one placement exists at a
 * time, and Start cancels any earlier one first.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorteRix
{
    static class Blueprint
    {
        /// <summary>
        /// Build fills the preview root using the material it is given. Colliders under Ignore are
        /// left out of aiming and overlap tests. CheckCenter and CheckHalf describe an overlap box
        /// in the preview's local space.
        /// </summary>
        internal sealed class Spec
        {
            public string Name;
            public Action<Transform, Material> Build;
            public List<Transform> Ignore = new List<Transform>();
            /// <summary>
            /// A CheckHalf of zero turns the overlap test off, because Blocked then returns false.
            /// </summary>
            public Vector3 CheckCenter, CheckHalf;
            public Func<Vector3, float, string> Confirm;   // pos, yaw (degrés) -> message
        }

        static Spec spec;
        static GameObject ghost;
        static Material okMat, badMat;
        static readonly List<Renderer> rends = new List<Renderer>();
        /// <summary>
        /// yawOff is the player's added rotation in degrees. startT starts the 0.35 s input guard,
        /// and hintT is when the hint is next refreshed.
        /// </summary>
        static float yawOff, startT, hintT;
        /// <summary>
        /// Caches the last overlap result so materials are only swapped when it changes.
        /// </summary>
        static bool lastBad;
        static Vector3 pos;
        static float yaw;

        internal static bool Active => spec != null && ghost != null;

        internal static void Start(Spec s)
        {
            // Silently removes any earlier preview first, so two ghosts never coexist.
            Cancel(false);
            Mats();
            spec = s; yawOff = 0f; startT = Time.unscaledTime; lastBad = false;
            ghost = new GameObject("CreaturePlanBleu");
            s.Build(ghost.transform, okMat);
            // flèche : devant le hologramme, pour voir où la pièce regardera
            Part(ghost.transform, PrimitiveType.Cube, new Vector3(0f, 0.01f, 0.55f), new Vector3(0.05f, 0.01f, 0.5f), okMat);
            // These two bars are rotated by ±40° to form an arrowhead on local +Z, the direction
            // the piece will face.
            Part(ghost.transform, PrimitiveType.Cube, new Vector3(0.09f, 0.01f, 0.74f), new Vector3(0.05f, 0.01f, 0.24f), okMat, new Vector3(0, -40, 0));
            Part(ghost.transform, PrimitiveType.Cube, new Vector3(-0.09f, 0.01f, 0.74f), new Vector3(0.05f, 0.01f, 0.24f), okMat, new Vector3(0, 40, 0));
            // Renderers are collected after Build and the arrow so that both are tinted, including
            // inactive children.
            rends.Clear();
            foreach (var r in ghost.GetComponentsInChildren<Renderer>(true))
            { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; rends.Add(r); }
            // Object.Destroy only takes effect at the end of the frame, so Skip also ignores ghost
            // children in the meantime.
            foreach (var c in ghost.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            // Update cancels placement whenever DebugMenu.Open is set, so the menu is closed here
            // first.
            DebugMenu.Open = false;
            Hud.Message("Plan : clic gauche = poser  |  molette / R = tourner  |  clic droit = annuler", 4f);
        }

        internal static void Cancel(bool say = true)
        {
            if (ghost != null) UnityEngine.Object.Destroy(ghost);
            ghost = null;
            // The cancel message only appears if a placement was actually active.
            if (spec != null && say) Hud.Message("Placement annule", 2f);
            spec = null; rends.Clear();
        }

        /// <summary>
        /// Builds one collider-free primitive under parent with a local transform. It uses
        /// sharedMaterial, so later swaps and animations act on the shared okMat and badMat.
        /// </summary>
        internal static GameObject Part(Transform parent, PrimitiveType type,
            Vector3 lp, Vector3 size, Material m, Vector3 euler = default(Vector3))
        {
            var g = GameObject.CreatePrimitive(type);
            var c = g.GetComponent<Collider>();
            if (c != null) UnityEngine.Object.Destroy(c);
            g.name = "CreaturePlanPiece";
            g.transform.SetParent(parent, false);
            g.transform.localPosition = lp;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = m;
            return g;
        }

        // ---- mise à jour du placement + pose au clic ----------------------
        internal static void Update()
        {
            if (spec == null) return;
            // The ghost was destroyed from outside, so the spec is dropped without a message.
            if (ghost == null) { spec = null; return; }
            var cam = Camera.main;
            if (cam == null || DebugMenu.Open) { Cancel(); return; }

            var mouse = Mouse.current; var kb = Keyboard.current;
            // For the first 0.35 s, clicks and keys that cancel or place are ignored, but aiming
            // and rotating still work.
            bool guard = Time.unscaledTime - startT > 0.35f;
            if (mouse != null)
            {
                float sc = mouse.scroll.ReadValue().y;
                // Each scroll event adds 15° in its direction, whatever its size. For example, two
                // notches up give +30°.
                if (Mathf.Abs(sc) > 0.01f) yawOff += Mathf.Sign(sc) * 15f;
            }
            if (kb != null && kb.rKey.wasPressedThisFrame) yawOff += 45f;

            Vector3 c = cam.transform.position, f = cam.transform.forward;
            pos = Aim(c, f);
            Vector3 horiz = c - pos; horiz.y = 0f;
            // Atan2 of the horizontal vector from pos to the camera turns local +Z toward the
            // viewer. If the camera is 5 m along +Z, the result is 0°. When the camera is straight
            // above, the camera's yaw plus 180° is used instead.
            yaw = (horiz.sqrMagnitude > 0.0001f ? Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg : cam.transform.eulerAngles.y + 180f) + yawOff;
            ghost.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));

            // encombré ? (les cubes du chantier ne comptent pas)
            bool bad = Blocked();
            if (bad != lastBad)
            {
                lastBad = bad;
                foreach (var r in rends) if (r != null) r.sharedMaterial = bad ? badMat : okMat;
            }
            // faisceau d'hologramme
            float t = Time.unscaledTime;
            // The grid scrolls by 0.05 per second, and badMat copies the offset. Only okMat's
            // emission pulses, between 0.55 and 1.05 times its base colour.
            okMat.mainTextureOffset = new Vector2(0f, t * 0.05f);
            badMat.mainTextureOffset = okMat.mainTextureOffset;
            okMat.SetColor("_EmissionColor", new Color(0.15f, 0.45f, 1f) * (0.8f + 0.25f * Mathf.Sin(t * 4f)));

            // A 0.7 s message is refreshed every 0.5 s, so the hint stays on screen without gaps.
            if (t > hintT)
            { hintT = t + 0.5f; Hud.Message(spec.Name + (bad ? " (chevauche quelque chose)" : "") + " : clic gauche = poser, molette / R = tourner, clic droit = annuler", 0.7f); }

            if (!guard) return;
            if ((mouse != null && mouse.rightButton.wasPressedThisFrame) ||
                (kb != null && (kb.backspaceKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)))
            { Cancel(); return; }
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                // The values are copied because Cancel clears them. Cancelling before Confirm
                // removes the ghost, so Confirm may call Start again.
                var s = spec; Vector3 p = pos; float y = yaw;
                Cancel(false);
                string msg;
                try { msg = s.Confirm(p, y); }
                catch (Exception e) { msg = "erreur : " + e.Message; Plugin.Log.LogWarning("Creature : [Plan] " + e); }
                Hud.Message("[Test] " + msg, 5f);
            }
        }

        // ---- visée / encombrement, ignorent pièces, beings, phys grab -----
        static bool Skip(Collider col)
        {
            // Reports whether a collider is ignored by aiming and overlap. Triggers, loose physics
            // items, player parts, grabbable objects, the ghost itself and Spec.Ignore subtrees
            // are all skipped.
            if (col == null || col.isTrigger) return true;
            if (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic) return true; // items posés
            if (col.GetComponentInParent<PlayerAvatar>() != null || col.GetComponentInParent<PlayerController>() != null) return true;
            if (col.GetComponentInParent<PhysGrabObject>() != null) return true;
            if (ghost != null && col.transform.IsChildOf(ghost.transform)) return true;
            // This reads spec without a null check, so Skip may only run while a placement is
            // active.
            foreach (var ig in spec.Ignore) if (ig != null && col.transform.IsChildOf(ig)) return true;
            return false;
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the nearest hit that is not skipped is
        /// chosen by hand. The method returns false when nothing is left.
        /// </summary>
        static bool Hit(Vector3 o, Vector3 d, float max, out RaycastHit best)
        {
            best = default(RaycastHit);
            float bd = float.MaxValue;
            var hits = Physics.RaycastAll(o, d, max, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
                if (h.distance < bd && !Skip(h.collider)) { bd = h.distance; best = h; }
            return bd < float.MaxValue;
        }

        /// <summary>
        /// A surface with normal.y above 0.65 is used as the floor directly. A wall pushes the
        /// target 0.3 m out along its horizontal normal, and no hit puts it 4 m ahead. For example,
        /// a wall hit at (5,1,0) with normal (-1,0,0) gives (4.7,1,0).
        /// </summary>
        static Vector3 Aim(Vector3 c, Vector3 f)
        {
            RaycastHit h;
            Vector3 target;
            if (Hit(c, f, 12f, out h))
            {
                if (h.normal.y > 0.65f) return h.point;            // sol / pont : on y pose
                Vector3 hn = h.normal; hn.y = 0f;
                // A normal with no horizontal part, such as a ceiling, steps back toward the
                // camera instead.
                hn = hn.sqrMagnitude > 0.0001f ? hn.normalized : -new Vector3(f.x, 0f, f.z).normalized;
                target = h.point + hn * 0.3f;                       // mur : en face
            }
            else target = c + f * 4f;
            // redescendre sur le sol le plus proche du point visé
            RaycastHit g;
            // A downward ray from 0.3 m above the target settles on ground with normal.y above
            // 0.3. Otherwise the height of the floor under the camera within 4 m is used, and
            // failing that the target stays in the air.
            if (Hit(target + Vector3.up * 0.3f, Vector3.down, 12f, out g) && g.normal.y > 0.3f) return g.point;
            if (Hit(c, Vector3.down, 4f, out g)) return new Vector3(target.x, g.point.y, target.z);
            return target;
        }

        static bool Blocked()
        {
            if (spec.CheckHalf.sqrMagnitude < 0.000001f) return false;
            var rot = ghost.transform.rotation;
            // The box is raised 0.04 m and shrunk by 0.02 m per axis so that resting on the floor
            // does not count. With CheckHalf 0.5, the tested bottom sits at -0.44 instead of -0.5.
            Vector3 ctr = ghost.transform.TransformPoint(spec.CheckCenter + Vector3.up * 0.04f);
            var cols = Physics.OverlapBox(ctr, spec.CheckHalf - Vector3.one * 0.02f, rot, ~0, QueryTriggerInteraction.Ignore);
            foreach (var col in cols) if (!Skip(col)) return true;
            return false;
        }

        // ---- matériaux grille en hologramme bleu ---------------------------
        static void Mats()
        {
            // The materials are built once and kept for all later placements.
            if (okMat != null) return;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "CreaturePlanGrille" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.hideFlags = HideFlags.DontSave;
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Only the x<2 and y<2 edges are bright, so repeated tiles form single lines.
                    // Inner lines fall every 16 pixels.
                    bool border = x < 2 || y < 2;
                    bool line = x % 16 == 0 || y % 16 == 0;
                    float a = border ? 0.95f : (line ? 0.55f : 0.22f);
                    float br = border ? 1f : (line ? 0.85f : 0.6f);
                    px[y * 64 + x] = new Color(br, br, br, a);
                }
            tex.SetPixels(px); tex.Apply(true);
            okMat = Make(tex, new Color(0.35f, 0.65f, 1f, 0.55f), new Color(0.15f, 0.45f, 1f));
            badMat = Make(tex, new Color(1f, 0.30f, 0.25f, 0.55f), new Color(1f, 0.15f, 0.1f));
        }

        static Material Make(Texture2D tex, Color c, Color emi)
        {
            // Setting _Mode 2 together with alpha blending, ZWrite off and _ALPHABLEND_ON makes
            // the Standard shader fade.
            var m = new Material(Shader.Find("Standard")) { hideFlags = HideFlags.DontSave };
            m.color = c; m.mainTexture = tex; m.name = "CreaturePlan";
            m.mainTextureScale = new Vector2(2f, 2f);
            m.SetFloat("_Mode", 2);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON"); m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emi);
            m.SetTexture("_EmissionMap", tex);
            m.SetTextureScale("_EmissionMap", new Vector2(2f, 2f));
            m.SetFloat("_Glossiness", 0.2f);
            // A queue of 3100 draws the ghost after the default transparent queue of 3000.
            m.renderQueue = 3100;
            return m;
        }
    }
}
