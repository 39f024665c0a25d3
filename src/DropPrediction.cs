/*
 * Predicts the local player's drops, placements and held-item despawns on a remote client by
 * patching PlayerControllerB's RPC methods with Harmony. Apply first requires throwingObject, both
 * throw RPCs and a passing code audit. It then patches each action pair only when that pair's
 * methods and item-argument positions resolve. Each prediction postfix clears the owner's hold
 * state and queues a key in one AckCounter: the item's network object id for drops and placements,
 * and the player's client id for despawns. The matching client RPC prefix skips the original only
 * when it can consume that key.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ItemLagFix
{
    /// <summary>
    /// Client-side prediction for dropping, placing and despawning held items.
    /// The vanilla flow waits for the server RPC to travel to the server and
    /// come back before the item leaves the player's hands.
    ///
    /// On a remote client, for the local player only, the owner's part of the
    /// server's cleanup is applied right after the request is sent, and the
    /// key of the predicted action is queued. When the server's echo arrives
    /// for a queued key it is swallowed; anything else runs as usual.
    /// </summary>
    static class DropPrediction
    {
        internal static readonly AckCounter<ulong> ThrowAcks = new AckCounter<ulong>("throw");
        internal static readonly AckCounter<ulong> PlaceAcks = new AckCounter<ulong>("place");
        internal static readonly AckCounter<ulong> DespawnAcks = new AckCounter<ulong>("despawn");

        // Arg index of grabbedObject per method, resolved once at init.
        static int throwServerIdx = -1, throwClientIdx = -1;
        static int placeServerIdx = -1, placeClientIdx = -1;

        internal static void Apply()
        {
            var pcbType = typeof(PlayerControllerB);
            if (!Compat.Require("Drop prediction", delegate
            {
                // The non-short-circuit & runs the audit even when Has fails, so a single warning
                // lists everything that is missing.
                return Compat.Has(pcbType, "throwingObject", "ThrowObjectServerRpc", "ThrowObjectClientRpc")
                    & Compat.AuditCode(typeof(DropPrediction));
            })) return;
            var t = typeof(DropPrediction);

            // ---- drops ------------------------------------------------------
            var throwServerRpc = AccessTools.Method(pcbType, "ThrowObjectServerRpc");
            var throwClientRpc = AccessTools.Method(pcbType, "ThrowObjectClientRpc");
            // The server index picks the item when predicting and the client index picks it in the
            // echo. The drop pair is patched only when both are found.
            throwServerIdx = Net.RefArgIndex(throwServerRpc, "grabbedObject");
            throwClientIdx = Net.RefArgIndex(throwClientRpc, "grabbedObject");
            if (throwServerIdx >= 0 && throwClientIdx >= 0)
            {
                Plugin.Patch(throwServerRpc, "throw prediction", postfix: Plugin.HM(t, "ThrowServerRpcPostfix"));
                Plugin.Patch(throwClientRpc, "throw echo", prefix: Plugin.HM(t, "ThrowClientRpcPrefix"));
            }

            // ---- placement --------------------------------------------------
            var placeServerRpc = AccessTools.Method(pcbType, "PlaceObjectServerRpc");
            var placeClientRpc = AccessTools.Method(pcbType, "PlaceObjectClientRpc");
            placeServerIdx = Net.RefArgIndex(placeServerRpc, "grabbedObject");
            placeClientIdx = Net.RefArgIndex(placeClientRpc, "grabbedObject");
            // Placement stays on the normal round trip unless both RPCs exist and each has a
            // NetworkObjectReference parameter.
            if (placeServerRpc != null && placeClientRpc != null && placeServerIdx >= 0 && placeClientIdx >= 0)
            {
                // without a parameter named grabbedObject, the item is the first argument
                if (placeServerRpc.GetParameters()[placeServerIdx].Name != "grabbedObject") placeServerIdx = 0;
                Plugin.Patch(placeServerRpc, "place prediction", postfix: Plugin.HM(t, "PlaceServerRpcPostfix"));
                Plugin.Patch(placeClientRpc, "place echo", prefix: Plugin.HM(t, "PlaceClientRpcPrefix"));
            }

            // ---- despawn of the held item ------------------------------------
            var despawnSrv = AccessTools.Method(pcbType, "DespawnHeldObject");
            var despawnCli = AccessTools.Method(pcbType, "DespawnHeldObjectClientRpc");
            // Despawn needs no argument index because its key is the player's client id.
            if (despawnSrv != null && despawnCli != null)
            {
                // The prefix stores the held item before the original runs, and the postfix
                // predicts with that stored item.
                Plugin.Patch(despawnSrv, "despawn prediction",
                    prefix: Plugin.HM(t, "DespawnPrefix"), postfix: Plugin.HM(t, "DespawnPostfix"));
                Plugin.Patch(despawnCli, "despawn echo", prefix: Plugin.HM(t, "DespawnClientRpcPrefix"));
            }
        }

        /// <summary>
        /// Empties all three counters, so any echo arriving afterwards runs normally.
        /// </summary>
        internal static void Reset()
        {
            ThrowAcks.Clear();
            PlaceAcks.Clear();
            DespawnAcks.Clear();
        }

        static bool Active(PlayerControllerB p)
        {
            // Drops and placements follow the PredictDrops setting; despawn checks
            // PredictKeyDespawn instead.
            return Plugin.PredictDrops.Value && Net.IsRemoteClient && Net.IsLocalPlayer(p);
        }

        /// <summary>Mirror of the server's own post-drop cleanup on the owner.
        /// playerHeldBy is only cleared for items without
        /// syncDiscardFunction.</summary>
        static void ApplyOwnerEcho(PlayerControllerB p, GrabbableObject obj)
        {
            // Items with syncDiscardFunction keep playerHeldBy. The held-object slot is cleared
            // only if it still points at this item, so a different held item is left alone.
            if (!obj.itemProperties.syncDiscardFunction) obj.playerHeldBy = null;
            if (p.currentlyHeldObjectServer == obj) p.currentlyHeldObjectServer = null;
            PCB.SetThrowingObject(p, false);
        }

        /// <summary>Resolves the item referenced by the argument at idx and
        /// returns its network object id.</summary>
        static GrabbableObject Resolve(object[] args, int idx, out ulong id)
        {
            id = 0;
            NetworkObjectReference r;
            NetworkObject no;
            // Returns null with id 0 when the argument is absent or the reference does not resolve
            // on this client. An object without GrabbableObject also returns null, and the caller
            // then stops.
            if (!Net.TryArgRef(args, idx, out r) || !r.TryGet(out no) || no == null) return null;
            id = no.NetworkObjectId;
            return no.GetComponent<GrabbableObject>();
        }

        // ---------------------------------------------------------------------
        //  Drops
        // ---------------------------------------------------------------------

        static void ThrowServerRpcPostfix(PlayerControllerB __instance, object[] __args)
        {
            if (!Active(__instance)) return;
            ulong id;
            var obj = Resolve(__args, throwServerIdx, out id);
            if (obj == null) return;

            ApplyOwnerEcho(__instance, obj);
            // Queued after the local cleanup. The key is the item's network object id, which the
            // echo carries in its own reference argument.
            ThrowAcks.Add(id);
            Plugin.Debug("Predicted drop of " + obj.itemProperties.itemName + " (" + id + ")");
        }

        static bool ThrowClientRpcPrefix(PlayerControllerB __instance, object[] __args)
        {
            // Only the owner on a remote client, while the RPC body is executing, can swallow an
            // echo. Every other case returns true and the original runs.
            if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
            NetworkObjectReference r;
            if (!Net.TryArgRef(__args, throwClientIdx, out r)) return true;
            // A key that was never queued, or one that has gone stale, lets the echo run, so drops
            // this client did not predict are still applied.
            if (!ThrowAcks.TryConsume(r.NetworkObjectId)) return true;
            Plugin.Debug("Swallowed drop confirmation for " + r.NetworkObjectId);
            // Returning false makes Harmony skip the original ThrowObjectClientRpc for this echo
            // only.
            return false;
        }

        static void PlaceServerRpcPostfix(PlayerControllerB __instance, object[] __args)
        {
            if (!Active(__instance)) return;
            ulong id;
            var obj = Resolve(__args, placeServerIdx, out id);
            if (obj == null) return;

            ApplyOwnerEcho(__instance, obj);
            PlaceAcks.Add(id);
            Plugin.Debug("Predicted placement of " + obj.itemProperties.itemName + " (" + id + ")");
        }

        static bool PlaceClientRpcPrefix(PlayerControllerB __instance, object[] __args)
        {
            if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
            NetworkObjectReference r;
            if (!Net.TryArgRef(__args, placeClientIdx, out r)) return true;
            // Same rule as drops, matched on the item id read through placeClientIdx.
            if (!PlaceAcks.TryConsume(r.NetworkObjectId)) return true;
            Plugin.Debug("Swallowed placement confirmation for " + r.NetworkObjectId);
            return false;
        }

        // ---------------------------------------------------------------------
        //  Despawn of the held item
        // ---------------------------------------------------------------------

        /// <summary>Hides the despawned item and clears the throwing flag
        /// locally, then queues the echo to be swallowed.</summary>
        static void DespawnPostfix(PlayerControllerB __instance, GrabbableObject __state)
        {
            // Skipped when nothing was held before the call, or when despawn prediction is
            // switched off.
            if (__state == null || !Plugin.PredictKeyDespawn.Value) return;
            if (!Net.IsRemoteClient || !Net.IsLocalPlayer(__instance)) return;

            // Hiding the meshes is best effort, so an exception here still lets the key be queued.
            try { __state.EnableItemMeshes(false); } catch { }
            PCB.SetThrowingObject(__instance, false);
            // Keyed by playerClientId because the echo prefix has no item argument to match. Two
            // predicted despawns queue two confirmations.
            DespawnAcks.Add(__instance.playerClientId);
            Plugin.Debug("Predicted despawn of held " + __state.itemProperties.itemName);
        }

        static void DespawnPrefix(PlayerControllerB __instance, out GrabbableObject __state)
        {
            // Read before the original runs, because the postfix needs the item that was held when
            // DespawnHeldObject was called.
            __state = __instance.currentlyHeldObjectServer;
        }

        static bool DespawnClientRpcPrefix(PlayerControllerB __instance)
        {
            if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
            // Returns false, skipping the original, only when a pending despawn for this player is
            // consumed.
            return !DespawnAcks.TryConsume(__instance.playerClientId);
        }
    }
}
