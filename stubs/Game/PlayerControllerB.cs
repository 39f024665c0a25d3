// Stand-in for the game's player controller: item slots, holding state, the grab coroutine, the
// drop/place/despawn RPCs and the input handlers, in their plainest form. A ServerRpc called here
// only sends (there is no host, so nothing happens locally); a ClientRpc body runs when the host's
// call arrives, that is while __rpc_exec_stage is Execute.
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public StartOfRound playersManager;
        public Camera gameplayCamera;
        public AudioSource itemAudio;
        public Animator playerBodyAnimator;
        public Transform localItemHolder, serverItemHolder;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer, currentlyGrabbingObject;
        /// <summary>Stands in for what the player's look ray hits.</summary>
        public GrabbableObject hoveringOverItem;
        public bool isHoldingObject, isGrabbingObjectAnimation, grabbedObjectValidated, grabInvalidated,
            throwingObject, queueDiscardObject, twoHanded, twoHandedAnimation, isTestingPlayer;
        public float grabObjectAnimationTime = 0.4f, carryWeight = 1f;
        public bool isInsideFactory, isInHangarShipRoom, isInElevator, isPlayerDead, isPlayerControlled = true;

        void Awake()
        {
            gameplayCamera = new GameObject("camera").AddComponent<Camera>();
            itemAudio = gameObject.AddComponent<AudioSource>();
            playerBodyAnimator = gameObject.AddComponent<Animator>();
            localItemHolder = new GameObject("local holder").transform;
            serverItemHolder = new GameObject("server holder").transform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() { Debug.Log("Connected to player object " + playerClientId); }

        public int FirstEmptyItemSlot(GrabbableObject item)
        {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
            return -1;
        }

        /// <summary>Selects the slot, filling it with the item if one is given; an item held for
        /// the first time on a scrap level outside the ship counts as found scrap.</summary>
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            var item = fillSlotWithItem;
            if (item != null)
            {
                ItemSlots[slot] = item;
                item.playerHeldBy = this;
                var round = StartOfRound.Instance;
                if (!item.hasBeenHeld && !item.isInShipRoom && round != null && !round.inShipPhase && round.currentLevel.spawnEnemiesAndScrap)
                    RoundManager.Instance.valueOfFoundScrapItems += item.scrapValue;
                item.hasBeenHeld = true;
            }
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
            if (isHoldingObject) currentlyHeldObjectServer.EquipItem();
        }

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem) { playerBodyAnimator.SetBool("GrabSpecial", setTrue); }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }

        // ---- grabbing ----
        void BeginGrabObject()
        {
            var item = hoveringOverItem;
            if (item == null || item.isHeld || FirstEmptyItemSlot(item) == -1) return;
            currentlyGrabbingObject = item;
            isGrabbingObjectAnimation = true;
            GrabObjectServerRpc(item.NetworkObject);
            StartCoroutine(GrabObject());
        }

        /// <summary>Waits for the host's answer, then puts the item into the first empty slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator GrabObject()
        {
            grabbedObjectValidated = false;
            grabInvalidated = false;
            var item = currentlyGrabbingObject;
            Debug.Log("Grabbing " + item.itemProperties.itemName);
            while (!grabbedObjectValidated && !grabInvalidated) yield return null;
            if (grabInvalidated)
            {
                grabInvalidated = false;
                isGrabbingObjectAnimation = false;
                currentlyGrabbingObject = null;
                yield break;
            }
            SwitchToItemSlot(FirstEmptyItemSlot(item), item);
            item.EnablePhysics(false);
            item.isHeld = true;
            item.parentObject = localItemHolder;
            item.GrabItemOnClient();
            isGrabbingObjectAnimation = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject) { Debug.Log("Asking the host to grab " + grabbedObject.NetworkObjectId); }

        /// <summary>The host's answer to a grab. A validated item is moved under the props container.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute) return;
            Debug.Log("Grab answer: " + grabValidated);
            if (grabValidated && grabbedObject.TryGet(out var no))
                no.transform.SetParent(StartOfRound.Instance.propsContainer, true);
            if (!IsOwner) return;
            if (grabValidated) grabbedObjectValidated = true;
            else grabInvalidated = true;
        }

        // ---- dropping, placing, despawning ----
        /// <summary>The owner's part of a drop: the slot is emptied at once, and throwingObject
        /// stays set until the host's ThrowObjectClientRpc or PlaceObjectClientRpc arrives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            Debug.Log("Discarding " + item.itemProperties.itemName);
            throwingObject = true;
            ItemSlots[currentItemSlot] = null;
            isHoldingObject = false;
            twoHanded = false;
            item.isHeld = false;
            item.parentObject = null;
            item.EnablePhysics(true);
            if (placeObject)
            {
                item.transform.SetParent(parentObjectTo.transform, false);
                item.transform.localPosition = placePosition;
                PlaceObjectServerRpc(item.NetworkObject, parentObjectTo, placePosition, matchRotationOfParent);
            }
            else
                ThrowObjectServerRpc(item.NetworkObject, isInElevator, isInHangarShipRoom, item.transform.position, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThrowObjectServerRpc(NetworkObjectReference grabbedObject, bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, int floorYRot) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot)
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute || !grabbedObject.TryGet(out var no)) return;
            var item = no.GetComponent<GrabbableObject>();
            item.targetFloorPosition = targetFloorPosition;
            item.floorYRot = floorYRot;
            SetItemInElevator(droppedInShipRoom, droppedInElevator, item);
            NoLongerHeld(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceObjectServerRpc(NetworkObjectReference grabbedObject, NetworkObjectReference parentObject, Vector3 placePositionOffset, bool matchRotationOfParent) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceObjectClientRpc(NetworkObjectReference parentObjectReference, Vector3 placePositionOffset, bool matchRotationOfParent, NetworkObjectReference grabbedObject)
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute || !grabbedObject.TryGet(out var no)) return;
            NoLongerHeld(no.GetComponent<GrabbableObject>());
        }

        void NoLongerHeld(GrabbableObject item)
        {
            if (!item.itemProperties.syncDiscardFunction) item.playerHeldBy = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            throwingObject = false;
        }

        GrabbableObject despawningObject;

        /// <summary>The held item is used up (a key on a door): it leaves the hands and slot at once
        /// and is hidden when the host's DespawnHeldObjectClientRpc arrives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObject()
        {
            if (currentlyHeldObjectServer == null) return;
            throwingObject = true;
            despawningObject = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null;
            ItemSlots[currentItemSlot] = null;
            isHoldingObject = false;
            DespawnHeldObjectServerRpc();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObjectServerRpc() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObjectClientRpc()
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute) return;
            if (despawningObject != null) despawningObject.EnableItemMeshes(false);
            throwingObject = false;
        }

        public void DropAllHeldItems()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] != null) { SwitchToItemSlot(i); DiscardHeldObject(); }
            Debug.Log("Dropped all held items");
        }

        public void DropItemAheadOfPlayer() { Debug.Log("Dropping item ahead of player"); DiscardHeldObject(); }

        // ---- input; each handler ignores a press while a grab or throw is in progress ----
        bool Busy => isGrabbingObjectAnimation || throwingObject || isPlayerDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || Busy || currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            if (Busy || currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.UseItemOnClient(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemSecondaryUse_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || Busy || currentlyHeldObjectServer == null) return;
            Debug.Log("Secondary use");
            currentlyHeldObjectServer.ItemInteractLeftRightOnClient(false);
        }

        /// <summary>Dropping is refused while the player stands on the ship during its landing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || Busy || !isHoldingObject || currentlyHeldObjectServer == null) return;
            var round = Object.FindObjectOfType<StartOfRound>();
            if (round != null && round.shipIsLanding && isInHangarShipRoom) return;
            DiscardHeldObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || Busy) return;
            BeginGrabObject();
        }

        // ---- player sync; only the logging matters here ----
        public void UpdatePlayerPositionRpc(Vector3 newPos) { Debug.Log("Player position " + newPos); }
        public void UpdatePlayerRotationServerRpc(short newRot) { Debug.Log("Player rotation " + newRot); }
        public void UpdatePlayerRotationClientRpc(short newRot) { Debug.Log("Player rotation " + newRot); }
        public void UpdatePlayerRotationFullServerRpc(Vector3 rot) { Debug.Log("Player rotation " + rot); }
        public void UpdatePlayerRotationFullClientRpc(Vector3 rot) { Debug.Log("Player rotation " + rot); }
        public void UpdatePlayerAnimationServerRpc(int animationState) { Debug.Log("Player animation " + animationState); }
        public void UpdatePlayerAnimationClientRpc(int animationState) { Debug.Log("Player animation " + animationState); }
    }
}
