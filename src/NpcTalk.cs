namespace NorteRix
{
    // Une seule voix à la fois entre les PNJ : les vagues ne doivent pas se parler par-dessus.
    internal static class NpcTalk
    {
        /// <summary>
        /// -99 makes the first call to Free succeed.
        /// </summary>
        private static float last = -99f;

        /// <summary>
        /// Requires strictly more than 6 s since the last Said.
        /// </summary>
        internal static bool Free(float now) => now - last > 6f;

        internal static void Said(float now) => last = now;
    }
}
