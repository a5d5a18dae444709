/*
 * Each test drives the mod through the harness. Reset rebuilds the mod's state, Key and Frame feed
 * timed key edges and frames, and the asserts read one of three things: what the player received
 * and the debounce counters, the texts the panel shows, or the preferences file. Config, counters,
 * queues and the panel are static and shared between tests. So every test begins with Reset, and
 * the one that changes the toggle key puts it back.
 */
using System.IO;
using System.Linq;
using AntiChatter.Config;
using AntiChatter.Core;
using AntiChatter.Localization;
using AntiChatter.UI;
using MelonLoader;
using UnityEngine;
using Xunit;
using static AntiChatter.Tests.Harness;

namespace AntiChatter.Tests;

/// <summary>One test for each job of the design, each through the game's own entry.</summary>
public class JobTests
{
    [Fact]
    public void Load_ReadsSavedSettingsAndLocalesAndLogsOnce()
    {
        Reset();
        // A count of exactly one means loading logs this line once and no more; the values inside
        // are the ones it must report right after load.
        Assert.Equal(1, Log.ToString().Split('\n').Count(l => l.Contains("[AntiChatter] AntiChatter initialized (Enabled=True, Threshold=25.0ms, HoldBounceProtection=True, ToggleKey=F7)")));
        Assert.Equal("Enable chatter filter", LocalizationManager.Get("ui.enable"));
    }

    [Fact]
    public void AsyncDebounce_SwallowsChatterPressAndItsRelease()
    {
        Reset();
        Key(0, "A", true);
        Key(3, "A", false);
        // The second press comes 8 after the first, inside the 25 ms threshold logged at load. The
        // expected delta of 8.0 shows the gap is measured from press to press. Its release at 12
        // must be swallowed too, so only one hit reaches the player.
        Key(8, "A", true);
        Key(12, "A", false);
        Frame(15);
        Frames(20, 40);

        Assert.StartsWith("hit A", Assert.Single(Player.received));
        Assert.Equal((1, "A", 8.0), (InputDebounceManager.BlockedCount, InputDebounceManager.LastBlockedKey, InputDebounceManager.LastBlockedDeltaMs));
    }

    [Fact]
    public void AsyncHoldBounce_KeepsTheHoldThroughAReleaseAndRepress()
    {
        Reset();
        // The release at 200 and the re-press at 206 bounce inside a hold. The result must be one
        // blocked event, a hold that still completes as the second thing received, and a player
        // still alive.
        NextFloorIsHold();
        Key(0, "D", true);
        Frames(0, 200);
        Key(200, "D", false);
        Frame(205);
        Key(206, "D", true);
        Frames(210, 600);

        Assert.Equal(2, Player.received.Count);
        Assert.StartsWith("hold completed", Player.received[1]);
        Assert.True(Player.alive);
        Assert.Equal(1, InputDebounceManager.BlockedCount);
    }

    [Fact]
    public void SyncDebounce_SwallowsChatterPress()
    {
        Reset(async: false);
        // Raising the threshold to 500 puts the re-press at 10 well inside the window on the sync
        // path.
        AntiChatterConfig.ThresholdMs = 500;
        Key(0, "W", true);
        Frame(5);
        Key(5, "W", false);
        Frame(10);
        Key(10, "W", true);
        Frame(15);

        Assert.Single(Player.received);
        Assert.Equal(1, InputDebounceManager.BlockedCount);
    }

    [Fact]
    public void SyncHoldBounce_KeepsTheHoldThroughAReleaseAndRepress()
    {
        Reset(async: false);
        AntiChatterConfig.ThresholdMs = 500;
        NextFloorIsHold();
        Key(0, "S", true);
        Frames(5, 200);
        Key(200, "S", false);
        Frame(205);
        Key(205, "S", true);
        Frames(210, 600);

        Assert.Equal(2, Player.received.Count);
        Assert.StartsWith("hold completed", Player.received[1]);
        Assert.Equal(1, InputDebounceManager.BlockedCount);
    }

    [Fact]
    public void Resets_FocusLossDropsQueuedInputAndPauseDropsPendingHoldRelease()
    {
        Reset();
        Key(0, "A", true);
        // Focus is lost before the frame that would deliver the press, so the press never reaches
        // the player and the async queue is left empty.
        Application.isFocused = false;
        Frame(5);
        Application.isFocused = true;
        Assert.Empty(Player.received);
        Assert.True(AsyncInputManager.keyQueue.IsEmpty);

        NextFloorIsHold();
        Key(10, "D", true);
        Frames(10, 100);
        Key(100, "D", false);
        Frame(105);
        // The release at 100 during the hold is kept as pending until the pause clears it.
        Assert.Equal(1, InputDebounceManager.PendingEarlyHoldReleaseCount);
        Controller.TogglePauseGame();
        Assert.Equal(0, InputDebounceManager.PendingEarlyHoldReleaseCount);
    }

    [Fact]
    public void Localization_PanelFollowsTheGamesLanguage()
    {
        Reset();
        AntiChatterUI.SetVisible(true);
        RDString.ChangeLanguage(SystemLanguage.Korean);
        Assert.Contains("채터링 필터 사용", VisibleTexts());
        RDString.ChangeLanguage(SystemLanguage.English);
        Assert.Contains("Enable chatter filter", VisibleTexts());

        // Setup runs while the saved language is Korean. Putting English back afterwards must not
        // change the panel, because the panel follows what Setup applied.
        Persistence.language = SystemLanguage.Korean;
        RDString.Setup();
        Persistence.language = SystemLanguage.English;
        Assert.Contains("통계 초기화", VisibleTexts());
    }

    [Fact]
    public void Panel_ToggleKeyOpensItAndItsControlsChangeTheSettings()
    {
        Reset();
        // The enum name, such as F7, is the key name passed to Key.
        Key(0, AntiChatterConfig.ToggleKey.ToString(), true);
        Frame(5);
        Assert.Contains("Enable chatter filter", VisibleTexts());

        Click("Enable chatter filter");
        Assert.False(AntiChatterConfig.Enabled);
        Assert.Contains("[ ]", VisibleTexts());
        Assert.Contains("Enabled = false", File.ReadAllText(PrefsFile));

        Click("X");
        Assert.DoesNotContain("Enable chatter filter", VisibleTexts());
    }

    [Fact]
    public void SettingsKept_FileEditedWhileRunningReachesPanelAndShortcut()
    {
        Reset();
        AntiChatterUI.SetVisible(true);
        AntiChatterConfig.Save();
        File.WriteAllText(PrefsFile, File.ReadAllText(PrefsFile)
            .Replace("ThresholdMs = 20", "ThresholdMs = 42")
            .Replace("ToggleKey = " + AntiChatterConfig.ToggleKey, "ToggleKey = F6"));
        MelonPreferences.Load();

        Assert.Contains("42.0", VisibleTexts());
        Assert.Contains("AntiChatter (F6 to show or hide)", VisibleTexts());
        Key(0, "F6", true);
        Frame(5);
        Assert.Empty(VisibleTexts());
        // The toggle key is static config, so it is put back for the tests that follow.
        AntiChatterConfig.ToggleKey = KeyCode.F7;
    }

    [Fact]
    public void ShutDown_SavesUnsavedChangesAndDisposesThePanel()
    {
        Reset();
        AntiChatterUI.SetVisible(true);
        AntiChatterConfig.ThresholdMs = 33.0;
        Mod.OnApplicationQuit();

        Assert.Contains("ThresholdMs = 33", File.ReadAllText(PrefsFile));
        Assert.Empty(VisibleTexts());
        // No Canvas left means the panel's root object was destroyed on quit.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Canvas>());
    }
}
