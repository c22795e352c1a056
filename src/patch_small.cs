/*
 * Harmony patches for the small form. The two prefixes make SemiFunc.InputHold and InputDown
 * report false for the crouch key while Small.BlockCrouch is set, and skip the game's method. For
 * any other key, or when blocking is off, they return true and the game's method runs unchanged.
 * The three postfixes run after the game's camera and collision code, so Small's scaling of the
 * camera height and collision rig is applied on top of it.
 */
using HarmonyLib;
using UnityEngine;

// "Tout petit": the crouch key is swallowed while the small form replaces the
// crouch, and the camera and collision rig follow the local scale.
namespace NorteRix
{
    [HarmonyPatch(typeof(SemiFunc), "InputHold")]
    internal static class P_NoCrouchHold
    {
        private static bool Prefix(InputKey key, ref bool __result)
        {
            if (key != InputKey.Crouch || !Small.BlockCrouch) return true;
            // The caller sees the crouch key as not pressed.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "InputDown")]
    internal static class P_NoCrouchDown
    {
        private static bool Prefix(InputKey key, ref bool __result)
        {
            if (key != InputKey.Crouch || !Small.BlockCrouch) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CameraCrouchPosition), "Update")]
    internal static class P_SmallCamera
    {
        private static void Postfix(CameraCrouchPosition __instance)
        {
            // Small.AdjustCamera only acts below full scale: it lowers the camera toward feetY in
            // proportion to LocalScale.
            Small.AdjustCamera(__instance.transform);
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "Update")]
    internal static class P_SmallCollision
    {
        private static void Postfix(PlayerCollision __instance)
        {
            Small.AdjustCollision(__instance.transform);
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "SetCrouchCollision")]
    internal static class P_SmallCollisionCrouch
    {
        private static void Postfix(PlayerCollision __instance)
        {
            // AdjustCollision multiplies whatever localScale the game's method has just left on
            // the collision transform.
            Small.AdjustCollision(__instance.transform);
        }
    }
}
