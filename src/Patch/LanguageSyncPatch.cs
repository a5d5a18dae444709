/*
 * Keeps LocalizationManager in step with the game's language: after ChangeLanguage it switches to
 * the requested language, and after the parameterless Setup it re-reads RDString.language.
 */
using System;
using AntiChatter.Localization;
using HarmonyLib;

namespace AntiChatter.Patch
{
    // =========================================================
    // Language Sync Patch
    // Localization language sync (RDString)
    // =========================================================

    [HarmonyPatch(typeof(RDString))]
    internal static class LanguageSyncPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(nameof(RDString.ChangeLanguage), new[] { typeof(UnityEngine.SystemLanguage) })]
        private static void ChangeLanguagePostfix(UnityEngine.SystemLanguage language)
        {
            // SetLanguage does nothing when language and locale are unchanged, so repeated calls
            // raise no OnLanguageChanged.
            LocalizationManager.SetLanguage(language);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(RDString.Setup), new Type[] { })]
        private static void SetupPostfix()
        {
            LocalizationManager.SetLanguage(RDString.language);
        }
    }
}
