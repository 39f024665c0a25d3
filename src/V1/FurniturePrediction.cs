/*
 * Predicts placing the held item on a furniture surface for the local player on a remote client.
 * The PlaceObject prefix asks the server to check availability, discards the item onto the
 * surface's parent at once, and records a pending entry keyed by the surface's instance ID. The
 * confirm RPC prefix skips the game body when it consumes that entry.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ItemLagFix.V1;

internal static class FurniturePrediction
{
    private static readonly AckCounter<int> ConfirmAcks = new AckCounter<int>("furniture");

    /// <summary>
    /// Open delegate over the surface's private placement-position method, taking the player's
    /// camera transform and the held item.
    /// </summary>
    private static readonly Func<PlaceableObjectsSurface, Transform, GrabbableObject, Vector3> itemPlacementPosition =
        AccessTools.MethodDelegate<Func<PlaceableObjectsSurface, Transform, GrabbableObject, Vector3>>(
            AccessTools.Method(typeof(PlaceableObjectsSurface), "itemPlacementPosition"), null, true);

    internal static void Apply()
    {
        var surface = typeof(PlaceableObjectsSurface);
        var fp = typeof(FurniturePrediction);

        Plugin.Patch(AccessTools.Method(surface, "PlaceObject"),
            "furniture prediction", Plugin.HM(fp, "PlaceObjectPrefix"), null, null);
        Plugin.Patch(AccessTools.Method(surface, "ConfirmPlaceOnFurnitureClientRpc"),
            "furniture echo", Plugin.HM(fp, "ConfirmPrefix"), null, null);
    }

    internal static void Reset()
    {
        ConfirmAcks.Clear();
    }

    // REMOTE CLIENT ONLY.
    private static bool PlaceObjectPrefix(PlaceableObjectsSurface __instance, PlayerControllerB playerWhoTriggered)
    {
        PlayerControllerB p = playerWhoTriggered;
        if (!Plugin.PredictFurniturePlacement.Value || !Net.IsRemoteClient || !Net.IsLocalPlayer(p)) return true;
        if (!p.isHoldingObject || p.isGrabbingObjectAnimation || p.currentlyHeldObjectServer == null) return true;
        if (__instance.parentTo == null || !__instance.parentTo.IsSpawned || !__instance.IsSpawned) return true;

        Vector3 pos = itemPlacementPosition(__instance, p.gameplayCamera.transform, p.currentlyHeldObjectServer);
        // A zero position means no valid spot; returning false skips the game body, so nothing is
        // placed or sent.
        if (pos == Vector3.zero) return false; // blocked

        __instance.CheckIfFurnitureIsAvailableForPlacingServerRpc((int)p.playerClientId);
        ConfirmAcks.Add(__instance.GetInstanceID());
        // DiscardHeldObject is given the position in the parent's local space.
        pos = __instance.parentTo.transform.InverseTransformPoint(pos);
        p.DiscardHeldObject(true, __instance.parentTo, pos);
        Plugin.Debug("Predicted furniture placement");
        return false;
    }

    // Only while the RPC body executes on a remote client for the local player; a pending entry
    // that is never confirmed falls to the 20s expiry.
    private static bool ConfirmPrefix(PlaceableObjectsSurface __instance, int playerId)
    {
        if (!Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
        PlayerControllerB local = Net.LocalPlayer;
        // Confirmations for other players run the game body unchanged.
        if (local == null || (int)local.playerClientId != playerId) return true;
        return !ConfirmAcks.TryConsume(__instance.GetInstanceID());
    }
}
