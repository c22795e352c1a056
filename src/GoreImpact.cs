/*
 * A MonoBehaviour that forwards each collision its object starts to Dolls.GoreQueueImpact with its
 * stored Key and cached Rigidbody, passing any exception to Safe.Report instead of letting it
 * escape.
 */
using System;
using UnityEngine;

namespace NorteRix
{
    /// <summary>Reports its own collisions to the doll gore layer.</summary>
    internal sealed class GoreImpact : MonoBehaviour
    {
        public int Key;
        private Rigidbody rb;
        private void OnCollisionEnter(Collision c)
        {
            try
            {
                if (!rb) rb = GetComponent<Rigidbody>();
                Dolls.GoreQueueImpact(Key, rb, c);
            }
            catch (Exception ex) { Safe.Report("Gore (choc)", ex); }
        }
    }
}
