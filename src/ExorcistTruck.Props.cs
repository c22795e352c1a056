/*
 * Builds the static decor inside the truck: floor and wall props placed by probing surfaces with
 * Ray, hanging ornaments, a pinned board, wall papers, table items and exterior emblems, plus
 * procedural textures and a synthesised looping choral clip. Animate runs the per-frame side,
 * reading Desertion.Gloom to dim lights, hide hangers, fade the chant and add a wind loop. State
 * is shared through static fields: Ceiling fills sways and censer, Lights fills lightColors, and
 * Gloom snapshots gloomBase. Lights must run before gloom rises, because Gloom only recolours
 * lights that Lights recorded in lightColors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static partial class ExorcistTruck
    {
        private static void FloorCircle()
        {
            float highX = -20.7f;
            Transform anchor = root.transform;

            // Probes down from just under the ceiling and uses the hit height only if it lies
            // within 0.25 of floorY, so a low platform is followed but a tall object falls back to
            // floorY.
            float platformY = Ray(new Vector3(highX, ceilY - 0.3f, 0.6f), Vector3.down,
                8f, out _, out Vector3 high) && Mathf.Abs(high.y - floorY) < 0.25f
                ? high.y : floorY;

            // The quad is rotated 90° on X so it lies flat, and sits 0.012 above the surface to
            // avoid z-fighting; its yaw turns with ExitDir.
            Box(anchor, new Vector3(highX, platformY + 0.012f, 0f),
                new Vector3(2.9f, 2.9f, 1f), chalk, new Vector3(90f, 90f * ExitDir, 0f),
                PrimitiveType.Quad);
        }

        private static void SaltLine()
        {
            float x = ExitX - ExitDir * ExCz;
            // Skips the strip when nothing is hit or the hit lies more than 0.5 from floorY, so it
            // is never laid on furniture.
            if (!Ray(new Vector3(x, floorY + 2f, 0f), Vector3.down, 4f, out _, out Vector3 hit)
                || Mathf.Abs(hit.y - floorY) > 0.5f) return;
            Box(root.transform, new Vector3(x, hit.y + 0.01f, 0f), new Vector3(0.22f, 2.6f, 1f),
                salt, new Vector3(90f, 0f, 0f), PrimitiveType.Quad);
        }

        private static void Ceiling()
        {
            // A fixed seed gives the same layout on every build, but a missed probe skips that
            // hanger's draws and shifts the values later hangers get.
            System.Random rnd = new System.Random(3);

            // Four x stations times two sides give up to eight hangers, each probed upward onto
            // the ceiling.
            foreach (float x in new[] { -14.6f, -17.4f, -19.3f, -23.2f })
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // side is -1 or +1, so z lands in ±1.25..1.55.
                    float z = side * (1.25f + (float)rnd.NextDouble() * 0.3f);
                    if (!Ray(new Vector3(x, floorY + 2.5f, z), Vector3.up, 6f,
                        out _, out Vector3 hit)) continue;
                    // Hangs the node 0.01 below the ceiling hit so children sit just under the
                    // surface.
                    Transform node = Node(root.transform, hit - Vector3.up * 0.01f);
                    if (rnd.NextDouble() < 0.5) Rosary(node, 0.6f + (float)rnd.NextDouble() * 0.5f);
                    else Herbs(node, ExDomeR + (float)rnd.NextDouble() * 0.3f);
                    // Each hanger gets its own speed and phase so they swing out of step; Animate
                    // reads these entries every frame.
                    sways.Add(new Sway
                    {
                        T = node, Amp = 2.5f, Speed = 0.6f + (float)rnd.NextDouble() * 0.4f,
                        Seed = (float)rnd.NextDouble() * 10f, Axis = new Vector3(1f, 0f, 0.4f)
                    });
                }
            }
            if (Ray(new Vector3(-17.2f, floorY + 2.5f, -0.75f), Vector3.up, 6f,
                out _, out Vector3 drop))
            {
                Transform node = Node(root.transform, drop - Vector3.up * 0.01f);
                // Chain length is the ceiling height minus 2.3, clamped to 0.6..1.6; a ceiling at
                // floorY + 3.2 gives 0.9.
                float len = Mathf.Clamp(drop.y - floorY - 2.3f, 0.6f, 1.6f);
                // Unity's cylinder is two units tall, so a Y scale of len*0.5 gives a chain of
                // length len, centred at -len/2 so it spans from the node down to the bowl.
                Box(node, new Vector3(0f, -len * 0.5f, 0f), new Vector3(0.012f, len * 0.5f, 0.012f),
                    brass, default, PrimitiveType.Cylinder);
                Transform bowl = Node(node, new Vector3(0f, -len, 0f));
                Box(bowl, new Vector3(0f, -0.07f, 0f), new Vector3(0.17f, 0.12f, 0.17f),
                    brass, default, PrimitiveType.Sphere);
                Box(bowl, new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0.06f, 0.1f),
                    brass, default, PrimitiveType.Sphere);
                // Animate emits smoke from this bowl while gloom stays below 0.3.
                censer = bowl;
                sways.Add(new Sway { T = node, Amp = 11f, Speed = DropAt, Seed = 0f, Axis = Vector3.forward });
            }
        }

        private static void Rosary(Transform parent, float len)
        {
            // Bead count follows length: len 0.8 gives round(22.86) = 23 beads.
            int count = Mathf.RoundToInt(len / 0.035f);
            for (int i = 0; i < count; i++)
            {
                float angle = (float)i / count * Mathf.PI * 2f;
                // (1 - cos)/2 runs from 0 to 1 and back, so the beads trace a hanging loop whose
                // lowest bead, at angle π, sits at -len/2 - 0.02.
                Vector3 pos = new Vector3(Mathf.Sin(angle) * LastTearAt,
                    -len * 0.5f * (1f - Mathf.Cos(angle)) * 0.5f - 0.02f, 0f);
                Box(parent, pos, Vector3.one * 0.022f, bead, default, PrimitiveType.Sphere);
            }
            // The brass pieces hang just below the loop's lowest point; with len 0.8, crossY is
            // -0.44.
            float crossY = -len * 0.5f - 0.04f;
            Box(parent, new Vector3(0f, crossY - 0.07f, 0f), new Vector3(0.012f, 0.11f, 0.01f),
                brass, default, PrimitiveType.Cube);
            Box(parent, new Vector3(0f, crossY - 0.045f, 0f), new Vector3(0.06f, 0.012f, 0.01f),
                brass, default, PrimitiveType.Cube);
        }

        private static void Herbs(Transform parent, float len)
        {
            // A unit cube scaled to len tall and centred at -len/2 spans from the node down to
            // -len.
            Box(parent, new Vector3(0f, -len * 0.5f, 0f), new Vector3(0.005f, len, 0.005f),
                bead, default, PrimitiveType.Cube);
            // Six cylinders spaced 60° on a 0.02 ring, each tilted by unseeded random angles, so
            // unlike the seeded hanger layout they differ on every build.
            for (int i = 0; i < 6; i++)
            {
                float yaw = i * 60f;
                Box(parent,
                    new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad) * 0.02f, -len - 0.12f, Mathf.Cos(yaw * Mathf.Deg2Rad) * 0.02f),
                    new Vector3(0.025f, SitDrop, 0.025f), herb,
                    new Vector3(UnityEngine.Random.Range(-10f, 10f), yaw, UnityEngine.Random.Range(-10f, 10f)),
                    PrimitiveType.Cylinder);
            }
            // A red cylinder at -len - 0.02, just above the cylinders at -len - 0.12.
            Box(parent, new Vector3(0f, -len - 0.02f, 0f), new Vector3(0.06f, 0.02f, 0.06f),
                red, default, PrimitiveType.Cylinder);
        }

        private static void CaseBoard()
        {
            // When OnSideWall reports failure, its returned node is destroyed so no empty object
            // is left behind.
            Transform board = OnSideWall(-14.9f, floorY + LiftDur, 1f, out bool ok, LastTearAt);
            if (!ok)
            {
                UnityEngine.Object.Destroy(board.gameObject);
                return;
            }
            Box(board, new Vector3(0f, 0f, 0.02f), new Vector3(1.35f, DropAt, 0.04f), cork, default, PrimitiveType.Cube);
            // Four dark bars frame the cork: top and bottom at ±0.46, sides at ±0.69.
            Box(board, new Vector3(0f, 0.46f, 0.03f), new Vector3(1.41f, 0.04f, 0.06f), woodDark, default, PrimitiveType.Cube);
            Box(board, new Vector3(0f, -0.46f, 0.03f), new Vector3(1.41f, 0.04f, 0.06f), woodDark, default, PrimitiveType.Cube);
            Box(board, new Vector3(0.69f, 0f, 0.03f), new Vector3(0.04f, 0.96f, 0.06f), woodDark, default, PrimitiveType.Cube);
            Box(board, new Vector3(-0.69f, 0f, 0.03f), new Vector3(0.04f, 0.96f, 0.06f), woodDark, default, PrimitiveType.Cube);

            Vector2[] pins =
            {
                new Vector2(-0.45f, 0.22f), new Vector2(-0.05f, 0.26f), new Vector2(0.4f, 0.18f),
                new Vector2(-0.3f, -0.2f), new Vector2(0.22f, -0.22f)
            };
            for (int i = 0; i < pins.Length; i++)
            {
                // Photos hang LastTearAt below their pin point and get a random ±7° roll.
                GameObject photo = Box(board, new Vector3(pins[i].x, pins[i].y - LastTearAt, 0.045f),
                    new Vector3(0.22f, 0.27f, 1f), photoMat,
                    new Vector3(0f, 180f, UnityEngine.Random.Range(-7f, 7f)), PrimitiveType.Quad);
                // Offset and scale pick one quarter-wide slice of the texture: i % 4 gives slices
                // 0..3, so the fifth photo repeats the first slice. Renderer.material gives each
                // photo its own material instance, so the offsets don't overwrite one another.
                photo.GetComponent<Renderer>().material.mainTextureOffset = new Vector2(i % 4 * 0.25f, 0f);
                photo.GetComponent<Renderer>().material.mainTextureScale = new Vector2(0.25f, 1f);
                // The pin head sits 0.07 above the pin point; the strings below start from the
                // same point.
                Box(board, new Vector3(pins[i].x, pins[i].y + 0.07f, LastTearAt), Vector3.one * 0.022f,
                    red, default, PrimitiveType.Sphere);
            }

            // Each row pairs two indexes into pins, to be joined by a string.
            int[,] links = { { 0, 1 }, { 1, 2 }, { 0, 3 }, { 3, 4 }, { 1, 4 } };
            for (int i = 0; i < links.GetLength(0); i++)
            {
                // For link 0→1, from is (-0.45, 0.29) and to is (-0.05, 0.33); the span (0.4,
                // 0.04) gives a length of about 0.402 and a roll of about 5.7°.
                Vector2 from = pins[links[i, 0]] + Vector2.up * 0.07f;
                Vector2 to = pins[links[i, 1]] + Vector2.up * 0.07f;
                Vector2 mid = (from + to) * 0.5f;
                Vector2 span = to - from;
                Box(board, new Vector3(mid.x, mid.y, 0.052f), new Vector3(span.magnitude, 0.006f, 0.004f),
                    red, new Vector3(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg), PrimitiveType.Cube);
            }
            Box(board, new Vector3(0.4f, SitDrop, 0.047f), new Vector3(0.3f, 0.34f, 1f),
                Fade(RingTex(), 0.1f), new Vector3(0f, 180f, 0f), PrimitiveType.Quad);
        }

        private static void Prayers()
        {
            // A seed of 17 keeps the heights and rolls the same from build to build; a draw is
            // consumed only for entries that pass the skip checks.
            System.Random rnd = new System.Random(17);
            float[] xs = { -22.9f, -21.3f, -19.4f, -16f, -13.9f, -23.7f, -20f, -17.3f, -16.8f, -15.1f };
            for (int i = 0; i < xs.Length; i++)
            {
                float x = xs[i];
                // Even indexes go on the +z wall and odd ones on the -z wall.
                float z = i % 2 == 0 ? 1f : -1f;

                // These checks keep papers off fixed x zones on each wall, away from AltarX, and
                // off spots Busy reports as taken.
                if (z > 0 && Mathf.Abs(x + 17.82f) < DropAt) continue;
                if (z < 0 && Mathf.Abs(x + 22.06f) < DropAt) continue;
                if (z > 0 && x > -15.7f) continue;
                if (z < 0 && Mathf.Abs(x - AltarX) < 1.15f) continue;
                if (Busy(x, z, 0.2f)) continue;
                float y = floorY + 2.35f + (float)rnd.NextDouble() * ExDomeR;
                // Papers that would come within 0.4 of the ceiling are dropped rather than
                // clamped.
                if (y > ceilY - 0.4f) continue;
                Transform n = OnSideWall(x, y, z, out bool ok, 0.002f);
                if (!ok) { UnityEngine.Object.Destroy(n.gameObject); continue; }
                Box(n, Vector3.zero, new Vector3(0.3f, 0.42f, 1f), parchment,
                    new Vector3(0f, 180f, (float)(rnd.NextDouble() - 0.5) * 10f), PrimitiveType.Quad);
                // A small brass sphere 0.18 above the centre, nudged 0.006 forward off the paper.
                Box(n, new Vector3(0f, 0.18f, 0.006f), Vector3.one * 0.015f, brass, default, PrimitiveType.Sphere);
            }
        }

        private static void TableDecor()
        {
            for (int side = -1; side <= 1; side += 2)
            {
                float z = side * 1.95f;
                // Each side probes down at x = -15.75 for a tabletop; a hit is used only if it
                // lies 0.4..1.6 above the floor and no exhibit is near it.
                if (!Ray(new Vector3(-15.75f, floorY + 2.6f, z), Vector3.down, 3f, out _, out Vector3 top)) continue;
                if (top.y < floorY + 0.4f || top.y > floorY + 1.6f || ExhibitNear(top, DropAt)) continue;
                Transform table = Node(root.transform, top + Vector3.up * 0.002f);
                // Offsets use -side, so every item sits on the half of the table nearer z = 0.
                Candle(table, new Vector3(LastTearAt, 0f, -side * LastTearAt), SoulAt);
                Candle(table, new Vector3(-0.05f, 0f, -side * SitDrop), 0.8f);
                for (int i = 0; i < 3; i++)
                {
                    // Three cylinders set 0.09 apart in x, starting at BoardZ.
                    Vector3 p = new Vector3(BoardZ + i * 0.09f, 0f, -side * 0.28f);
                    Box(table, p + Vector3.up * 0.06f, new Vector3(LastTearAt, 0.06f, LastTearAt),
                        glassMat, default, PrimitiveType.Cylinder);
                    Box(table, p + Vector3.up * SitDrop, new Vector3(0.025f, 0.015f, 0.025f),
                        wax, default, PrimitiveType.Cylinder);
                    Box(table, p + new Vector3(0.026f, 0.06f, 0f), new Vector3(0.002f, 0.035f, 0.012f),
                        brass, default, PrimitiveType.Cube);
                }
                Box(table, new Vector3(0f, 0.022f, -side * 0.48f), new Vector3(0.22f, 0.045f, 0.16f),
                    Std(new Color(0.08f, 0.03f, 0.025f), 0.3f, null), new Vector3(0f, 12f * side, 0f), PrimitiveType.Cube);
                Box(table, new Vector3(0f, 0.046f, -side * 0.48f), new Vector3(0.012f, 0.002f, 0.09f),
                    brass, new Vector3(0f, 12f * side, 0f), PrimitiveType.Cube);
                // A warm point light 0.3 above the table lights the items.
                AddLight(table, new Vector3(0f, 0.3f, -side * 0.1f), new Color(1f, 0.62f, 0.3f), 0.8f, 2.6f);
            }
        }

        private static void Exterior()
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // Points are built in truck-local space and converted to world space; each ray
                // starts 7 units out on one side and looks back toward the truck.
                Vector3 from = truck.TransformPoint(new Vector3(-18.5f, floorY + 2.4f, side * 7f));
                Vector3 dir = truck.TransformDirection(new Vector3(0f, 0f, -side));
                // Only hits on colliders inside the truck's hierarchy count, so the emblem is
                // never stuck onto a nearby object.
                if (!Physics.Raycast(from, dir, out RaycastHit hit, 6f, -1, QueryTriggerInteraction.Ignore)
                    || !hit.collider.transform.IsChildOf(truck)) continue;
                // Pushed 0.03 off the surface to avoid z-fighting; LookRotation(-normal) turns the
                // quad's visible side, which faces its local -Z, out along the surface normal.
                Box(root.transform, Vector3.zero, new Vector3(2f, 2f, 1f), emblem, default, PrimitiveType.Quad)
                    .transform.SetPositionAndRotation(hit.point + hit.normal * 0.03f,
                        Quaternion.LookRotation(-hit.normal, truck.up));
            }
        }

        private static void Lights()
        {
            Color warm = new Color(1f, 0.64f, 0.36f);
            foreach (Light light in truck.GetComponentsInChildren<Light>(true))
            {
                // Lights under root are skipped, so only the truck's own lights are warmed.
                if (!light || light.transform.IsChildOf(root.transform)) continue;
                // Saves the original colour before changing it; Gloom only recolours lights that
                // appear here.
                lightColors[light] = light.color;
                float peak = Mathf.Max(light.color.r, Mathf.Max(light.color.g, light.color.b));
                // Warm is scaled by the brightest channel, with a floor of 0.6: an original of
                // (0.2, 0.3, 0.9) becomes warm * 0.9.
                light.color = warm * Mathf.Max(0.6f, peak);
            }
        }

        private static void Chant()
        {
            // With no setting or a near-zero volume no source is created, and chant stays unset;
            // Animate checks chant before touching it.
            if (Cfg.CamionVolume == null || Cfg.CamionVolume.Value <= 0.001f) return;
            GameObject go = new GameObject("CreatureCamionChant");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = new Vector3(-18.5f, floorY + 2.5f, 0f);
            chant = go.AddComponent<AudioSource>();
            chant.clip = ChantClip();
            chant.loop = true;
            // Fully 3D with linear falloff from 3 to 13 units and no doppler, so the chant fades
            // out only within the truck's surroundings.
            chant.spatialBlend = 1f;
            chant.rolloffMode = AudioRolloffMode.Linear;
            chant.minDistance = 3f;
            chant.maxDistance = 13f;
            chant.volume = Cfg.CamionVolume.Value;
            chant.dopplerLevel = 0f;
            chant.Play();
        }

        /// <summary>
        /// Builds the clip once and caches it in chantClip; 352800 samples at 22050 Hz make 16
        /// seconds.
        /// </summary>
        private static AudioClip ChantClip()
        {
            if (chantClip) return chantClip;
            int samples = 352800;
            float[] data = new float[samples];
            float[][] chords =
            {
                new[] { 73.4f, 110f, 146.8f, 174.6f },
                new[] { 65.4f, 98f, 130.8f, 155.6f },
                new[] { 58.3f, 87.3f, 116.5f, 174.6f },
                new[] { 55f, 82.4f, 110f, 138.6f }
            };
            System.Random rnd = new System.Random(9);
            float smooth = 0f;
            float breath = 0f;
            for (int s = 0; s < samples; s++)
            {
                float t = s / 22050f;
                // The clip plays four 4-second chords, so the sequence cycles exactly once per 16
                // seconds.
                int chord = (int)(t / 4f) % 4;
                float phase = t % 4f / 4f;
                // Each chord fades in over its first second and out over its last: at t = 2, phase
                // is 0.5 and env is 1.
                float env = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, phase * 4f))
                    * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, (1f - phase) * 4f));
                float sum = 0f;
                for (int voice = 0; voice < 4; voice++)
                {
                    float freq = chords[chord][voice];
                    for (int detune = -1; detune <= 1; detune++)
                    {
                        // Every voice is played three times at -0.4%, 0 and +0.4% pitch with
                        // different phase offsets, which gives a chorus-like beating.
                        float f = freq * (1f + detune * 0.004f);
                        float arg = TwoPi * f * t + detune * 1.7f + voice;
                        float bright = 0.55f + ExCz * Mathf.Sin(TwoPi * (0.11f + voice * 0.03f) * t + detune);
                        // Each copy adds its second and third harmonics, with a slowly changing
                        // weight; the lowest voice is weighted 1.1 and the others 0.7.
                        sum += (Mathf.Sin(arg) + ExCz * bright * Mathf.Sin(2f * arg) + 0.2f * bright * Mathf.Sin(3f * arg))
                            * (voice == 0 ? 1.1f : 0.7f);
                    }
                }
                // Leaky sum of white noise, a one-pole filter that gives a soft breath noise.
                breath = breath * 0.97f + (float)(rnd.NextDouble() * 2d - 1d) * 0.03f;
                sum = sum * env * 0.035f + breath * 0.25f;
                // A one-pole low-pass with coefficient 0.18 softens the mix's edges.
                smooth += (sum - smooth) * 0.18f;
                // Fades the first and last half-second from zero so the looped clip has no click
                // at its seam.
                float fade = Mathf.Min(1f, Mathf.Min(t, 16f - t) * 2f);
                data[s] = smooth * fade;
            }
            chantClip = AudioClip.Create("CreatureCamionChoeur", samples, 1, 22050, false);
            chantClip.SetData(data, 0);
            return chantClip;
        }

        private static void Gloom(float t, float gloom)
        {
            // At zero gloom, saved intensities are restored and the wind source is destroyed, so a
            // later rise starts from a fresh snapshot.
            if (gloom <= 0f)
            {
                if (gloomBase.Count > 0)
                {
                    foreach (KeyValuePair<Light, float> kv in gloomBase)
                        if (kv.Key) kv.Key.intensity = kv.Value;
                    gloomBase.Clear();
                }
                if (wind)
                {
                    UnityEngine.Object.Destroy(wind.gameObject);
                    wind = null;
                }
                return;
            }
            // The snapshot is taken only while gloomBase is empty; flickering lights are left out
            // because Animate already drives their intensity.
            if (gloomBase.Count == 0 && truck)
            {
                HashSet<Light> flickering = new HashSet<Light>();
                foreach (Flick fl in flicks)
                    if (fl.L) flickering.Add(fl.L);
                foreach (Light light in truck.GetComponentsInChildren<Light>(true))
                    if (light && !flickering.Contains(light)) gloomBase[light] = light.intensity;
            }
            Color cold = new Color(0.5f, 0.55f, 0.66f);
            foreach (KeyValuePair<Light, float> kv in gloomBase)
            {
                Light light = kv.Key;
                if (!light) continue;
                // The second noise coordinate comes from each light's base intensity, so lights
                // with different bases drop to 30% at different moments.
                float stutter = Mathf.PerlinNoise(t * 9f, kv.Value * 7f) > ExDepth ? 0.3f : 1f;
                // Gloom 0.5 scales intensity by Lerp(1, 0.12, 0.5) = 0.56 before the stutter.
                light.intensity = kv.Value * Mathf.Lerp(1f, 0.12f, gloom) * stutter;
                if (lightColors.TryGetValue(light, out _))
                    light.color = Color.Lerp(light.color, cold, gloom * LastTearAt);
            }
            // The wind source is created once, with its volume starting at 0; the line after it
            // sets its level.
            if (!wind && root && Cfg.CamionVolume != null)
            {
                GameObject go = new GameObject("CreatureCamionVent");
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(-18.5f, floorY + 1.6f, 0f);
                wind = go.AddComponent<AudioSource>();
                wind.clip = DesertSfx.Wind;
                wind.loop = true;
                wind.spatialBlend = 1f;
                wind.rolloffMode = AudioRolloffMode.Linear;
                wind.minDistance = 3f;
                wind.maxDistance = 16f;
                wind.dopplerLevel = 0f;
                wind.volume = 0f;
                wind.outputAudioMixerGroup = GeneratorModel.Mixer();
                wind.Play();
            }
            if (wind)
                wind.volume = Mathf.Clamp01((Cfg.CamionVolume != null ? Cfg.CamionVolume.Value : ExDomeR) * 1.6f * gloom);
        }

        private static void Depart()
        {
            // Set first so Animate calls this only once.
            departed = true;
            float delay = 0.4f;
            foreach (Npc npc in npcs)
            {
                if (npc == null || !npc.Root) continue;
                NpcExodus.Take(npc.Root.gameObject, npc.Visual,
                    npc.Reader ? "Frere Anselme" : "l'exorciste du bureau", Vector3.zero, true, delay);
                // Each NPC leaves SoulAt after the previous one, starting at 0.4; the last NPC's
                // handoff gets the next delay.
                delay += SoulAt;
            }
            // The lists and fields are cleared so the NPCs can't be handed off twice.
            npcs.Clear();
            if (exNpc != null && exNpc.Root)
                NpcExodus.Take(exNpc.Root, exNpc.Visual, "Frere Ignace", Vector3.zero, true, delay);
            exNpc = null;
            exNpcVoice = null;
        }

        private static void Animate()
        {
            if (Desertion.Deserted && !departed) Depart();
            KeepHidden();
            OfficeAnimate();
            // A failure in ExhibitAnimate is logged and sets exPress to -1, and the rest of this
            // frame's animation still runs.
            try
            {
                ExhibitAnimate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Chapelle] vitrine : " + e.Message);
                exPress = -1f;
            }
            float t = Time.time;
            float gloom = Desertion.Gloom;
            for (int i = 0; i < sways.Count; i++)
            {
                Sway s = sways[i];
                if (!s.T) continue;
                // Every fourth hanger is never hidden; each other one vanishes with a puff once
                // gloom passes 0.08 + 0.85 * frac(i * 0.618). That gives a threshold of about
                // 0.605 for i = 1 and 0.281 for i = 2.
                if (gloom > 0f && i % 4 != 0 && s.T.gameObject.activeSelf
                    && gloom > 0.08f + 0.85f * (i * 0.618f % 1f))
                {
                    s.T.gameObject.SetActive(false);
                    HolyFire.Puff(s.T.position, new Vector3(0f, 0.18f, 0f), 2.2f, LastTearAt,
                        new Color(0.5f, 0.49f, 0.48f, 0.25f));
                }
                else
                {
                    // Higher gloom triples the swing at full strength.
                    s.T.localRotation = Quaternion.AngleAxis(
                        Mathf.Sin(t * s.Speed + s.Seed) * s.Amp * (1f + gloom * 2f), s.Axis);
                }
            }
            float dim = Mathf.Lerp(1f, 0.16f, gloom);
            foreach (Flick fl in flicks)
            {
                if (!fl.L) continue;
                // Two sines at unrelated rates make the flicker irregular around a base of
                // ExDepth.
                float k = ExDepth + 0.12f * Mathf.Sin(t * 7.1f + fl.Seed) + 0.06f * Mathf.Sin(t * 13.3f + fl.Seed * 2f);
                // While gloom is above zero, random dropouts cut a light to a quarter; the noise
                // threshold falls from 0.78, so dropouts become more frequent as gloom rises.
                if (gloom > 0f && Mathf.PerlinNoise(t * 5f, fl.Seed) > 0.78f - gloom * 0.1f) k *= 0.25f;
                fl.L.intensity = fl.Base * k * dim;
            }
            // Gloom runs after the flicker loop and works on lights left out of the flicker list.
            Gloom(t, gloom);
            if (chant && Cfg.CamionVolume != null) chant.volume = Cfg.CamionVolume.Value * (1f - gloom);
            // The chant is fully muted by the previous line at gloom 1, and stopped here.
            if (chant && gloom >= 1f && chant.isPlaying) chant.Stop();
            if (censer && gloom < 0.3f)
            {
                // Emits one puff every 0.22 seconds of frame time.
                smokeT -= Time.deltaTime;
                if (smokeT <= 0f)
                {
                    smokeT = 0.22f;
                    HolyFire.Puff(censer.position + Vector3.up * 0.03f,
                        new Vector3(UnityEngine.Random.Range(-0.03f, 0.03f), UnityEngine.Random.Range(0.12f, 0.22f),
                            UnityEngine.Random.Range(-0.03f, 0.03f)),
                        3.2f, 0.12f, new Color(0.75f, 0.72f, 0.68f, 0.28f));
                }
            }
        }

        /// <summary>
        /// Samples f at pixel centres in 0..1: for w = 64 the first u is 0.0078. The texture has
        /// mipmaps, and Apply(true) rebuilds them.
        /// </summary>
        private static Texture2D Tex(int w, int h, Func<float, float, Color> f, bool clamp = true)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontSave };
            tex.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            tex.SetPixels(pixels);
            tex.Apply(true);
            return tex;
        }

        private static Texture2D PlankTex()
        {
            return Tex(64, 256, (u, v) =>
            {
                // One noise layer is stretched along v and a second along u, so the grain runs
                // along the plank's length.
                float grain = Mathf.PerlinNoise(u * 6f, v * 60f) * 0.6f + Mathf.PerlinNoise(u * 30f, v * 3f) * 0.4f;
                // The outer 4% on each side of u is darkened to 0.55, marking plank seams; Repeat
                // wrap lets the texture tile.
                float edge = Mathf.Min(u, 1f - u) < 0.04f ? 0.55f : 1f;
                return Color.Lerp(new Color(0.55f, 0.5f, ExCz), Color.white, grain) * edge;
            }, false);
        }

        private static Texture2D CorkTex()
        {
            return Tex(128, 128, (u, v) =>
            {
                // Fine speckle plus coarse blotches; the +4 shift keeps the two noise layers from
                // lining up.
                float grain = Mathf.PerlinNoise(u * 60f, v * 60f) * 0.7f + Mathf.PerlinNoise(u * 13f + 4f, v * 13f) * 0.3f;
                return Color.Lerp(new Color(0.6f, 0.55f, 0.5f), Color.white, grain);
            }, false);
        }

        /// <summary>
        /// Triangular falloff: 1 on the ring, 0 at a distance of w or more. Ring(0.935, 0.93,
        /// 0.012) gives about 0.583.
        /// </summary>
        private static float Ring(float r, float at, float w)
        {
            return Mathf.Clamp01(1f - Mathf.Abs(r - at) / w);
        }

        private static Texture2D CircleTex()
        {
            return Tex(512, 512, (u, v) =>
            {
                // Maps uv to -1..1 so r is the distance from the texture's centre.
                float x = u * 2f - 1f;
                float y = v * 2f - 1f;
                float r = Mathf.Sqrt(x * x + y * y);
                float angle = Mathf.Atan2(y, x);
                float ink = Mathf.Max(Ring(r, 0.93f, 0.012f), Ring(r, 0.84f, 0.008f));
                ink = Mathf.Max(ink, Ring(r, 0.42f, 0.007f));
                // tick is the position within each of 48 equal angular steps.
                float tick = Mathf.Repeat(angle / TwoPi * 48f, 1f);
                if (r > 0.855f && r < 0.915f && tick < 0.12f)
                    ink = Mathf.Max(ink, DropAt);
                // Short thin dashes at r ≈ 0.885, centred between the ticks.
                if (r > 0.865f && r < 0.905f && Mathf.Abs(tick - 0.5f) < 0.18f && Mathf.Abs(r - 0.885f) < 0.006f)
                    ink = Mathf.Max(ink, 0.8f);
                // Eight small marks at radius 0.63, spaced 45°; each is a vertical bar with a
                // crossbar 0.025 above its centre.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    float cx = Mathf.Cos(a) * 0.63f;
                    float cy = Mathf.Sin(a) * 0.63f;
                    float dx = Mathf.Abs(x - cx);
                    float dy = y - cy;
                    if (dx < 0.012f && dy > -0.09f && dy < 0.07f || Mathf.Abs(dy - 0.025f) < 0.012f && dx < 0.045f)
                        ink = 1f;
                }
                // Eight spokes between the rings, offset half a step to fall between the marks;
                // the 1/r term keeps their width roughly even along the radius.
                if (r < 0.84f && r > 0.42f
                    && Mathf.Repeat(angle / TwoPi * 8f + 0.5f, 1f) < 0.02f * (1f / Mathf.Max(0.3f, r)))
                    ink = Mathf.Max(ink, 0.5f);
                // The central figure is a vertical bar from y -0.32 to 0.26, crossed at y = 0.1.
                if (Mathf.Abs(x) < 0.018f && y > -0.32f && y < 0.26f || Mathf.Abs(y - 0.1f) < 0.018f && Mathf.Abs(x) < 0.16f)
                    ink = 1f;
                // Noise-driven wear makes the strokes patchy by modulating alpha.
                float wear = 0.55f + ExCz * Mathf.PerlinNoise(u * 40f, v * 40f);
                return new Color(0.93f, 0.92f, 0.88f, Mathf.Clamp01(ink * wear * DropAt));
            }, true);
        }

        private static Texture2D SaltTex()
        {
            return Tex(32, 256, (u, v) =>
            {
                float grain = Mathf.PerlinNoise(u * 20f, v * 90f);
                // Alpha peaks at u = 0.5 and reaches zero when |u - 0.5| = 1/2.2, about 0.45, so
                // the outer edges are clear.
                float alpha = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 2.2f) * (0.6f + 0.4f * grain);
                // Sparse bright grains lift alpha to at least 0.5, even near the edges.
                if (Mathf.PerlinNoise(u * 120f, v * 300f) > 0.75f)
                    alpha = Mathf.Max(alpha, 0.5f);
                return new Color(ExTop, ExTop, 0.93f, Mathf.Clamp01(alpha));
            }, true);
        }
    }
}
