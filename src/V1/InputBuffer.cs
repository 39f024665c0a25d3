/*
 * Holds back the local player's use, use-release, drop and interact presses while GrabPrediction
 * has the action lock, and replays them when ReleaseLock asks. Prefixes on the four
 * PlayerControllerB input handlers record a Press and suppress vanilla whenever ShouldBuffer is
 * true. For replay, Apply reverse-patches each vanilla body into a trampoline, and a transpiler
 * forces context.performed to true so that a default context still acts. The replaying flag stops
 * the prefixes from buffering again during replay. Apply must run before any trampoline is called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ItemLagFix.V1
{
    /// <summary>
    /// While a prediction holds the action lock, vanilla discards these actions silently, so
    /// tap-to-fire and tap-to-drop die during a pick-up. Buffer them and replay in order when
    /// the lock releases. Presses older than Plugin.BufferWindow are dropped on replay, and a
    /// release is only replayed after a replayed use.
    /// </summary>
    internal static class InputBuffer
    {
        private enum Kind { Use, UseRelease, Drop, Interact }

        private struct Press { public Kind Kind; public float Time; }

        /// <summary>
        /// One buffer capped at 8 presses, with the oldest dropped first: ten quick clicks keep the
        /// last eight.
        /// </summary>
        private static readonly List<Press> presses = new List<Press>();
        /// <summary>
        /// True only while Replay is running buffered presses.
        /// </summary>
        private static bool replaying;

        internal static void Apply()
        {
            var pcb = typeof(PlayerControllerB);
            var mine = typeof(InputBuffer);
            // Use, drop and interact get ForcePerformed because they are replayed with a default
            // context whose performed is false. The release trampoline gets the vanilla body
            // unchanged.
            var performed = new HarmonyMethod(AccessTools.Method(mine, nameof(ForcePerformed)));
            Harmony.ReversePatch(AccessTools.Method(pcb, nameof(PlayerControllerB.ActivateItem_performed)),
                new HarmonyMethod(AccessTools.Method(mine, nameof(VanillaUse))), transpiler: performed.method);
            Harmony.ReversePatch(AccessTools.Method(pcb, nameof(PlayerControllerB.ActivateItem_canceled)),
                new HarmonyMethod(AccessTools.Method(mine, nameof(VanillaUseRelease))));
            Harmony.ReversePatch(AccessTools.Method(pcb, nameof(PlayerControllerB.Discard_performed)),
                new HarmonyMethod(AccessTools.Method(mine, nameof(VanillaDrop))), transpiler: performed.method);
            Harmony.ReversePatch(AccessTools.Method(pcb, nameof(PlayerControllerB.Interact_performed)),
                new HarmonyMethod(AccessTools.Method(mine, nameof(VanillaInteract))), transpiler: performed.method);
            Plugin.Patch(AccessTools.Method(pcb, nameof(PlayerControllerB.ActivateItem_performed)),
                "buffer use", prefix: Plugin.HM(mine, nameof(UsePrefix)));
            Plugin.Patch(AccessTools.Method(pcb, nameof(PlayerControllerB.ActivateItem_canceled)),
                "buffer use release", prefix: Plugin.HM(mine, nameof(UseReleasePrefix)));
            Plugin.Patch(AccessTools.Method(pcb, nameof(PlayerControllerB.Discard_performed)),
                "buffer drop", prefix: Plugin.HM(mine, nameof(DropPrefix)));
            Plugin.Patch(AccessTools.Method(pcb, nameof(PlayerControllerB.Interact_performed)),
                "buffer interact", prefix: Plugin.HM(mine, nameof(InteractPrefix)));
        }

        // Trampolines: the IL of the vanilla body, with `context.performed` forced to true
        // where ForcePerformed is applied.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaUse(PlayerControllerB instance, InputAction.CallbackContext context) => throw new InvalidOperationException("reverse patch");
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaUseRelease(PlayerControllerB instance, InputAction.CallbackContext context) => throw new InvalidOperationException("reverse patch");
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaDrop(PlayerControllerB instance, InputAction.CallbackContext context) => throw new InvalidOperationException("reverse patch");
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VanillaInteract(PlayerControllerB instance, InputAction.CallbackContext context) => throw new InvalidOperationException("reverse patch");

        /// <summary>
        /// Call and pop both consume the context address, and ldc.i4.1 pushes the bool that the
        /// call would have returned, so the stack stays balanced. Labels and blocks move onto the
        /// pop so that branches into the call still land.
        /// </summary>
        private static IEnumerable<CodeInstruction> ForcePerformed(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var ci in instructions)
            {
                // Only the performed getter of InputAction.CallbackContext is replaced; other
                // calls pass through unchanged.
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                    && ci.operand is MethodInfo m && m.Name == "get_performed"
                    && m.DeclaringType == typeof(InputAction.CallbackContext))
                {
                    // Drop the context address instead of calling; push true in its place.
                    yield return new CodeInstruction(OpCodes.Pop) { labels = ci.labels, blocks = ci.blocks };
                    yield return new CodeInstruction(OpCodes.Ldc_I4_1);
                }
                else yield return ci;
            }
        }

        private static bool ShouldBuffer(PlayerControllerB p)
        {
            // Never buffers during replay, with the config off, or for a player this client does
            // not own.
            if (replaying || !Plugin.BufferInputs.Value || !p.IsOwner) return false;
            return GrabPrediction.LockingStateFor(p) != null;
        }

        private static void Record(Kind k)
        {
            presses.Add(new Press { Kind = k, Time = Time.time });
            if (presses.Count > 8) presses.RemoveAt(0);
            Plugin.Debug($"Buffered {k} during pick-up");
        }

        private static bool UsePrefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            if (!ShouldBuffer(__instance)) return true;
            // Only the performed phase is recorded, but every phase is swallowed while buffering.
            if (context.performed) Record(Kind.Use);
            return false;
        }
        private static bool UseReleasePrefix(PlayerControllerB __instance)
        {
            if (!ShouldBuffer(__instance)) return true;
            // Releases are always recorded; Replay decides whether they run.
            Record(Kind.UseRelease);
            return false;
        }
        private static bool DropPrefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            if (!ShouldBuffer(__instance)) return true;
            if (context.performed) Record(Kind.Drop);
            return false;
        }
        private static bool InteractPrefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            // A dead player's interact always goes to vanilla.
            if (!ShouldBuffer(__instance) || __instance.isPlayerDead) return true;
            if (context.performed) Record(Kind.Interact);
            return false;
        }

        internal static void Clear(PlayerControllerB p) => presses.Clear();

        /// <summary> Run the buffered presses in order, skipping expired ones and releases
        /// without a replayed use. </summary>
        internal static void Replay(PlayerControllerB p)
        {
            // The buffer is copied and emptied before any check, so a dead player or disabled
            // buffering discards every press.
            if (presses.Count == 0) return;
            var buffered = new List<Press>(presses);
            presses.Clear();
            if (p == null || p.isPlayerDead || !Plugin.BufferInputs.Value) return;

            float window = Plugin.BufferWindow.Value;
            bool holding = false;
            // Index of the newest interact; older interacts are skipped below.
            int lastInteract = -1;
            for (int i = 0; i < buffered.Count; i++)
                if (buffered[i].Kind == Kind.Interact) lastInteract = i;

            replaying = true;
            // The finally resets replaying even if a vanilla body throws; otherwise buffering
            // would stay off.
            try
            {
                for (int i = 0; i < buffered.Count; i++)
                {
                    Press press = buffered[i];
                    // With a window of 0.5, a press at 10.0 replayed at 10.4 is fresh, but at 10.6
                    // it is dropped. Releases ignore freshness.
                    bool fresh = Time.time - press.Time <= window;
                    switch (press.Kind)
                    {
                        case Kind.Use:
                            if (!fresh) continue;
                            Plugin.Debug("Replaying buffered use");
                            VanillaUse(p, default);
                            holding = true;
                            break;
                        case Kind.UseRelease:
                            // A release runs only after a replayed use. Stale Use then Release
                            // skips both, while fresh Use then Release replays both.
                            if (!holding) continue;
                            Plugin.Debug("Replaying buffered use release");
                            VanillaUseRelease(p, default);
                            holding = false;
                            break;
                        case Kind.Drop:
                            if (!fresh) continue;
                            Plugin.Debug("Replaying buffered drop");
                            VanillaDrop(p, default);
                            break;
                        case Kind.Interact:
                            // Only the latest interact is replayed; earlier ones are stale.
                            if (fresh && i == lastInteract)
                            {
                                Plugin.Debug("Replaying buffered interact");
                                VanillaInteract(p, default);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Replaying buffered input failed: {ex}"); }
            finally { replaying = false; }
        }

    }
}
