using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace NorteRix
{
    /// Partie 6 — le monde lui-meme se gaste au fil des morts : les murs prennent
    /// une lumiere rouge, des petites mains apparaissent sur ceux derriere vous,
    /// du sang eclabousse le sol et les murs, des lumieres agonisent.
    /// Tout reste un decor : rien n'est solide. Ne fait rien tant que le palier
    /// de gore est a zero (decors standard).
    internal static class GoreWorld
    {
        private static readonly Dictionary<PropLight, Color> orig = new Dictionary<PropLight, Color>();
        /// Lampes en cours de clignotement → instant où elles commencent à s'éteindre.
        private static readonly Dictionary<PropLight, float> flick = new Dictionary<PropLight, float>();
        private static float scanT;
        private static float tintNow;
        private static float printT = -1f, oozeT = -1f, trailT, flickT = -1f;
        private static readonly List<Vector3> trail = new List<Vector3>();

        // Atmosphere : on ne change que les couleurs qu'on a soi-meme ecrites
        // (une autre mod peut aussi toucher le brouillard).
        private static Color fogBase, fogWritten, ambBase, ambWritten;
        private static bool atmoOn;

        internal static int PrintsMade, OozeMade, BloodMade, HangMade;
        private static float bloodT = -1f, hangT = -1f;
        private static bool sawBlood;

        internal static void Update(CreatureManager m, float dt)
        {
            // With Level between 0 and 1 the tint target tops out at 0.85. At 0.15 per second,
            // going from 0 to 0.85 takes about 5.7 s, so gore jumps never snap the colours.
            float target = Gore.Level * 0.85f;
            tintNow = Mathf.MoveTowards(tintNow, target, dt * 0.15f);

            // Seule dimension permanente : l'ATMOSPHERE — le brouillard et la lumiere ambiante virent au
            // rouge avec le gore. Le décor ne change plus en continu, il grince par poussées.
            Atmosphere(tintNow);

            // La lumiere GRINCE : de temps a autre, des lampes proches
            // agonisent le temps d'un battement, bourdonnent une seconde, et
            // se rallument d'elles-memes.
            if (Gore.Level > 0.1f)
            {
                // Level 0.5 gives 8–30 s × 0.7, so 5.6–21 s to the first flicker.
                if (flickT < 0f) flickT = Random.Range(8f, 30f) * (1.2f - Gore.Level);
                flickT -= dt;
                if (flickT <= 0f)
                {
                    flickT = Random.Range(8f, 30f) * (1.25f - Gore.Level);
                    StartFlicker();
                }
            }
            scanT -= dt;
            // While any lamp is flickering, Tint runs every frame so the stutter looks smooth.
            // Otherwise it runs every 0.5 s.
            if (scanT <= 0f || flick.Count > 0)
            {
                if (scanT <= 0f) scanT = 0.5f;
                // Tint still runs at zero while lamps are recorded, so they ease back to their
                // stored colours.
                if (tintNow > 0.001f || orig.Count > 0 || flick.Count > 0) Tint(tintNow);
            }

            var cm = m;
            // Atmosphere and lamps above run for everyone. Everything below runs only for a player
            // who is not the local creature.
            if (cm.IsLocalCreature) return;

            var here = PlayerAvatar.instance;
            var pc = PlayerController.instance;
            if (!here || !pc || here.isDisabled) return;
            Vector3 center = pc.transform.position;

            // Chemin recent du joueur : on marche dans ses pas.
            trailT -= dt;
            if (trailT <= 0f)
            {
                // 40 points taken every 1.5 s keep about the last 60 s of the path.
                trailT = 1.5f;
                trail.Add(center);
                if (trail.Count > 40) trail.RemoveAt(0);
            }

            if (Gore.BloodG > 0.01f || GoreArt.AnyBlood) sawBlood = true;
            bool big = Gore.Stage >= 4;

            // Petites mains sur un mur derriere vous.
            if (Gore.Stage >= 1 || Gore.Level >= 0.1f)
            {
                if (printT < 0f) printT = Interval(true);
                printT -= dt;
                if (printT <= 0f)
                {
                    // A failed attempt retries after 6 s instead of waiting a full interval.
                    printT = TryPrints(center) ? Interval(true) : 6f;
                }
            }
            // Le mur qui suinte.
            if (Gore.Stage >= 2)
            {
                if (oozeT < 0f) oozeT = Interval(false);
                oozeT -= dt;
                if (oozeT <= 0f)
                {
                    oozeT = TryOoze(center) ? Interval(false) : 5f;
                }
            }
            // Du sang eclabousse le sol et les murs, de plus en plus souvent.
            if (Gore.Level > 0.05f)
            {
                // Level 0 gives about 25 s and Level 1 about 2.5 s, each scaled by 0.7–1.3.
                if (bloodT < 0f) bloodT = Mathf.Lerp(25f, 2.5f, Gore.Level) * Random.Range(0.7f, 1.3f);
                bloodT -= dt;
                if (bloodT <= 0f)
                {
                    bloodT = Mathf.Lerp(25f, 2.5f, Gore.Level) * Random.Range(0.7f, 1.3f);
                    // This places one splat below Level 0.25 and three at Level 1.
                    SpreadBlood(center, 1 + Mathf.RoundToInt(Gore.Level * 2f));
                }
            }
            // Des poupees pendues au plafond quand ca se gate (surtout au 4).
            if (Gore.Stage >= 2)
            {
                if (hangT < 0f) hangT = big ? Random.Range(10f, 22f) : Random.Range(22f, 40f);
                hangT -= dt;
                if (hangT <= 0f) hangT = TryHang(center) ? (big ? Random.Range(10f, 22f) : Random.Range(22f, 40f)) : 4f;
            }
        }

        /// Éclabousse plusieurs endroits à portée du joueur (sols et murs).
        /// Hors vue, avec un second éclat sur les murs de temps en temps.
        private static void SpreadBlood(Vector3 here, int n)
        {
            var cam = Camera.main;
            int roomMask = LayerMask.GetMask("Default");
            int made = 0;
            for (int tries = 0; tries < 14 && made < n; tries++)
            {
                Vector3 dir = Random.onUnitSphere;
                // Overwriting y tilts the rays mostly downward, toward floors and low walls.
                dir.y = Random.Range(-0.9f, 0.15f);
                if (!Physics.Raycast(here + Vector3.up * 1.2f + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f)),
                        dir.normalized, out var hit, 9f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                // Hits closer than 1.5 m are skipped so nothing appears right at the player's
                // feet.
                if (hit.distance < 1.5f) continue;
                if (!Hidden(cam, hit.point)) continue;
                bool floor = Mathf.Abs(hit.normal.y) >= 0.5f;
                float size = Random.Range(0.18f, 0.45f) * (0.7f + 0.6f * Gore.Level);
                GoreArt.Splat(hit.point, hit.normal, floor ? size * 0.8f : size, floor);
                if (!floor && Random.value < 0.5f)
                    GoreArt.Splat(hit.point + Random.insideUnitSphere * size, hit.normal, size * 0.6f, false);
                made++;
            }
            if (made > 0) BloodMade += made;
        }

        /// Une poupee + sa corde, attachees au PLAFOND juste au-dessus d'un point
        /// ou le joueur a marche — il les sent dans son dos en avancant.
        private static bool TryHang(Vector3 here)
        {
            var cam = Camera.main;
            int roomMask = LayerMask.GetMask("Default");
            for (int tries = 0; tries < 8 && trail.Count > 3; tries++)
            {
                // Integer Random.Range excludes its max, so the newest trail point is never
                // picked.
                Vector3 anchor = trail[Random.Range(Mathf.Max(0, trail.Count - 25), trail.Count - 1)];
                anchor += new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f));
                // The doll must be at least 3 m (squared 9) from the player.
                if ((anchor - here).sqrMagnitude < 9f) continue;
                // Both rays start 0.5 m above the trail point, which is the player's position. The
                // ceiling must be within 5 m and the floor within 3 m.
                if (!Physics.Raycast(anchor + Vector3.up * 0.5f, Vector3.up, out RaycastHit ceil, 5f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                if (!Physics.Raycast(anchor + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor, 3f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                float drop = ceil.point.y - floor.point.y;
                if (drop < 2.8f) continue; // plafond trop bas : le corps traine
                Vector3 doll = new Vector3(anchor.x, floor.point.y + 1.5f, anchor.z);
                // The body at 1.5 m above the floor and the rope top just under the ceiling must
                // both be out of sight.
                if (!Hidden(cam, doll)) continue;
                if (!Hidden(cam, ceil.point - Vector3.up * 0.3f)) continue;
                if (GoreArt.Hang(ceil.point, drop))
                {
                    HangMade++;
                    Plugin.Log.LogInfo("Creature : [Gore] une poupee pendue au plafond");
                    return true;
                }
            }
            return false;
        }

        private static float Interval(bool prints)
        {
            int s = Gore.Stage;
            if (prints)
                return s >= 4 ? Random.Range(18f, 32f)
                     : s >= 2 ? Random.Range(28f, 48f)
                     : s >= 1 ? Random.Range(45f, 70f)
                     : Random.Range(75f, 120f);
            return s >= 4 ? Random.Range(16f, 30f) : s >= 2 ? Random.Range(32f, 55f) : Random.Range(32f, 55f);
        }

        /// Un point invisible du joueur : hors champ de sa camera OU à l'abri
        /// d'un mur entre lui et le joueur (derriere, coude d'un couloir).
        private static bool Hidden(Camera cam, Vector3 p)
        {
            // Without a camera, every point counts as hidden.
            if (!cam) return true;
            Vector3 v = cam.WorldToViewportPoint(p);
            // Points up to 0.15 beyond the viewport edges still count as in view, so effects don't
            // pop in at the edge of the screen.
            if (v.z <= 0f || v.x < -0.15f || v.x > 1.15f || v.y < -0.15f || v.y > 1.15f) return true;
            var from = cam.transform.position;
            // The line stops 0.15 m short of the point, so the surface the point lies on is not
            // taken as the blocker.
            return Physics.Linecast(from, p + (from - p).normalized * 0.15f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        }

        private static bool TryPrints(Vector3 here)
        {
            var cam = Camera.main;
            int roomMask = LayerMask.GetMask("Default");
            for (int tries = 0; tries < 6 && trail.Count > 4; tries++)
            {
                // This picks from the last 20 points but never the 3 newest (about 4.5 s), so the
                // range needs Count > 4.
                int i = Random.Range(Mathf.Max(0, trail.Count - 20), trail.Count - 3);
                Vector3 spot = trail[i];
                // The spot must be at least 5 m (squared 25) away.
                if ((spot - here).sqrMagnitude < 25f) continue; // trop pres : il ne faut pas qu'il se retourne dessus
                float baseYaw = Random.Range(0f, 360f);
                for (int dir = 0; dir < 8; dir++)
                {
                    // Eight directions 45° apart, starting from a random yaw.
                    Vector3 d = Quaternion.Euler(0f, baseYaw + dir * 45f, 0f) * Vector3.forward;
                    if (!Physics.Raycast(spot + Vector3.up * 0.8f, d, out RaycastHit hit, 3.5f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(hit.normal.y) > 0.3f) continue; // un mur, pas le sol ni le plafond
                    if (!Hidden(cam, hit.point)) continue;
                    if (GoreArt.HandTrail(hit.point, hit.normal, Random.Range(2, 6)))
                    {
                        PrintsMade++;
                        Plugin.Log.LogInfo("Creature : [Gore] petites mains sur un mur derriere le joueur");
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TryOoze(Vector3 here)
        {
            var cam = Camera.main;
            int roomMask = LayerMask.GetMask("Default");
            // plutot derriere / a cote du joueur qu'en face
            Vector3 forward = cam ? cam.transform.forward : Vector3.forward;
            forward.y = 0f;
            for (int tries = 0; tries < 10; tries++)
            {
                float yaw = Random.Range(100f, 260f);
                // Yaw 100–260° aims behind or beside the view. A camera looking straight down
                // leaves no horizontal forward, so world forward is used instead.
                Vector3 d = Quaternion.Euler(0f, yaw, 0f) * (forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward);
                if (!Physics.Raycast(here + Vector3.up * 1.4f, d, out RaycastHit hit, 7f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(hit.normal.y) > 0.3f) continue;
                if (hit.distance < 1.2f) continue;
                if (!Hidden(cam, hit.point)) continue;
                GoreArt.Ooze(hit.point, hit.normal);
                OozeMade++;
                GoreSfx.Drip(hit.point);
                Plugin.Log.LogInfo("Creature : [Gore] un mur suinte du sang");
                return true;
            }
            return false;
        }

        private static void Tint(float k)
        {
            // The scene is rescanned when nothing is recorded, and on 5% of calls to pick up lamps
            // spawned later. Each lamp keeps only the colour first seen.
            if (orig.Count == 0 || Random.value < 0.05f)
            {
                var found = Object.FindObjectsByType<PropLight>(FindObjectsSortMode.None);
                for (int i = 0; i < found.Length; i++)
                {
                    var pl = found[i];
                    if (!pl || !pl.lightComponent) continue;
                    if (!orig.ContainsKey(pl)) orig[pl] = pl.lightComponent.color;
                }
            }
            Color red = new Color(1f, 0.16f, 0.12f);
            float now = Time.time;
            foreach (var kv in orig)
            {
                var pl = kv.Key;
                if (!pl || !pl.lightComponent) continue;
                var b = kv.Value;
                // A base of (0.5, 0.4, 0.3) gives lum 0.5, so the red target is (0.5, 0.08, 0.06).
                float lum = Mathf.Max(b.r, Mathf.Max(b.g, b.b)); // garde la luminosité d'origine
                var c = Color.Lerp(b, red * lum, k);
                // Lampe en cours d'extinction : noire par à-coups, puis de nouveau allumée.
                if (flick.TryGetValue(pl, out float downAt))
                {
                    float elapsed = now - downAt;
                    // Level 0.5 gives a 2.7 s outage.
                    float down = 1.2f + 3f * Gore.Level; // très court, plus long si ça se gate
                    // After the outage the entry is dropped and the lamp takes its tinted colour
                    // again.
                    if (elapsed > down) flick.Remove(pl);
                    else
                    {
                        // For the first 0.9 s the lamp stutters on Perlin noise, seeded per lamp.
                        // After that it stays dark until 0.15 s before the end.
                        bool dark = elapsed < 0.9f ? Mathf.PerlinNoise(elapsed * 9f, pl.GetInstanceID() * 0.01f) < 0.45f : elapsed < down - 0.15f;
                        if (dark) c = Color.black;
                    }
                }
                pl.lightComponent.color = c;
            }
            // Purge des entrées détruites (lampes supprimées pendant l'extinction) pour ne pas fuiter.
            if (flick.Count > 0)
            {
                var dead = new List<PropLight>();
                // A destroyed Unity object tests false, so only such keys are collected.
                foreach (var kv in flick) if (!kv.Key) dead.Add(kv.Key);
                foreach (var d in dead) flick.Remove(d);
            }
        }

        /// Eteint quelques lampes en grinçant (parmi celles proches du joueur).
        private static void StartFlicker()
        {
            var pc = PlayerController.instance;
            if (!pc || orig.Count == 0) return;
            Vector3 center = pc.transform.position;
            // One lamp at Level 0, up to four at Level 1.
            int want = 1 + Mathf.RoundToInt(Gore.Level * 3f);
            int made = 0;
            foreach (var kv in orig)
            {
                if (made >= want) break;
                var pl = kv.Key;
                if (!pl || !pl.lightComponent || flick.ContainsKey(pl)) continue;
                // Only lamps within 14 m are considered, and each is skipped 40% of the time.
                if ((pl.transform.position - center).sqrMagnitude > 14f * 14f) continue;
                if (Random.value < 0.4f) continue;
                // The start may lie up to 0.4 s in the future.
                flick[pl] = Time.time + Random.Range(0f, 0.4f); // décalage : elles ne s'éteignent pas de concert
                made++;
                // Le grésillement du jeu, joué à la première lampe.
                if (made == 1) { try { var lm = LightManager.instance; if (lm != null && lm.lampFlickerSound != null) lm.lampFlickerSound.Play(pl.transform.position, 1f, 1f, 1f, 1f); } catch { } }
            }
        }

        private static void Atmosphere(float k)
        {
            var fog = RenderSettings.fogColor;
            var amb = RenderSettings.ambientLight;
            // If the fog no longer matches what this class wrote, something else changed it. That
            // value then becomes the new base.
            if (!atmoOn || fog != fogWritten) fogBase = fog;
            if (!atmoOn || amb != ambWritten) ambBase = amb;
            atmoOn = true;
            if (k <= 0.001f)
            {
                // At zero nothing is written. Storing the base as written keeps the next frame's
                // comparison consistent.
                fogWritten = fogBase;
                ambWritten = ambBase;
                return;
            }
            float fogLum = Mathf.Max(fogBase.r, Mathf.Max(fogBase.g, fogBase.b));
            float ambLum = Mathf.Max(ambBase.r, Mathf.Max(ambBase.g, ambBase.b));
            // The fog brightness is floored at 0.12 so a black fog still reddens, while a black
            // ambient stays black. The blend reaches at most 0.85 × 0.8 = 0.68.
            fogWritten = Color.Lerp(fogBase, new Color(0.9f, 0.08f, 0.06f) * Mathf.Max(0.12f, fogLum), k * 0.8f);
            // Alpha keeps its base value.
            fogWritten.a = fogBase.a;
            ambWritten = Color.Lerp(ambBase, new Color(1f, 0.15f, 0.12f) * ambLum, k * 0.7f);
            ambWritten.a = ambBase.a;
            RenderSettings.fogColor = fogWritten;
            RenderSettings.ambientLight = ambWritten;
        }

        internal static void Restore()
        {
            if (atmoOn)
            {
                // A value is restored only if it is still the one this class wrote.
                if (RenderSettings.fogColor == fogWritten) RenderSettings.fogColor = fogBase;
                if (RenderSettings.ambientLight == ambWritten) RenderSettings.ambientLight = ambBase;
                atmoOn = false;
            }
            flick.Clear();
            if (orig.Count == 0) return;
            foreach (var kv in orig)
                if (kv.Key && kv.Key.lightComponent) kv.Key.lightComponent.color = kv.Value;
            // Clearing means the next Tint records lamp colours afresh.
            orig.Clear();
            tintNow = 0f;
        }

        /// Changement de salle / après une vague : traces et minuteurs repartent
        /// de zéro (le gore lui, reste — il ne s'efface jamais d'un coup).
        internal static void Clear()
        {
            // Tint, atmosphere, lamps, the flicker timer and the counters are kept.
            trail.Clear();
            printT = -1f;
            oozeT = -1f;
            sawBlood = false;
            bloodT = -1f;
            hangT = -1f;
        }

        // ===== verification : on pose un effet a la demande =====
        internal static string DebugPrints()
        {
            var pc = PlayerController.instance;
            if (!pc) return "pas de joueur";
            int roomMask = LayerMask.GetMask("Default");
            for (int dir = 0; dir < 16; dir++)
            {
                // Sixteen directions 22.5° apart. The first one that hits a wall wins.
                Vector3 d = Quaternion.Euler(0f, dir * 22.5f, 0f) * Vector3.forward;
                if (!Physics.Raycast(pc.transform.position + Vector3.up * 0.8f, d, out RaycastHit hit, 4f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(hit.normal.y) >= 0.3f) continue;
                if (!GoreArt.HandTrail(hit.point, hit.normal, 5)) return "impossible";
                return "petites mains posees sur le mur le plus proche";
            }
            return "aucun mur a moins de 4 m";
        }

        internal static string DebugOoze()
        {
            var pc = PlayerController.instance;
            if (!pc) return "pas de joueur";
            int roomMask = LayerMask.GetMask("Default");
            for (int dir = 0; dir < 16; dir++)
            {
                Vector3 d = Quaternion.Euler(0f, dir * 22.5f, 0f) * Vector3.forward;
                if (!Physics.Raycast(pc.transform.position + Vector3.up * 1.4f, d, out RaycastHit hit, 5f, roomMask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(hit.normal.y) >= 0.3f) continue;
                GoreArt.Ooze(hit.point, hit.normal);
                GoreSfx.Drip(hit.point);
                return "le mur le plus proche suinte";
            }
            return "aucun mur a moins de 5 m";
        }
    }
}
