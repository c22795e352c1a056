// Stand-in for Facepunch.Steamworks' SteamClient: no Steam client runs here, so it is never valid.
namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>False: Steam is not running.</summary>
        public static bool IsValid => false;

        /// <summary>The Steam user's name; null while Steam is not running.</summary>
        public static string Name => null;
    }
}
