/*
 * Predicts placing the held item on a PlaceableObjectsSurface for the local player on a remote
 * client. Apply resolves itemPlacementPosition and stops quietly in builds without the
 * confirmation ClientRpc. Otherwise it patches PlaceObject and ConfirmPlaceOnFurnitureClientRpc
 * after a member check and a code audit. PlaceObjectPrefix sends the availability request, queues
 * the surface's instance id and discards the item locally. ConfirmPrefix later consumes that id to
 * skip the matching confirmation for the local player.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ItemLagFix
{
    /// <summary>
    /// Prediction for placing an item on a furniture surface, in builds where
    /// the server confirms such a placement with
    /// ConfirmPlaceOnFurnitureClientRpc before the client discards the item.
    /// The placement position is checked locally, the availability request is
    /// still sent, the item is discarded at once, and the server's
    /// confirmation is swallowed.
    /// </summary>
    static class FurniturePrediction
    {
        static MethodInfo itemPlacementPosition;
        /// <summary>
        /// Keyed by the surface's Unity instance id, which identifies the same surface object on
        /// this client when the echo arrives.
        /// </summary>
        static readonly AckCounter<int> ConfirmAcks = new AckCounter<int>("furniture");

        internal static void Apply()
        {
            var surfaceType = typeof(PlaceableObjectsSurface);
            itemPlacementPosition = Compat.QMethod(surfaceType, "itemPlacementPosition",
                new[] { typeof(Transform), typeof(GrabbableObject) });

            // Builds without the confirmation ClientRpc have nothing to predict.
            if (Compat.QMethod(surfaceType, "ConfirmPlaceOnFurnitureClientRpc") == null)
            {
                Plugin.Log.LogInfo("Furniture placement prediction is not needed in this game version (it has no extra confirmation step).");
                return;
            }
            if (!Compat.Require("Furniture placement prediction", delegate
            {
                // Overload specs use CLR type names such as Int32, because HasOne compares
                // Type.Name.
                return Compat.Has(surfaceType, "parentTo", "PlaceObject(PlayerControllerB)",
                        "CheckIfFurnitureIsAvailableForPlacingServerRpc(Int32)",
                        "ConfirmPlaceOnFurnitureClientRpc(Int32)",
                        "itemPlacementPosition(Transform,GrabbableObject)")
                    & Compat.AuditCode(typeof(FurniturePrediction));
            })) return;
            var t = typeof(FurniturePrediction);
            Plugin.Patch(AccessTools.Method(surfaceType, "PlaceObject"),
                "furniture prediction", prefix: Plugin.HM(t, "PlaceObjectPrefix"));
            Plugin.Patch(AccessTools.Method(surfaceType, "ConfirmPlaceOnFurnitureClientRpc"),
                "furniture echo", prefix: Plugin.HM(t, "ConfirmPrefix"));
        }

        internal static void Reset()
        {
            ConfirmAcks.Clear();
        }

        /// <summary>Handles the local player's placement on a remote client;
        /// any case it does not cover runs the original.</summary>
        static bool PlaceObjectPrefix(PlaceableObjectsSurface __instance, PlayerControllerB __0)
        {
            var p = __0;
            if (!Plugin.PredictFurniturePlacement.Value || !Net.IsRemoteClient || !Net.IsLocalPlayer(p)) return true;
            // A missing held item or a grab animation in progress falls back to the original
            // method.
            if (!p.isHoldingObject || p.isGrabbingObjectAnimation || p.currentlyHeldObjectServer == null) return true;
            // not connected yet / not spawned
            if (__instance.parentTo == null || !__instance.parentTo.IsSpawned || !__instance.IsSpawned) return true;

            var pos = (Vector3)itemPlacementPosition.Invoke(__instance,
                new object[] { p.gameplayCamera.transform, p.currentlyHeldObjectServer });
            if (pos == Vector3.zero) return false;          // refused, like the original

            // The availability request still goes to the server. The key is queued before the item
            // is discarded locally.
            __instance.CheckIfFurnitureIsAvailableForPlacingServerRpc((int)p.playerClientId);
            ConfirmAcks.Add(__instance.GetInstanceID());

            // DiscardHeldObject takes the parent and a position in that parent's local space.
            // Example: a parent at world (10,0,0) with no rotation or scale turns the point
            // (11,1,0) into (1,1,0).
            pos = __instance.parentTo.transform.InverseTransformPoint(pos);
            p.DiscardHeldObject(true, __instance.parentTo, pos);
            Plugin.Debug("Predicted furniture placement");
            return false;
        }

        static bool ConfirmPrefix(PlaceableObjectsSurface __instance, int __0)
        {
            // Only an executing RPC on a remote client whose player id matches the local player
            // can be swallowed. A confirmation for another player always runs.
            if (!Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
            var p = Net.LocalPlayer;
            if (p == null || (int)p.playerClientId != __0) return true;
            // Skips the original only when a pending placement on this surface is consumed.
            return !ConfirmAcks.TryConsume(__instance.GetInstanceID());
        }
    }
}
