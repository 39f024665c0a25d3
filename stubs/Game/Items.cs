// Stand-in for the game's items: the grabbable base class, item properties and the item types
// that the plug-in reaches by name.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item
{
    public string itemName;
    public AudioClip grabSFX;
    public bool twoHanded, twoHandedAnimation, syncDiscardFunction;
    public float weight = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isHeld, isPocketed, hasBeenHeld, hasHitGround, reachedFloorTarget, isInFactory, isInElevator, isInShipRoom, isBeingUsed;
    public bool physicsEnabled = true, meshesEnabled = true;
    public int scrapValue, floorYRot;
    public float fallTime;
    public Vector3 targetFloorPosition, startFallingPosition;

    public void EnablePhysics(bool enable) { physicsEnabled = enable; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableItemMeshes(bool enable) { meshesEnabled = enable; }

    public virtual void EquipItem() { EnableItemMeshes(true); isPocketed = false; }

    public void GrabItemOnClient() { isHeld = true; hasHitGround = false; }

    public void UseItemOnClient(bool buttonDown = true)
    {
        Debug.Log("Using " + itemProperties.itemName);
        isBeingUsed = buttonDown;
        ActivateItemRpc(buttonDown);
    }

    public void ActivateItemRpc(bool buttonDown) { Debug.Log("Item activated: " + buttonDown); }

    public void ItemInteractLeftRightOnClient(bool right) { Debug.Log("Item interact " + (right ? "right" : "left")); }
}

public class ClipboardItem : GrabbableObject
{
    public int currentPage = 1;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (isHeld && currentPage > 4) currentPage = 1; }
}

public class SprayPaintItem : GrabbableObject
{
    public float sprayCanTank = 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { if (isBeingUsed) sprayCanTank = Mathf.Max(0f, sprayCanTank - Time.deltaTime / 25f); }
}

public class RagdollGrabbableObject : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (!isHeld) Debug.Log("Body lies at " + transform.position); }
}

/// <summary>Picking it up pulls it out of its dock, which the owner reports to the host.</summary>
public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    public override void EquipItem()
    {
        base.EquipItem();
        if (!isLungDocked) return;
        Debug.Log("Apparatus pulled from its dock");
        isLungDocked = false;
        if (IsOwner) EquipItemServerRpc();
    }

    public void EquipItemServerRpc() { }
}
