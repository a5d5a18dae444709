/*
 * Owns the settings panel: an O5Kit context, a window manager on a root object that persists
 * across scenes, and a window holding the enable toggle, the threshold slider, the hold-bounce
 * toggle, a blocked-input counter and a reset button. Control callbacks write to AntiChatterConfig
 * and save, while the Sync methods push config values back into the controls without passing
 * through those callbacks. A keyboard shortcut shows and hides the panel. OnUpdate ticks the
 * controls only while the panel is visible, plus one extra tick on the frame after it is hidden.
 * Dispose releases everything and resets all fields, so Initialize can build the panel again.
 */
using AntiChatter.Config;
using AntiChatter.Core;
using AntiChatter.Localization;
using O5Kit.Control;
using O5Kit.Core;
using O5Kit.Factory;
using O5Kit.Input;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AntiChatter.UI;

/// <summary>
/// AntiChatter's own in-game control panel built on O5Kit.
///
/// This class owns the full lifecycle of the O5Kit context + window that hosts
/// AntiChatter's settings.
/// </summary>
public static class AntiChatterUI
{
    /// <summary>
    /// The same id is used by Initialize, RebindToggleKey and Dispose, so they register and remove
    /// one shared shortcut entry.
    /// </summary>
    private const string ToggleShortcutId = "antichatter.toggle_ui";

    /// <summary>
    /// Together with _lastDisplayedKey, this caches what the stats label last showed; Dispose sets
    /// it back to -1.
    /// </summary>
    private static int _lastDisplayedBlockedCount = -1;
    private static string _lastDisplayedKey = string.Empty;

    private static GameObject? _rootObject;
    private static O5Context? _ctx;
    private static O5WindowManager? _windowManager;
    private static O5Window? _window;

    private static O5Toggle? _enableToggle;
    private static O5Slider? _thresholdSlider;
    private static O5Toggle? _holdBounceToggle;
    private static O5Button? _resetButton;
    private static TextMeshProUGUI? _statsLabel;
    private static TextMeshProUGUI? _footerText;

    private static bool _visible;
    /// <summary>
    /// Set when the panel is hidden, so OnUpdate runs one more control tick after hiding.
    /// </summary>
    private static bool _needsPostHideTick;

    public static void Initialize()
    {
        // A non-null root means the panel is already built; after a failed build, Dispose clears
        // it so that the next attempt is not skipped here.
        if (_rootObject != null) return;

        O5Theme theme = CreateSoftYellowTheme();
        // The context takes the configured toggle key; RebindToggleKey changes it later.
        _ctx = new O5Context(new O5Config { ToggleKey = AntiChatterConfig.ToggleKey }, theme);

        _rootObject = new GameObject("AntiChatter_UI");
        // Keeps the panel alive across scene changes, which is why it is built only once.
        UnityEngine.Object.DontDestroyOnLoad(_rootObject);

        _windowManager = O5WindowManager.Create(_ctx, _rootObject.transform, "AntiChatterCanvas");

        _window = _windowManager.Create(new O5WindowOptions
        {
            Id = "antichatter_window",
            Title = LocalizationManager.Get("ui.window_title", AntiChatterConfig.ToggleKey),
            Size = new Vector2(480f, 415f),
            MinSize = new Vector2(420f, 385f),
            Draggable = true,
            Resizable = false,
            ShowCloseButton = true
        });

        // The close button only hides the window, and the same window is shown again on the next
        // toggle.
        _window.CloseRequested += _ => SetVisible(false);

        BuildControls(_ctx, _window.Content);

        // Initialize the tooltip slot now that the canvas exists.
        _ctx.Tooltip.Initialize(_windowManager.Canvas.Root.transform);

        // Unsubscribed in Dispose, so each built panel has exactly one subscription.
        LocalizationManager.OnLanguageChanged += OnLanguageChanged;

        O5ShortcutManager.Register(
            ToggleShortcutId,
            new O5KeyCombo(AntiChatterConfig.ToggleKey),
            0f,
            _ => ToggleVisible());

        // Starting hidden also schedules the post-hide tick, so the first OnUpdate ticks the
        // controls once.
        SetVisible(false);
    }

    /// <summary>
    /// Builds the panel content inside a scroll view so the control set is never clipped.
    /// </summary>
    private static void BuildControls(O5Context ctx, RectTransform parent)
    {
        (_, RectTransform scrollContent) = O5Factory.ScrollView(ctx, parent);

        // Enable/disable toggle.
        RectTransform enableRow = O5Factory.Row(ctx, scrollContent);
        // Every flip writes the config and saves it, then informs the context of the new enabled
        // state.
        _enableToggle = O5Factory.Toggle(ctx, enableRow, "antichatter_enabled", new O5ToggleOptions
        {
            DefaultValue = true,
            Value = AntiChatterConfig.Enabled,
            Text = LocalizationManager.Get("ui.enable"),
            OnChanged = val =>
            {
                AntiChatterConfig.Enabled = val;
                AntiChatterConfig.Save();

                ctx.NotifyEnabledChanged(val);
            }
        });
        O5Factory.AddToolTip(_enableToggle.Rect, ctx, () => LocalizationManager.Get("ui.enable_tooltip"));

        // Threshold slider (ms).
        RectTransform thresholdRow = O5Factory.Row(ctx, scrollContent);
        // Dragging covers 0.5 to 100 ms, while typed values may range from 0.1 to 500 ms; both are
        // rounded to one decimal, so dragging to 12.34 gives 12.3.
        _thresholdSlider = O5Factory.Slider(ctx, thresholdRow, "antichatter_threshold_ms", new O5SliderOptions
        {
            DefaultValue = 20.0,
            Min = 0.5,
            Max = 100.0,
            Value = AntiChatterConfig.ThresholdMs,
            Format = "F1",
            ClampDrag = true,
            ClampInput = true,
            InputMin = 0.1,
            InputMax = 500.0,
            DragFilter = v => Math.Round(v, 1),
            InputFilter = v => Math.Round(v, 1),
            OnChanged = val => { AntiChatterConfig.ThresholdMs = val; },
            OnComplete = val =>
            {
                // Commit: persist the final value.
                AntiChatterConfig.ThresholdMs = val;
                // Only the committed value is saved; OnChanged updates the in-memory value during
                // a drag, so the file is not written on every step.
                AntiChatterConfig.Save();
            },
            Label = LocalizationManager.Get("ui.threshold"),
            ShowFill = true
        });
        _thresholdSlider.AccentColor = new Color32(110, 95, 43, 255);
        // The slider's enabled state follows the master Enable setting through this predicate; the
        // hold-bounce toggle below does the same.
        _thresholdSlider.EnabledWhen = () => AntiChatterConfig.Enabled;
        O5Factory.AddToolTip(_thresholdSlider.Rect, ctx, () => LocalizationManager.Get("ui.threshold_tooltip"));

        // Hold-bounce protection toggle.
        RectTransform holdBounceRow = O5Factory.Row(ctx, scrollContent);
        _holdBounceToggle = O5Factory.Toggle(ctx, holdBounceRow, "antichatter_hold_bounce", new O5ToggleOptions
        {
            DefaultValue = true,
            Value = AntiChatterConfig.HoldBounceProtection,
            Text = LocalizationManager.Get("ui.hold_bounce"),
            OnChanged = val =>
            {
                AntiChatterConfig.HoldBounceProtection = val;
                AntiChatterConfig.Save();
            }
        });
        _holdBounceToggle.EnabledWhen = () => AntiChatterConfig.Enabled;
        O5Factory.AddToolTip(_holdBounceToggle.Rect, ctx, () => LocalizationManager.Get("ui.hold_bounce_tooltip"));

        // Block counter badge.
        RectTransform statsBackground = O5Factory.ControlBackground(ctx, scrollContent);
        _statsLabel = O5Factory.ControlText(ctx, statsBackground, ctx.Theme.FontSizeBody, false);
        // Forced so the label gets its text right away, instead of depending on the cache
        // differing.
        UpdateStatsLabelText(true);

        // Reset button.
        RectTransform resetRow = O5Factory.Row(ctx, scrollContent);
        _resetButton = O5Factory.Button(ctx, resetRow, "antichatter_reset_stats", new O5ButtonOptions
        {
            Text = LocalizationManager.Get("ui.reset_stats"),
            OnClick = () =>
            {
                // After a reset, the label is forced to redraw so the new count shows immediately.
                InputDebounceManager.ResetStats();
                UpdateStatsLabelText(true);
            }
        });

        // Version footer.
        RectTransform footerRow = O5Factory.Row(ctx, scrollContent, 22f);
        _footerText = O5Factory.ControlText(ctx, footerRow, 13f, true);
        _footerText.alignment = TextAlignmentOptions.Center;
        _footerText.color = ctx.Theme.TextDim;
        _footerText.text = LocalizationManager.Get("ui.version", AntiChatterMod.ModVersion);
    }

    /// <summary>
    /// Refreshes the panel's texts when the language changes.
    /// </summary>
    private static void OnLanguageChanged(SystemLanguage language)
    {
        // The language argument is not used; every text is simply fetched again from
        // LocalizationManager.
        RefreshLocalizedTexts();
    }

    /// <summary>
    /// Updates labels in place so control references on O5Slider/O5Toggle/O5Button
    /// remain valid.
    /// </summary>
    private static void RefreshLocalizedTexts()
    {
        // Each control's Label is checked with Unity's boolean test, so labels that are missing or
        // destroyed are skipped.
        if (_window != null)
            _window.SetTitle(LocalizationManager.Get("ui.window_title", AntiChatterConfig.ToggleKey));

        if (_enableToggle != null && _enableToggle.Label)
            _enableToggle.Label.text = LocalizationManager.Get("ui.enable");

        if (_thresholdSlider != null && _thresholdSlider.Label)
            _thresholdSlider.Label.text = LocalizationManager.Get("ui.threshold");

        if (_holdBounceToggle != null && _holdBounceToggle.Label)
            _holdBounceToggle.Label.text = LocalizationManager.Get("ui.hold_bounce");

        if (_resetButton != null && _resetButton.Label)
            _resetButton.Label.text = LocalizationManager.Get("ui.reset_stats");

        if (_footerText)
            _footerText.text = LocalizationManager.Get("ui.version", AntiChatterMod.ModVersion);

        // Forced because only the language changed; the count and key are unchanged, so the cache
        // would skip the update.
        UpdateStatsLabelText(true);
    }

    /// <summary>
    /// Soft yellow tints over black for controls only; panels stay deep black.
    /// </summary>
    private static O5Theme CreateSoftYellowTheme()
    {
        // Panels use dark colours and controls use yellow tints; the hover and outline colours
        // have alpha values below 255, so they are partly transparent.
        return new O5Theme
        {
            PanelBG = new Color32(24, 23, 20, 255),
            TopBar = new Color32(36, 34, 27, 255),
            MenuBG = new Color32(42, 39, 30, 255),
            ObjectBG = new Color32(34, 32, 26, 255),
            ObjectButton = new Color32(58, 53, 38, 255),
            ButtonHover = new Color32(82, 74, 50, 255),
            ButtonPressed = new Color32(108, 97, 62, 255),

            ObjectActive = new Color32(245, 222, 138, 255),
            ObjectActiveBright = new Color32(255, 241, 184, 255),
            MenuHover = new Color32(245, 222, 138, 102),

            Text = new Color32(252, 249, 238, 255),
            Outline = new Color32(245, 222, 138, 64),
            ControlOutlineIdle = new Color32(255, 245, 210, 45),
            ControlOutlineHover = new Color32(245, 222, 138, 180),
            ControlHeight = 42f,
            FontSizeBody = 18f
        };
    }

    /// <summary>
    /// Re-registers the toggle shortcut under a new key and updates the window title.
    /// </summary>
    public static void RebindToggleKey(KeyCode newKey)
    {
        // Before Initialize or after Dispose there is no context, and the call does nothing at
        // all.
        if (_ctx == null) return;
        _ctx.Config.ToggleKey = newKey;

        // The old combo is unregistered first so the previous key stops toggling; the new one is
        // then added under the same id.
        O5ShortcutManager.Unregister(ToggleShortcutId);
        O5ShortcutManager.Register(
            ToggleShortcutId,
            new O5KeyCombo(newKey),
            0f,
            _ => ToggleVisible());

        _window?.SetTitle(LocalizationManager.Get("ui.window_title", newKey));
    }

    /// <summary>
    /// Pushes the persisted Enable state into the O5 Toggle without writing config again.
    /// </summary>
    public static void SyncEnabledFromConfig(bool value)
    {
        // Set is called only when the value differs, but the context is notified either way, even
        // when the toggle is missing.
        if (_enableToggle != null && !_enableToggle.IsDisposed && _enableToggle.Value != value)
        {
            _enableToggle.Set(value, false);
        }

        _ctx?.NotifyEnabledChanged(value);
    }

    /// <summary>
    /// Pushes the persisted threshold into the O5 Slider without writing config again.
    /// </summary>
    public static void SyncThresholdFromConfig(double value)
    {
        // The tolerance treats values such as 20.0 and 20.00005 as equal, so tiny floating-point
        // differences do not reset the slider.
        if (_thresholdSlider != null && !_thresholdSlider.IsDisposed &&
            Math.Abs(_thresholdSlider.Value - value) > 0.0001)
        {
            _thresholdSlider.Set(value, false);
        }
    }

    /// <summary>
    /// Pushes the persisted hold-bounce state into the O5 Toggle without writing config again.
    /// </summary>
    public static void SyncHoldBounceFromConfig(bool value)
    {
        if (_holdBounceToggle != null && !_holdBounceToggle.IsDisposed &&
            _holdBounceToggle.Value != value)
        {
            _holdBounceToggle.Set(value, false);
        }
    }

    /// <summary>
    /// Cancels any in-progress threshold drag / input-field edit so closing the
    /// panel mid-interaction cannot leave a stale drag session or pending edit.
    /// </summary>
    private static void CancelActiveSliderInteraction()
    {
        var slider = _thresholdSlider;
        // Nothing to cancel when the slider was never built or is already disposed.
        if (slider == null || slider.IsDisposed) return;

        var rect = slider.Rect;
        // The cancel event is sent only while the slider is active in the hierarchy and an
        // EventSystem exists.
        if (rect && rect.gameObject.activeInHierarchy && EventSystem.current)
        {
            ExecuteEvents.Execute<ICancelHandler>(
                rect.gameObject,
                new BaseEventData(EventSystem.current),
                ExecuteEvents.cancelHandler);
        }

        // The input field may be missing; it is checked with the null-conditional operator and
        // then with Unity's boolean test.
        var input = slider.InputCore?.InputField;
        if (input)
        {
            input.DeactivateInputField(false);
        }
    }

    /// <summary>
    /// Toggles the configuration panel.
    /// </summary>
    public static void ToggleVisible() => SetVisible(!_visible);

    /// <summary>
    /// Sets visibility of the configuration panel by activating or deactivating
    /// the canvas root and the window.
    /// </summary>
    public static void SetVisible(bool visible)
    {
        if (!visible)
        {
            // Must run before deactivation, because CancelActiveSliderInteraction skips the cancel
            // event once the slider's GameObject is inactive.
            CancelActiveSliderInteraction();
        }

        _visible = visible;

        // Both the canvas root and the window object are switched, so the two stay in step.
        if (_windowManager != null && _windowManager.Canvas.Root)
            _windowManager.Canvas.Root.SetActive(visible);

        if (_window != null && _window.Rect)
        {
            _window.Rect.gameObject.SetActive(visible);
            if (visible)
            {
                // Visible frames tick anyway, so a pending post-hide tick is dropped when the
                // panel opens.
                _needsPostHideTick = false;
                _window.BringToFront();

                // Refresh the stats text immediately on open.
                UpdateStatsLabelText(true);
            }
            else
            {
                // Hides any tooltip that would otherwise stay on screen.
                _ctx?.Tooltip.Hide();
            }
        }

        if (!visible)
        {
            // Tick the slider once more and schedule one final post-hide tick.
            _thresholdSlider?.Tick();

            // Consumed by the next OnUpdate, which runs O5Object.TickAll once with the panel
            // hidden.
            _needsPostHideTick = true;
        }
    }

    /// <summary>
    /// Per-frame tick for controls, shapes, tooltip and shortcuts.
    /// </summary>
    public static void OnUpdate()
    {
        // Without a context nothing runs, not even shortcut handling, for example before the panel
        // is built or after Dispose.
        if (_ctx == null)
            return;

        if (_visible || _needsPostHideTick)
        {
            // Runs on every visible frame, and on the single frame after a hide.
            O5Object.TickAll();

            if (_visible)
            {
                if (_windowManager != null && _windowManager.Canvas.Canvas)
                {
                    // Shapes get the canvas scale factor; this is skipped while the canvas is
                    // missing.
                    _ctx.Shapes.Tick(_windowManager.Canvas.Canvas.scaleFactor);
                }

                _ctx.Tooltip.Tick();
                UpdateStatsLabelText();
            }

            // Cleared after use, so each hide produces exactly one extra tick.
            _needsPostHideTick = false;
        }

        // Shortcuts are polled every frame, visible or not, so the toggle key can reopen a hidden
        // panel.
        O5ShortcutManager.HandleUpdate();
    }

    /// <summary>
    /// Refreshes the block-stat label. <paramref name="force"/> skips the cache so an Open
    /// always shows the latest value even if nothing changed since the last draw.
    /// </summary>
    private static void UpdateStatsLabelText(bool force = false)
    {
        // The label is null after Dispose, and Unity's boolean test is also false if it was
        // destroyed.
        if (!_statsLabel)
            return;

        int count = InputDebounceManager.BlockedCount;
        string key = InputDebounceManager.LastBlockedKey;
        // Unless forced, the text is rebuilt only when the count or the last key changes.
        if (!force && count == _lastDisplayedBlockedCount && key == _lastDisplayedKey)
            return;

        _lastDisplayedBlockedCount = count;
        _lastDisplayedKey = key;

        // A zero count uses its own message, without the key or delta.
        if (count == 0)
        {
            _statsLabel.text = LocalizationManager.Get("ui.blocked_zero");
            return;
        }

        _statsLabel.text = LocalizationManager.Get(
            "ui.blocked_format",
            count,
            key,
            InputDebounceManager.LastBlockedDeltaMs);
    }

    /// <summary>
    /// Releases all O5Kit resources owned by this UI.
    /// </summary>
    public static void Dispose()
    {
        // Removes the event and shortcut hooks first, then cancels the slider while it is not yet
        // disposed.
        LocalizationManager.OnLanguageChanged -= OnLanguageChanged;
        O5ShortcutManager.Unregister(ToggleShortcutId);
        CancelActiveSliderInteraction();

        _enableToggle?.Dispose();
        _thresholdSlider?.Dispose();
        _holdBounceToggle?.Dispose();
        _resetButton?.Dispose();

        // Controls are released first, then the window manager, then the context.
        _windowManager?.Dispose();
        _ctx?.Dispose();

        if (_rootObject)
        {
            UnityEngine.Object.Destroy(_rootObject);
            _rootObject = null;
        }

        // Every field goes back to its initial value, so the _rootObject guard in Initialize lets
        // a fresh build proceed.
        _window = null;
        _windowManager = null;
        _ctx = null;
        _enableToggle = null;
        _thresholdSlider = null;
        _holdBounceToggle = null;
        _resetButton = null;
        _statsLabel = null;
        _footerText = null;
        _visible = false;
        _needsPostHideTick = false;
        _lastDisplayedBlockedCount = -1;
        _lastDisplayedKey = string.Empty;
    }
}
