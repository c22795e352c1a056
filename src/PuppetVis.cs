/*
 * Poses a jointed puppet from pose data and drives its glowing eyes. On breaking, it flings every
 * bone apart under simple per-bone physics, then fades and destroys it. Apply and Eyes serve the
 * intact state. Dislocate switches to broken, after which Apply does nothing and TickBroken must
 * run each frame until it returns false.
 */
using System;
using UnityEngine;

namespace NorteRix;

internal sealed class PuppetVis
{
    public GameObject Root;
    public Transform[] B;
    public Material EyeMat;
    public Light EyeLight;
    /// <summary>
    /// Starting below zero makes the first Eyes call always exceed the change threshold and apply.
    /// </summary>
    public float EyeK = -1f;
    public bool Broken;
    public float BrokenAt;
    Vector3[] vel, spin;

    internal Vector3 EyeWorld(bool left) =>
        B[3].TransformPoint(left ? new Vector3(PuppetArt.EyeL.x, PuppetArt.EyeL.y, PuppetArt.EyeL.z) : new Vector3(PuppetArt.EyeR.x, PuppetArt.EyeR.y, PuppetArt.EyeR.z));

    internal Vector3 EyeCenter => B[3].TransformPoint(new Vector3(0f, PuppetArt.EyeL.y, PuppetArt.EyeL.z));

    internal void Apply(PuppetArt.Pose p)
    {
        if (Broken || !Root) return;
        Transform b0 = B[0];
        b0.localPosition = new Vector3(p.RootPos.x, p.RootPos.y, p.RootPos.z);
        // Apply expects at least 17 bones and 17 pose rotations.
        b0.localRotation = Quaternion.Euler(p.RootRot.x, p.RootRot.y, p.RootRot.z) *
                           Quaternion.Euler(p.R[0].x, p.R[0].y, p.R[0].z);
        for (int i = 1; i < 17; i++)
            B[i].localRotation = Quaternion.Euler(p.R[i].x, p.R[i].y, p.R[i].z);
    }

    internal void Eyes(float k)
    {
        // Changes under 0.004 from the last applied value are skipped to avoid redundant material
        // writes.
        if (!EyeMat || Mathf.Abs(k - EyeK) < 0.004f) return;
        EyeK = k;
        Color c = PuppetModel.Spirit * (2.6f * k);
        EyeMat.SetColor("_EmissionColor", new Color(c.r, c.g, c.b, 1f));
        if (EyeLight)
        {
            // For example, k = 0.5 gives emission Spirit times 1.3 and light intensity 0.8.
            EyeLight.enabled = k > 0.02f;
            EyeLight.intensity = 1.6f * k;
        }
    }

    internal void Dislocate(Vector3 push)
    {
        if (Broken || !Root) return;
        Broken = true;
        BrokenAt = Time.time;
        Eyes(0f);
        vel = new Vector3[B.Length];
        spin = new Vector3[B.Length];
        for (int i = 0; i < B.Length; i++)
        {
            if (!B[i]) continue;
            // Reparenting under Root while keeping the world pose lets each bone move on its own
            // instead of carrying its children.
            B[i].SetParent(Root.transform, true);
            // Each bone gets the push scaled 0.6–1.2, a random scatter up to 1.6 and an upward
            // kick of 1.2–2.6.
            vel[i] = push * UnityEngine.Random.Range(0.6f, 1.2f) +
                     UnityEngine.Random.insideUnitSphere * 1.6f + Vector3.up * UnityEngine.Random.Range(1.2f, 2.6f);
            spin[i] = UnityEngine.Random.insideUnitSphere * 720f;
        }
    }

    internal bool TickBroken(float dt)
    {
        if (!Root) return false;
        float t = Time.time - BrokenAt;
        int gm = LayerMask.GetMask("Default");
        for (int i = 0; i < B.Length; i++)
        {
            Transform bone = B[i];
            if (!bone) continue;
            vel[i] += Vector3.down * 9.81f * dt;
            Vector3 move = vel[i] * dt;
            RaycastHit hit;
            // The ray starts 0.05 above the bone and reaches 0.05 past the step, so a resting bone
            // still finds the ground.
            if (Physics.Raycast(bone.position + Vector3.up * 0.05f, move.normalized, out hit,
                    move.magnitude + 0.05f, gm, QueryTriggerInteraction.Ignore))
            {
                bone.position = hit.point + hit.normal * 0.02f;
                // A bounce keeps 32% of the reflected speed.
                vel[i] = Vector3.Reflect(vel[i], hit.normal) * 0.32f;
                spin[i] *= 0.4f;
            }
            else bone.position += move;
            bone.rotation = Quaternion.Euler(spin[i] * dt) * bone.rotation;
            // For example, dt = 0.02 keeps 97% of the spin.
            spin[i] *= 1f - Mathf.Clamp01(dt * 1.5f);

            if (t > 3.6f)
            {
                // From 3.6 s bones shrink linearly to zero over 0.8 s; at t = 4.0, k = 0.5.
                float k = Mathf.Clamp01(1f - (t - 3.6f) / 0.8f);
                bone.localScale = Vector3.one * k;
                if (UnityEngine.Random.value < 0.25f)
                    PuppetModel.Mote(bone.position, Vector3.up * 0.4f, 0.03f, 0.8f, PuppetModel.Spirit);
            }
        }
        if (t > 4.5f)
        {
            Destroy();
            return false;
        }
        return true;
    }

    internal void Destroy()
    {
        if (Root) UnityEngine.Object.Destroy(Root);
        if (EyeMat) UnityEngine.Object.Destroy(EyeMat);
        // Nulling Root makes later Apply, Dislocate and TickBroken calls return early.
        Root = null;
        EyeMat = null;
    }
}
