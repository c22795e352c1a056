using System;
using UnityEngine;

namespace NorteRix;

/// <summary>Ultra-V2 : un membre détaché se brise contre un mur/le sol/un
/// objet — la force du choc (impulsion rapportée à la masse) est transmise
/// à l'hôte.</summary>
internal sealed class PartImpact : MonoBehaviour
{
    /// <summary>
    /// Identifies this limb to DollParts.HostImpact; whoever adds the component sets it.
    /// </summary>
    public int Key;
    private Rigidbody rb;

    private void OnCollisionEnter(Collision c)
    {
        try
        {
            // Fetched lazily. Without a Rigidbody the mass counts as 1.
            if (!rb) { rb = GetComponent<Rigidbody>(); }
            if (c == null || c.contactCount == 0) { return; }
            Collider other = c.collider;
            // un choc contre un joueur n'est pas un bris (le membre glisse, il
            // n'est pas projectile — il est repris au premier frottement)
            if (other && (other.GetComponentInParent<PlayerAvatar>()
                    || other.GetComponentInParent<PlayerTumble>())) { return; }
            // The 0.05 floor stops a very light limb from inflating the value.
            float mass = rb ? Mathf.Max(0.05f, rb.mass) : 1f;
            // Impulse over mass is a change in velocity, so 2 N·s on 0.5 kg gives 4.
            float raw = c.impulse.magnitude / mass;
            if (raw < 0.01f)                              // cinématique / non rapporté
            {
                // Fallback when no impulse is reported: speed along the contact normal, scaled by
                // 0.9.
                raw = Mathf.Abs(Vector3.Dot(c.relativeVelocity, c.GetContact(0).normal)) * 0.9f;
            }
            DollParts.HostImpact(Key, raw, c.GetContact(0).point, c.GetContact(0).normal);
        }
        catch (Exception e) { Safe.Report("Gore (membre)", e); }
    }
}
