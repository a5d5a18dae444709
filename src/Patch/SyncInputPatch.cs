/*
 * Passes every result of the game's synchronous keyboard key-state check through
 * InputDebounceManager, which can overwrite it.
 */
using HarmonyLib;
using AntiChatter.Core;
using UnityEngine;

namespace AntiChatter.Patch
{
    // =========================================================
    // Sync Input Patch
    // Hold Bounce Protection
    // =========================================================

    [HarmonyPatch(typeof(RDInputType_Keyboard), nameof(RDInputType_Keyboard.CheckKeyState))]
    internal static class SyncInputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(
            KeyCode key,
            ButtonState state,
            ref bool __result)
        {
            // As a postfix, the filter receives the game's own answer for this key and state and
            // may replace it through the ref.
            InputDebounceManager.FilterSyncKeyState(key, state, ref __result);
        }
    }
}
