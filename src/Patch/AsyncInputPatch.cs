/*
 * Harmony patches that replace the game's per-frame keyboard update while async input is active,
 * so that chattering key events can be filtered before the game sees them. UpdateInputPrefix pulls
 * time-sorted simulation steps from InputDebounceManager. Before each step it replays any deferred
 * hold releases that are already due, then applies the step's filtered events to
 * AsyncInputManager's masks and calls the game's ProcessKeyInputs at that step's tick. The
 * ValidInputWasReleased and UpdateHoldBehavior prefix/postfix pairs pass state through __state:
 * the prefix takes a snapshot, and the postfix re-adds hold keys the debouncer claims or restores
 * floor hold completion, and may kill the player when a deferred release fell short of the hold
 * margin. Postfixes on ClearKeys, ToggleHook and TogglePauseGame reset the debounce state.
 */
using System;
using System.Collections.Generic;
using AntiChatter.Config;
using AntiChatter.Core;
using HarmonyLib;
using SkyHook;
using UnityEngine;

namespace AntiChatter.Patch
{
    // =========================================================
    // Async Input Patch
    // Hold Bounce Protection
    // =========================================================

    [HarmonyPatch]
    internal static class AsyncInputPatch
    {
        /// <summary>
        /// Makes sure the binding-failure error is logged once, not on every frame that falls back
        /// to vanilla UpdateInput.
        /// </summary>
        private static bool _fallbackWarningLogged;
        /// <summary>
        /// Set after keys and sync state were cleared while unfocused, so later unfocused frames
        /// clear again only if held keys or queued events have reappeared; reset on the first
        /// focused frame.
        /// </summary>
        private static bool _clearedWhileUnfocused;

        /// <summary>
        /// Refs to scrController's private frame counters; either one can be null if the field
        /// cannot be bound, and UpdateAsyncDefunctWarning then skips the writes that need it.
        /// </summary>
        private static readonly AccessTools.FieldRef<scrController, int>? FrameOnAsyncInputDetectedRef =
            TryCreateFieldRef<scrController, int>("frameOnAsyncInputDetected");
        private static readonly AccessTools.FieldRef<scrController, int>? FrameOnLastInputRef =
            TryCreateFieldRef<scrController, int>("frameOnLastInput");

        /// <summary>
        /// Bound once when the type initializes. Null makes UpdateInputPrefix run vanilla
        /// UpdateInput and makes FlushExpiredPendingReleasesUpTo a no-op.
        /// </summary>
        private static readonly Action<scrController, long>? ProcessKeyInputsDelegate =
            TryCreateProcessKeyInputsDelegate();

        /// <summary>
        /// Looks the method up by its exact (long) signature; a missing method or a failed delegate
        /// creation yields null instead of an exception from the static initializer.
        /// </summary>
        private static Action<scrController, long>? TryCreateProcessKeyInputsDelegate()
        {
            try
            {
                var method = AccessTools.Method(
                    typeof(scrController),
                    "ProcessKeyInputs",
                    new[] { typeof(long) });

                return method == null
                    ? null
                    : (Action<scrController, long>)Delegate.CreateDelegate(
                        typeof(Action<scrController, long>),
                        method);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing field yields null rather than a type initialization failure, which would
        /// disable every patch in this class.
        /// </summary>
        private static AccessTools.FieldRef<TInstance, TField>? TryCreateFieldRef<TInstance, TField>(string fieldName)
            where TInstance : class
        {
            try
            {
                return AccessTools.FieldRefAccess<TInstance, TField>(fieldName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reproduces the async hook's effect on the masks for one step. A press updates the held
        /// and down masks only when the key is not already held, so a repeated press for a held key
        /// creates no second key-down; a release always drops the key from the held masks and adds
        /// it to both up masks.
        /// </summary>
        private static void ApplyEventsToAsyncMasks(List<SkyHookEvent> events)
        {
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                var key = new AsyncKeyCode(e.Key, e.Label);
                if (e.Type == SkyHook.EventType.KeyPressed)
                {
                    if (!AsyncInputManager.keyMask.Contains(key))
                    {
                        AsyncInputManager.keyMask.Add(key);
                        AsyncInputManager.keyDownMask.Add(key);
                        AsyncInputManager.frameDependentKeyMask.Add(key);
                        AsyncInputManager.frameDependentKeyDownMask.Add(key);
                    }
                }
                else if (e.Type == SkyHook.EventType.KeyReleased)
                {
                    InputDebounceManager.RemoveFromAsyncMask(AsyncInputManager.keyMask, key);
                    AsyncInputManager.keyUpMask.Add(key);
                    InputDebounceManager.RemoveFromAsyncMask(AsyncInputManager.frameDependentKeyMask, key);
                    AsyncInputManager.frameDependentKeyUpMask.Add(key);
                }
            }
        }

        /// <summary>
        /// Replays deferred hold releases whose tick is at or before upToTick, earliest first, each
        /// in its own ProcessKeyInputs call at its own tick, so the game sees the release at that
        /// time and not at a later step. Returns true only if some call reduced the pending count.
        /// Does nothing when the delegate is unbound, the game is paused or the state is not
        /// PlayerControl.
        /// </summary>
        private static bool FlushExpiredPendingReleasesUpTo(
            scrController controller,
            long upToTick,
            int expectedClearGen)
        {
            if (
                ProcessKeyInputsDelegate == null
                || controller.paused
                || controller.state != States.PlayerControl
            )
            {
                return false;
            }

            bool flushed = false;
            // At most 8 replays per call, which bounds the work done in one frame.
            for (int i = 0; i < 8; i++)
            {
                // Checked before every replay because the previous ProcessKeyInputs call may have
                // paused the game or changed its state, and a changed AsyncClearGeneration means
                // async state was reset after the caller read it.
                if (
                    InputDebounceManager.AsyncClearGeneration != expectedClearGen
                    || controller.paused
                    || controller.state != States.PlayerControl
                )
                {
                    break;
                }

                if (!InputDebounceManager.TryGetEarliestExpiredPendingReleaseTick(
                        upToTick,
                        out long releaseTick))
                {
                    break;
                }

                // Progress is measured by the pending count. If a replay does not shrink it, the
                // same release would be found again, so the loop stops. Example: 2 then 1
                // continues; 2 then 2 breaks.
                int previousCount = InputDebounceManager.PendingEarlyHoldReleaseCount;

                // Only the edge masks are cleared so this call sees no leftover presses or
                // releases; keyMask keeps the keys that are still held.
                AsyncInputManager.keyDownMask.Clear();
                AsyncInputManager.keyUpMask.Clear();

                ProcessKeyInputsDelegate(controller, releaseTick);
                InputDebounceManager.RestoreReconnectedAsyncHoldKeys();

                if (
                    InputDebounceManager.PendingEarlyHoldReleaseCount >= previousCount
                )
                {
                    break;
                }

                flushed = true;
            }

            return flushed;
        }

        /// <summary>
        /// Keeps scrController's async-health counters working now that UpdateInput is replaced. An
        /// async press stamps the detection frame. A main key down reported by keyboardInput stamps
        /// the last-input frame. If input was stamped more than 5 frames ago with no async press
        /// since, and the last async detection is more than 10 frames old outside PlayerControl, a
        /// warning is logged. Example: last input 100, now 106, async detected 90, giving 6 &gt; 5
        /// and 16 &gt; 10, so it warns.
        /// </summary>
        private static void UpdateAsyncDefunctWarning(
            scrController controller,
            bool anyPressSeen)
        {
            if (anyPressSeen && FrameOnAsyncInputDetectedRef != null)
            {
                FrameOnAsyncInputDetectedRef(controller) = Time.frameCount;
            }

            if (FrameOnLastInputRef == null)
            {
                return;
            }

            if (
                RDInput.keyboardInput != null
                && RDInput.keyboardInput.MainIgnoreActive(ButtonState.Down) > 0
            )
            {
                FrameOnLastInputRef(controller) = Time.frameCount;
            }

            if (!anyPressSeen)
            {
                int frameOnLastInput = FrameOnLastInputRef(controller);
                if (frameOnLastInput > 0 && Time.frameCount - frameOnLastInput > 5)
                {
                    // Clearing the stamp means one stale input episode produces at most one
                    // warning.
                    FrameOnLastInputRef(controller) = 0;

                    int frameOnAsyncInputDetected = FrameOnAsyncInputDetectedRef != null
                        ? FrameOnAsyncInputDetectedRef(controller)
                        : 0;

                    if (
                        Time.frameCount - frameOnAsyncInputDetected > 10
                        && controller.state != States.PlayerControl
                    )
                    {
                        Debug.LogWarning(
                            "Async Input >> WARNING: Async input is not working properly!");
                        RDInputType_AsyncKeyboard.IncrementDefunctWarn();
                    }
                }
            }
            else
            {
                // An async press clears the last-input stamp, so only input that async never saw
                // can age into a warning.
                FrameOnLastInputRef(controller) = 0;
            }
        }

        // ---- scrController.UpdateInput 완전 대체 ----

        [HarmonyPatch(typeof(scrController), nameof(scrController.UpdateInput))]
        [HarmonyPrefix]
        private static bool UpdateInputPrefix(scrController __instance)
        {
            // Without the bound delegate, steps cannot be fed at their ticks, so the original
            // UpdateInput runs instead.
            if (ProcessKeyInputsDelegate == null)
            {
                if (!_fallbackWarningLogged)
                {
                    _fallbackWarningLogged = true;
                    MelonLoader.Melon<AntiChatterMod>.Logger.Error(
                        "Failed to bind scrController.ProcessKeyInputs(long); " +
                        "falling back to vanilla UpdateInput.");
                }
                return true;
            }

            // With no async keyboard active, the original is still skipped and no input is
            // processed this frame.
            if (!InputDebounceManager.IsAnyAsyncKeyboardActive())
            {
                return false;
            }

            // Pausing or leaving player control drops hold-bounce protection state, but the frame
            // is still processed below.
            if (
                __instance.paused
                || __instance.state != States.PlayerControl
            )
            {
                InputDebounceManager.OnHoldBounceProtectionDisabled();
            }

            // All four edge masks are cleared once per frame. Later code clears only keyDownMask
            // and keyUpMask before each ProcessKeyInputs call, so the frame-dependent masks
            // collect every event applied during the whole frame.
            AsyncInputManager.keyDownMask.Clear();
            AsyncInputManager.keyUpMask.Clear();
            AsyncInputManager.frameDependentKeyDownMask.Clear();
            AsyncInputManager.frameDependentKeyUpMask.Clear();

            // While unfocused, held keys and queued events are dropped, then the game is still
            // ticked once with tick 0 and no input.
            if (!Application.isFocused)
            {
                if (
                    !_clearedWhileUnfocused
                    || AsyncInputManager.keyMask.Count > 0
                    || (
                        AsyncInputManager.keyQueue != null
                        && !AsyncInputManager.keyQueue.IsEmpty
                    )
                )
                {
                    AsyncInputManager.ClearKeys();
                    InputDebounceManager.ClearSyncState();
                    _clearedWhileUnfocused = true;
                }

                UpdateAsyncDefunctWarning(__instance, false);
                ProcessKeyInputsDelegate(__instance, 0L);
                InputDebounceManager.CurrentAsyncSimulationTick = 0L;
                return false;
            }

            _clearedWhileUnfocused = false;

            bool anyPressSeen = false;
            bool processedPhysicalSimulationStep = false;
            // Snapshot of the clear generation. If it changes during this frame, for example
            // through ClearKeys, no further steps or flushes are processed.
            int expectedClearGen = InputDebounceManager.AsyncClearGeneration;

            if (
                InputDebounceManager.ExtractSortedSimulationSteps(
                    out List<List<SkyHookEvent>>? steps)
                && steps != null
                && steps.Count > 0
            )
            {
                for (int stepIndex = 0; stepIndex < steps.Count; stepIndex++)
                {
                    // The loop stops when state was cleared, async input turned off, or no async
                    // keyboard remains active.
                    if (
                        InputDebounceManager.AsyncClearGeneration != expectedClearGen
                        || !AsyncInputManager.isActive
                        || !InputDebounceManager.IsAnyAsyncKeyboardActive()
                    )
                    {
                        break;
                    }

                    var step = steps[stepIndex];
                    // A step's tick is taken from its first event.
                    long stepTick = step[0].GetTimeInTicks();

                    // Releases already due by this step's tick are replayed first, so a deferred
                    // release reaches the game before later presses.
                    if (FlushExpiredPendingReleasesUpTo(
                            __instance,
                            stepTick,
                            expectedClearGen))
                    {
                        processedPhysicalSimulationStep = true;
                    }

                    // Rechecked because the flush ran game code that can change these conditions.
                    if (
                        InputDebounceManager.AsyncClearGeneration != expectedClearGen
                        || !AsyncInputManager.isActive
                        || !InputDebounceManager.IsAnyAsyncKeyboardActive()
                    )
                    {
                        break;
                    }

                    // A press reported by the filter counts toward anyPressSeen even when
                    // filteredStep ends up empty.
                    InputDebounceManager.FilterAsyncSimulationStep(
                        step,
                        out List<SkyHookEvent> filteredStep,
                        out bool stepHadAnyPress);

                    if (stepHadAnyPress)
                    {
                        anyPressSeen = true;
                    }

                    // A fully filtered step makes no ProcessKeyInputs call, so the game gets no
                    // input at that tick.
                    if (filteredStep.Count > 0)
                    {
                        AsyncInputManager.keyDownMask.Clear();
                        AsyncInputManager.keyUpMask.Clear();

                        ApplyEventsToAsyncMasks(filteredStep);
                        ProcessKeyInputsDelegate(__instance, stepTick);
                        processedPhysicalSimulationStep = true;
                    }

                    InputDebounceManager.RestoreReconnectedAsyncHoldKeys();
                }
            }

            UpdateAsyncDefunctWarning(__instance, anyPressSeen);

            // After all steps, releases due by the current frame tick are replayed. Because of
            // short-circuit evaluation, this happens only while state is still valid.
            if (
                InputDebounceManager.AsyncClearGeneration == expectedClearGen
                && AsyncInputManager.isActive
                && InputDebounceManager.IsAnyAsyncKeyboardActive()
                && FlushExpiredPendingReleasesUpTo(
                    __instance,
                    AsyncInputManager.currFrameTick,
                    expectedClearGen))
            {
                processedPhysicalSimulationStep = true;
            }

            // If no step or flush reached the game, one call with tick 0 keeps the game's
            // per-frame input processing running.
            if (!processedPhysicalSimulationStep)
            {
                AsyncInputManager.keyDownMask.Clear();
                AsyncInputManager.keyUpMask.Clear();
                ProcessKeyInputsDelegate(__instance, 0L);
                InputDebounceManager.RestoreReconnectedAsyncHoldKeys();
            }

            // Reset at every processed exit, as in the unfocused path.
            InputDebounceManager.CurrentAsyncSimulationTick = 0L;
            return false;
        }

        // ---- scrPlayer.Simulated_PlayerControl_Update ----

        [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.Simulated_PlayerControl_Update))]
        [HarmonyPrefix]
        private static void SimulatedPlayerControlUpdatePrefix(long? targetTick)
        {
            // Records the tick being simulated for InputDebounceManager. It uses the explicit
            // target tick when given, otherwise the current frame tick under async input,
            // otherwise 0.
            InputDebounceManager.CurrentAsyncSimulationTick = targetTick
                ?? (AsyncInputManager.isActive
                    ? AsyncInputManager.currFrameTick
                    : 0L);
        }

        // ---- AsyncInputManager.ClearKeys ----

        [HarmonyPatch(typeof(AsyncInputManager), nameof(AsyncInputManager.ClearKeys))]
        [HarmonyPostfix]
        private static void ClearKeysPostfix()
        {
            // Every ClearKeys call, including those made in this class, also clears the
            // debouncer's async state.
            InputDebounceManager.ClearAsyncState();
        }

        [HarmonyPatch(typeof(AsyncInputManager), nameof(AsyncInputManager.ToggleHook))]
        [HarmonyPostfix]
        private static void ToggleHookPostfix()
        {
            // Switching the hook drops the held masks, the frame-dependent masks, and both async
            // and sync debounce state, so nothing carries over between input modes.
            AsyncInputManager.ClearKeys();
            AsyncInputManager.frameDependentKeyMask.Clear();
            AsyncInputManager.frameDependentKeyDownMask.Clear();
            AsyncInputManager.frameDependentKeyUpMask.Clear();
            InputDebounceManager.ClearSyncState();
        }

        [HarmonyPatch(typeof(scrController), nameof(scrController.TogglePauseGame))]
        [HarmonyPostfix]
        private static void TogglePauseGamePostfix(scrController __instance)
        {
            // Runs only when the toggle left the game paused, not on resume.
            if (
                __instance != null
                && __instance.paused
            )
            {
                InputDebounceManager.OnHoldBounceProtectionDisabled();
                InputDebounceManager.ClearSyncState();
            }
        }

        // ---- scrPlayer.ValidInputWasReleased ----

        [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.ValidInputWasReleased))]
        [HarmonyPrefix]
        private static void ValidInputWasReleasedPrefix(
            scrPlayer __instance,
            out (List<AnyKeyCode> keys, bool inProtectedBody)? __state)
        {
            // Null tells the postfix there is nothing to check.
            __state = null;
            // Stale-release cleanup runs even when the feature is disabled.
            InputDebounceManager.CleanupStaleEarlyReleases(__instance);

            if (
                !AntiChatterConfig.Enabled
                || !AntiChatterConfig.HoldBounceProtection
            )
            {
                return;
            }

            if (AsyncInputManager.isActive)
            {
                InputDebounceManager.RestoreReconnectedAsyncHoldKeys();
            }

            // Nothing to protect when no keys are held.
            if (__instance.holdKeys == null || __instance.holdKeys.Count == 0)
            {
                return;
            }

            // A snapshot is taken only when the player is in a protected hold body or has a
            // deferred release; otherwise the original result stands untouched.
            bool inProtectedBody = InputDebounceManager.IsPlayerInProtectedHoldBody(__instance);
            bool hasPendingRelease = InputDebounceManager.HasPendingEarlyHoldRelease(__instance);
            if (!inProtectedBody && !hasPendingRelease)
            {
                return;
            }

            // Copied because the postfix compares it with holdKeys after the original ran, to find
            // which keys it dropped.
            __state = (new List<AnyKeyCode>(__instance.holdKeys), inProtectedBody);
        }

        [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.ValidInputWasReleased))]
        [HarmonyPostfix]
        private static void ValidInputWasReleasedPostfix(
            scrPlayer __instance,
            (List<AnyKeyCode> keys, bool inProtectedBody)? __state,
            ref bool __result)
        {
            // Only a reported release (true) is examined.
            if (
                __state == null
                || __instance.holdKeys == null
                || !__result
            )
            {
                return;
            }

            var (holdKeysBefore, inProtectedBody) = __state.Value;
            if (holdKeysBefore.Count == 0)
            {
                return;
            }

            // One timestamp is shared by every key checked in this call.
            long currentTick = InputDebounceManager.GetStopwatchTicks();
            bool anyHoldKeyReleased = false;
            bool handledAnyRelease = false;
            bool anyReleaseUnhandled = false;

            for (int i = 0; i < holdKeysBefore.Count; i++)
            {
                AnyKeyCode heldKey = holdKeysBefore[i];
                // Keys with a null value, or keys still in holdKeys, were not released.
                if (heldKey.value == null || __instance.holdKeys.Contains(heldKey))
                {
                    continue;
                }

                anyHoldKeyReleased = true;

                // A release the debouncer claims is undone by putting the key back, so the hold
                // continues.
                if (
                    InputDebounceManager.HandleHoldKeyReleaseCheck(
                        __instance,
                        heldKey,
                        inProtectedBody,
                        currentTick
                    )
                )
                {
                    __instance.holdKeys.Add(heldKey);
                    handledAnyRelease = true;
                }
                else
                {
                    anyReleaseUnhandled = true;
                }
            }

            // The release is hidden only if every dropped key was claimed. Example: A and B
            // dropped, A claimed, B not: the result stays true, though A is back in holdKeys.
            if (anyHoldKeyReleased && handledAnyRelease && !anyReleaseUnhandled)
            {
                __result = false;
            }
        }

        // ---- scrPlayer.UpdateHoldBehavior ----

        [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.UpdateHoldBehavior))]
        [HarmonyPrefix]
        private static void UpdateHoldBehaviorPrefix(
            scrPlayer __instance,
            out (scrFloor floor, float originalCompletion)? __state)
        {
            // Temporarily lowers currFloor.holdCompletion to the completion recorded at an earlier
            // release, so the original method judges the hold as of that moment; the original
            // value goes in __state for the postfix.
            __state = null;

            if (
                __instance == null
                || __instance.currFloor == null
            )
            {
                return;
            }

            // A confirmed early release takes priority and ends the prefix, whether or not it
            // lowered completion.
            if (
                InputDebounceManager.TryConsumeConfirmedEarlyRelease(
                    __instance,
                    out float earlyCompletion)
            )
            {
                var floor = __instance.currFloor;
                // Completion is only ever lowered. Example: current 0.8, early 0.6: it is set to
                // 0.6 and 0.8 is stored.
                if (floor.holdCompletion > earlyCompletion)
                {
                    __state = (floor, floor.holdCompletion);
                    floor.holdCompletion = earlyCompletion;
                }

                return;
            }

            // Outside gameworld with non-strict holds on a hold floor with key times, deferred
            // releases for this floor are consumed and applied in the same way.
            if (
                ADOBase.controller != null
                && AntiChatterConfig.Enabled
                && AntiChatterConfig.HoldBounceProtection
                && !ADOBase.controller.gameworld
                && !ADOBase.controller.strictHolds
                && __instance.currFloor.holdLength > -1
                && __instance.keyTimes != null
                && __instance.keyTimes.Count > 0
                && InputDebounceManager.TryConsumePendingEarlyReleasesForFloor(
                    __instance,
                    true,
                    out float storedCompletion
                )
            )
            {
                var floor = __instance.currFloor;
                if (floor.holdCompletion > storedCompletion)
                {
                    __state = (floor, floor.holdCompletion);
                    floor.holdCompletion = storedCompletion;
                }
            }
        }

        [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.UpdateHoldBehavior))]
        [HarmonyPostfix]
        private static void UpdateHoldBehaviorPostfix(
            scrPlayer __instance,
            (scrFloor floor, float originalCompletion)? __state)
        {
            // Restored only for a living player when completion lies strictly between 0 and the
            // saved value; a value the original reset to 0 or raised is kept.
            if (
                __state.HasValue
                && __instance != null
                && __instance.alive
                && __state.Value.floor != null
                && __state.Value.floor.holdCompletion > 0f
                && __state.Value.floor.holdCompletion < __state.Value.originalCompletion
            )
            {
                __state.Value.floor.holdCompletion = __state.Value.originalCompletion;
            }

            // The death check needs a gameworld, non-stationary, non-benchmark hold floor with key
            // times and a deferred release.
            if (
                !AntiChatterConfig.Enabled
                || !AntiChatterConfig.HoldBounceProtection
                || __instance == null
                || !__instance.alive
                || __instance.currFloor == null
                || __instance.currFloor.holdLength <= -1
                || __instance.keyTimes == null
                || __instance.keyTimes.Count == 0
                || GCS.d_stationary
                || ADOBase.controller == null
                || !ADOBase.controller.gameworld
                || ADOBase.controller.benchmarkMode
                || !InputDebounceManager.HasPendingEarlyHoldRelease(__instance)
            )
            {
                return;
            }

            scrFloor floorToCheck = __instance.currFloor;

            // The last floor is skipped.
            if (
                ADOBase.lm != null
                && ADOBase.lm.listFloors != null
                && floorToCheck.seqID >= ADOBase.lm.listFloors.Count - 1
            )
            {
                return;
            }

            bool isGoingToAuto = floorToCheck.nextfloor != null
                                 && floorToCheck.nextfloor.auto;

            // Auto players, and non-freeroam floors leading into an auto floor, are never judged.
            if (
                __instance.auto
                || (isGoingToAuto && !floorToCheck.freeroam)
            )
            {
                return;
            }

            // Walks past consecutive midSpin floors; if the first floor after them (or the last in
            // the chain) is a hold, midSpinLookahead is true.
            bool midSpinLookahead = false;
            if (floorToCheck.nextfloor != null)
            {
                var lookaheadFloor = floorToCheck.nextfloor;
                while (
                    lookaheadFloor.midSpin
                    && lookaheadFloor.nextfloor != null
                )
                {
                    lookaheadFloor = lookaheadFloor.nextfloor;
                }

                midSpinLookahead = lookaheadFloor.holdLength > -1;
            }

            // No margin from InputDebounceManager means no check.
            if (
                !InputDebounceManager.TryGetGameworldHoldMargin(
                    __instance,
                    out double minSuccess)
            )
            {
                return;
            }

            // The check continues when holds are not strict, a hold lies ahead past mid-spins, or
            // completion is already below minSuccess. Example: strict, no lookahead, completion
            // 0.9, minSuccess 0.85: returns.
            if (
                !(!ADOBase.controller.strictHolds
                  || midSpinLookahead
                  || floorToCheck.holdCompletion < minSuccess)
            )
            {
                return;
            }

            // The deferred releases are consumed before the later conditions are tested, so they
            // are used up even when those conditions then block the death.
            if (
                InputDebounceManager.TryConsumePendingEarlyReleasesForFloor(
                    __instance,
                    true,
                    out float bestCompletion
                )
                && !isGoingToAuto
                && !floorToCheck.auto
                && GCS.checkpointNum != floorToCheck.seqID
                && ADOBase.controller.requireHolding
                && bestCompletion < minSuccess
            )
            {
                __instance.Die(
                    calledFromUpdate: false,
                    fellOff: false,
                    "",
                    calledFromHeadless: false
                );

                // Die may leave the player alive. Only an actual death lowers completion to the
                // release value and clears keyTimes.
                if (!__instance.alive)
                {
                    if (floorToCheck.holdCompletion > bestCompletion)
                    {
                        floorToCheck.holdCompletion = bestCompletion;
                    }

                    __instance.keyTimes.Clear();
                }
            }
        }
    }
}
