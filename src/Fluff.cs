/*
 * Spawns short-lived shreds of stuffing at a point and animates them locally. Burst creates the
 * objects and adds each to a shared static list; Update must be called every frame with the frame
 * time so the shreds move, fall, shrink and are destroyed when their life ends. Clear destroys any
 * that remain at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

/// <summary>Ultra-V2 : la bourre de la Poupée (effet local, zéro réseau).</summary>
internal static class Fluff
{
    private static Material white;

    internal static void Burst(Vector3 at, Color dress)
    {
        try
        {
            if (!white)
            {
                // Built once on first use and shared by every later burst.
                white = new Material(Shader.Find("Standard"))
                {
                    color = new Color(0.97f, 0.95f, 0.9f),
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            Material stuffing = new(white)
            {
                color = dress,
                hideFlags = HideFlags.HideAndDontSave
            };
            // i % 4 == 0 makes 4 of the 16 shreds use mesh 3 and the dress colour; the other 12
            // use mesh 1 and white.
            for (int i = 0; i < 16; i++)
            {
                GameObject shred = new("CreatureBourre");
                shred.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(i % 4 == 0 ? 3 : 1);
                MeshRenderer r = shred.AddComponent<MeshRenderer>();
                r.sharedMaterial = (i % 4 == 0) ? stuffing : white;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                float size = UnityEngine.Random.Range(0.035f, 0.08f);
                shred.transform.position = at + UnityEngine.Random.insideUnitSphere * 0.1f;
                shred.transform.rotation = UnityEngine.Random.rotation;
                shred.transform.localScale = Vector3.one * size;
                // A random push of up to 2.2 plus 2.4 straight up sends most shreds upward first.
                bits.Add(new Bit
                {
                    T = shred.transform,
                    V = UnityEngine.Random.insideUnitSphere * 2.2f + Vector3.up * 2.4f,
                    Life = UnityEngine.Random.Range(1.1f, 1.8f),
                    S = size
                });
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [Poupee] bourre impossible (" + e.Message + ")");
        }
    }

    private static readonly List<Bit> bits = new();

    internal static void Update(float dt)
    {
        // Walking backward keeps RemoveAt from skipping the next entry.
        for (int i = bits.Count - 1; i >= 0; i--)
        {
            Bit b = bits[i];
            b.Age += dt;
            if (!b.T || b.Age >= b.Life)
            {
                if (b.T) { UnityEngine.Object.Destroy(b.T.gameObject); }
                bits.RemoveAt(i);
                continue;
            }
            // Gravity is 3.2 per second squared, and drag shrinks velocity by 1.6 per second: at
            // dt = 0.02 the factor is 0.968.
            b.V += Vector3.down * 3.2f * dt;
            b.V *= 1f - 1.6f * dt;
            b.T.position += b.V * dt;
            float t = b.Age / b.Life;
            // The cubic curve keeps size high until late: at t = 0.5 the scale is 0.875 of S.
            b.T.localScale = Vector3.one * b.S * (1f - Mathf.Pow(t, 3f));
        }
    }

    internal static void Clear()
    {
        foreach (Bit b in bits) { if (b.T) { UnityEngine.Object.Destroy(b.T.gameObject); } }
        bits.Clear();
    }

    private sealed class Bit
    {
        public Transform T;
        public Vector3 V;
        public float Age;
        public float Life;
        public float S;
    }
}
