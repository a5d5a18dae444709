/*
 * Runs as the MelonLoader mod: on load it initializes config and localization and logs the current
 * settings. The settings panel is built later, from OnUpdate, and gets at most MaxUiInitAttempts
 * tries: one on the first frame, and one more after each scene load while it is still missing.
 * Every frame is forwarded to AntiChatterUI.OnUpdate. On deinitialize or quit, config is saved and
 * the panel is torn down.
 */
using AntiChatter.Config;
using AntiChatter.Core;
using AntiChatter.Localization;
using AntiChatter.UI;
using HarmonyLib;
using MelonLoader;
using O5Kit;
using System;
using System.Globalization;
using UnityEngine;

[assembly: MelonInfo(typeof(AntiChatter.AntiChatterMod), "AntiChatter", AntiChatter.AntiChatterMod.ModVersion)]

namespace AntiChatter;

public sealed class AntiChatterMod : MelonMod
{
    public const string ModVersion = "0.1.0";
    private const int MaxUiInitAttempts = 3;

    /// <summary>
    /// Starts armed so that the first OnUpdate makes one attempt without waiting for a scene load.
    /// </summary>
    private bool _uiInitRetryArmed = true;
    private bool _uiInitialized;
    private int _uiInitAttempts;

    public override void OnInitializeMelon()
    {
        AntiChatterConfig.Initialize();
        LocalizationManager.Initialize();

        LoggerInstance.Msg(string.Format(
            CultureInfo.InvariantCulture,
            "AntiChatter initialized (Enabled={0}, Threshold={1:F1}ms, HoldBounceProtection={2}, ToggleKey={3})",
            AntiChatterConfig.Enabled,
            AntiChatterConfig.ThresholdMs,
            AntiChatterConfig.HoldBounceProtection,
            AntiChatterConfig.ToggleKey));
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Re-arms one more try per scene load; after the third failure, _uiInitAttempts is 3 and
        // no further retries are armed.
        if (!_uiInitialized && _uiInitAttempts < MaxUiInitAttempts)
            _uiInitRetryArmed = true;
    }

    public override void OnUpdate()
    {
        if (!_uiInitialized && _uiInitRetryArmed)
        {
            // Disarmed before calling Initialize, so a throwing Initialize runs once per arm
            // instead of on every frame.
            _uiInitRetryArmed = false;
            _uiInitAttempts++;

            try
            {
                AntiChatterUI.Initialize();
                _uiInitialized = true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error($"Failed to initialize AntiChatter UI (attempt {_uiInitAttempts}/{MaxUiInitAttempts}): {ex}");
                // Clears half-built state, because AntiChatterUI.Initialize returns at once while
                // its root object exists and would otherwise skip the retry.
                AntiChatterUI.Dispose();
            }
        }

        // Called even when the panel is not built; AntiChatterUI.OnUpdate returns early when it
        // has no context.
        AntiChatterUI.OnUpdate();
    }

    public override void OnDeinitializeMelon()
    {
        // Shutdown saves first, then releases the panel and clears the flag; OnApplicationQuit
        // repeats the same steps.
        AntiChatterConfig.Save();
        AntiChatterUI.Dispose();
        _uiInitialized = false;
    }

    public override void OnApplicationQuit()
    {
        AntiChatterConfig.Save();
        AntiChatterUI.Dispose();
        _uiInitialized = false;
    }
}
