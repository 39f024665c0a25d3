/*
 * On a remote client, applies the local player's throw, place and held-item despawn at once and
 * swallows the server's echo of each. Postfixes on the outgoing calls perform the owner-side
 * result and record a pending entry. Prefixes on the echo RPCs skip the game body only when they
 * consume one, using two counters keyed by network object ID and one keyed by player client ID.
 * Apply installs the pairs and Reset clears all counters.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace ItemLagFix.V1;

internal static class DropPrediction
{
    internal static readonly AckCounter<ulong> ThrowAcks = new AckCounter<ulong>("throw");

    internal static readonly AckCounter<ulong> PlaceAcks = new AckCounter<ulong>("place");

    // Keyed by the owning player's client ID.
    internal static readonly AckCounter<ulong> DespawnAcks = new AckCounter<ulong>("despawn");

    /// <summary>
    /// The despawn prediction takes a prefix and a postfix so the item held before the body runs
    /// reaches the postfix.
    /// </summary>
    internal static void Apply()
    {
        var pc = typeof(PlayerControllerB);
        var dp = typeof(DropPrediction);

        Plugin.Patch(AccessTools.Method(pc, "ThrowObjectServerRpc"),
            "throw prediction", null, Plugin.HM(dp, "ThrowServerRpcPostfix"), null);
        Plugin.Patch(AccessTools.Method(pc, "ThrowObjectClientRpc"),
            "throw echo", Plugin.HM(dp, "ThrowClientRpcPrefix"), null, null);

        Plugin.Patch(AccessTools.Method(pc, "PlaceObjectServerRpc"),
            "place prediction", null, Plugin.HM(dp, "PlaceServerRpcPostfix"), null);
        Plugin.Patch(AccessTools.Method(pc, "PlaceObjectClientRpc"),
            "place echo", Plugin.HM(dp, "PlaceClientRpcPrefix"), null, null);

        Plugin.Patch(AccessTools.Method(pc, "DespawnHeldObject"),
            "despawn prediction", Plugin.HM(dp, "DespawnPrefix"), Plugin.HM(dp, "DespawnPostfix"), null);
        Plugin.Patch(AccessTools.Method(pc, "DespawnHeldObjectClientRpc"),
            "despawn echo", Plugin.HM(dp, "DespawnClientRpcPrefix"), null, null);
    }

    internal static void Reset()
    {
        ThrowAcks.Clear();
        PlaceAcks.Clear();
        DespawnAcks.Clear();
    }

    /// <summary>
    /// The option must be on, this process must be a connected non-server client, and p must be the
    /// owned local player.
    /// </summary>
    private static bool Active(PlayerControllerB p)
    {
        return Plugin.PredictDrops.Value && Net.IsRemoteClient && Net.IsLocalPlayer(p);
    }

    /// <summary>
    /// Clears the held reference only if it still points at obj, and keeps playerHeldBy for items
    /// with a synced discard function. Resetting throwingObject ends the throwing state locally
    /// without waiting for the round trip.
    /// </summary>
    private static void ApplyOwnerEcho(PlayerControllerB p, GrabbableObject obj)
    {
        if (!obj.itemProperties.syncDiscardFunction)
            obj.playerHeldBy = null;
        if (p.currentlyHeldObjectServer == obj)
            p.currentlyHeldObjectServer = null;
        PCB.throwingObject(p) = false;
    }

    // REMOTE CLIENT ONLY — on the host the RPC runs locally, so predicting too would drop it twice.
    // One NetworkObject can be dropped twice before the echo lands — each queues its own echo.
    private static void ThrowServerRpcPostfix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
    {
        if (!Active(__instance)) return;
        NetworkObject no;
        // An unresolved reference records nothing, so the later echo runs the game body.
        if (!grabbedObject.TryGet(out no) || no == null) return;
        GrabbableObject obj = no.GetComponent<GrabbableObject>();
        if (obj == null) return;
        ApplyOwnerEcho(__instance, obj);
        ThrowAcks.Add(no.NetworkObjectId);
        Plugin.Debug("Predicted drop of " + obj.itemProperties.itemName + " (" + no.NetworkObjectId + ")");
    }

    // Swallow our own echo. Every early bail runs the vanilla body.
    private static bool ThrowClientRpcPrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
    {
        // Only the owned player's RPC, in the pass where its body executes, can consume a pending
        // entry.
        if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
        if (!ThrowAcks.TryConsume(grabbedObject.NetworkObjectId)) return true;
        Plugin.Debug("Swallowed drop confirmation for " + grabbedObject.NetworkObjectId);
        return false;
    }

    private static void PlaceServerRpcPostfix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
    {
        if (!Active(__instance)) return;
        NetworkObject no;
        if (!grabbedObject.TryGet(out no) || no == null) return;
        GrabbableObject obj = no.GetComponent<GrabbableObject>();
        if (obj == null) return;
        ApplyOwnerEcho(__instance, obj);
        PlaceAcks.Add(no.NetworkObjectId);
        Plugin.Debug("Predicted placement of " + obj.itemProperties.itemName + " (" + no.NetworkObjectId + ")");
    }

    private static bool PlaceClientRpcPrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
    {
        if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
        if (!PlaceAcks.TryConsume(grabbedObject.NetworkObjectId)) return true;
        Plugin.Debug("Swallowed placement confirmation for " + grabbedObject.NetworkObjectId);
        return false;
    }

    private static void DespawnPrefix(PlayerControllerB __instance, out GrabbableObject __state)
    {
        // Captured before the game body runs, for the postfix.
        __state = __instance.currentlyHeldObjectServer;
    }

    private static void DespawnPostfix(PlayerControllerB __instance, GrabbableObject __state)
    {
        // Gated by its own option and keyed by player ID, since the echo prefix identifies it only
        // by the player.
        if (__state == null || !Plugin.PredictKeyDespawn.Value || !Net.IsRemoteClient || !Net.IsLocalPlayer(__instance))
            return;
        // The mesh goes off now, because the item despawns now.
        try { __state.EnableItemMeshes(false); } catch { }
        // Any exception from hiding the mesh above is ignored, so this reset and the pending entry
        // still happen.
        PCB.throwingObject(__instance) = false;
        DespawnAcks.Add(__instance.playerClientId);
        Plugin.Debug("Predicted despawn of held " + __state.itemProperties.itemName);
    }

    private static bool DespawnClientRpcPrefix(PlayerControllerB __instance)
    {
        if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
        // A consumed entry returns false and skips the body; a stale or missing one lets it run.
        return !DespawnAcks.TryConsume(__instance.playerClientId);
    }
}
