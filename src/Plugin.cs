using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace NorteRix
{
    internal sealed class Piece
    {
        internal const int KLog = 0, KBoard = 1, KFagot = 2, KStake = 3;
        /// <summary>
        /// Holds one of the K constants above.
        /// </summary>
        public int Kind;
        public int Seed;
        public Vector3 A, B;
        public Vector3 Size;
        public float R;
        public bool Burnt;
        /// <summary>
        /// Explicit identity because a default Quaternion is all zeros, which is not a valid
        /// rotation.
        /// </summary>
        public Quaternion Rot = Quaternion.identity;
    }

    internal sealed class Debris
    {
        public Transform T;
        public Piece P;
        public Vector3 P0, P1, P2;
        public Quaternion Q0, Q1, Q2;
        public float Flight;
        public float Hump;
        public float Spin;
        public Vector3 SpinAxis;
        public Vector3 Foot0, Foot2;
        public Vector3 FallDir;
        public float Len;
        public float Landed = -1f;     // -1 while in flight
    }
}
