// Stand-in for the game's round, HUD, network and save classes, the enemy base class, ship
// furniture and the other classes that the plug-in reaches by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class SelectableLevel
{
    public bool spawnEnemiesAndScrap = true;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public AudioClip[] playerGrabSFX = { };
    public Transform propsContainer, elevatorTransform;
    public SelectableLevel currentLevel = new SelectableLevel();
    public bool inShipPhase, shipIsLanding, localHasGrabbedAnItemBefore;

    void Awake()
    {
        Instance = this;
        propsContainer = new GameObject("props").transform;
        elevatorTransform = new GameObject("ship").transform;
    }

    /// <summary>Would send the local player's carry weight to the others.</summary>
    public void SendChangedWeightEvent() { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public int valueOfFoundScrapItems;
    void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public Image[] itemSlotIcons = { };
    public Image itemOnlySlotIcon, itemOnlySlotIconFrame;
    void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Debug.Log(headerText + ": " + bodyText);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }
}

/// <summary>Stand-in for the save-file plug-in the game ships: values are kept in memory per file and key.</summary>
public static class ES3
{
    static readonly Dictionary<string, object> saved = new Dictionary<string, object>();
    public static T Load<T>(string key, string filePath, T defaultValue) =>
        saved.TryGetValue(filePath + "/" + key, out var v) ? (T)v : defaultValue;
    /// <summary>
    /// Nothing here reaches disk, unlike Easy Save, which writes to the named file: the dictionary
    /// is static, so a value saved by one test is still loaded by any later test in the same
    /// process, and all values are gone when the process exits.
    /// </summary>
    public static void Save<T>(string key, T value, string filePath) { saved[filePath + "/" + key] = value; }
}

/// <summary>The owner moves the enemy and sends its position; everyone else moves it toward the
/// last received serverPosition, smoothed over syncMovementSpeed seconds.</summary>
public class EnemyAI : NetworkBehaviour
{
    public Vector3 serverPosition;
    public float syncMovementSpeed = 0.22f;
    public bool isEnemyDead, inSpecialAnimation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (IsOwner || isEnemyDead) return;
        transform.position = Vector3.Lerp(transform.position, serverPosition, Time.deltaTime / syncMovementSpeed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnemyPositionClientRpc(Vector3 newPos)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute || IsOwner) return;
        serverPosition = newPos;
    }
}

public class BushWolfEnemy : EnemyAI
{
    public VehicleController vehicle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        vehicle = Object.FindObjectOfType<VehicleController>();
    }
}

public class VehicleController : NetworkBehaviour
{
    public float speed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { transform.position = transform.position + new Vector3(0f, 0f, speed * Time.deltaTime); }
}

public class ShowerTrigger : MonoBehaviour
{
    public bool showerOn;
    public float timeOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!showerOn) return;
        timeOn += Time.deltaTime;
        Debug.Log("Shower on for " + timeOn + " s");
        if (timeOn > 60f) Debug.LogWarning("Shower left running");
    }
}

public class DisplayPlayerMicVolume : MonoBehaviour
{
    public float volume;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var local = Object.FindObjectOfType<GameNetworkManager>();
        volume = local != null && local.localPlayerController != null ? 1f : 0f;
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public void PlaceItemOnCounter(PlayerControllerB playerWhoTriggered)
    {
        Debug.Log("Placing item on counter");
        playerWhoTriggered.DiscardHeldObject(true, NetworkObject, Vector3.zero);
    }
}

/// <summary>Ship furniture. Placing an item first asks the host whether the spot is free, and
/// the item is put down when the host's confirmation arrives.</summary>
public class PlaceableObjectsSurface : NetworkBehaviour
{
    public NetworkObject parentTo;
    Vector3 pendingPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceObject(PlayerControllerB playerWhoTriggered)
    {
        var p = playerWhoTriggered;
        if (!p.isHoldingObject || p.isGrabbingObjectAnimation || p.currentlyHeldObjectServer == null) return;
        Debug.Log("Placing object in storage");
        pendingPosition = itemPlacementPosition(p.gameplayCamera.transform, p.currentlyHeldObjectServer);
        if (pendingPosition == Vector3.zero) return;
        CheckIfFurnitureIsAvailableForPlacingServerRpc((int)p.playerClientId);
    }

    /// <summary>The point on the surface under the camera.</summary>
    public Vector3 itemPlacementPosition(Transform gameplayCamera, GrabbableObject heldObject)
    {
        var c = gameplayCamera.position;
        return new Vector3(c.x, transform.position.y, c.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckIfFurnitureIsAvailableForPlacingServerRpc(int playerWhoMoved) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfirmPlaceOnFurnitureClientRpc(int playerWhoMoved)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute) return;
        Debug.Log("Furniture placement confirmed");
        var p = GameNetworkManager.Instance.localPlayerController;
        if ((int)p.playerClientId != playerWhoMoved) return;
        p.DiscardHeldObject(true, parentTo, parentTo.transform.InverseTransformPoint(pendingPosition));
    }
}
