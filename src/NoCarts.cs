/*
 * Hides every PhysGrabCart while the mod is active and the SansChariot option is on, and undoes it
 * when either turns off. Update is meant to run each frame: it rescans the scene once per second,
 * switches off the enabled renderers, colliders and lights under each cart and freezes its
 * Rigidbody, recording in the hidden map exactly what it changed. RestoreAll replays that record,
 * so only the components this class disabled come back on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // « Sans chariot » : masque tous les PhysGrabCart de la carte.
    //
    // On ne les détruit pas : seuls le rendu, les colliders et les lumières sont coupés,
    // et le corps physique est figé, puis tout est restauré quand l'option est coupée.
    internal static class NoCarts
    {
        /// <summary>
        /// Keyed by cart. An entry is created the first time a cart is seen and lives until a
        /// restore or until the cart is destroyed.
        /// </summary>
        private static readonly Dictionary<PhysGrabCart, Hidden> hidden = new Dictionary<PhysGrabCart, Hidden>();
        private static float scanT;

        internal static void Update(CreatureManager m)
        {
            // A null option counts as off, which also triggers a restore.
            bool want = m.Active && Cfg.SansChariot != null && Cfg.SansChariot.B;
            if (!want)
            {
                if (hidden.Count > 0) RestoreAll();
                return;
            }

            scanT -= Time.deltaTime;
            if (scanT > 0f) return;
            // Scans run at most once per second of scaled time, so a cart spawned later can stay
            // visible for up to a second, and scans stop while time is scaled to zero.
            scanT = 1.0f;

            PhysGrabCart[] all = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            foreach (PhysGrabCart c in all)
            {
                if (!c) continue;
                if (!hidden.TryGetValue(c, out Hidden h))
                {
                    // WasKinematic is read only on first sighting, before this class makes the
                    // body kinematic, so the restore gets back the cart's own setting.
                    h = new Hidden
                    {
                        Rb = c.GetComponent<Rigidbody>(),
                        WasKinematic = c.GetComponent<Rigidbody>() ? c.GetComponent<Rigidbody>().isKinematic : false
                    };
                    hidden[c] = h;
                    Plugin.Log.LogInfo("Creature : chariot cache (" + c.name + ")");
                }
                // Renderers
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                {
                    // Components that are already disabled are left out of the record, so a
                    // restore will not switch them on.
                    if (!r || !r.enabled) continue;
                    r.enabled = false; if (!h.R.Contains(r)) h.R.Add(r);
                }
                // Colliders
                foreach (Collider k in c.GetComponentsInChildren<Collider>(true))
                {
                    if (!k || !k.enabled) continue;
                    k.enabled = false; if (!h.C.Contains(k)) h.C.Add(k);
                }
                // Lumières attachées
                foreach (Light lt in c.GetComponentsInChildren<Light>(true))
                {
                    if (!lt || !lt.enabled) continue;
                    lt.enabled = false; if (!h.L.Contains(lt)) h.L.Add(lt);
                }
                // Blocage du corps physique
                if (h.Rb && !h.Rb.isKinematic) { h.Rb.linearVelocity = Vector3.zero; h.Rb.angularVelocity = Vector3.zero; h.Rb.isKinematic = true; }
            }
            // purge des chariots devenus nuls
            List<PhysGrabCart> toRemove = new List<PhysGrabCart>();
            // Destroyed carts compare equal to null under Unity's overload, so their entries are
            // dropped here. Keys are gathered first because the dictionary cannot change while it
            // is being iterated.
            foreach (var kv in hidden) if (!kv.Key) toRemove.Add(kv.Key);
            foreach (PhysGrabCart r in toRemove) hidden.Remove(r);
        }

        private static void RestoreAll()
        {
            foreach (var kv in hidden)
            {
                if (!kv.Key) continue;
                Hidden h = kv.Value;
                foreach (Renderer r in h.R) if (r) r.enabled = true;
                foreach (Collider k in h.C) if (k) k.enabled = true;
                foreach (Light lt in h.L)   if (lt) lt.enabled = true;
                if (h.Rb) h.Rb.isKinematic = h.WasKinematic;
            }
            hidden.Clear();
        }

        private sealed class Hidden
        {
            public List<Renderer> R = new List<Renderer>();
            public List<Collider> C = new List<Collider>();
            public List<Light>    L = new List<Light>();
            public Rigidbody Rb;
            public bool WasKinematic;
        }
    }
}
