/*
 * Makes two network changes for Steam sends. While DisableNagle is on, every send type chosen for
 * Steam gets the no-bundling flag. A configurable fake send lag is pushed into Steam networking
 * when the local player object connects, after the prediction classes reset, and again whenever
 * the setting changes.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks.Data;
using Unity.Netcode;

namespace ItemLagFix.V1
{
    // ------------------------------------------------------------------ Nagle
    static class NetTweaks
    {
        internal static void ApplyNagle()
        {
            // FacepunchTransport.NetworkDeliveryToSendType() picks the Steam send flags for every send.  Forcing NoNagle
            // stops Steam from holding outgoing data back in the hope of bundling it with other messages.
            var transport = AccessTools.TypeByName("Netcode.Transports.Facepunch.FacepunchTransport");
            var m = transport == null ? null : AccessTools.Method(transport, "NetworkDeliveryToSendType");

            Plugin.Patch(m, "disable Nagle", null,
                Plugin.HM(typeof(NetTweaks), nameof(SendTypePostfix)));
        }

        /// <summary>
        /// Runs after every send-type choice and reads the setting each time, so switching
        /// DisableNagle off takes effect without unpatching.
        /// </summary>
        static void SendTypePostfix(ref SendType __result)
        {
            if (Plugin.DisableNagle.Value)
                __result |= SendType.NoNagle;
        }

        // ------------------------------------------------------------ latency
        internal static void ApplyLatencyHooks()
        {
            Plugin.Patch(AccessTools.Method(typeof(PlayerControllerB), "ConnectClientToPlayerObject"),
                "session start hook", null,
                Plugin.HM(typeof(NetTweaks), nameof(OnLocalPlayerSpawned)));

            // Lets the value change while the game runs; the handler ignores the event arguments
            // and rereads the setting.
            Plugin.SimulatedLatencyMs.SettingChanged += (_, __) => ApplyLatency();
        }

        static void OnLocalPlayerSpawned()
        {
            DropPrediction.Reset();
            FurniturePrediction.Reset();
            GrabPrediction.Reset();
            ApplyLatency();
        }

        /// <summary>
        /// Last value handed to Steam; -1 matches no allowed setting, so the first call always
        /// applies, even for 0.
        /// </summary>
        static int applied = -1;

        /// <summary>Testing aid: Steam adds this many milliseconds to everything we send.  Set ItemLagFix.Debug.SimulatedLatencyMs.</summary>
        internal static void ApplyLatency()
        {
            try
            {
                int ms = Plugin.SimulatedLatencyMs.Value;
                // When Steam isn't ready, applied is left unchanged, so the next spawn or setting
                // change tries again.
                if (ms == applied || !Steamworks.SteamClient.IsValid) return;
                Steamworks.SteamNetworkingUtils.FakeSendPacketLag = ms;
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
