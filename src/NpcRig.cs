/*
 * Builds a standing character from a copy of the local player's avatar visuals, dresses it with a
 * robe, sash and necklace, and poses it by hand. Create clones the visuals under a new root,
 * quiets its Animator, finds the head, arm and hand transforms by name, and records the bones and
 * pupil positions that ResetBones later puts back. Head and Arm then set those transforms each
 * frame, and Hand gives a point to attach things to. Static helpers share eye shapes between
 * silhouettes: CaptureEyes stores the local scale and position of eye parts by relative path, and
 * CopyEyes writes them onto another silhouette with matching paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // Figurine d'un personnage de l'Exorciste : une copie de la silhouette du joueur,
    // la robe, l'écharpe, le collier, la tête qui suit et les bras qui se lèvent.
    internal sealed class NpcRig
    {
        internal const float PupilSize = 1.25f;

        /// <summary>
        /// Rest poses for the arms, 90 degrees about Y in opposite directions, applied relative to
        /// the rotation of the arm's parent.
        /// </summary>
        private static readonly Quaternion RestR = new Quaternion(0f, 0.7071f, 0f, 0.7071f);
        private static readonly Quaternion RestL = new Quaternion(0f, -0.7071f, 0f, 0.7071f);

        internal GameObject Root;
        internal Transform Visual;   // porteur de la silhouette
        internal Transform HeadUp;   // tangage et roulis de la tête
        internal Transform HeadSide; // lacet de la tête
        internal Transform ArmL;
        internal Transform ArmR;
        internal Transform HandL;
        internal Transform HandR;

        private readonly List<Transform> resetRot = new List<Transform>();
        private readonly List<Transform> resetPos = new List<Transform>();
        private readonly List<Vector3> resetPos0 = new List<Vector3>();
        private readonly List<Transform> pupils = new List<Transform>();
        /// <summary>
        /// Shared by every rig and keyed by relative path, so the last CaptureEyes call decides
        /// what CopyEyes applies.
        /// </summary>
        private static readonly Dictionary<string, Vector3> refScale = new Dictionary<string, Vector3>();
        private static readonly Dictionary<string, Vector3> refPos = new Dictionary<string, Vector3>();
        private static readonly Dictionary<Transform, List<KeyValuePair<string, Transform>>> eyeParts = new Dictionary<Transform, List<KeyValuePair<string, Transform>>>();

        internal static void FindPupils(Transform visual, List<Transform> into)
        {
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
                if (t.name == "ANIM PUPIL LEFT SCALE" || t.name == "ANIM PUPIL RIGHT SCALE") into.Add(t);
        }

        // Index des parties oculaires (EYE ou PUPIL dans le chemin), repérées par leur
        // chemin relatif. Il est calculé une fois par silhouette ; les entrées détruites
        // sont purgées quand le cache grossit.
        private static List<KeyValuePair<string, Transform>> EyeParts(Transform visual)
        {
            // Results are cached per silhouette root, so parts added under it later are not found.
            if (eyeParts.TryGetValue(visual, out List<KeyValuePair<string, Transform>> cached)) return cached;
            // Above 64 entries, only destroyed roots are evicted and live ones stay.
            if (eyeParts.Count > 64)
            {
                List<Transform> destroyed = new List<Transform>();
                foreach (Transform t in eyeParts.Keys) if (!t) destroyed.Add(t);
                foreach (Transform t in destroyed) eyeParts.Remove(t);
            }

            cached = new List<KeyValuePair<string, Transform>>();
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
            {
                bool eyeRelated = false;
                string path = "";
                // Walking up to the root builds a path with a trailing slash, for example
                // EyeL/Pupil/ for Pupil under EyeL. The part counts if any name on that path,
                // including its own, contains EYE or PUPIL in any case. The root's own name is
                // never checked.
                for (Transform p = t; p && p != visual; p = p.parent)
                {
                    string n = p.name.ToUpperInvariant();
                    if (n.Contains("EYE") || n.Contains("PUPIL")) eyeRelated = true;
                    path = p.name + "/" + path;
                }
                if (eyeRelated) cached.Add(new KeyValuePair<string, Transform>(path, t));
            }
            return eyeParts[visual] = cached;
        }

        internal static void CaptureEyes(Transform visual)
        {
            if (!visual) return;
            foreach (KeyValuePair<string, Transform> part in EyeParts(visual))
                if (part.Value)
                {
                    refScale[part.Key] = part.Value.localScale;
                    refPos[part.Key] = part.Value.localPosition;
                }
        }

        // Les parties sans valeur de référence gardent leurs valeurs d'origine.
        internal static void CopyEyes(Transform visual)
        {
            // Nothing is copied until some CaptureEyes call has recorded at least one part.
            if (!visual || refScale.Count == 0) return;
            foreach (KeyValuePair<string, Transform> part in EyeParts(visual))
                if (part.Value)
                {
                    if (refScale.TryGetValue(part.Key, out Vector3 scale)) part.Value.localScale = scale;
                    if (refPos.TryGetValue(part.Key, out Vector3 pos)) part.Value.localPosition = pos;
                }
        }

        internal static void SetPupils(List<Transform> l)
        {
            foreach (Transform t in l) if (t) t.localScale = Vector3.one * PupilSize;
        }

        // Silhouette copiée du joueur local + robe + écharpe + collier.
        internal static NpcRig Create(string name, Vector3 pos, float yaw, Color sash, int hood = 0)
        {
            PlayerAvatar av = PlayerAvatar.instance;
            if (!av || !av.playerAvatarVisuals) return null;
            GameObject visual = null;
            // A failed clone is logged and gives null, as does a missing local avatar, so callers
            // must handle a null rig.
            try { visual = BotManager.CloneVisual(av, CreatureManager.I, true); }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [PNJ] copie impossible : " + e.Message); }
            if (!visual) return null;
            ChapelArt.Ensure();

            var rig = new NpcRig { Root = new GameObject(name) };
            rig.Root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            visual.transform.SetParent(rig.Root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            rig.Visual = visual.transform;

            // Animator : pas d'events, pas de root motion, animé même hors champ.
            Animator anim = visual.GetComponentInChildren<Animator>(true);
            if (anim) { anim.fireEvents = false; anim.applyRootMotion = false; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }

            // Pointeurs de pose, et mémorisation des os à remettre au repos.
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                // Pose transforms are found by exact name. If one is missing, its field stays
                // null, and the methods that use it either skip it or fall back.
                if (n == "code_head_bot_up") rig.HeadUp = t;
                else if (n == "code_head_bot_side") rig.HeadSide = t;
                else if (n == "code_arm_l") rig.ArmL = t;
                else if (n == "code_arm_r") rig.ArmR = t;
                else if (n == "Grabber Target") rig.HandR = t;
                else if (n == "Flashlight Target Client") rig.HandL = t;

                // Os code_* (hors bras) et os des yeux : rotation locale remise à zéro.
                if (n.StartsWith("code_") && !n.StartsWith("code_arm")
                    || n.StartsWith("ANIM EYE") || n == "PUPIL OFFSET" || n.StartsWith("ANIM PUPIL"))
                { t.localRotation = Quaternion.identity; rig.resetRot.Add(t); }

                // Positions de repos des pupilles.
                if (n == "PUPIL OFFSET") { t.localPosition = Vector3.zero; rig.resetPos.Add(t); rig.resetPos0.Add(Vector3.zero); }
                else if (n == "ANIM PUPIL LEFT" || n == "ANIM PUPIL RIGHT")
                {
                    // La pupille est avancée sur l'axe Z, d'au moins 0.05.
                    Vector3 rest = new Vector3(0, 0, Mathf.Max(0.05f, t.localPosition.magnitude));
                    // The pupil keeps its distance from its parent but is placed straight ahead on
                    // Z, with 0.05 as a floor. An original offset of (0.03, 0, 0.02) has a length
                    // of about 0.036, so it rests at (0, 0, 0.05).
                    t.localPosition = rest; rig.resetPos.Add(t); rig.resetPos0.Add(rest);
                }
            }
            // These pupils are scaled to PupilSize by ResetBones, not here.
            FindPupils(visual.transform, rig.pupils);

            // Peau blanc-crème, puis robe et collier.
            ExorcistTruck.Skin(visual, av, new Color(0.92f, 0.92f, 0.90f));
            ExorcistTruck.Robe(visual.transform, false, sash, hood);
            ExorcistTruck.Necklace(visual.transform);
            return rig;
        }

        // Capsule de collision pour le corps du PNJ.
        internal void Collider(float radius = 0.3f)
        {
            var c = new GameObject("CreaturePnjCollision");
            c.transform.SetParent(Root.transform, false);
            c.transform.localPosition = new Vector3(0f, 0.75f, 0f);
            c.layer = LayerMask.NameToLayer("Default");
            var col = c.AddComponent<CapsuleCollider>();
            // With its centre 0.75 above the root and a height of 1.5, the capsule spans from the
            // root up to 1.5.
            col.radius = radius; col.height = 1.5f;
        }

        // Remet au repos les os mémorisés (sauf la tête), les positions des pupilles et leur taille.
        internal void ResetBones()
        {
            // Head bones are skipped so the smoothing in Head carries on from where it was.
            foreach (Transform t in resetRot)
                if (t && (UnityEngine.Object)t != HeadUp && (UnityEngine.Object)t != HeadSide)
                    t.localRotation = Quaternion.identity;
            // resetPos0 holds the rest position at the same index as its transform in resetPos.
            for (int i = 0; i < resetPos.Count; i++)
                if (resetPos[i]) resetPos[i].localPosition = resetPos0[i];
            SetPupils(pupils);
        }

        // Tête : tangage/roulis et lacet lissés exponentiellement, indépendamment du FPS.
        internal void Head(float pitch, float side, float roll, float speed = 6f)
        {
            // Blend factor for this frame. At speed 6 and 60 fps, k is about 0.095, and two frames
            // at 120 fps give the same combined approach, so the rate does not depend on frame
            // rate.
            float k = 1f - Mathf.Exp(-Time.deltaTime * speed);
            if (HeadUp)
            {
                Quaternion target = Quaternion.Euler(pitch, 0f, roll);
                HeadUp.localRotation = Quaternion.Slerp(HeadUp.localRotation, target, k);
            }
            if (HeadSide) HeadSide.localRotation = Quaternion.Slerp(HeadSide.localRotation, Quaternion.Euler(0f, side, 0f), k);
        }

        internal void Arm(bool right, Vector3 dir, float w)
        {
            Transform arm = right ? ArmR : ArmL;
            if (!arm || !arm.parent) return;
            Quaternion rest = arm.parent.rotation * (right ? RestR : RestL);
            // A weight near zero or a near-zero direction returns the arm to rest.
            if (w <= 0.001f || dir.sqrMagnitude < 0.0001f) { arm.rotation = rest; return; }
            dir.Normalize();
            // When the direction is almost vertical, the rig's forward is used as up to keep
            // LookRotation well defined.
            Quaternion look = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Root.transform.forward : Vector3.up);
            // w is clamped to 0..1: 0 is rest, and 1 points the arm fully along dir.
            arm.rotation = Quaternion.Slerp(rest, look, Mathf.Clamp01(w));
        }

        internal Vector3 Hand(bool right)
        {
            Transform h = right ? HandR : HandL;
            if (h) return h.position;
            Transform t = Root.transform;
            // Without a hand transform, the point is estimated in the root's frame: 0.45 ahead, 1
            // up and 0.25 to the chosen side.
            return t.position + t.forward * 0.45f + t.up * 1f + t.right * (right ? 0.25f : -0.25f);
        }
    }
}
