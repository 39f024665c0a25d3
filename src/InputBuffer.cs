/*
 * Holds back use, use-release, drop and interact presses that the local owner makes while
 * GrabPrediction reports a pick-up in flight, and plays them back once the pick-up completes.
 * Harmony prefixes on the four PlayerControllerB input callbacks record each press with its time
 * into one shared list, capped at eight, and skip the game's handling. Replay copies and empties
 * that list, then calls reverse-patched copies of the unpatched callbacks with a default context.
 * Clear drops the list instead. While a replay runs, the replaying flag makes ShouldBuffer false,
 * so any patched callback reached during the replay runs normally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ItemLagFix
{
    /// <summary>
    /// Remembers use, drop and interact presses made during a pick-up and replays them when it
    /// completes, instead of letting them be lost.
    ///
    /// Presses are recorded as the action they stood for (use / release, drop, interact) rather
    /// than as the input context they arrived in.
    /// </summary>
    internal static class InputBuffer
    {
        /// <summary>
        /// Use and UseRelease are kept apart so that a release can be paired with the use it ends
        /// during replay.
        /// </summary>
        private enum Kind { Use, UseRelease, Drop, Interact }

        private struct Press
        {
            public Kind Kind;
            /// <summary>
            /// Time.time at the press, compared with BufferWindow when the press is replayed.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Only presses that pass ShouldBuffer's IsOwner check are added, so the list holds the
        /// local player's presses.
        /// </summary>
        private static readonly List<Press> presses = new List<Press>();
        private static bool replaying;

        internal static void Apply()
        {
            var pcType = typeof(PlayerControllerB);
            var self = typeof(InputBuffer);

            // The single & evaluates both checks even when the first fails; a false result leaves
            // every hook in this class uninstalled.
            if (!Compat.Require("Input buffering", () =>
                    Compat.Has(pcType, "ActivateItem_performed", "ActivateItem_canceled", "Discard_performed", "Interact_performed") &
                    Compat.AuditCode(typeof(InputBuffer))))
                return;

            // ForcePerformed is the transpiler for the use, drop and interact copies, so their
            // performed checks pass with the default context Replay supplies; the use-release copy
            // is taken unchanged.
            var forcePerformed = new HarmonyMethod(AccessTools.Method(self, nameof(ForcePerformed)));
            Harmony.ReversePatch(AccessTools.Method(pcType, "ActivateItem_performed"), new HarmonyMethod(AccessTools.Method(self, nameof(VanillaUse))), forcePerformed.method);
            Harmony.ReversePatch(AccessTools.Method(pcType, "ActivateItem_canceled"), new HarmonyMethod(AccessTools.Method(self, nameof(VanillaUseRelease))));
            Harmony.ReversePatch(AccessTools.Method(pcType, "Discard_performed"), new HarmonyMethod(AccessTools.Method(self, nameof(VanillaDrop))), forcePerformed.method);
            Harmony.ReversePatch(AccessTools.Method(pcType, "Interact_performed"), new HarmonyMethod(AccessTools.Method(self, nameof(VanillaInteract))), forcePerformed.method);

            // These prefixes go on the live game methods; the copies made above are separate
            // methods and do not run them.
            Plugin.Patch(AccessTools.Method(pcType, "ActivateItem_performed"), "buffer use", Plugin.HM(self, nameof(UsePrefix)), log: false);
            Plugin.Patch(AccessTools.Method(pcType, "ActivateItem_canceled"), "buffer use release", Plugin.HM(self, nameof(UseReleasePrefix)), log: false);
            Plugin.Patch(AccessTools.Method(pcType, "Discard_performed"), "buffer drop", Plugin.HM(self, nameof(DropPrefix)), log: false);
            Plugin.Patch(AccessTools.Method(pcType, "Interact_performed"), "buffer interact", Plugin.HM(self, nameof(InteractPrefix)), log: false);
        }

        // Bodies are supplied by Harmony.ReversePatch; NoInlining keeps the stubs from being
        // inlined into their callers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaUse(PlayerControllerB instance, InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaUseRelease(PlayerControllerB instance, InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaDrop(PlayerControllerB instance, InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaInteract(PlayerControllerB instance, InputAction.CallbackContext context) { }

        /// <summary>
        /// Replaces each read of context.performed in the copied callbacks with true, so a replay
        /// through a default context still runs as a performed press.
        /// </summary>
        private static IEnumerable<CodeInstruction> ForcePerformed(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                // An instance getter on a struct is called with the context's address already on
                // the stack, so the pop removes that address and ldc.i4.1 pushes true where the
                // result would have been, leaving stack depth unchanged.
                if ((inst.opcode == OpCodes.Call || inst.opcode == OpCodes.Callvirt) &&
                    inst.operand is MethodInfo target && target.Name == "get_performed" &&
                    target.DeclaringType == typeof(InputAction.CallbackContext))
                {
                    // the pop takes over the getter's labels and blocks, so jumps to the call
                    // still land on it
                    var pop = new CodeInstruction(OpCodes.Pop) { labels = inst.labels, blocks = inst.blocks };
                    yield return pop;
                    yield return new CodeInstruction(OpCodes.Ldc_I4_1);
                    continue;
                }
                yield return inst;
            }
        }

        private static bool ShouldBuffer(PlayerControllerB p)
        {
            // The replaying test comes first, so nothing reached during Replay is recorded again.
            if (replaying || !Plugin.BufferInputs.Value || !p.IsOwner) return false;
            // only while a pick-up is actually in flight; every other press behaves as vanilla
            return GrabPrediction.LockingStateFor(p) != null;
        }

        private static void Record(Kind k)
        {
            presses.Add(new Press { Kind = k, Time = Time.time });
            // The oldest press is dropped once there are more than eight, so a ninth press pushes
            // out the first.
            if (presses.Count > 8) presses.RemoveAt(0);
            Plugin.Debug($"Buffered {k} during pick-up");
        }

        // Each prefix returns false to skip the vanilla callback while the press is buffered.
        private static bool UsePrefix(PlayerControllerB __instance, InputAction.CallbackContext __0)
        {
            if (!ShouldBuffer(__instance)) return true;
            // Presses that are not performed are not recorded, but they are still swallowed, so no
            // phase of the press reaches the game during a pick-up.
            if (__0.performed) Record(Kind.Use);
            return false;
        }

        private static bool UseReleasePrefix(PlayerControllerB __instance)
        {
            if (!ShouldBuffer(__instance)) return true;
            // always recorded; it is replayed only after a replayed use
            Record(Kind.UseRelease);
            return false;
        }

        private static bool DropPrefix(PlayerControllerB __instance, InputAction.CallbackContext __0)
        {
            if (!ShouldBuffer(__instance)) return true;
            if (__0.performed) Record(Kind.Drop);
            return false;
        }

        private static bool InteractPrefix(PlayerControllerB __instance, InputAction.CallbackContext __0)
        {
            // A dead player's interact always goes through to the game.
            if (!ShouldBuffer(__instance) || __instance.isPlayerDead) return true;
            if (__0.performed) Record(Kind.Interact);
            return false;
        }

        /// <summary>Cancelled pick-up: buffered input is discarded rather than applied later.</summary>
        internal static void Clear(PlayerControllerB p) { presses.Clear(); }

        /// <summary>Pick-up complete: replay buffered presses through the vanilla handlers.</summary>
        internal static void Replay(PlayerControllerB p)
        {
            if (presses.Count == 0) return;
            // The list is copied and emptied before the checks below, so it is empty afterwards
            // even when replay is abandoned.
            var pending = new List<Press>(presses);
            presses.Clear();
            if (p == null || p.isPlayerDead || !Plugin.BufferInputs.Value) return;

            float window = Plugin.BufferWindow.Value;
            bool held = false;
            // only the last interact press is acted on, so one buffered pick-up can't turn into
            // several interactions back to back
            int lastInteract = -1;
            // For the sequence Interact, Use, Interact, lastInteract is 2, so only the second
            // interact can be replayed.
            for (int i = 0; i < pending.Count; i++) if (pending[i].Kind == Kind.Interact) lastInteract = i;

            replaying = true;
            try
            {
                for (int i = 0; i < pending.Count; i++)
                {
                    var press = pending[i];
                    // With a window of 0.3 and a press at 10.0, a replay at 10.25 is live, but one
                    // at 10.4 is skipped.
                    bool live = Time.time - press.Time <= window;
                    switch (press.Kind)
                    {
                        case Kind.Use:
                            if (!live) break;
                            Plugin.Debug("Replaying buffered use");
                            VanillaUse(p, default);
                            held = true;
                            break;
                        case Kind.UseRelease:
                            // A release is replayed whatever its age, but only after a replayed
                            // use, so a replayed use is not left held; the pair stale Use then
                            // UseRelease replays neither.
                            if (!held) break;
                            Plugin.Debug("Replaying buffered use release");
                            VanillaUseRelease(p, default);
                            held = false;
                            break;
                        case Kind.Drop:
                            if (!live) break;
                            Plugin.Debug("Replaying buffered drop");
                            VanillaDrop(p, default);
                            break;
                        case Kind.Interact:
                            if (live && i == lastInteract)
                            {
                                Plugin.Debug("Replaying buffered interact");
                                VanillaInteract(p, default);
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining presses and is only logged.
                Plugin.Log.LogError($"Replaying buffered input failed: {e}");
            }
            finally
            {
                // Reset in finally so that later presses are buffered normally even after a failed
                // replay.
                replaying = false;
            }
        }
    }
}
