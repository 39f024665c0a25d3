/*
 * Tunes the Steam transport in two ways. A postfix on the Facepunch transport's
 * delivery-to-send-type mapping adds NoNagle when DisableNagle is on. The simulated latency writes
 * the configured milliseconds into Steam's fake send lag when the local player connects to its
 * player object, which also resets the prediction helpers, and again whenever the setting changes.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Steamworks;
using Steamworks.Data;

namespace ItemLagFix
{
    /// <summary>
    /// Nagle batching: Steam may hold a small packet back to coalesce it with others. Adding
    /// NoNagle to every send type the transport picks makes those packets go out at once.
    /// </summary>
    internal static class NetTweaks
    {
        internal static void ApplyNagle()
        {
            var t = AccessTools.TypeByName("Netcode.Transports.Facepunch.FacepunchTransport");
            Plugin.Patch(t == null ? null : AccessTools.Method(t, "NetworkDeliveryToSendType"),
                "disable Nagle", null, Plugin.HM(typeof(NetTweaks), nameof(SendTypePostfix)), log: false);
        }

        private static void SendTypePostfix(ref SendType __result)
        {
            // The setting is read on every mapping call, so toggling it takes effect for later
            // sends.
            if (Plugin.DisableNagle.Value) __result |= SendType.NoNagle;
        }

        /// <summary>
        /// Simulated send latency (Debug.SimulatedLatencyMs): Steam holds every outgoing packet
        /// back by the configured milliseconds, so the symptoms this mod predicts around (dropped
        /// and picked-up items reappearing, double places) can be provoked on demand instead of
        /// at whatever latency the link happens to have.
        /// </summary>
        internal static void ApplyLatencyHooks()
        {
            Plugin.Patch(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject)),
                "session start hook",
                postfix: Plugin.HM(typeof(NetTweaks), nameof(OnLocalPlayerSpawned)), log: false);
            Plugin.SimulatedLatencyMs.SettingChanged += (_, __) => ApplyLatency();
        }

        /// <summary>
        /// Reached through the ConnectClientToPlayerObject postfix, so these resets run each time
        /// the local player connects to its player object.
        /// </summary>
        private static void OnLocalPlayerSpawned()
        {
            DropPrediction.Reset();
            FurniturePrediction.Reset();
            GrabPrediction.Reset();
            EnemySmoothing.Reset();
            ApplyLatency();
        }

        /// <summary>
        /// Steamworks is referenced only inside these small non-inlined methods, so a failure to
        /// load it surfaces at the call inside ApplyLatency's try rather than when ApplyLatency is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SteamValid() { return SteamClient.IsValid; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetFakeLag(int ms) { SteamNetworkingUtils.FakeSendPacketLag = ms; }

        /// <summary>
        /// -1 matches no setting value, so the first call writes even a value of 0.
        /// </summary>
        private static int applied = -1;

        internal static void ApplyLatency()
        {
            try
            {
                int ms = Plugin.SimulatedLatencyMs.Value;
                // When Steam is not valid, nothing is recorded, so a later call retries; an
                // unchanged value is not rewritten.
                if (ms == applied || !SteamValid()) return;
                SetFakeLag(ms);
                applied = ms;
                if (ms > 0)
                    Plugin.Log.LogWarning($"Simulating {ms} ms of extra latency on everything this game sends (Debug.SimulatedLatencyMs). Set it to 0 for normal play.");
                else
                    Plugin.Log.LogInfo("Simulated latency off.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not set simulated latency: " + e.Message); }
        }
    }
}
