/*
 * Filters raw key input so that contact bounce on a key does not reach the game as extra presses
 * or broken holds. There is one path for queued async SkyHook events and one for Unity's per-frame
 * key queries. Async events are drained and split into simulation steps by
 * ExtractSortedSimulationSteps, then FilterAsyncSimulationStep runs each step against a
 * physical-down set and a logical-down set, dropping presses that come within the threshold of the
 * last accepted press. Sync queries go through FilterSyncKeyState, which rewrites the result for
 * each key, state and frame and caches it. Both paths share the pending and confirmed early hold
 * release tables: HandleHoldKeyReleaseCheck reports a released hold key as still held until its
 * release is older than the threshold, then turns it into a confirmed release that
 * TryConsumeConfirmedEarlyRelease hands out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AntiChatter.Config;
using MonsterLove.StateMachine;
using SkyHook;

namespace AntiChatter.Core;

public static class InputDebounceManager
{
    /// <summary>
    /// Statistics written only by RecordBlocked and reset by ResetStats; "-" means no press has
    /// been blocked since the last reset.
    /// </summary>
    public static string LastBlockedKey { get; private set; } = "-";
    /// <summary>
    /// Time of the async event being filtered, set per event by FilterAsyncSimulationStep and
    /// zeroed by ClearAsyncState; HandleHoldKeyReleaseCheck falls back to
    /// AsyncInputManager.currFrameTick while it is zero.
    /// </summary>
    public static long CurrentAsyncSimulationTick { get; set; }
    /// <summary>
    /// Incremented on each ClearAsyncState call, so a reader can compare two values to tell that
    /// async state was reset in between.
    /// </summary>
    public static int AsyncClearGeneration { get; private set; }
    public static int PendingEarlyHoldReleaseCount => PendingEarlyHoldReleases.Count;
    /// <summary>
    /// Count of presses hidden since the last ResetStats.
    /// </summary>
    public static int BlockedCount { get; private set; }
    /// <summary>
    /// Age in milliseconds of the last blocked press relative to the tick it was measured from, or
    /// 0 for a same-frame bounce.
    /// </summary>
    public static double LastBlockedDeltaMs { get; private set; }

    /// <summary>
    /// Keys whose press arrived with no release since, as seen by the filter; a repeat press on a
    /// key already here is treated as OS auto-repeat rather than a new press.
    /// </summary>
    private static readonly Dictionary<ushort, AsyncKeyCode> AsyncPhysicallyDown = new();
    /// <summary>
    /// Keys the game has been told are down. A press blocked as bounce is left out, which is how
    /// its matching release is later recognised and dropped.
    /// </summary>
    private static readonly HashSet<ushort> AsyncLogicallyDown = new();
    /// <summary>
    /// Per-key tick of the last accepted async press, the anchor the debounce window is measured
    /// from.
    /// </summary>
    private static readonly Dictionary<ushort, long> AsyncLastValidPressTick = new();
    /// <summary>
    /// Tick at which a logically down key was released; removed when a press is accepted, and used
    /// to decide whether a new press reconnects a hold.
    /// </summary>
    private static readonly Dictionary<ushort, long> AsyncLastReleaseTick = new();
    /// <summary>
    /// Hold keys reconnected by a bounce this frame, kept so RestoreReconnectedAsyncHoldKeys can
    /// add them back to the input masks; cleared at the start of each drain.
    /// </summary>
    private static readonly List<AsyncKeyCode> ReconnectedHoldKeysThisFrame = new();
    /// <summary>
    /// Hold releases still inside the threshold window, one per player and key; while an entry
    /// exists the key is reported as held.
    /// </summary>
    private static readonly Dictionary<(scrPlayer player, HoldKeyId key), EarlyReleaseInfo> PendingEarlyHoldReleases = new();
    /// <summary>
    /// Releases whose window ran out, at most one per player, waiting to be read by
    /// TryConsumeConfirmedEarlyRelease.
    /// </summary>
    private static readonly Dictionary<scrPlayer, EarlyReleaseInfo> ConfirmedEarlyHoldReleases = new();

    /// <summary>
    /// Stopwatch tick of the last accepted sync press per key.
    /// </summary>
    private static readonly Dictionary<UnityEngine.KeyCode, long> SyncLastValidPressTick = new();
    /// <summary>
    /// Stopwatch tick of the last recorded sync release per key, used by the protected-hold check
    /// and HandleHoldKeyReleaseCheck.
    /// </summary>
    private static readonly Dictionary<UnityEngine.KeyCode, long> SyncLastReleaseTick = new();
    /// <summary>
    /// Frame in which a sync release was last recorded, so several state queries in one frame
    /// record it only once.
    /// </summary>
    private static readonly Dictionary<UnityEngine.KeyCode, int> SyncLastReleaseRecordedFrame = new();
    /// <summary>
    /// Keys whose press was hidden by plain debounce; while listed, Pressed reads false and
    /// Released reads true, and the next release is hidden too.
    /// </summary>
    private static readonly HashSet<UnityEngine.KeyCode> SyncSuppressedDownKeys = new();
    /// <summary>
    /// Frame in which the key's WentUp is hidden, so a later WentUp query in that same frame is
    /// hidden as well.
    /// </summary>
    private static readonly Dictionary<UnityEngine.KeyCode, int> SyncSwallowWentUpFrame = new();
    /// <summary>
    /// Frame in which an expired pending hold release forces Pressed to false and Released to true.
    /// </summary>
    private static readonly Dictionary<UnityEngine.KeyCode, int> SyncForceReleaseFrame = new();
    /// <summary>
    /// Filtered result per key and state, valid only for the stored frame number, so repeated
    /// queries in that frame return the same answer.
    /// </summary>
    private static readonly Dictionary<(UnityEngine.KeyCode key, ButtonState state), (int frame, bool result)> SyncFrameCache = new();

    public const bool DebounceMouseInput = false;
    public const bool DebounceReleaseBounce = false;

    /// <summary>
    /// Snapshot of a hold release: the floor it happened on, how far the hold had progressed, and
    /// when. ReleaseTick is an async simulation tick when IsAsync is true and a stopwatch tick
    /// otherwise; both count 10,000,000 per second.
    /// </summary>
    private readonly struct EarlyReleaseInfo
    {
        public readonly int FloorSeqId;
        public readonly float HoldCompletionAtRelease;
        public readonly long ReleaseTick;
        public readonly bool IsAsync;
        public EarlyReleaseInfo(int floorSeqId, float holdCompletionAtRelease, long releaseTick, bool isAsync)
        {
            FloorSeqId = floorSeqId;
            HoldCompletionAtRelease = holdCompletionAtRelease;
            ReleaseTick = releaseTick;
            IsAsync = isAsync;
        }
    }

    /// <summary>
    /// Identifies a hold key across both input paths: the raw async key code, or the Unity KeyCode
    /// cast to int. Implementing IEquatable lets dictionary lookups compare values without boxing.
    /// </summary>
    private readonly struct HoldKeyId : IEquatable<HoldKeyId>
    {
        public readonly bool IsAsync;
        public readonly int Code;

        public HoldKeyId(bool isAsync, int code)
        {
            IsAsync = isAsync;
            Code = code;
        }

        /// <summary>
        /// Returns false for any key value that is neither an AsyncKeyCode nor a Unity KeyCode, and
        /// callers then skip that key.
        /// </summary>
        public static bool TryFrom(AnyKeyCode key, out HoldKeyId id)
        {
            if (key.value is AsyncKeyCode asyncKey)
            {
                id = new HoldKeyId(true, asyncKey.key);
                return true;
            }

            if (key.value is UnityEngine.KeyCode kc)
            {
                id = new HoldKeyId(false, (int)kc);
                return true;
            }

            id = default;
            return false;
        }

        public bool Equals(HoldKeyId other) => IsAsync == other.IsAsync && Code == other.Code;
        public override bool Equals(object obj) => obj is HoldKeyId other && Equals(other);
        /// <summary>
        /// Multiplication binds tighter than XOR, so async code 5 hashes to 397 ^ 5 = 392 while
        /// sync code 5 hashes to 5, keeping the two kinds of the same code apart.
        /// </summary>
        public override int GetHashCode() => (IsAsync ? 1 : 0) * 397 ^ Code;
    }

    // SkyHook game ticks: 10,000,000 per second (same as TimeSpan.TicksPerSecond).
    public const long TicksPerMillisecond = 10000L;

    /// <summary>
    /// Covers Mouse0 through Mouse6, the range the sync filter leaves untouched.
    /// </summary>
    private static bool IsMouseKey(UnityEngine.KeyCode key) => key >= UnityEngine.KeyCode.Mouse0 && key <= UnityEngine.KeyCode.Mouse6;

    // Only accept a new anchor when the tick actually moved forward; a backwards
    // move larger than this cap is treated as a genuine clock reset rather than jitter.
    private const long MaxJitterBackwardsTicks = 1000000L; // 100 ms

    // Bound how many queued async events one drain dequeues.
    private const int MaxAsyncEventsPerFrame = 4096;

    /// <summary>
    /// Set once sync filtering has run in player control, so the clears in FilterSyncKeyState fire
    /// only once when that mode is left.
    /// </summary>
    private static bool _syncKeyboardWasInPlayerControl;
    private static bool _syncMouseWasInPlayerControl;

    /// <summary>
    /// Accepts forward moves and large backward moves. Example: prev 5,000,000 and new 4,500,000 is
    /// 500,000 back, within the cap, so the anchor stays; new 3,000,000 is 2,000,000 back, so it
    /// replaces the anchor.
    /// </summary>
    private static bool ShouldUpdateMonotonicTick(long newTick, long prevTick)
    {
        return newTick >= prevTick || (prevTick - newTick) > MaxJitterBackwardsTicks;
    }

    /// <summary>
    /// True only while the async manager is running and at least one of the three async keyboard
    /// objects exists and is active.
    /// </summary>
    public static bool IsAnyAsyncKeyboardActive()
    {
        if (!AsyncInputManager.isActive)
        {
            return false;
        }

        return (RDInput.asyncKeyboard != null && RDInput.asyncKeyboard.isActive) ||
               (RDInput.asyncKeyboardLeft != null && RDInput.asyncKeyboardLeft.isActive) ||
               (RDInput.asyncKeyboardRight != null && RDInput.asyncKeyboardRight.isActive);
    }

    /// <summary>
    /// True if any of the three Unity keyboard input objects exists and is active;
    /// FilterSyncKeyState filters only when this holds and no async keyboard is active.
    /// </summary>
    public static bool IsAnySyncKeyboardActive()
    {
        return (RDInput.keyboardInput != null && RDInput.keyboardInput.isActive) ||
               (RDInput.keyboardLeft != null && RDInput.keyboardLeft.isActive) ||
               (RDInput.keyboardRight != null && RDInput.keyboardRight.isActive);
    }

    /// <summary>
    /// Converts the configured threshold to 100 ns ticks, e.g. 12.5 ms gives 125,000. Zero or
    /// negative turns filtering off, which every caller checks as thresholdTicks &lt;= 0.
    /// </summary>
    public static long GetThresholdTicks()
    {
        double thresholdMs = AntiChatterConfig.ThresholdMs;
        if (thresholdMs <= 0)
        {
            return 0;
        }
        return (long)Math.Round(thresholdMs * TicksPerMillisecond);
    }

    /// <summary>
    /// Scales the raw Stopwatch timestamp to 10,000,000 ticks per second so sync timings share
    /// units with the threshold; with a 1,000,000 Hz stopwatch the factor is 10.
    /// </summary>
    public static long GetStopwatchTicks()
    {
        return (long)(Stopwatch.GetTimestamp() * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
    }

    /// <summary>
    /// Counts only entries whose player is alive and still on the floor of the release.
    /// </summary>
    private static bool HasSyncPendingEarlyHoldReleaseForKey(UnityEngine.KeyCode key)
    {
        return TryGetEarliestSyncPendingEarlyRelease(key, out _);
    }

    /// <summary>
    /// Matches any key of the player, but only entries recorded on the player's current floor.
    /// </summary>
    public static bool HasPendingEarlyHoldRelease(scrPlayer player)
    {
        if (player == null || !player.alive || player.currFloor == null || PendingEarlyHoldReleases.Count == 0)
            return false;
        int seqId = player.currFloor.seqID;
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            if (kvp.Key.player == player && kvp.Value.FloorSeqId == seqId)
                return true;
        }
        return false;
    }

    // Earliest expiry tick (at or before upToTick) of a pending async early-hold
    // release, clamped to be no earlier than the last reported target tick.
    public static bool TryGetEarliestExpiredPendingReleaseTick(long upToTick, out long expireTick)
    {
        expireTick = 0;
        if (PendingEarlyHoldReleases.Count == 0 ||
            !AntiChatterConfig.Enabled || !AntiChatterConfig.HoldBounceProtection)
        {
            return false;
        }

        long thresholdTicks = GetThresholdTicks();
        if (thresholdTicks <= 0)
        {
            return false;
        }

        // Last target tick reported by the async manager; an expiry already behind it is moved up
        // to it, but never past upToTick.
        long observed = AsyncInputManager.lastReportedTargetTick;
        long earliest = long.MaxValue;
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            scrPlayer player = kvp.Key.player;
            // Entries of dead players or from an earlier floor are skipped, not removed;
            // CleanupStaleEarlyReleases drops them.
            if (player == null || !player.alive || player.currFloor == null ||
                player.currFloor.seqID != kvp.Value.FloorSeqId)
            {
                continue;
            }

            // Synchronous-device early-hold releases are measured in stopwatch
            // ticks, not async simulation ticks, so they are skipped here.
            if (!kvp.Key.key.IsAsync)
            {
                continue;
            }

            // Example: release at 1,000,000 with threshold 300,000 expires at 1,300,000. With
            // upToTick 2,000,000 and observed 1,500,000 the result is clamped up to 1,500,000,
            // while observed 1,200,000 leaves 1,300,000.
            long expireCandidate = kvp.Value.ReleaseTick + thresholdTicks;
            if (expireCandidate <= upToTick)
            {
                long clampedExpire = expireCandidate < observed ? Math.Min(observed, upToTick) : expireCandidate;
                if (clampedExpire < earliest)
                {
                    earliest = clampedExpire;
                }
            }
        }

        if (earliest != long.MaxValue)
        {
            expireTick = earliest;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike HasPendingEarlyHoldRelease it does not check for null or alive; its two callers skip
    /// such players first.
    /// </summary>
    private static bool HasPendingEarlyHoldReleaseForKey(scrPlayer player, HoldKeyId keyId)
    {
        if (player.currFloor == null || PendingEarlyHoldReleases.Count == 0)
            return false;
        return PendingEarlyHoldReleases.TryGetValue((player, keyId), out var info) && info.FloorSeqId == player.currFloor.seqID;
    }

    /// <summary>
    /// Drops the key's entries for every player, since an accepted press of the key ends any
    /// release window on it. Keys are gathered first because removing during enumeration would
    /// invalidate the enumerator.
    /// </summary>
    private static void ClearPendingEarlyReleaseForKey(HoldKeyId keyId)
    {
        if (PendingEarlyHoldReleases.Count == 0)
            return;

        List<(scrPlayer player, HoldKeyId key)> keysToRemove = null;
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            if (kvp.Key.key.Equals(keyId))
            {
                keysToRemove ??= new List<(scrPlayer, HoldKeyId)>();
                keysToRemove.Add(kvp.Key);
            }
        }

        if (keysToRemove != null)
        {
            for (int i = 0; i < keysToRemove.Count; i++) PendingEarlyHoldReleases.Remove(keysToRemove[i]);
        }
    }

    public static void CleanupStaleEarlyReleases(scrPlayer player)
    {
        if (player == null)
            return;
        // A dead player or one without a floor maps to -1, which is then compared against each
        // stored floor.
        int validFloorSeqID = player.alive && player.currFloor != null ? player.currFloor.seqID : -1;
        if (ConfirmedEarlyHoldReleases.TryGetValue(player, out var confirmed) &&
            confirmed.FloorSeqId != validFloorSeqID)
        {
            ConfirmedEarlyHoldReleases.Remove(player);
        }

        if (PendingEarlyHoldReleases.Count == 0)
            return;
        List<(scrPlayer player, HoldKeyId key)> keysToRemove = null;
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            if (kvp.Key.player != player)
                continue;
            // A pending entry is dropped once its key is held again: async keys by the
            // logical-down set, sync keys by being held, not newly down this frame, and not in the
            // suppressed set.
            bool keyStillHeld = kvp.Key.key.IsAsync
                ? AsyncLogicallyDown.Contains((ushort)kvp.Key.key.Code)
                : UnityEngine.Input.GetKey((UnityEngine.KeyCode)kvp.Key.key.Code) &&
                  !UnityEngine.Input.GetKeyDown((UnityEngine.KeyCode)kvp.Key.key.Code) &&
                  !SyncSuppressedDownKeys.Contains((UnityEngine.KeyCode)kvp.Key.key.Code);
            if (kvp.Value.FloorSeqId != validFloorSeqID || keyStillHeld)
            {
                keysToRemove ??= new List<(scrPlayer, HoldKeyId)>();
                keysToRemove.Add(kvp.Key);
            }
        }
        if (keysToRemove != null)
        {
            for (int i = 0; i < keysToRemove.Count; i++) PendingEarlyHoldReleases.Remove(keysToRemove[i]);
        }
    }

    public static bool TryConsumeConfirmedEarlyRelease(scrPlayer player, out float holdCompletionAtRelease)
    {
        holdCompletionAtRelease = 0f;
        if (player == null || !ConfirmedEarlyHoldReleases.TryGetValue(player, out var info))
            return false;
        // The entry is removed before the floor check, so a stale confirmed release is discarded
        // even when the call returns false.
        ConfirmedEarlyHoldReleases.Remove(player);
        if (!player.alive || player.currFloor == null ||
            player.currFloor.seqID != info.FloorSeqId)
        {
            return false;
        }
        holdCompletionAtRelease = info.HoldCompletionAtRelease;
        return true;
    }

    // true if async key is a hold key of a player in a protected hold body or with a pending early release for it
    private static bool IsAsyncKeyInProtectedHold(ushort rawKey)
    {
        if (ADOBase.playerManager == null || ADOBase.playerManager.players == null)
            return false;
        var keyId = new HoldKeyId(true, rawKey);
        // Scans each alive player that is in a protected hold body or has a pending release for
        // this key, and stops at the first whose hold keys contain the raw code.
        foreach (var player in ADOBase.playerManager.players)
        {
            if (player == null || !player.alive || player.holdKeys == null)
                continue;
            if (!IsPlayerInProtectedHoldBody(player) && !HasPendingEarlyHoldReleaseForKey(player, keyId))
                continue;
            for (int i = 0; i < player.holdKeys.Count; i++)
            {
                if (player.holdKeys[i].value is AsyncKeyCode async && async.key == rawKey)
                    return true;
            }
        }
        return false;
    }

    // true if sync key is a hold key of a player in a protected hold body or with a pending early release for it
    private static bool IsSyncKeyInProtectedHold(UnityEngine.KeyCode key)
    {
        if (ADOBase.playerManager == null || ADOBase.playerManager.players == null)
            return false;
        var keyId = new HoldKeyId(false, (int)key);
        // Mirror of IsAsyncKeyInProtectedHold, matching Unity KeyCodes instead of raw async codes.
        foreach (var player in ADOBase.playerManager.players)
        {
            if (player == null || !player.alive || player.holdKeys == null)
                continue;
            if (!IsPlayerInProtectedHoldBody(player) && !HasPendingEarlyHoldReleaseForKey(player, keyId))
                continue;
            for (int i = 0; i < player.holdKeys.Count; i++)
            {
                if (player.holdKeys[i].value is UnityEngine.KeyCode kc && kc == key)
                    return true;
            }
        }
        return false;
    }

    public static void ClearAsyncState()
    {
        // Resets the async side: the down sets, reconnected keys and async early releases, leaving
        // sync entries in the shared tables untouched.
        AsyncPhysicallyDown.Clear();
        AsyncLogicallyDown.Clear();
        ReconnectedHoldKeysThisFrame.Clear();
        RemovePendingEarlyReleases(isAsync: true);
        RemoveConfirmedEarlyReleases(isAsync: true);
        CurrentAsyncSimulationTick = 0;
        AsyncClearGeneration++;
    }

    public static void ClearSyncState()
    {
        // Resets the sync side and the player-control flags, removing only sync entries from the
        // shared release tables.
        SyncLastReleaseTick.Clear();
        SyncSuppressedDownKeys.Clear();
        SyncSwallowWentUpFrame.Clear();
        SyncForceReleaseFrame.Clear();
        SyncLastReleaseRecordedFrame.Clear();
        SyncFrameCache.Clear();
        _syncKeyboardWasInPlayerControl = false;
        _syncMouseWasInPlayerControl = false;
        RemovePendingEarlyReleases(isAsync: false);
        RemoveConfirmedEarlyReleases(isAsync: false);
    }

    // clears keyboard sync state, keeping mouse entries while the mouse had player control
    private static void ClearSyncKeyboardOnlyState()
    {
        // With no mouse state to keep, the full sync clear is used instead.
        if (!_syncMouseWasInPlayerControl)
        {
            ClearSyncState();
            return;
        }
        RemoveMatchingKeys(SyncLastReleaseTick, k => !IsMouseKey(k));
        SyncSuppressedDownKeys.RemoveWhere(k => !IsMouseKey(k));
        RemoveMatchingKeys(SyncSwallowWentUpFrame, k => !IsMouseKey(k));
        RemoveMatchingKeys(SyncForceReleaseFrame, k => !IsMouseKey(k));
        RemoveMatchingKeys(SyncLastReleaseRecordedFrame, k => !IsMouseKey(k));
        RemoveMatchingKeys(SyncFrameCache, k => !IsMouseKey(k.key));
        // Only keyboard sync entries are removed from pending releases; confirmed releases are not
        // touched here.
        RemoveMatchingKeys(PendingEarlyHoldReleases, k => !k.key.IsAsync && !IsMouseKey((UnityEngine.KeyCode)k.key.Code));
        _syncKeyboardWasInPlayerControl = false;
    }

    /// <summary>
    /// Collect-then-remove helper, so a dictionary is not modified while its keys are being
    /// enumerated.
    /// </summary>
    private static void RemoveMatchingKeys<TKey, TValue>(Dictionary<TKey, TValue> dict, Predicate<TKey> predicate)
    {
        if (dict.Count == 0)
        {
            return;
        }
        List<TKey> toRemove = null;
        foreach (TKey key in dict.Keys)
        {
            if (predicate(key))
            {
                toRemove ??= new List<TKey>();
                toRemove.Add(key);
            }
        }
        if (toRemove != null)
        {
            for (int i = 0; i < toRemove.Count; i++)
            {
                dict.Remove(toRemove[i]);
            }
        }
    }

    public static void ResetStats()
    {
        BlockedCount = 0;
        LastBlockedKey = "-";
        LastBlockedDeltaMs = 0;
    }

    public static void OnDebounceDisabled()
    {
        // Every early hold release and sync suppression is dropped, so no key stays hidden or
        // artificially held once debouncing is off.
        PendingEarlyHoldReleases.Clear();
        ConfirmedEarlyHoldReleases.Clear();
        ReconnectedHoldKeysThisFrame.Clear();
        SyncLastReleaseTick.Clear();
        SyncLastReleaseRecordedFrame.Clear();
        SyncSuppressedDownKeys.Clear();
        SyncSwallowWentUpFrame.Clear();
        SyncForceReleaseFrame.Clear();
        SyncFrameCache.Clear();

        // Restore logical view so game sees actual physical state
        AsyncLogicallyDown.Clear();
        // Each key still physically down becomes logically down, including presses that had been
        // blocked, so their releases will pass through.
        foreach (var key in AsyncPhysicallyDown.Keys)
        {
            AsyncLogicallyDown.Add(key);
        }
    }

    public static void OnHoldBounceProtectionDisabled()
    {
        // Only the hold-release bookkeeping is dropped and press debounce state is kept;
        // FilterAsyncSimulationStep also calls this while the game is paused.
        PendingEarlyHoldReleases.Clear();
        ConfirmedEarlyHoldReleases.Clear();
        ReconnectedHoldKeysThisFrame.Clear();
        // keep AsyncLogicallyDown as is, filtering continues normally outside hold
    }

    private static void RemovePendingEarlyReleases(bool isAsync)
    {
        if (PendingEarlyHoldReleases.Count == 0)
        {
            return;
        }
        List<(scrPlayer player, HoldKeyId key)> toRemove = null;
        // Collects the entries of one device kind and removes them after enumeration.
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            if (kvp.Key.key.IsAsync != isAsync)
            {
                continue;
            }
            toRemove ??= new List<(scrPlayer, HoldKeyId)>();
            toRemove.Add(kvp.Key);
        }
        if (toRemove != null)
        {
            for (int i = 0; i < toRemove.Count; i++) PendingEarlyHoldReleases.Remove(toRemove[i]);
        }
    }

    private static void RemoveConfirmedEarlyReleases(bool isAsync)
    {
        if (ConfirmedEarlyHoldReleases.Count == 0)
        {
            return;
        }
        List<scrPlayer> toRemove = null;
        // Same as RemovePendingEarlyReleases, for confirmed releases keyed by player.
        foreach (var kvp in ConfirmedEarlyHoldReleases)
        {
            if (kvp.Value.IsAsync != isAsync)
            {
                continue;
            }
            toRemove ??= new List<scrPlayer>();
            toRemove.Add(kvp.Key);
        }
        if (toRemove != null)
        {
            for (int i = 0; i < toRemove.Count; i++) ConfirmedEarlyHoldReleases.Remove(toRemove[i]);
        }
    }

    private static void RecordConfirmedEarlyRelease(scrPlayer player, EarlyReleaseInfo candidate)
    {
        // Keeps the existing entry only when it is for the same floor and has a lower hold
        // completion. Example: existing 0.6 and candidate 0.8 on one floor keeps 0.6; a candidate
        // of 0.4, or one from another floor, replaces it.
        if (ConfirmedEarlyHoldReleases.TryGetValue(player, out var existing) &&
            existing.FloorSeqId == candidate.FloorSeqId &&
            existing.HoldCompletionAtRelease < candidate.HoldCompletionAtRelease)
        {
            return;
        }
        ConfirmedEarlyHoldReleases[player] = candidate;
    }

    private static void RecordBlocked(string keyName, double deltaMs)
    {
        // Called once for each hidden press.
        BlockedCount++;
        LastBlockedKey = keyName;
        LastBlockedDeltaMs = deltaMs;
    }

    // hold completion margin for gameworld floors
    public static bool TryGetGameworldHoldMargin(scrPlayer player, out double holdMargin)
    {
        holdMargin = 0;
        if (player == null || player.currFloor == null || ADOBase.controller == null || ADOBase.conductor == null)
        {
            return false;
        }

        scrFloor floor = player.currFloor;
        if (floor.angleLength <= 0)
        {
            return false;
        }

        // Player one's planetary system is preferred, and the player's own is used only when that
        // is missing.
        PlanetarySystem planet = ADOBase.controller.playerOne ? ADOBase.controller.playerOne.planetarySystem : null;
        if (!planet)
        {
            planet = player.planetarySystem;
        }

        if (!planet)
        {
            return false;
        }

        // Effective tempo is the conductor bpm scaled by the planet speed; pitch defaults to 1
        // when no song is set.
        double bpm = ADOBase.conductor.bpm * planet.speed;
        float pitch = ADOBase.conductor.song != null ? ADOBase.conductor.song.pitch : 1f;
        // Counted is the allowed angle in degrees, converted to radians to compare with the
        // floor's angleLength.
        double angleRadians = scrMisc.GetAdjustedAngleBoundaryInDeg(GCS.difficulty, (float)bpm, pitch, 1.0).Counted * UnityEngine.Mathf.Deg2Rad;
        float marginScale = floor.nextfloor != null ? (float)floor.nextfloor.marginScale : 1f;
        // Example: a 45 degree boundary is about 0.785 rad; with marginScale 1 and angleLength pi
        // the margin is 1 - 0.785 / 3.142 = 0.75, so the hold is protected until holdCompletion
        // reaches 0.75.
        holdMargin = 1.0 - (angleRadians * marginScale) / floor.angleLength;
        return true;
    }

    // true while the player's current hold floor has not yet reached its release margin
    public static bool IsPlayerInProtectedHoldBody(scrPlayer player)
    {
        // Protection applies only in PlayerControl, unpaused, for a player that is not auto, and
        // outside benchmark mode.
        if (player == null || !player.alive || ADOBase.controller == null || ADOBase.conductor == null)
            return false;

        if (ADOBase.controller.state != States.PlayerControl || ADOBase.controller.paused)
            return false;

        if (ADOBase.controller.benchmarkMode || player.auto)
            return false;

        // Gameworld floors without requireHolding never count as holds.
        if (ADOBase.controller.gameworld && !ADOBase.controller.requireHolding)
            return false;

        scrFloor floor = player.currFloor;
        // A holdLength of -1 or below is treated as no hold.
        if (floor == null || floor.holdLength <= -1)
            return false;

        if (ADOBase.controller.gameworld)
        {
            // Checkpoint floors and auto floors at either end of the hold are excluded.
            if (GCS.checkpointNum == floor.seqID || floor.auto || (floor.nextfloor != null && floor.nextfloor.auto))
                return false;
            if (!TryGetGameworldHoldMargin(player, out double margin))
                return false;
            // Gameworld uses a strict comparison, while the non-gameworld path below allows
            // equality.
            return floor.holdCompletion < margin;
        }

        // non-gameworld floors
        PlanetarySystem planet = ADOBase.controller.playerOne ? ADOBase.controller.playerOne.planetarySystem : null;
        if (!planet)
        {
            planet = player.planetarySystem;
        }
        if (!planet)
            return false;

        double bpmVertical = ADOBase.conductor.bpm * planet.speed;
        float pitchVertical = ADOBase.conductor.song != null ? ADOBase.conductor.song.pitch : 1f;
        double angleRadians = scrMisc.GetAdjustedAngleBoundaryInDeg(GCS.difficulty, (float)bpmVertical, pitchVertical, 1.0).Counted * UnityEngine.Mathf.Deg2Rad;
        // The hold spans pi times (2 * holdLength + 1) radians, so holdLength 1 gives 3 pi; with a
        // 60 degree boundary (pi / 3) the margin is 1 - 1/9, about 0.889.
        double angleLength = Math.PI * (floor.holdLength * 2 + 1);
        if (angleLength <= 0)
            return false;
        double verticalMargin = 1.0 - angleRadians / angleLength;
        return floor.holdCompletion <= verticalMargin;
    }

    // removes the player's pending releases on the current floor; optionally drops their keys from holdKeys
    public static bool TryConsumePendingEarlyReleasesForFloor(scrPlayer player, bool removeConsumedFromHoldKeys, out float earliestHoldCompletion)
    {
        earliestHoldCompletion = 0f;
        if (player == null || !player.alive || player.currFloor == null || PendingEarlyHoldReleases.Count == 0)
            return false;
        // Returns the lowest hold completion among the consumed entries, the earliest point of
        // release on this floor.
        int floorId = player.currFloor.seqID;
        List<(scrPlayer player, HoldKeyId key)> keysToRemove = null;
        float minEarliest = float.MaxValue;
        bool found = false;
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            if (kvp.Key.player == player && kvp.Value.FloorSeqId == floorId)
            {
                found = true;
                if (kvp.Value.HoldCompletionAtRelease < minEarliest)
                {
                    minEarliest = kvp.Value.HoldCompletionAtRelease;
                }
                keysToRemove ??= new List<(scrPlayer, HoldKeyId)>();
                keysToRemove.Add(kvp.Key);
            }
        }
        if (keysToRemove != null)
        {
            for (int i = 0; i < keysToRemove.Count; i++)
            {
                PendingEarlyHoldReleases.Remove(keysToRemove[i]);
            }
            if (removeConsumedFromHoldKeys && player.holdKeys != null && player.holdKeys.Count > 0)
            {
                // Iterates backwards so RemoveAt does not shift entries not yet visited; a hold
                // key matching any consumed entry is removed once.
                for (int i = player.holdKeys.Count - 1; i >= 0; i--)
                {
                    if (HoldKeyId.TryFrom(player.holdKeys[i], out var holdId))
                    {
                        for (int j = 0; j < keysToRemove.Count; j++)
                        {
                            if (keysToRemove[j].key.Equals(holdId))
                            {
                                player.holdKeys.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
            }
        }
        if (found)
        {
            earliestHoldCompletion = minEarliest;
            return true;
        }
        return false;
    }

    private static bool TryGetEarliestSyncPendingEarlyRelease(UnityEngine.KeyCode key, out EarlyReleaseInfo earliestInfo)
    {
        earliestInfo = default;
        if (PendingEarlyHoldReleases.Count == 0)
            return false;
        // Picks the entry with the smallest release tick among all players for this Unity key,
        // ignoring dead players and old floors.
        var holdId = new HoldKeyId(false, (int)key);
        long minReleaseTick = long.MaxValue;
        bool found = false;
        foreach (var kvp in PendingEarlyHoldReleases)
        {
            var (player, keyId) = kvp.Key;
            if (keyId.Equals(holdId) && player != null && player.alive && player.currFloor != null &&
                player.currFloor.seqID == kvp.Value.FloorSeqId && kvp.Value.ReleaseTick < minReleaseTick)
            {
                minReleaseTick = kvp.Value.ReleaseTick;
                earliestInfo = kvp.Value;
                found = true;
            }
        }
        return found;
    }

    // decides whether a released hold key is still treated as held (release younger than the threshold)
    public static bool HandleHoldKeyReleaseCheck(scrPlayer player, AnyKeyCode holdKey, bool isInProtectedHoldBody, long nowStopwatchTicks)
    {
        // Returns true when the caller should keep treating the hold key as held; needs debounce
        // and hold protection on, a current floor and a positive threshold.
        if (!AntiChatterConfig.Enabled || !AntiChatterConfig.HoldBounceProtection || player.currFloor == null)
            return false;
        long thresholdTicks = GetThresholdTicks();
        if (thresholdTicks <= 0)
            return false;
        if (!HoldKeyId.TryFrom(holdKey, out var holdId))
            return false;
        int floorSeqID = player.currFloor.seqID;
        float holdCompletion = player.currFloor.holdCompletion;
        var pendingKey = (player, key: holdId);
        // A pending entry counts only on the floor it was recorded on.
        bool hasPending = PendingEarlyHoldReleases.TryGetValue(pendingKey, out var pendingRelease) && pendingRelease.FloorSeqId == floorSeqID;

        if (holdKey.value is AsyncKeyCode asyncKey)
        {
            // Logically down means a bounce press already reconnected the hold, so the key goes
            // back into both masks and any pending window is closed.
            if (AsyncLogicallyDown.Contains(asyncKey.key))
            {
                AddReconnectedAsyncHoldKey(asyncKey);
                AsyncInputManager.keyMask.Add(asyncKey);
                AsyncInputManager.frameDependentKeyMask.Add(asyncKey);
                PendingEarlyHoldReleases.Remove(pendingKey);
                return true;
            }
            if (!isInProtectedHoldBody && !hasPending)
                return false;
            // CurrentAsyncSimulationTick is zero until the first filtered event and after
            // ClearAsyncState, so the frame tick is used then.
            long simTick = CurrentAsyncSimulationTick > 0 ? CurrentAsyncSimulationTick : AsyncInputManager.currFrameTick;
            long releaseTick = 0;
            bool hasRelease = hasPending;
            // The pending entry's tick wins over AsyncLastReleaseTick, so the window is measured
            // from the first release seen.
            if (hasPending)
            {
                releaseTick = pendingRelease.ReleaseTick;
            }
            else if (AsyncLastReleaseTick.TryGetValue(asyncKey.key, out releaseTick))
            {
                hasRelease = true;
            }
            if (hasRelease)
            {
                // Example: release at 1,000,000, simTick 1,200,000, threshold 300,000 gives
                // 200,000, still held; at 1,300,000 the age reaches the threshold and the release
                // is confirmed below. Negative ages from out-of-order ticks count as 0.
                long ticksSinceRelease = simTick - releaseTick;
                if (ticksSinceRelease < 0) ticksSinceRelease = 0;
                if (ticksSinceRelease < thresholdTicks)
                {
                    if (!hasPending)
                    {
                        PendingEarlyHoldReleases[pendingKey] = new EarlyReleaseInfo(floorSeqID, holdCompletion, releaseTick, true);
                    }
                    return true;
                }
            }
            // Reached when the window has run out or no release tick exists; the completion and
            // tick stored when the release began are carried into the confirmed entry.
            float releaseCompletion = hasPending ? pendingRelease.HoldCompletionAtRelease : holdCompletion;
            long releaseTriggerTick = hasPending ? pendingRelease.ReleaseTick : simTick;
            PendingEarlyHoldReleases.Remove(pendingKey);
            RecordConfirmedEarlyRelease(player, new EarlyReleaseInfo(floorSeqID, releaseCompletion, releaseTriggerTick, true));
        }
        else if (holdKey.value is UnityEngine.KeyCode kcKey)
        {
            // Mouse hold keys are never kept held.
            if (IsMouseKey(kcKey))
                return false;
            // An expired sync pending release is confirmed before anything else, even if the key
            // is held again.
            if (hasPending)
            {
                long ticksSincePending = nowStopwatchTicks - pendingRelease.ReleaseTick;
                if (ticksSincePending >= thresholdTicks)
                {
                    PendingEarlyHoldReleases.Remove(pendingKey);
                    RecordConfirmedEarlyRelease(player, new EarlyReleaseInfo(floorSeqID, pendingRelease.HoldCompletionAtRelease, pendingRelease.ReleaseTick, false));
                    return false;
                }
            }
            // A key Unity reports held, and not as a hidden debounced press, ends the release
            // window and counts as held.
            if (UnityEngine.Input.GetKey(kcKey) && !SyncSuppressedDownKeys.Contains(kcKey))
            {
                SyncLastReleaseTick.Remove(kcKey);
                PendingEarlyHoldReleases.Remove(pendingKey);
                return true;
            }
            if (!isInProtectedHoldBody && !hasPending)
                return false;
            long releaseTick;
            if (hasPending)
            {
                releaseTick = pendingRelease.ReleaseTick;
            }
            else if (!SyncLastReleaseTick.TryGetValue(kcKey, out releaseTick))
            {
                releaseTick = nowStopwatchTicks;
                SyncLastReleaseTick[kcKey] = releaseTick;
                SyncLastReleaseRecordedFrame[kcKey] = UnityEngine.Time.frameCount;
            }
            // Ages here are stopwatch ticks, the units FilterSyncKeyState uses.
            long ticksSinceRelease = nowStopwatchTicks - releaseTick;
            if (ticksSinceRelease < 0) ticksSinceRelease = 0;
            if (ticksSinceRelease < thresholdTicks)
            {
                if (!hasPending)
                {
                    PendingEarlyHoldReleases[pendingKey] = new EarlyReleaseInfo(floorSeqID, holdCompletion, releaseTick, false);
                }
                return true;
            }
            float releaseCompletion = hasPending ? pendingRelease.HoldCompletionAtRelease : holdCompletion;
            long releaseTriggerTick = hasPending ? pendingRelease.ReleaseTick : nowStopwatchTicks;
            PendingEarlyHoldReleases.Remove(pendingKey);
            RecordConfirmedEarlyRelease(player, new EarlyReleaseInfo(floorSeqID, releaseCompletion, releaseTriggerTick, false));
        }
        return false;
    }

    // re-adds reconnected async hold keys to this frame's masks
    public static void RestoreReconnectedAsyncHoldKeys()
    {
        // Adds each reconnected key to keyMask and frameDependentKeyMask; does nothing when
        // debounce or hold protection is off.
        if (!AntiChatterConfig.Enabled || !AntiChatterConfig.HoldBounceProtection || ReconnectedHoldKeysThisFrame.Count == 0)
            return;
        for (int i = 0; i < ReconnectedHoldKeysThisFrame.Count; i++)
        {
            var restored = ReconnectedHoldKeysThisFrame[i];
            AsyncInputManager.keyMask.Add(restored);
            AsyncInputManager.frameDependentKeyMask.Add(restored);
        }
    }

    /// <summary>
    /// Pairs an event with its tick and arrival order so the sort can break ties by order.
    /// </summary>
    private readonly struct IndexedSkyHookEvent
    {
        public readonly SkyHookEvent Event;
        public readonly long Tick;
        public readonly int Order;

        public IndexedSkyHookEvent(SkyHookEvent ev, long tick, int order)
        {
            Event = ev;
            Tick = tick;
            Order = order;
        }
    }

    public static bool ExtractSortedSimulationSteps(out List<List<SkyHookEvent>> steps)
    {
        steps = null;
        // Clears this frame's reconnected hold keys before draining, so it must run before
        // FilterAsyncSimulationStep each frame; returns false with steps null when nothing was
        // dequeued.
        ReconnectedHoldKeysThisFrame.Clear();

        if (!AsyncInputManager.isActive || AsyncInputManager.keyQueue == null || AsyncInputManager.keyQueue.IsEmpty)
        {
            return false;
        }

        var indexedEvents = new List<IndexedSkyHookEvent>();
        int order = 0;
        // At most 4096 events are taken; the rest stay queued for the next call.
        while (order < MaxAsyncEventsPerFrame && AsyncInputManager.keyQueue.TryDequeue(out var ev))
        {
            indexedEvents.Add(new IndexedSkyHookEvent(ev, ev.GetTimeInTicks(), order));
            order++;
        }

        if (indexedEvents.Count == 0)
        {
            return false;
        }

        if (indexedEvents.Count > 1)
        {
            // List.Sort is not stable, so arrival order is the tiebreak that keeps same-tick
            // events in queue order.
            indexedEvents.Sort((a, b) =>
            {
                int cmp = a.Tick.CompareTo(b.Tick);
                return cmp == 0 ? a.Order.CompareTo(b.Order) : cmp;
            });
        }

        steps = new List<List<SkyHookEvent>>();
        var currentStep = new List<SkyHookEvent>();
        var currentKeys = new HashSet<ushort>();
        long currentTick = indexedEvents[0].Tick;

        // Example: A down at 100, B down at 100, A up at 100, C down at 200 gives three steps, [A
        // down, B down], [A up], [C down], so one step never holds two events of one key.
        for (int i = 0; i < indexedEvents.Count; i++)
        {
            var indexed = indexedEvents[i];
            var ev = indexed.Event;
            long evTick = indexed.Tick;

            if (currentStep.Count > 0)
            {
                // split step when the tick changes or when the same key appears twice
                if (evTick != currentTick || currentKeys.Contains(ev.Key))
                {
                    steps.Add(currentStep);
                    currentStep = new List<SkyHookEvent>();
                    currentKeys.Clear();
                    currentTick = evTick;
                }
            }

            currentStep.Add(ev);
            currentKeys.Add(ev.Key);
        }

        if (currentStep.Count > 0)
        {
            steps.Add(currentStep);
        }

        return steps.Count > 0;
    }

    // filter KeyPressed/KeyReleased for one simulation step; everything passes through while paused
    public static void FilterAsyncSimulationStep(
        List<SkyHookEvent> stepEvents,
        out List<SkyHookEvent> keptEvents,
        out bool anyKeyPressedSeen)
    {
        // anyKeyPressedSeen is set for any KeyPressed in the step, whether it is kept or not.
        anyKeyPressedSeen = false;
        keptEvents = new List<SkyHookEvent>(stepEvents.Count);
        bool debounceEnabled = AntiChatterConfig.Enabled;
        long thresholdTicks = GetThresholdTicks();
        bool holdProtection = AntiChatterConfig.HoldBounceProtection;
        bool gamePaused = ADOBase.controller != null && ADOBase.controller.paused;

        // Pausing drops all hold-release bookkeeping so no key is held artificially while paused.
        if (gamePaused && (PendingEarlyHoldReleases.Count > 0 || ConfirmedEarlyHoldReleases.Count > 0 || ReconnectedHoldKeysThisFrame.Count > 0))
        {
            OnHoldBounceProtectionDisabled();
        }

        for (int i = 0; i < stepEvents.Count; i++)
        {
            var ev = stepEvents[i];
            ushort rawKey = ev.Key;
            long tick = ev.GetTimeInTicks();
            // Track the in-step tick so hold-bounce checks measure release age
            // against the current simulation time.
            CurrentAsyncSimulationTick = tick;

            if (ev.Type == EventType.KeyPressed)
            {
                anyKeyPressedSeen = true;
                // A press for a key already physically down has had no release in between.
                if (AsyncPhysicallyDown.ContainsKey(rawKey))
                {
                    // OS auto-repeat while tracked as down: only emit when the game already logically pressed
                    if (gamePaused)
                    {
                        AsyncLogicallyDown.Add(rawKey);
                        keptEvents.Add(ev);
                    }
                    else if (AsyncLogicallyDown.Contains(rawKey))
                    {
                        keptEvents.Add(ev);
                    }
                }
                else
                {
                    // A first press is recorded physically down before any decision, so its later
                    // release always removes it from the set.
                    var asyncKeyCode = new AsyncKeyCode(rawKey, ev.Label);
                    AsyncPhysicallyDown[rawKey] = asyncKeyCode;

                    if (gamePaused)
                    {
                        AsyncLogicallyDown.Add(rawKey);
                        AsyncLastReleaseTick.Remove(rawKey);
                        ClearPendingEarlyReleaseForKey(new HoldKeyId(true, rawKey));
                        keptEvents.Add(ev);
                        continue;
                    }

                    // With debounce off the press is accepted as is, but the anchor is still
                    // tracked.
                    if (!debounceEnabled || thresholdTicks <= 0)
                    {
                        if (!AsyncLastValidPressTick.TryGetValue(rawKey, out long prevTick) ||
                            ShouldUpdateMonotonicTick(tick, prevTick))
                        {
                            AsyncLastValidPressTick[rawKey] = tick;
                        }
                        AsyncLogicallyDown.Add(rawKey);
                        AsyncLastReleaseTick.Remove(rawKey);
                        ClearPendingEarlyReleaseForKey(new HoldKeyId(true, rawKey));
                        keptEvents.Add(ev);
                        continue;
                    }

                    // Hold reconnection is checked before plain debounce, so a bounce on a
                    // protected hold key continues the hold instead of only being dropped.
                    if (holdProtection && IsAsyncKeyInProtectedHold(rawKey) &&
                        AsyncLastReleaseTick.TryGetValue(rawKey, out long holdReleaseTick))
                    {
                        // Example: release at 1,000,000, press at 1,150,000, threshold 300,000.
                        // ticksSinceRelease is 150,000, so 15 ms is recorded as blocked.
                        long ticksSinceRelease = tick - holdReleaseTick;
                        // A negative ticksSinceRelease, from out-of-order ticks, is not treated as
                        // bounce.
                        if (ticksSinceRelease >= 0 && ticksSinceRelease < thresholdTicks)
                        {
                            // The press event itself is dropped; the key is made logically down
                            // and put into the down masks, so the game sees an unbroken hold
                            // rather than a new press.
                            AsyncLogicallyDown.Add(rawKey);
                            AsyncLastReleaseTick.Remove(rawKey);
                            ClearPendingEarlyReleaseForKey(new HoldKeyId(true, rawKey));
                            AddReconnectedAsyncHoldKey(asyncKeyCode);
                            // frame-down bit on first press: strip from frame-up mask if chatter raced
                            AsyncInputManager.keyMask.Add(asyncKeyCode);
                            AsyncInputManager.frameDependentKeyMask.Add(asyncKeyCode);
                            RemoveFromAsyncMask(AsyncInputManager.keyUpMask, asyncKeyCode);
                            RemoveFromAsyncMask(AsyncInputManager.frameDependentKeyUpMask, asyncKeyCode);
                            RecordBlocked(ev.Label.ToString(), ticksSinceRelease / (double)TicksPerMillisecond);
                            continue;
                        }
                    }

                    if (AsyncLastValidPressTick.TryGetValue(rawKey, out long prevValidTick))
                    {
                        // Example with threshold 300,000: a press 200,000 ticks after the anchor
                        // is blocked and does not move the anchor, so a second bounce is measured
                        // from the same accepted press.
                        long dt = tick - prevValidTick;
                        if (dt >= 0 && dt < thresholdTicks)
                        {
                            // block repeated bounce, emit press only once
                            AsyncLogicallyDown.Remove(rawKey);
                            RecordBlocked(ev.Label.ToString(), dt / (double)TicksPerMillisecond);
                            continue;
                        }
                    }

                    // accept new press: update anchor only when time moved forward
                    if (!AsyncLastValidPressTick.TryGetValue(rawKey, out long lastTick) ||
                        ShouldUpdateMonotonicTick(tick, lastTick))
                    {
                        AsyncLastValidPressTick[rawKey] = tick;
                    }
                    AsyncLogicallyDown.Add(rawKey);
                    AsyncLastReleaseTick.Remove(rawKey);
                    ClearPendingEarlyReleaseForKey(new HoldKeyId(true, rawKey));
                    keptEvents.Add(ev);
                }
            }
            else if (ev.Type == EventType.KeyReleased)
            {
                // The key leaves the physical set and the reconnected list whatever is decided
                // below.
                AsyncPhysicallyDown.Remove(rawKey);
                ReconnectedHoldKeysThisFrame.RemoveAll(k => k.key == rawKey);
                if (gamePaused)
                {
                    AsyncLastReleaseTick.Remove(rawKey);
                    AsyncLogicallyDown.Remove(rawKey);
                    keptEvents.Add(ev);
                    continue;
                }

                // Remove reports whether the game saw the key down; only then is the release tick
                // stored, updated monotonically like the press anchor.
                bool wasEmittedLogicallyDown = AsyncLogicallyDown.Remove(rawKey);
                if (wasEmittedLogicallyDown)
                {
                    if (!AsyncLastReleaseTick.TryGetValue(rawKey, out long prevRel) ||
                        ShouldUpdateMonotonicTick(tick, prevRel))
                    {
                        AsyncLastReleaseTick[rawKey] = tick;
                    }
                }

                if (!debounceEnabled || thresholdTicks <= 0)
                {
                    keptEvents.Add(ev);
                    continue;
                }

                // The release of a press that never reached the game is dropped, and the key is
                // stripped from both down masks in case they hold it.
                if (!wasEmittedLogicallyDown)
                {
                    // Press was blocked, block release
                    var key = new AsyncKeyCode(rawKey, ev.Label);
                    RemoveFromAsyncMask(AsyncInputManager.keyMask, key);
                    RemoveFromAsyncMask(AsyncInputManager.frameDependentKeyMask, key);
                    continue;
                }

                // logically down before release arrived
                keptEvents.Add(ev);
            }
            else
            {
                // Events other than press and release pass through unchanged.
                keptEvents.Add(ev);
            }
        }
    }

    /// <summary>
    /// Tries exact removal first and, only if that finds nothing, removes every entry with the same
    /// raw key, so an entry differing in other fields is still cleared.
    /// </summary>
    public static void RemoveFromAsyncMask(HashSet<AsyncKeyCode> mask, AsyncKeyCode key)
    {
        if (!mask.Remove(key) && mask.Count > 0)
        {
            mask.RemoveWhere(k => k.key == key.key);
        }
    }

    /// <summary>
    /// Keeps one entry per raw key, replacing the stored one with the newest value.
    /// </summary>
    private static void AddReconnectedAsyncHoldKey(AsyncKeyCode key)
    {
        for (int i = 0; i < ReconnectedHoldKeysThisFrame.Count; i++)
        {
            if (ReconnectedHoldKeysThisFrame[i].key == key.key)
            {
                ReconnectedHoldKeysThisFrame[i] = key;
                return;
            }
        }
        ReconnectedHoldKeysThisFrame.Add(key);
    }

    // evaluate whether a KeyDown should be emitted based on physical transition, debounce threshold, and hold protection
    private static bool EvaluateSyncWentDown(UnityEngine.KeyCode key, long nowTicks, long thresholdTicks, int currentFrame)
    {
        // Several state queries in one frame can call this; the first result per frame is reused
        // so a block is recorded once.
        if (SyncFrameCache.TryGetValue((key, ButtonState.WentDown), out var cached) && cached.frame == currentFrame)
        {
            return cached.result;
        }

        bool shouldEmitKeyDown = true;
        bool shouldSwallowKeyUp = false;

        if (AntiChatterConfig.HoldBounceProtection)
        {
            // A pending release on this key takes priority over the protected-hold check.
            if (TryGetEarliestSyncPendingEarlyRelease(key, out var info))
            {
                long ticksSinceRelease = nowTicks - info.ReleaseTick;
                // Window already expired: the press is hidden and the frame is marked so Pressed
                // reads false and Released reads true, ending the hold now.
                if (ticksSinceRelease >= thresholdTicks)
                {
                    shouldEmitKeyDown = false;
                    shouldSwallowKeyUp = true;
                    SyncForceReleaseFrame[key] = currentFrame;
                }
                else
                {
                    // Within the window the press is hidden, but the key is taken out of the
                    // suppressed set so Pressed reads true again and the hold looks unbroken.
                    shouldEmitKeyDown = false;
                    shouldSwallowKeyUp = true;
                    SyncSuppressedDownKeys.Remove(key);
                    if (UnityEngine.Input.GetKeyUp(key))
                    {
                        // OS repeat/bounce while suppressed
                        SyncSwallowWentUpFrame[key] = currentFrame;
                    }
                    // If the key is still held after the bounce, the release record and pending
                    // window are closed.
                    if (UnityEngine.Input.GetKey(key))
                    {
                        SyncLastReleaseTick.Remove(key);
                        ClearPendingEarlyReleaseForKey(new HoldKeyId(false, (int)key));
                    }
                    RecordBlocked(key.ToString(), Math.Max(0, ticksSinceRelease) / (double)TicksPerMillisecond);
                }
            }
            else if (IsSyncKeyInProtectedHold(key))
            {
                // Key went down and up within one frame: the whole bounce is hidden and its
                // release swallowed, logged with a delta of 0.
                if (UnityEngine.Input.GetKeyUp(key))
                {
                    shouldEmitKeyDown = false;
                    shouldSwallowKeyUp = true;
                    SyncSuppressedDownKeys.Remove(key);
                    if (UnityEngine.Input.GetKey(key))
                    {
                        SyncLastReleaseTick.Remove(key);
                    }
                    SyncSwallowWentUpFrame[key] = currentFrame;
                    RecordBlocked(key.ToString(), 0);
                }
                else if (SyncLastReleaseTick.TryGetValue(key, out long lastReleaseTick))
                {
                    // Example: release at 2,000,000 stopwatch ticks, press at 2,100,000, threshold
                    // 300,000 gives 100,000, so the press is hidden and logged as 10 ms.
                    long ticksSinceRelease = nowTicks - lastReleaseTick;
                    if (ticksSinceRelease >= 0 && ticksSinceRelease < thresholdTicks)
                    {
                        shouldEmitKeyDown = false;
                        shouldSwallowKeyUp = true;
                        SyncSuppressedDownKeys.Remove(key);
                        if (UnityEngine.Input.GetKey(key))
                        {
                            SyncLastReleaseTick.Remove(key);
                            ClearPendingEarlyReleaseForKey(new HoldKeyId(false, (int)key));
                        }
                        RecordBlocked(key.ToString(), ticksSinceRelease / (double)TicksPerMillisecond);
                    }
                }
            }
        }

        // Plain debounce applies only when no hold rule hid the press.
        if (shouldEmitKeyDown && !shouldSwallowKeyUp)
        {
            if (SyncLastValidPressTick.TryGetValue(key, out long lastPressTick))
            {
                long ticksSince = nowTicks - lastPressTick;
                if (ticksSince >= 0 && ticksSince < thresholdTicks)
                {
                    shouldEmitKeyDown = false;
                    // Unlike the hold paths, the key joins the suppressed set, hiding Pressed and
                    // the next release so the game sees neither half of the bounce.
                    SyncSuppressedDownKeys.Add(key);
                    RecordBlocked(key.ToString(), ticksSince / (double)TicksPerMillisecond);
                }
            }
        }

        if (shouldEmitKeyDown)
        {
            SyncLastValidPressTick[key] = nowTicks;
            // accepted press ends any prior suppression/release state
            SyncSuppressedDownKeys.Remove(key);
            SyncLastReleaseTick.Remove(key);
            ClearPendingEarlyReleaseForKey(new HoldKeyId(false, (int)key));
        }

        // Cached under WentDown even when reached from another state query.
        SyncFrameCache[(key, ButtonState.WentDown)] = (currentFrame, shouldEmitKeyDown);
        return shouldEmitKeyDown;
    }

    private static void RecordSyncReleaseIfNotRecordedThisFrame(UnityEngine.KeyCode key, long nowTicks, int currentFrame)
    {
        // Skipped while a pending hold release exists for the key, so the release it measures from
        // is not moved; otherwise only the first release time seen this frame is kept.
        if (HasSyncPendingEarlyHoldReleaseForKey(key))
            return;
        if (SyncLastReleaseRecordedFrame.TryGetValue(key, out int recordedFrame) && recordedFrame == currentFrame)
            return;
        SyncLastReleaseTick[key] = nowTicks;
        SyncLastReleaseRecordedFrame[key] = currentFrame;
    }

    public static void FilterSyncKeyState(UnityEngine.KeyCode key, ButtonState state, ref bool result)
    {
        // Losing focus clears sync state once, if any is held, and leaves results unfiltered.
        if (!UnityEngine.Application.isFocused)
        {
            if (_syncKeyboardWasInPlayerControl || _syncMouseWasInPlayerControl ||
                SyncSuppressedDownKeys.Count > 0 || PendingEarlyHoldReleases.Count > 0)
            {
                ClearSyncState();
            }
            return;
        }

        if (!AntiChatterConfig.Enabled)
        {
            return;
        }

        if (IsMouseKey(key))
        {
            // Mouse filtering disabled
            return;
        }

        bool asyncKeyboardActive = IsAnyAsyncKeyboardActive();
        bool syncKeyboardActive = IsAnySyncKeyboardActive();

        // Sync filtering runs only when a Unity keyboard is active and no async keyboard is;
        // switching away clears keyboard state once.
        if (asyncKeyboardActive || !syncKeyboardActive)
        {
            if (_syncKeyboardWasInPlayerControl)
            {
                ClearSyncKeyboardOnlyState();
            }
            return;
        }

        // Outside PlayerControl or while paused, results pass through and sync state is cleared
        // once.
        if (ADOBase.controller == null || ADOBase.controller.state != States.PlayerControl || ADOBase.controller.paused)
        {
            if (_syncKeyboardWasInPlayerControl || _syncMouseWasInPlayerControl)
            {
                ClearSyncState();
            }
            return;
        }

        // Marks that filtering ran, so the clears above fire on the next change of mode.
        _syncKeyboardWasInPlayerControl = true;

        long thresholdTicks = GetThresholdTicks();
        if (thresholdTicks <= 0)
        {
            return;
        }

        int currentFrame = UnityEngine.Time.frameCount;

        // Each key and state is filtered once per frame; later queries get the cached result.
        if (SyncFrameCache.TryGetValue((key, state), out var cached) && cached.frame == currentFrame)
        {
            result = cached.result;
            return;
        }

        long nowTicks = GetStopwatchTicks();

        switch (state)
        {
            case ButtonState.WentDown:
                // Only a reported press can be hidden; a false WentDown stays false.
                if (result)
                {
                    result = EvaluateSyncWentDown(key, nowTicks, thresholdTicks, currentFrame);
                }
                break;

            case ButtonState.WentUp:
                if (result)
                {
                    // Down and up in the same frame: the press is judged first so its suppression
                    // decides whether this release is hidden.
                    if (UnityEngine.Input.GetKeyDown(key))
                    {
                        EvaluateSyncWentDown(key, nowTicks, thresholdTicks, currentFrame);
                    }
                    // Remove both tests and ends the suppression, and the frame mark keeps later
                    // WentUp queries this frame hidden.
                    if (SyncSuppressedDownKeys.Remove(key) ||
                        (SyncSwallowWentUpFrame.TryGetValue(key, out int prevFrame) && prevFrame == currentFrame))
                    {
                        // suppressed or repeat-swallow this frame
                        SyncSwallowWentUpFrame[key] = currentFrame;
                        result = false;
                    }
                    else
                    {
                        // A visible release starts the window that hold reconnection and
                        // HandleHoldKeyReleaseCheck measure from.
                        RecordSyncReleaseIfNotRecordedThisFrame(key, nowTicks, currentFrame);
                    }
                }
                break;

            case ButtonState.Pressed:
                if (result)
                {
                    if (UnityEngine.Input.GetKeyDown(key))
                    {
                        EvaluateSyncWentDown(key, nowTicks, thresholdTicks, currentFrame);
                    }
                    // A hidden press keeps Pressed false for as long as the key is suppressed, and
                    // a forced release does so for its frame.
                    if (SyncSuppressedDownKeys.Contains(key) ||
                        (SyncForceReleaseFrame.TryGetValue(key, out int forceReleaseFrame) && forceReleaseFrame == currentFrame))
                    {
                        result = false;
                    }
                }
                else
                {
                    if (UnityEngine.Input.GetKeyDown(key))
                    {
                        EvaluateSyncWentDown(key, nowTicks, thresholdTicks, currentFrame);
                    }
                    // The key is no longer held, so its suppression ends here; marking the frame
                    // keeps a WentUp query later this frame hidden.
                    if (SyncSuppressedDownKeys.Contains(key))
                    {
                        if (UnityEngine.Input.GetKeyUp(key))
                        {
                            SyncSwallowWentUpFrame[key] = currentFrame;
                        }
                        SyncSuppressedDownKeys.Remove(key);
                    }
                    else if (UnityEngine.Input.GetKeyUp(key))
                    {
                        // skip record if the release was swallowed this frame
                        if (!(SyncSwallowWentUpFrame.TryGetValue(key, out int relFrame) && relFrame == currentFrame))
                        {
                            RecordSyncReleaseIfNotRecordedThisFrame(key, nowTicks, currentFrame);
                        }
                    }
                }
                break;

            case ButtonState.Released:
                // Released mirrors Pressed with the result inverted: a hidden press or forced
                // release makes the key read as released.
                if (!result)
                {
                    if (UnityEngine.Input.GetKeyDown(key))
                    {
                        EvaluateSyncWentDown(key, nowTicks, thresholdTicks, currentFrame);
                    }
                    if (SyncSuppressedDownKeys.Contains(key) ||
                        (SyncForceReleaseFrame.TryGetValue(key, out int forceReleaseFrame) && forceReleaseFrame == currentFrame))
                    {
                        result = true;
                    }
                }
                else
                {
                    if (UnityEngine.Input.GetKeyDown(key))
                    {
                        EvaluateSyncWentDown(key, nowTicks, thresholdTicks, currentFrame);
                    }
                    // Same release handling as the Pressed-false branch.
                    if (SyncSuppressedDownKeys.Contains(key))
                    {
                        if (UnityEngine.Input.GetKeyUp(key))
                        {
                            SyncSwallowWentUpFrame[key] = currentFrame;
                        }
                        SyncSuppressedDownKeys.Remove(key);
                    }
                    else if (UnityEngine.Input.GetKeyUp(key))
                    {
                        // skip record if the release was swallowed this frame
                        if (!(SyncSwallowWentUpFrame.TryGetValue(key, out int releasedFrame) && releasedFrame == currentFrame))
                        {
                            RecordSyncReleaseIfNotRecordedThisFrame(key, nowTicks, currentFrame);
                        }
                    }
                }
                break;
        }

        // Stored even when unchanged, so later queries for this key and state in the frame skip
        // the logic above.
        SyncFrameCache[(key, state)] = (currentFrame, result);
    }
}
