/*
 * Darkens the room a creature is standing in and later brings its lights back, using a per-room
 * cycle of Lit, Dying, Dark and Waking that Update advances every frame. Build groups every
 * PropLight and PropLightEmission in the scene under a room key, and Update rebuilds that grouping
 * whenever the level id changes. Apply switches one room's lamps, halos and emission colours.
 * Before switching a lamp off, it caches the lamp's starting enabled state, so relighting returns
 * the lamp to that state instead of forcing it on. When neither the possession drain nor a
 * blackout applies, Update calls RestoreAll, which relights every room and clears all state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // Ombre : la creature eteint la lumiere de la salle ou elle se tient.
    // Les PropLight et luminaires de la salle s'eteignent en vacillant, restent
    // dans le noir TANT que la creature est dans la piece, puis se rallument
    // en vacillant apres un delai.
    internal static class ShadowLights
    {
        /// <summary>
        /// Set only by Update, and null whenever the drain phase is off; a failed room lookup keeps
        /// the last room for up to one second.
        /// </summary>
        internal static UnityEngine.Object CreatureRoom { get; private set; } // salle ou se tient la creature

        /// <summary>
        /// Lengths in seconds of the flicker toward dark and back to lit; Update compares the time
        /// elapsed since PhaseAt against them.
        /// </summary>
        private const float DyingTime = 0.9f;
        private const float WakingTime = 0.7f;

        private enum Phase { Lit, Dying, Dark, Waking }
        /// <summary>
        /// PhaseAt is when the current phase began; LeftAt is refreshed on every frame the room is
        /// the focus, so the relight delay counts from the last such frame.
        /// </summary>
        private sealed class Room
        {
            public Phase Phase;
            public float PhaseAt;
            public float LeftAt;
            public readonly List<PropLight> Lights = new List<PropLight>();
            public readonly List<PropLightEmission> Emissions = new List<PropLightEmission>();
        }
        /// <summary>
        /// Keyed by a Module or a room object from Rooms; each key owns the lamps and emissive
        /// fixtures found under it.
        /// </summary>
        private static readonly Dictionary<UnityEngine.Object, Room> rooms = new Dictionary<UnityEngine.Object, Room>();
        /// <summary>
        /// Enabled states captured the first time Apply touches a lamp, and dropped again when that
        /// lamp is relit for good.
        /// </summary>
        private static readonly Dictionary<PropLight, bool> haloOrig = new Dictionary<PropLight, bool>();
        private static readonly Dictionary<PropLight, bool> lightOrig = new Dictionary<PropLight, bool>();
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Level id the rooms were built for; RestoreAll sets it to null, which forces a rebuild on
        /// the next active frame.
        /// </summary>
        private static string level;
        /// <summary>
        /// Last time the creature's room lookup succeeded; it drives the one-second grace period.
        /// </summary>
        private static float lostRoomAt;

        internal static void Update(CreatureManager m)
        {
            bool drainPhase = m.Active && m.Possessing && m.MonsterPresent
                              && Cfg.OmbreActive != null && Cfg.OmbreActive.B;
            bool relight = m.Active && Blackout;
            // The Count check avoids relighting and clearing on every idle frame once everything
            // is already restored.
            if (!drainPhase && !relight)
            {
                CreatureRoom = null;
                if (rooms.Count > 0) RestoreAll();
                return;
            }
            string level_id = CreatureManager.CurrentLevelId();
            // The old rooms are relit before the rescan, because Build clears their cached states
            // and room table, after which nothing could restore them.
            if (level_id != level)
            {
                RestoreAll();
                Build();
                level = level_id;
            }

            // Salle de la creature ; une courte sortie (moins d'1 s) la conserve.
            if (drainPhase)
            {
                // The sample point is half a unit above the creature's position. Example: the
                // lookup fails at 10.0 s and last succeeded at 9.4 s, so the room is kept; at 10.5
                // s it is cleared.
                UnityEngine.Object r = Rooms.RoomOf(m.Monster.transform.position + Vector3.up * 0.5f, 0f);
                if (r != null) { CreatureRoom = r; lostRoomAt = Time.time; }
                else if (Time.time - lostRoomAt > 1f) CreatureRoom = null; // vraiment dehors
            }
            else CreatureRoom = null;

            // An invisible creature keeps CreatureRoom but darkens nothing, and its room's LeftAt
            // stops being refreshed, so that room can start relighting.
            UnityEngine.Object focusKey = (drainPhase && !m.CreatureInvisible) ? CreatureRoom : null;
            float now = Time.time;

            // Blackout : extinction de toutes les salles.
            if (Blackout)
            {
                // Only Lit and Waking rooms are restarted, so a room already Dying is not reset on
                // every frame of a blackout.
                foreach (var e in rooms)
                {
                    Room r = e.Value;
                    if (r.Phase == Phase.Lit || r.Phase == Phase.Waking)
                    {
                        r.Phase = Phase.Dying;
                        r.PhaseAt = now;
                    }
                }
            }

            // A Waking room the creature walks back into drops straight to Dying, but the flicker
            // sound plays only when the room was fully lit.
            if (focusKey != null && rooms.TryGetValue(focusKey, out Room f))
            {
                f.LeftAt = now;
                if (f.Phase == Phase.Lit || f.Phase == Phase.Waking)
                {
                    bool wasLit = f.Phase == Phase.Lit;
                    f.Phase = Phase.Dying;
                    f.PhaseAt = now;
                    if (wasLit) PlayFlicker(m.Monster.transform.position);
                }
            }

            foreach (var e in rooms)
            {
                Room r = e.Value;
                if (r.Phase == Phase.Lit) continue;
                float t = now - r.PhaseAt;
                switch (r.Phase)
                {
                    case Phase.Dying:
                        // Dying ends after 0.9 s with a final off state; before that, each frame
                        // picks a random on or off state.
                        if (t >= DyingTime) { r.Phase = Phase.Dark; r.PhaseAt = now; Apply(r, false, 0); }
                        else Apply(r, Flick(t / DyingTime, false), 1);
                        break;
                    case Phase.Dark:
                        // Example: with OmbreRallumage at 5 and LeftAt at 20 s, the room starts
                        // Waking at 25 s unless a blackout is on. Apply runs on every Dark frame,
                        // so any light the game re-enables is switched off again.
                        if (!Blackout && e.Key != focusKey && (now - r.LeftAt) >= (float)Cfg.OmbreRallumage)
                        { r.Phase = Phase.Waking; r.PhaseAt = now; }
                        Apply(r, false, 0);
                        break;
                    case Phase.Waking:
                        // The final Apply with mode 0 drops the cached states; PhaseAt is left
                        // stale, which is harmless because Lit rooms are skipped.
                        if (t >= WakingTime) { r.Phase = Phase.Lit; Apply(r, true, 0); }
                        else Apply(r, Flick(t / WakingTime, true), 2);
                        break;
                }
            }

            // Obscurite ambiante : le joueur local qui se tient dans une salle
            // noire voit la scene s'assombrir.
            if (!m.IsLocalCreature && Cfg.OmbreAmbiance.B
                && PlayerAvatar.instance != null && !PlayerAvatar.instance.isDisabled
                && EnvironmentDirector.Instance != null)
            {
                // Only a fully Dark room triggers this, not a Dying or Waking one, and the
                // near-black ambient colour is reapplied on every frame the player stays there.
                UnityEngine.Object pr = Rooms.RoomOf(PlayerAvatar.instance.transform.position + Vector3.up * 0.5f, 0f);
                if (pr != null && rooms.TryGetValue(pr, out Room pRoom) && pRoom.Phase == Phase.Dark)
                    EnvironmentDirector.Instance.OverrideAmbientColor(new Color(0.012f, 0.012f, 0.018f), 0.3f);
            }
        }

        // Salle sombre ou pas encore pleinement rallumee.
        internal static bool IsDark(UnityEngine.Object room)
        { return room != null && rooms.TryGetValue(room, out Room r) && r.Phase != Phase.Lit; }

        /// <summary>
        /// While true, every room is driven to dark and Dark rooms never move to Waking; Update
        /// keeps running even without the drain.
        /// </summary>
        internal static bool Blackout = false; // extinction de toutes les salles

        // Scintillement : la probabilite de bascule suit l'avancement de la phase.
        private static bool Flick(float k, bool waking)
        {
            // Returns the chance of being lit. When dying at k = 0.2 it is 0.64 × 0.9 = 0.576,
            // falling toward 0 at the end. When waking at k = 0.5 it is 0.25 × 0.9 + 0.1 = 0.325.
            float rate = waking ? k : (1f - k);
            return UnityEngine.Random.value < rate * rate * DyingTime + (waking ? 0.1f : 0f);
        }

        // mode : 0 = etat final, 1 = vacillement d'extinction, 2 = de rallumage.
        private static void Apply(Room r, bool on, int mode)
        {
            // Apart from mode 0 with on, which clears the caches, modes 1 and 2 behave alike. A
            // lamp that was off at capture stays off even when on is true.
            foreach (var pl in r.Lights)
            {
                if (pl == null || pl.lightComponent == null) continue;
                if (!lightOrig.ContainsKey(pl)) lightOrig[pl] = pl.lightComponent.enabled;
                if (pl.halo != null && !haloOrig.ContainsKey(pl)) haloOrig[pl] = pl.halo.enabled;
                bool lightWas = lightOrig[pl];
                pl.lightComponent.enabled = on && lightWas;
                if (pl.halo != null)
                {
                    // un halo n'etait pas forcement allume a l'origine :
                    // lire SON etat, pas celui du light.
                    bool haloWas = haloOrig.TryGetValue(pl, out bool hw) ? hw : true;
                    pl.halo.enabled = on && haloWas;
                }
            }
            // Emissions need no cache, since each component keeps its own originalEmission.
            foreach (var em in r.Emissions)
            {
                if (em == null || em.material == null) continue;
                em.material.SetColor(EmissionId, on ? em.originalEmission : Color.black);
            }
            // Forgetting lets the next darkening capture fresh states, in case the game changed a
            // lamp meanwhile.
            if (on && mode == 0) // rallume pour de bon : oublier, on revient a l'etat d'origine
            {
                foreach (var pl in r.Lights) { if (pl != null) { lightOrig.Remove(pl); haloOrig.Remove(pl); } }
            }
        }

        private static void PlayFlicker(Vector3 pos)
        {
            // Any exception from the sound call is caught here, so it cannot interrupt Update.
            try
            {
                LightManager lm = LightManager.instance;
                if (lm != null && lm.lampFlickerSound != null) lm.lampFlickerSound.Play(pos, 1f, 1f, 1f, 1f);
            }
            catch { }
        }

        private static void Build()
        {
            // The room cache in Rooms is cleared as well, and the scan includes inactive objects.
            // Props without a room key are skipped and not counted.
            rooms.Clear(); haloOrig.Clear(); lightOrig.Clear(); Rooms.Clear();
            int lightsRooted = 0, emissionsRooted = 0;
            foreach (var pl in UnityEngine.Object.FindObjectsByType<PropLight>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (pl == null) continue;
                UnityEngine.Object key = KeyOf(pl.transform);
                if (key == null) continue;
                Get(key).Lights.Add(pl);
                lightsRooted++;
            }
            foreach (var em in UnityEngine.Object.FindObjectsByType<PropLightEmission>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (em == null) continue;
                UnityEngine.Object key = KeyOf(em.transform);
                if (key == null) continue;
                Get(key).Emissions.Add(em);
                emissionsRooted++;
            }
            Plugin.Log.LogInfo("Creature : ombre - " + lightsRooted + " lampe(s) et " + emissionsRooted
                .ToString() + " luminaire(s) repartis dans " + rooms.Count + " salle(s).");
        }

        // Salle d'un prop : d'abord son Module parent.
        // Repli : la salle autour du prop, puis un peu plus bas (les lampes de
        // plafond appartiennent a la salle d'en dessous).
        private static UnityEngine.Object KeyOf(Transform t)
        {
            // The search passes true, so it also finds inactive parents. In the fallback, a lamp
            // whose own point finds no room is looked up 1.2 units lower with a wider 0.5 margin.
            Module mod = t.GetComponentInParent<Module>(true);
            if (mod != null) return mod;
            Vector3 p = t.position;
            return Rooms.RoomOf(p, 0.3f) ?? Rooms.RoomOf(p + Vector3.down * 1.2f, 0.5f);
        }

        private static Room Get(UnityEngine.Object key)
        {
            if (!rooms.TryGetValue(key, out Room r)) rooms[key] = r = new Room();
            return r;
        }

        internal static void RestoreAll()
        {
            foreach (var e in rooms.Values)
                if (e.Phase != Phase.Lit) Apply(e, true, 0);
            rooms.Clear(); haloOrig.Clear(); lightOrig.Clear(); level = null; CreatureRoom = null;
        }
    }
}
