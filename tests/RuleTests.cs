/*
 * These tests drive the anti-chatter filter through the Harness helpers, which feed key events and
 * frames at given millisecond times, and then read InputDebounceManager counters, Player.received
 * messages, config and log output. Every test starts with Reset because counters, pending releases
 * and received messages are shared static state, and a few counters are still compared with a
 * value captured first. The async tests cover step extraction, the debounce anchor and deferred
 * hold releases. The sync tests ask RDInput.keyboardInput frame by frame, and the rest cover
 * defunct-hook warnings, localization fallbacks and the capped retry of the UI build.
 */
using System.IO;
using System.Linq;
using System.Threading;
using AntiChatter.Config;
using AntiChatter.Core;
using AntiChatter.Localization;
using AntiChatter.UI;
using MelonLoader;
using O5Kit.Input;
using UnityEngine;
using Xunit;
using static AntiChatter.Tests.Harness;

namespace AntiChatter.Tests;

/// <summary>The rules the jobs rest on: step splitting, the debounce window, hold releases, sync bookkeeping, fallbacks, retries.</summary>
public class RuleTests
{
    /// <summary>A one-beat hold on D, held from 0 and let go at 200 ms (completion 0.4); the release is pending.</summary>
    private static scrFloor PendingHoldRelease()
    {
        var floor = NextFloorIsHold();
        Key(0, "D", true);
        Frames(0, 200);
        Key(200, "D", false);
        // By the frame at 205 the release has been seen, but it is held back rather than judged,
        // which is the state every caller builds on.
        Frame(205);
        Assert.Equal(1, InputDebounceManager.PendingEarlyHoldReleaseCount);
        return floor;
    }

    /// <summary>A new frame with the key down or up, then the game's sync query of one state of it.</summary>
    private static bool AskSync(KeyCode key, bool down, ButtonState state)
    {
        // Each query needs a fresh frame. EndFrame runs before SetKey so the previous key state is
        // kept and WentDown and WentUp can be found as edges.
        Time.frameCount++;
        UnityEngine.Input.EndFrame();
        UnityEngine.Input.SetKey(key, down);
        return RDInput.keyboardInput.CheckKeyState(key, state);
    }

    [Fact]
    public void Steps_AreSortedByTickAndSplitOnNewTickOrRepeatedKey()
    {
        Reset();
        Key(20, "A", true);
        Key(10, "B", true);
        Key(10, "A", true);
        Key(10, "A", false);

        // Sorted by tick, the three events at 10 ms make one step until A comes a second time, so
        // they split into "B+,A+" and "A-". The event at 20 ms is a new tick and starts the last
        // step. Ticks are 100 ns, so dividing the offset from Tick(0) by 10,000 gives
        // milliseconds.
        Assert.True(InputDebounceManager.ExtractSortedSimulationSteps(out var steps));
        var shape = steps.Select(step => string.Join(",", step.Select(e =>
            $"{e.Label}{(e.Type == SkyHook.EventType.KeyPressed ? "+" : "-")}{(e.TimeTicks - Tick(0)) / 10_000}")));
        Assert.Equal(new[] { "B+10,A+10", "A-10", "A+20" }, shape);
    }

    [Fact]
    public void DebounceWindow_IsMeasuredFromTheLastAcceptedPress()
    {
        // The press at 15 is blocked, 15 ms after the accepted press at 0. The press at 25 passes
        // even though it is only 10 ms after the blocked one, because the window counts from 0.
        Reset();
        Key(0, "A", true);
        Key(5, "A", false);
        Key(15, "A", true);
        Key(18, "A", false);
        Key(25, "A", true);
        Frame(30);

        Assert.Equal(2, Player.received.Count);
        Assert.Equal((1, 15.0), (InputDebounceManager.BlockedCount, InputDebounceManager.LastBlockedDeltaMs));
    }

    [Fact]
    public void BackwardTicks_JitterKeepsTheAnchorAndAClockResetMovesIt()
    {
        Reset();
        // In the first round A and B are both accepted and the anchor sits near 1000. A press at
        // 950 passes and leaves the anchor where it is, while B at 500 passes and moves the
        // anchor. In the third round, 1015 and 515 are each 15 ms after their anchors, which gives
        // the two blocks.
        foreach (var (a, b, frame) in new[] { (1000, 1001, 1010), (950, 500, 1020), (1015, 515, 1030) })
        {
            Key(a, "A", true);
            Key(a + 3, "A", false);
            Key(b, "B", true);
            Key(b + 3, "B", false);
            Frame(frame);
        }

        Assert.Equal(4, Player.received.Count);
        Assert.Equal(2, InputDebounceManager.BlockedCount);
    }

    [Fact]
    public void ExpiredHoldRelease_IsReplayedAtItsExpiryAndJudgedAtItsReleaseCompletion()
    {
        // With gameworld off, a broken hold is reported but does not kill the player.
        Reset();
        Controller.gameworld = false;
        var floor = PendingHoldRelease();
        Frames(210, 215);
        float beforeExpiry = floor.holdCompletion;
        // The release deferred from 200 expires at 220 and is replayed at that tick. It is judged
        // at the 0.40 completion of the real release, and holdCompletion stays as it was before
        // expiry.
        Frame(224);

        Assert.Equal(Tick(220), AsyncInputManager.lastReportedTargetTick);
        Assert.Equal("hold broken at 0.40 completion", Player.received.Last());
        Assert.True(Player.alive);
        Assert.Equal(beforeExpiry, floor.holdCompletion);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HoldReleasedEarlyThenAnotherPress_IsJudgedAtOnce_KillingOnGameworld(bool gameworld)
    {
        Reset();
        Controller.gameworld = gameworld;
        PendingHoldRelease();
        // A new press while the release is pending makes the release get judged at once, before
        // the press.
        Key(206, "L", true);
        Frame(210);

        if (gameworld)
        {
            Assert.Equal("player died", Player.received.Last());
            Assert.False(Player.alive);
            Assert.Empty(Player.keyTimes);
            return;
        }
        // The received messages are the D press, the broken hold, and then the hit on L.
        Assert.Equal(3, Player.received.Count);
        Assert.Equal("hold broken at 0.40 completion", Player.received[1]);
        Assert.StartsWith("hit L", Player.received[2]);
        Assert.True(Player.alive);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ClearKeysAndToggleHook_DropThePendingHoldRelease(bool toggleHook)
    {
        Reset();
        PendingHoldRelease();
        // Clearing must raise the generation, so anything queued before the clear can be told
        // apart.
        int generation = InputDebounceManager.AsyncClearGeneration;
        if (toggleHook) AsyncInputManager.ToggleHook();
        else AsyncInputManager.ClearKeys();

        Assert.Equal(0, InputDebounceManager.PendingEarlyHoldReleaseCount);
        Assert.True(InputDebounceManager.AsyncClearGeneration > generation);
    }

    [Theory]
    [InlineData("Enabled")]
    [InlineData("HoldBounceProtection")]
    public void FileEdit_TurningTheFilterOrHoldProtectionOff_DropsThePendingHoldRelease(string entry)
    {
        Reset();
        PendingHoldRelease();
        AntiChatterConfig.Save();
        // Save writes the prefs file first. The text swap relies on the exact "Name = true" form,
        // and Load must react to the changed value by dropping the pending release.
        File.WriteAllText(PrefsFile, File.ReadAllText(PrefsFile).Replace(entry + " = true", entry + " = false"));
        MelonPreferences.Load();

        Assert.Equal(0, InputDebounceManager.PendingEarlyHoldReleaseCount);
    }

    [Fact]
    public void DefunctWarning_CountsOneSyncOnlyBurstOutsidePlayerControl()
    {
        Reset();
        int before = RDInputType_AsyncKeyboard.defunctWarnCount;
        UnityEngine.Input.SetKey(KeyCode.A, true);
        Frames(0, 60);
        // In the state Reset leaves, 60 ms of sync-only input raises no warning.
        Assert.Equal(before, RDInputType_AsyncKeyboard.defunctWarnCount);

        Controller.stateMachine.ChangeState(States.Start);
        UnityEngine.Input.SetKey(KeyCode.S, true);
        Frames(65, 200);
        // After the change to States.Start, a burst of S lasting many frames adds exactly one
        // warning, not one per frame.
        Assert.Equal(before + 1, RDInputType_AsyncKeyboard.defunctWarnCount);
    }

    [Fact]
    public void SyncStates_SwallowedPressReadsReleasedAndItsReleaseIsHidden()
    {
        Reset(async: false);
        AntiChatterConfig.ThresholdMs = 500;
        var keyboard = RDInput.keyboardInput;
        bool Ask(bool down, ButtonState state) => AskSync(KeyCode.Q, down, state);

        Assert.True(Ask(true, ButtonState.WentDown));
        Assert.True(Ask(false, ButtonState.WentUp));
        // The second press comes within 500 ms of the accepted one, so it is swallowed. Later
        // queries in the same frame agree with this: not down, not pressed, released.
        Assert.False(Ask(true, ButtonState.WentDown));
        Assert.False(keyboard.CheckKeyState(KeyCode.Q, ButtonState.WentDown));
        Assert.False(keyboard.CheckKeyState(KeyCode.Q, ButtonState.Pressed));
        Assert.True(keyboard.CheckKeyState(KeyCode.Q, ButtonState.Released));
        Assert.Equal(1, InputDebounceManager.BlockedCount);
        // The release of a swallowed press is hidden as well.
        Assert.False(Ask(false, ButtonState.WentUp));

        AntiChatterConfig.ThresholdMs = 1;
        // The sync window is measured in wall-clock time, so the test sleeps past the 1 ms
        // threshold before the next press counts.
        Thread.Sleep(20);
        Assert.True(Ask(true, ButtonState.WentDown));
        Assert.True(keyboard.CheckKeyState(KeyCode.Q, ButtonState.Pressed));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SyncResets_FocusLossOrPauseEndsTheSwallowOfAHeldKey(bool pause)
    {
        Reset(async: false);
        AntiChatterConfig.ThresholdMs = 500;
        // A key of its own for each case: the last accepted press of a key is never forgotten.
        var key = pause ? KeyCode.E : KeyCode.R;
        bool Ask(bool down, ButtonState state) => AskSync(key, down, state);

        Assert.True(Ask(true, ButtonState.WentDown));
        Ask(false, ButtonState.WentUp);
        // The second press is swallowed, so the held key still reads as not pressed.
        Assert.False(Ask(true, ButtonState.Pressed));
        if (pause)
        {
            Controller.TogglePauseGame();
            Controller.TogglePauseGame();
        }
        else
        {
            Application.isFocused = false;
            // One frame without focus is enough to end the swallow.
            Ask(true, ButtonState.Pressed);
            Application.isFocused = true;
        }

        Assert.True(Ask(true, ButtonState.Pressed));
    }

    [Fact]
    public void Localization_MissingKeyGivesTheKeyAndBadFormatGivesTheRawText()
    {
        Reset();
        RDString.ChangeLanguage(SystemLanguage.Korean);
        Assert.Equal("no.such.key", LocalizationManager.Get("no.such.key"));
        // With fewer arguments than the placeholders need, formatting fails and the raw Korean
        // template comes back.
        Assert.Equal("차단: {0}회 (마지막: {1}, {2:F1} ms)", LocalizationManager.Get("ui.blocked_format", 3));
        // 12.46 formatted with F1 gives 12.5.
        Assert.Equal("차단: 3회 (마지막: A, 12.5 ms)", LocalizationManager.Get("ui.blocked_format", 3, "A", 12.46));
    }

    [Fact]
    public void PanelBuild_FailingIsRetriedOnSceneLoadsThreeTimesAtMost()
    {
        const string shortcutId = "antichatter.toggle_ui";
        Reset();
        AntiChatterUI.Dispose();
        // Splitting on n matches gives n+1 pieces, so the difference of the lengths counts the new
        // failures.
        int errorsBefore = Log.ToString().Split("Failed to initialize AntiChatter UI").Length;
        var mod = new AntiChatterMod();
        try
        {
            for (int i = 0; i < 5; i++)
            {
                // The shortcut id is taken, so the build throws part way through.
                O5ShortcutManager.Unregister(shortcutId);
                O5ShortcutManager.Register(shortcutId, new O5KeyCombo(KeyCode.None), 0f, _ => { });
                // A scene load followed by an update makes one build attempt. Five loops log only
                // three failures.
                mod.OnSceneWasLoaded(1, "Level");
                mod.OnUpdate();
            }
        }
        finally
        {
            O5ShortcutManager.Unregister(shortcutId);
        }
        mod.OnSceneWasLoaded(1, "Level");
        mod.OnUpdate();

        Assert.Equal(3, Log.ToString().Split("Failed to initialize AntiChatter UI").Length - errorsBefore);
        AntiChatterUI.SetVisible(true);
        // Once the attempts are used up, making the panel visible creates no canvas.
        Assert.Empty(Object.FindObjectsOfType<Canvas>());

        // A new mod instance is allowed to build again, and this time the build produces exactly
        // one canvas.
        var retried = new AntiChatterMod();
        O5ShortcutManager.Register(shortcutId, new O5KeyCombo(KeyCode.None), 0f, _ => { });
        retried.OnUpdate();
        retried.OnSceneWasLoaded(1, "Level");
        retried.OnUpdate();
        AntiChatterUI.SetVisible(true);
        Assert.Single(Object.FindObjectsOfType<Canvas>());
    }
}
