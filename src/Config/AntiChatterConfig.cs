using AntiChatter.Core;
using AntiChatter.UI;
using MelonLoader;
using UnityEngine;

namespace AntiChatter.Config;

/// <summary>
/// The mod's settings, each kept in a MelonPreferences entry of one category so they survive a
/// restart. A change from anywhere, the panel or the preferences file edited while the game runs,
/// reaches the filter and the panel through the entries' value-changed events.
/// </summary>
public static class AntiChatterConfig
{
    private const string CategoryId = "AntiChatter";

    private static MelonPreferences_Category _category = null!;
    private static MelonPreferences_Entry<bool> _enabled = null!;
    private static MelonPreferences_Entry<double> _thresholdMs = null!;
    private static MelonPreferences_Entry<bool> _holdBounceProtection = null!;
    private static MelonPreferences_Entry<KeyCode> _toggleKey = null!;

    public static bool Enabled
    {
        get => _enabled.Value;
        set => _enabled.Value = value;
    }

    public static double ThresholdMs
    {
        get => _thresholdMs.Value;
        set => _thresholdMs.Value = value;
    }

    public static bool HoldBounceProtection
    {
        get => _holdBounceProtection.Value;
        set => _holdBounceProtection.Value = value;
    }

    public static KeyCode ToggleKey
    {
        get => _toggleKey.Value;
        set => _toggleKey.Value = value;
    }

    /// <summary>
    /// Creates the entries (taking any saved values) and wires each change to the filter and the
    /// panel. Defaults match the panel's own defaults.
    /// </summary>
    public static void Initialize()
    {
        _category = MelonPreferences.CreateCategory(CategoryId);
        _enabled = _category.CreateEntry("Enabled", true);
        _thresholdMs = _category.CreateEntry("ThresholdMs", 20.0);
        _holdBounceProtection = _category.CreateEntry("HoldBounceProtection", true);
        _toggleKey = _category.CreateEntry("ToggleKey", KeyCode.F8);

        _enabled.OnEntryValueChanged.Subscribe((_, value) =>
        {
            // Turning the filter off drops its pending state, so nothing stays swallowed.
            if (!value) InputDebounceManager.OnDebounceDisabled();
            AntiChatterUI.SyncEnabledFromConfig(value);
        });
        _thresholdMs.OnEntryValueChanged.Subscribe((_, value) => AntiChatterUI.SyncThresholdFromConfig(value));
        _holdBounceProtection.OnEntryValueChanged.Subscribe((_, value) =>
        {
            if (!value) InputDebounceManager.OnHoldBounceProtectionDisabled();
            AntiChatterUI.SyncHoldBounceFromConfig(value);
        });
        _toggleKey.OnEntryValueChanged.Subscribe((_, value) => AntiChatterUI.RebindToggleKey(value));
    }

    /// <summary>Writes the category to the preferences file.</summary>
    public static void Save() => _category.SaveToFile(false);
}
