/*
 * Answers shared network questions for the patches: whether this process is a remote client, which
 * controller is local, and whether a NetworkBehaviour is executing an RPC body.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace ItemLagFix.V1;

// A remote client: a connected client that is not also the server.
internal static class Net
{
    /// <summary>
    /// Private Netcode field read by reflection; null when it is not found.
    /// </summary>
    private static readonly FieldInfo execStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

    internal static bool IsRemoteClient
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            return nm != null && nm.IsClient && !nm.IsServer && nm.IsConnectedClient;
        }
    }

    internal static PlayerControllerB LocalPlayer
    {
        get
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            return gnm == null ? null : gnm.localPlayerController;
        }
    }

    internal static bool IsLocalPlayer(PlayerControllerB p)
    {
        // Needs both ownership and identity with the game's local controller.
        return p != null && p.IsOwner && p == LocalPlayer;
    }

    internal static bool IsExecutingRpc(NetworkBehaviour b)
    {
        // Reflection miss must leave the Despawn/Place prefixes functioning, so fail open.
        if (execStage == null) return true;
        // Stage 1 counts as executing, and a read that throws counts as executing too.
        try { return Convert.ToInt32(execStage.GetValue(b)) == 1; } catch { return true; }
    }
}
