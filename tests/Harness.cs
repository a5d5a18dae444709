using System;
using System.IO;
using System.Linq;
using AntiChatter;
using AntiChatter.Config;
using AntiChatter.Core;
using AntiChatter.UI;
using MelonLoader;
using SkyHook;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AntiChatter.Tests;

/// <summary>
/// Joins the mod to the game stand-in as the loader does, once per run: preferences in a temporary
/// folder, the mod loaded (patches applied, OnInitializeMelon run), its log captured.
/// </summary>
internal static class Harness
{
    public static readonly StringWriter Log = new();
    public static readonly string PrefsFile;
    public static readonly MelonMod Mod;
    private static long _baseMs = 1_000_000;

    static Harness()
    {
        PrefsFile = Path.Combine(Path.GetTempPath(), "antichatter-tests-" + Guid.NewGuid().ToString("N"), "UserData", "MelonPreferences.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile)!);
        File.WriteAllText(PrefsFile, "[AntiChatter]\nThresholdMs = 25\nToggleKey = F7\n");
        MelonPreferences.FilePath = PrefsFile;
        Console.SetOut(Log);
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        AsyncInputManager.isActive = true;
        scrLevelMaker.MakeLevel(40);
        Mod = MelonMod.Load(typeof(AntiChatterMod).Assembly);
    }

    public static scrController Controller => ADOBase.controller;
    public static scrPlayer Player => ADOBase.playerManager.players[0];

    /// <summary>A new level, default settings, no input or filter state, a fresh panel, and a later clock.</summary>
    public static void Reset(bool async = true)
    {
        if (AsyncInputManager.isActive != async) AsyncInputManager.ToggleHook();
        AsyncInputManager.ClearKeys();
        foreach (var key in Enum.GetValues<KeyCode>()) UnityEngine.Input.SetKey(key, false);
        UnityEngine.Input.EndFrame();
        Application.isFocused = true;
        AntiChatterConfig.Enabled = true;
        AntiChatterConfig.ThresholdMs = 20.0;
        AntiChatterConfig.HoldBounceProtection = true;
        InputDebounceManager.ClearSyncState();
        InputDebounceManager.ResetStats();
        RDString.ChangeLanguage(SystemLanguage.English);
        scrLevelMaker.MakeLevel(40);
        AntiChatterUI.Dispose();
        AntiChatterUI.Initialize();
        _baseMs += 100_000;
    }

    public static long Tick(long ms) => (_baseMs + ms) * InputDebounceManager.TicksPerMillisecond;

    /// <summary>A key edge at a script time: Unity sees it next frame, and the hook queues it while on.</summary>
    public static void Key(long ms, string name, bool down)
    {
        if (Enum.TryParse(name, out KeyCode code)) UnityEngine.Input.SetKey(code, down);
        if (AsyncInputManager.isActive && Enum.TryParse(name, out KeyLabel label))
        {
            var type = down ? SkyHook.EventType.KeyPressed : SkyHook.EventType.KeyReleased;
            AsyncInputManager.keyQueue.Enqueue(new SkyHookEvent(Tick(ms), type, (ushort)label, label));
        }
    }

    /// <summary>One frame at a script time: the game's update, then the mod's.</summary>
    public static void Frame(long ms)
    {
        Time.frameCount++;
        AsyncInputManager.currFrameTick = Tick(ms);
        Controller.Update();
        Mod.OnUpdate();
        UnityEngine.Input.EndFrame();
    }

    /// <summary>Frames every 5 ms from one script time to another, both included.</summary>
    public static void Frames(long fromMs, long toMs)
    {
        for (long ms = fromMs; ms <= toMs; ms += 5) Frame(ms);
    }

    /// <summary>Makes the player's next floor a one-beat hold (500 ms at 120 bpm).</summary>
    public static scrFloor NextFloorIsHold()
    {
        var floor = Player.currFloor.nextfloor!;
        floor.SetHold(0);
        return floor;
    }

    public static string[] VisibleTexts() =>
        UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Select(t => t.text).ToArray();

    public static void Click(string text)
    {
        var label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.text == text);
        var target = ExecuteEvents.GetEventHandler<IPointerClickHandler>(label.gameObject)!;
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current!), ExecuteEvents.pointerClickHandler);
    }
}
