// The start: a console program that does the part of MelonLoader and the game, and no more. It
// loads a small level and the mod, then runs frames on timed lines read from a file (or standard
// input) and prints what the game received. See README.md for the line format.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AntiChatter;
using AntiChatter.Core;
using MelonLoader;
using SkyHook;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

internal static class Program
{
    /// <summary>Frames run every 5 ms of script time, paced to the wall clock so the sync path's stopwatch agrees.</summary>
    private const int FrameMs = 5;
    private const int FloorCount = 200;

    private static MelonMod _mod = null!;
    private static scrController _controller = null!;
    private static long _nextFrameMs;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double _clockOffsetMs;
    private static int _releasesInHold;
    private static int _blockedSeen;

    private static int Main(string[] args)
    {
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;

        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        RDString.Setup();
        AsyncInputManager.isActive = true;
        _controller = scrLevelMaker.MakeLevel(FloorCount);
        _mod = MelonMod.Load(typeof(AntiChatterMod).Assembly);

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (long.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms))
            {
                RunUntil(ms);
                words.RemoveAt(0);
            }
            else
            {
                ms = _nextFrameMs;
            }
            if (!Run(ms, words[0], words.Skip(1).ToList())) break;
        }

        RunUntil(_nextFrameMs + FrameMs);
        _mod.OnApplicationQuit();
        _mod.OnDeinitializeMelon();
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "Blocked {0}, last key {1}, delta {2:F1} ms",
            InputDebounceManager.BlockedCount, InputDebounceManager.LastBlockedKey, InputDebounceManager.LastBlockedDeltaMs));
        return 0;
    }

    private static scrPlayer Player => ADOBase.playerManager.players[0];

    /// <summary>Carries out one command; false for quit.</summary>
    private static bool Run(long ms, string command, List<string> rest)
    {
        string arg = string.Join(' ', rest);
        if (command != "down" && command != "up") Console.WriteLine($"> {command} {arg}".TrimEnd());
        switch (command)
        {
            case "down":
            case "up":
                Key(ms, command == "down", arg);
                break;
            case "mode":
                if ((arg == "async") != AsyncInputManager.isActive) AsyncInputManager.ToggleHook();
                break;
            case "hold":
            case "tap":
                Player.currFloor.nextfloor?.SetHold(command == "tap" ? -1 : int.Parse(arg, CultureInfo.InvariantCulture));
                break;
            case "pause":
                _controller.TogglePauseGame();
                Console.WriteLine(_controller.paused ? "  game paused" : "  game resumed");
                break;
            case "focus":
                Application.isFocused = arg == "on";
                break;
            case "lang":
                RDString.ChangeLanguage(arg == "ko" ? SystemLanguage.Korean : SystemLanguage.English);
                break;
            case "pref":
                EditPreference(rest[0], string.Join(' ', rest.Skip(1)));
                break;
            case "click":
                Send<IPointerClickHandler>(arg, ExecuteEvents.pointerClickHandler);
                break;
            case "hover":
                Send<IPointerEnterHandler>(arg, ExecuteEvents.pointerEnterHandler);
                break;
            case "type":
                TypeInto(string.Join(' ', rest.SkipLast(1)), rest[^1]);
                break;
            case "show":
                // One frame first, so the panel has ticked since the last command.
                RunUntil(_nextFrameMs);
                ShowPanel();
                break;
            case "scene":
                LoadScene();
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine($"  unknown command '{command}'");
                break;
        }
        return true;
    }

    /// <summary>A key edge: Unity sees it at the next frame, and the hook queues it with its own time.</summary>
    private static void Key(long ms, bool down, string name)
    {
        if (!down && Player.holding && Player.holdKeys.Any(k => k.ToString() == name)) _releasesInHold++;
        if (Enum.TryParse(name, out KeyCode code)) UnityEngine.Input.SetKey(code, down);
        if (AsyncInputManager.isActive && Enum.TryParse(name, out KeyLabel label))
        {
            var type = down ? SkyHook.EventType.KeyPressed : SkyHook.EventType.KeyReleased;
            AsyncInputManager.keyQueue.Enqueue(new SkyHookEvent(ms * InputDebounceManager.TicksPerMillisecond, type, (ushort)label, label));
        }
    }

    private static void RunUntil(long ms)
    {
        while (_nextFrameMs <= ms)
        {
            RunFrame(_nextFrameMs);
            _nextFrameMs += FrameMs;
        }
    }

    private static void RunFrame(long ms)
    {
        // Waits for the frame's wall time; after a stall the clock is moved on rather than rushed,
        // so the gaps the sync path measures are never shorter than the script's.
        double wait = ms + _clockOffsetMs - Clock.Elapsed.TotalMilliseconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
        else _clockOffsetMs -= wait;

        Time.frameCount++;
        AsyncInputManager.currFrameTick = ms * InputDebounceManager.TicksPerMillisecond;
        _controller.Update();
        _mod.OnUpdate();
        UnityEngine.Input.EndFrame();

        if (InputDebounceManager.BlockedCount > _blockedSeen)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  mod:  blocked {0} ({1:F1} ms)",
                InputDebounceManager.LastBlockedKey, InputDebounceManager.LastBlockedDeltaMs));
        }
        _blockedSeen = InputDebounceManager.BlockedCount;

        foreach (string outcome in Player.received)
        {
            string note = outcome.StartsWith("hold completed", StringComparison.Ordinal) && _releasesInHold > 0
                ? $" (kept through {_releasesInHold} release(s))"
                : string.Empty;
            if (outcome.StartsWith("hit", StringComparison.Ordinal)) _releasesInHold = 0;
            Console.WriteLine($"  game: {outcome}{note}");
        }
        Player.received.Clear();
    }

    /// <summary>Edits the preferences file as a user would while the game runs, then has the loader reload it.</summary>
    private static void EditPreference(string entry, string value)
    {
        // The loader writes the file once the mod has created its entries, if it is not there yet.
        if (!File.Exists(MelonPreferences.FilePath)) MelonPreferences.Save();
        string text = File.ReadAllText(MelonPreferences.FilePath);
        text = Regex.Replace(text, $@"(?m)^{Regex.Escape(entry)} = .*$", $"{entry} = {value}");
        File.WriteAllText(MelonPreferences.FilePath, text);
        MelonPreferences.Load();
    }

    /// <summary>The shown text that reads exactly so.</summary>
    private static TextMeshProUGUI? Find(string label)
    {
        var text = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.text == label);
        if (text == null) Console.WriteLine($"  no visible text '{label}'");
        return text;
    }

    private static void Send<T>(string label, ExecuteEvents.EventFunction<T> function) where T : class, IEventSystemHandler
    {
        var target = ExecuteEvents.GetEventHandler<T>(Find(label)?.gameObject);
        if (target != null) ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current!), function);
    }

    private static void TypeInto(string label, string value)
    {
        var control = ExecuteEvents.GetEventHandler<ICancelHandler>(Find(label)?.gameObject);
        var field = control?.GetComponentInChildren<TMP_InputField>();
        if (field == null) return;
        field.ActivateInputField();
        field.text = value;
        ExecuteEvents.Execute(field.gameObject, new BaseEventData(EventSystem.current!), ExecuteEvents.submitHandler);
    }

    /// <summary>Prints the panel's visible texts, one line per control.</summary>
    private static void ShowPanel()
    {
        var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
        if (canvases.Length == 0) Console.WriteLine("  (panel hidden)");
        foreach (var canvas in canvases) ShowTree(canvas.transform);
    }

    private static void ShowTree(Transform node)
    {
        if (!node.gameObject.activeSelf) return;
        var children = Enumerable.Range(0, node.childCount).Select(node.GetChild).Where(c => c.gameObject.activeSelf).ToList();
        var texts = children.Select(c => c.GetComponent<TextMeshProUGUI>()).Where(t => t != null).Select(t => t!.text).ToList();
        if (texts.Count > 0) Console.WriteLine("  | " + string.Join(" ", texts));
        foreach (var child in children.Where(c => c.GetComponent<TextMeshProUGUI>() == null)) ShowTree(child);
    }

    /// <summary>A scene load: the level is made anew, and the mod is told.</summary>
    private static void LoadScene()
    {
        foreach (var floor in ADOBase.lm.listFloors) UnityEngine.Object.Destroy(floor.gameObject);
        foreach (var old in new Component[] { ADOBase.lm, ADOBase.conductor, Player, _controller }) UnityEngine.Object.Destroy(old.gameObject);
        _controller = scrLevelMaker.MakeLevel(FloorCount);
        _mod.OnSceneWasLoaded(1, "Level");
    }
}
