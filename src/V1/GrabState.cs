/*
 * Holds one predicted grab: player, item, network ID and slots, progress flags with timestamps,
 * and the item's parent, transform and fall fields from before the grab. CoroutineAlive holds
 * while AliveFrame is within two frames: set at frame 100, it is true through frame 102.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ItemLagFix.V1;

// Per-grab state for the prediction.
internal sealed class GrabState
{
    internal PlayerControllerB P;
    internal GrabbableObject Obj;
    internal ulong Id;
    internal int Slot = -1;
    internal int PrevSlot;
    internal bool Applied;
    internal bool Acked;
    internal bool Invalidated;
    internal bool Finalized;
    internal bool LockHeld;
    internal float Start;
    internal float AckTime;
    internal int AliveFrame;
    internal Transform OldParent;
    internal Vector3 OldLocalPos;
    internal Vector3 OldLocalScale;
    internal Quaternion OldLocalRot;
    internal bool OldHasHitGround, OldReachedFloorTarget, OldInFactory, OldInElevator, OldInShipRoom, OldHasBeenHeld;
    internal float OldFallTime;
    internal Vector3 OldTargetFloor, OldStartFalling;
    internal int OldFloorYRot;

    // 2-frame slack.
    internal bool CoroutineAlive => Time.frameCount - AliveFrame <= 2;
}
