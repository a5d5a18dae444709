// Stand-in for the rhythm game's own code, which cannot be had here. Plain: the types and
// members the mod names, and just enough game to show what the mod did. A level is a row of
// floors; each press is a hit that moves the player one floor on; a hold floor is held until its
// completion reaches 1, and letting go below the hit margin breaks the hold (and, in the game
// world with holding required, kills the player). Every outcome is written to
// scrPlayer.received for the host to print.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MonsterLove.StateMachine;
using SkyHook;
using UnityEngine;

public enum States
{
    Start,
    PlayerControl,
    Fail
}

public enum ButtonState
{
    /// <summary>Went down this frame, asked without regard to which input is active.</summary>
    Down,
    WentDown,
    WentUp,
    /// <summary>Held.</summary>
    Pressed,
    /// <summary>Not held.</summary>
    Released
}

public enum Difficulty
{
    Lenient,
    Normal,
    Strict
}

/// <summary>A hook key: its raw code and its label.</summary>
public readonly record struct AsyncKeyCode(ushort key, KeyLabel label)
{
    public override string ToString() => label.ToString();
}

/// <summary>Either an <see cref="AsyncKeyCode"/> or a Unity <see cref="KeyCode"/>.</summary>
public readonly record struct AnyKeyCode(object? value)
{
    public override string ToString() => value?.ToString() ?? "-";
}

/// <summary>The game's settings of the current play.</summary>
public static class GCS
{
    public static bool d_stationary;
    public static int checkpointNum;
    public static Difficulty difficulty = Difficulty.Normal;
}

public static class Persistence
{
    public static SystemLanguage language = SystemLanguage.English;
}

public static class RDString
{
    public static SystemLanguage language = SystemLanguage.English;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeLanguage(SystemLanguage language)
    {
        RDString.language = language;
        Persistence.language = language;
    }

    /// <summary>Takes the saved language at start-up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Setup() => language = Persistence.language;
}

/// <summary>The angles of a hit window; <see cref="Counted"/> is the widest that still counts.</summary>
public readonly struct AngleBoundary
{
    public AngleBoundary(double counted) => Counted = counted;

    public double Counted { get; }
}

public static class scrMisc
{
    /// <summary>
    /// The counted hit window as an angle of the planet's turn: a fixed time per difficulty
    /// (120, 100, 80 ms), turned into degrees at the given tempo (one beat is 180 degrees).
    /// </summary>
    public static AngleBoundary GetAdjustedAngleBoundaryInDeg(Difficulty difficulty, float bpm, float pitch, double marginMult)
    {
        double windowMs = difficulty switch { Difficulty.Lenient => 120.0, Difficulty.Strict => 80.0, _ => 100.0 };
        return new AngleBoundary(windowMs / 1000.0 * (bpm * pitch / 60.0) * 180.0 * marginMult);
    }
}

public static class AsyncInputManager
{
    public static bool isActive;
    public static ConcurrentQueue<SkyHookEvent> keyQueue = new();
    public static HashSet<AsyncKeyCode> keyMask = new();
    public static HashSet<AsyncKeyCode> keyDownMask = new();
    public static HashSet<AsyncKeyCode> keyUpMask = new();
    public static HashSet<AsyncKeyCode> frameDependentKeyMask = new();
    public static HashSet<AsyncKeyCode> frameDependentKeyDownMask = new();
    public static HashSet<AsyncKeyCode> frameDependentKeyUpMask = new();
    /// <summary>The tick of the current frame; the host advances it.</summary>
    public static long currFrameTick;
    /// <summary>The tick the game last simulated up to.</summary>
    public static long lastReportedTargetTick;

    /// <summary>Forgets every queued event and held key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ClearKeys()
    {
        keyQueue.Clear();
        keyMask.Clear();
        keyDownMask.Clear();
        keyUpMask.Clear();
    }

    /// <summary>Turns the hook on or off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleHook() => isActive = !isActive;
}

public class RDInputType_Keyboard
{
    /// <summary>Unity's input is used only while the hook is off.</summary>
    public bool isActive => !AsyncInputManager.isActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckKeyState(KeyCode key, ButtonState state) => state switch
    {
        ButtonState.Down or ButtonState.WentDown => UnityEngine.Input.GetKeyDown(key),
        ButtonState.WentUp => UnityEngine.Input.GetKeyUp(key),
        ButtonState.Pressed => UnityEngine.Input.GetKey(key),
        _ => !UnityEngine.Input.GetKey(key)
    };

    /// <summary>How many keys are in the state, whether or not this input is active.</summary>
    public int MainIgnoreActive(ButtonState state) =>
        Enum.GetValues<KeyCode>().Count(k => k != KeyCode.None && CheckKeyState(k, state));
}

public class RDInputType_AsyncKeyboard
{
    public bool isActive => AsyncInputManager.isActive;

    /// <summary>How often "async input is not working" was warned about.</summary>
    public static int defunctWarnCount;

    public static void IncrementDefunctWarn() => defunctWarnCount++;
}

public static class RDInput
{
    public static RDInputType_Keyboard keyboardInput = new();
    public static RDInputType_Keyboard? keyboardLeft;
    public static RDInputType_Keyboard? keyboardRight;
    public static RDInputType_AsyncKeyboard asyncKeyboard = new();
    public static RDInputType_AsyncKeyboard? asyncKeyboardLeft;
    public static RDInputType_AsyncKeyboard? asyncKeyboardRight;
}

public class ADOBase : MonoBehaviour
{
    public static scrController controller = null!;
    public static scrConductor conductor = null!;
    public static PlayerManager playerManager = null!;
    public static scrLevelMaker lm = null!;
}

public class PlayerManager
{
    public List<scrPlayer> players = new();
}

public class PlanetarySystem : MonoBehaviour
{
    public float speed = 1f;
}

public class scrConductor : ADOBase
{
    public double bpm = 120.0;
    public AudioSource? song;
}

public class scrFloor : ADOBase
{
    public int seqID;
    /// <summary>-1 for a tap; a hold of length n spans 2n + 1 half turns.</summary>
    public int holdLength = -1;
    public float holdCompletion;
    public double angleLength = Math.PI;
    public double marginScale = 1.0;
    public scrFloor? nextfloor;
    public bool auto;
    public bool freeroam;
    public bool midSpin;

    /// <summary>Makes this floor a hold of the given length, or a tap for -1.</summary>
    public void SetHold(int length)
    {
        holdLength = length;
        angleLength = Math.PI * (length > -1 ? length * 2 + 1 : 1);
    }
}

public class scrLevelMaker : ADOBase
{
    public List<scrFloor> listFloors = new();

    /// <summary>
    /// Loads a level of tap floors with one player on the first, in player control. Input state
    /// of the previous level is kept, as the game keeps it across a scene load.
    /// </summary>
    public static scrController MakeLevel(int floorCount, double bpm = 120.0)
    {
        lm = new GameObject("LevelMaker").AddComponent<scrLevelMaker>();
        for (int i = 0; i < floorCount; i++)
        {
            var floor = new GameObject($"Floor{i}").AddComponent<scrFloor>();
            floor.seqID = i;
            if (i > 0) lm.listFloors[i - 1].nextfloor = floor;
            lm.listFloors.Add(floor);
        }

        conductor = new GameObject("Conductor").AddComponent<scrConductor>();
        conductor.bpm = bpm;
        conductor.song = conductor.gameObject.AddComponent<AudioSource>();

        var player = new GameObject("Player").AddComponent<scrPlayer>();
        player.planetarySystem = player.gameObject.AddComponent<PlanetarySystem>();
        player.currFloor = lm.listFloors[0];
        playerManager = new PlayerManager();
        playerManager.players.Add(player);

        controller = new GameObject("Controller").AddComponent<scrController>();
        controller.playerOne = player;
        controller.stateMachine.ChangeState(States.PlayerControl);
        return controller;
    }
}

public class scrController : ADOBase
{
    public readonly StateMachine<States> stateMachine = new(States.Start);
    public bool paused;
    public bool gameworld = true;
    public bool strictHolds;
    public bool benchmarkMode;
    public bool requireHolding = true;
    public scrPlayer? playerOne;
    private int frameOnAsyncInputDetected;
    private int frameOnLastInput;

    public States state => stateMachine.State;

    /// <summary>One frame of the game: the hook's input, else Unity's.</summary>
    public void Update()
    {
        UpdateInput();
        if (!AsyncInputManager.isActive)
        {
            foreach (var player in playerManager.players) player.Simulated_PlayerControl_Update(null);
        }
    }

    /// <summary>Hands the hook's queue to the players as it is, in one step at the frame's tick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInput()
    {
        if (!AsyncInputManager.isActive) return;
        if (RDInput.keyboardInput.MainIgnoreActive(ButtonState.Down) > 0) frameOnLastInput = Time.frameCount;
        AsyncInputManager.keyDownMask.Clear();
        AsyncInputManager.keyUpMask.Clear();
        while (AsyncInputManager.keyQueue.TryDequeue(out var e))
        {
            var key = new AsyncKeyCode(e.Key, e.Label);
            if (e.Type == SkyHook.EventType.KeyPressed && AsyncInputManager.keyMask.Add(key))
            {
                AsyncInputManager.keyDownMask.Add(key);
                frameOnAsyncInputDetected = Time.frameCount;
            }
            else if (e.Type == SkyHook.EventType.KeyReleased && AsyncInputManager.keyMask.Remove(key))
            {
                AsyncInputManager.keyUpMask.Add(key);
            }
        }
        ProcessKeyInputs(0L);
    }

    /// <summary>Runs every player up to the tick; 0 means the frame's own tick.</summary>
    private void ProcessKeyInputs(long targetTick)
    {
        AsyncInputManager.lastReportedTargetTick = targetTick > 0 ? targetTick : AsyncInputManager.currFrameTick;
        foreach (var player in playerManager.players) player.Simulated_PlayerControl_Update(targetTick);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePauseGame() => paused = !paused;
}

public class scrPlayer : ADOBase
{
    /// <summary>Keys the game keeps for its menus; they are no hits.</summary>
    private static readonly HashSet<string> ReservedKeys =
        new(new[] { "Escape" }.Concat(Enumerable.Range(1, 12).Select(i => "F" + i)));

    public bool alive = true;
    public bool auto;
    public bool holding;
    public scrFloor currFloor = null!;
    public PlanetarySystem? planetarySystem;
    public List<AnyKeyCode> holdKeys = new();
    /// <summary>Presses not yet taken as hits, with their tick.</summary>
    public List<(AnyKeyCode key, long tick)> keyTimes = new();
    /// <summary>What the game did, in order: hits, holds, deaths.</summary>
    public readonly List<string> received = new();

    private long _tick;
    private long _holdStartTick;

    /// <summary>
    /// One simulation step: collects this step's presses, lets a hold run and judges it, then
    /// takes the presses as hits once no hold is running.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Simulated_PlayerControl_Update(long? targetTick)
    {
        if (!alive || controller.paused || controller.state != States.PlayerControl) return;
        _tick = targetTick is > 0 ? targetTick.Value : AsyncInputManager.currFrameTick;

        foreach (var key in PressesThisStep()) keyTimes.Add((key, _tick));

        if (holding)
        {
            ValidInputWasReleased();
            UpdateHoldBehavior();
        }

        while (alive && !holding && keyTimes.Count > 0)
        {
            var (key, tick) = keyTimes[0];
            keyTimes.RemoveAt(0);
            Hit(key, tick);
        }
    }

    /// <summary>Drops each hold key that is no longer held; true if any was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ValidInputWasReleased()
    {
        bool released = false;
        for (int i = holdKeys.Count - 1; i >= 0; i--)
        {
            bool held = holdKeys[i].value switch
            {
                AsyncKeyCode key => AsyncInputManager.keyMask.Contains(key),
                KeyCode key => RDInput.keyboardInput.CheckKeyState(key, ButtonState.Pressed),
                _ => false
            };
            if (!held)
            {
                holdKeys.RemoveAt(i);
                released = true;
            }
        }
        return released;
    }

    /// <summary>
    /// Advances the hold with the step's tick while it is held, and ends it: completed at 1, or,
    /// once no key holds it, completed within the margin and broken below it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHoldBehavior()
    {
        if (!holding) return;
        var floor = currFloor;
        bool released = holdKeys.Count == 0;
        if (!released)
        {
            double beats = floor.angleLength / Math.PI;
            double holdTicks = beats * 60.0 / (conductor.bpm * Speed * Pitch) * 10_000_000.0;
            floor.holdCompletion = (float)Math.Min(1.0, (_tick - _holdStartTick) / holdTicks);
        }

        if (floor.holdCompletion >= 1f || (released && floor.holdCompletion >= Margin(floor)))
        {
            EndHold($"hold completed at {Ms(_tick)} ms");
        }
        else if (released)
        {
            EndHold($"hold broken at {floor.holdCompletion.ToString("F2", CultureInfo.InvariantCulture)} completion");
            if (controller.gameworld && controller.requireHolding) Die(false, false, "hold released early", false);
        }
    }

    public void Die(bool calledFromUpdate, bool fellOff, string reason, bool calledFromHeadless)
    {
        alive = false;
        holding = false;
        received.Add(reason.Length > 0 ? $"player died ({reason})" : "player died");
        controller.stateMachine.ChangeState(States.Fail);
    }

    private float Speed => planetarySystem ? planetarySystem!.speed : 1f;
    private float Pitch => conductor.song ? conductor.song!.pitch : 1f;

    /// <summary>The least completion a let-go hold still counts at.</summary>
    private double Margin(scrFloor floor)
    {
        double deg = scrMisc.GetAdjustedAngleBoundaryInDeg(GCS.difficulty, (float)(conductor.bpm * Speed), Pitch, 1.0).Counted;
        double scale = floor.nextfloor != null ? floor.nextfloor.marginScale : 1.0;
        return 1.0 - deg * Mathf.Deg2Rad * scale / floor.angleLength;
    }

    private IEnumerable<AnyKeyCode> PressesThisStep()
    {
        var keys = AsyncInputManager.isActive
            ? AsyncInputManager.keyDownMask.Select(k => new AnyKeyCode(k)).ToList()
            : Enum.GetValues<KeyCode>()
                .Where(k => k != KeyCode.None && RDInput.keyboardInput.CheckKeyState(k, ButtonState.WentDown))
                .Select(k => new AnyKeyCode(k)).ToList();
        return keys.Where(k => !ReservedKeys.Contains(k.ToString()));
    }

    private void Hit(AnyKeyCode key, long tick)
    {
        if (currFloor.nextfloor == null) return;
        currFloor = currFloor.nextfloor;
        received.Add($"hit {key} at {Ms(tick)} ms (floor {currFloor.seqID})");
        if (currFloor.holdLength > -1)
        {
            holding = true;
            holdKeys.Clear();
            holdKeys.Add(key);
            _holdStartTick = tick;
            currFloor.holdCompletion = 0f;
        }
    }

    private void EndHold(string outcome)
    {
        received.Add(outcome);
        holding = false;
        holdKeys.Clear();
    }

    private static string Ms(long tick) => (tick / 10_000.0).ToString("F1", CultureInfo.InvariantCulture);
}
