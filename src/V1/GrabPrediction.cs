/*
 * Predicts the local remote client's own item pick-up instead of waiting for the host. A prefix on
 * GrabObject swaps vanilla's coroutine for Run, which applies the pick-up at once, plays the grab
 * sounds and then waits for the host. A prefix on GrabObjectClientRpc records the host's answer on
 * the matching GrabState in States, and Run checks those flags each frame. Run either finishes the
 * grab and releases the action lock, or rolls it back on refusal or timeout. If Run has already
 * stopped, the RPC prefix finishes or undoes the grab itself, and InputBuffer asks LockingStateFor
 * whether presses should be held back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ItemLagFix.V1
{
    /// <summary>
    /// On a remote client, vanilla waits for the host before a pick-up completes, so under lag
    /// picking up can take seconds. Instead, the pickup is applied locally the moment the
    /// interact action fires, the animation plays, and ownership is left to the host. Inputs made
    /// while the pick-up holds the action lock are buffered and replayed once it releases.
    /// A refusal (or no answer from the host within AckTimeout seconds) puts everything back.
    /// </summary>
    internal static class GrabPrediction
    {
        /// <summary>
        /// Seconds since Start with no answer from the host before Run undoes the pick-up; it no
        /// longer applies once Acked is set.
        /// </summary>
        private const float AckTimeout = 15f;
        /// <summary>
        /// Seconds after the host's confirmation that Run waits for ownership before finishing the
        /// grab anyway. For example, confirmed at t=2 with no ownership means FinishGrab runs on
        /// the first frame after t=5.
        /// </summary>
        private const float OwnershipGrace = 3f;

        /// <summary>
        /// One entry per predicted pick-up, keyed by NetworkObjectId, from GrabObjectPrefix until
        /// Run ends, Rollback runs or the RPC prefix finalizes it. A second grab of an object that
        /// is already tracked goes to vanilla.
        /// </summary>
        internal static readonly Dictionary<ulong, GrabState> States = new Dictionary<ulong, GrabState>();

        /// <summary>
        /// Parsed blocklist and the exact string instance it was built from. Blocked rebuilds the
        /// set only when the config returns a different string object, so an equal but new string
        /// just costs one extra rebuild.
        /// </summary>
        private static HashSet<string> blocklist = new HashSet<string>();
        private static string blocklistRaw;

        /// <summary>
        /// Both are prefixes on the local player's controller, and each guard inside them falls
        /// back to vanilla.
        /// </summary>
        internal static void Apply()
        {
            var pcb = typeof(PlayerControllerB);
            var mine = typeof(GrabPrediction);
            Plugin.Patch(AccessTools.Method(pcb, nameof(PlayerControllerB.GrabObject)),
                "grab prediction", prefix: Plugin.HM(mine, nameof(GrabObjectPrefix)));
            Plugin.Patch(AccessTools.Method(pcb, nameof(PlayerControllerB.GrabObjectClientRpc)),
                "grab confirmation", prefix: Plugin.HM(mine, nameof(GrabClientRpcPrefix)));
        }

        /// <summary>
        /// Forgets every tracked prediction without undoing it, so LockingStateFor stops reporting
        /// any lock.
        /// </summary>
        internal static void Reset() => States.Clear();

        /// <summary> The state currently holding the action lock for this player, if any.
        /// Used to decide whether inputs should be buffered. </summary>
        internal static GrabState LockingStateFor(PlayerControllerB p)
        {
            // A state counts only while its coroutine still runs, so inputs are not buffered
            // behind a lock that nothing will release.
            foreach (var s in States.Values)
                if (s.P == p && s.LockHeld && s.CoroutineAlive)
                    return s;
            return null;
        }

        private static bool Blocked(GrabbableObject obj)
        {
            string raw = Plugin.GrabBlocklist.Value ?? "";
            // Example: the value "Shotgun, key ,," yields {"Shotgun","key"}, and these are matched
            // against itemName ignoring case.
            if (!ReferenceEquals(raw, blocklistRaw))
            {
                blocklistRaw = raw;
                blocklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var part in raw.Split(','))
                {
                    var name = part.Trim();
                    if (name.Length > 0) blocklist.Add(name);
                }
            }
            // A null item name is compared as the empty string, which never matches because blank
            // entries are skipped when parsing.
            return blocklist.Count > 0 && obj.itemProperties != null
                   && blocklist.Contains(obj.itemProperties.itemName ?? "");
        }

        /// <summary>
        /// Results per concrete item type, so each type's IL is scanned at most once for as long as
        /// the cache lives.
        /// </summary>
        private static readonly Dictionary<Type, bool> sensitiveCache = new Dictionary<Type, bool>();

        /// <summary>
        /// True if this item's EquipItem runs code that depends on who owns it - reads
        /// IsOwner/OwnerClientId, ChangeOwnership, or (transitively through
        /// GrabbableObject-derived code) a networked RPC. Such items are left entirely to
        /// vanilla, because the ownership stays with the host until it confirms.
        /// </summary>
        internal static bool IsOwnerSensitive(Type type)
        {
            if (sensitiveCache.TryGetValue(type, out bool cached)) return cached;
            bool sensitive = false;
            var visited = new HashSet<MethodBase>();
            // Walks from the item's type up to, but not including, GrabbableObject. It checks each
            // class's own parameterless EquipItem and stops at the first sensitive one, so the
            // base EquipItem is never scanned.
            for (Type t = type; t != null && t != typeof(GrabbableObject) && !sensitive;
                 t = t.BaseType)
            {
                MethodInfo equip = AccessTools.DeclaredMethod(t, "EquipItem", Type.EmptyTypes);
                if (equip == null) continue;
                if (ScanSensitive(equip, 0, visited)) sensitive = true;
            }
            sensitiveCache[type] = sensitive;
            if (sensitive)
                Plugin.Debug(type.Name + " picks up with ownership-dependent code; not predicting its grab");
            return sensitive;
        }

        /// <summary>
        /// Reads a method's original IL and reports whether any called method has an ownership or
        /// RPC name. It recurses into callees declared on GrabbableObject subclasses and into
        /// iterator MoveNext bodies. The visited set is shared across one IsOwnerSensitive call, so
        /// cycles end and a method seen again returns false.
        /// </summary>
        private static bool ScanSensitive(MethodBase m, int depth, HashSet<MethodBase> visited)
        {
            if (m == null || !visited.Add(m)) return false;
            List<CodeInstruction> instructions;
            try { instructions = PatchProcessor.GetOriginalInstructions(m); }
            catch { return true; }  // can't read it; assume the worst
            foreach (var ci in instructions)
            {
                // Only instructions whose operand is a method (calls, ldftn and similar) matter;
                // field accesses are ignored.
                if (!(ci.operand is MethodBase target)) continue;
                string tn = target.Name;
                // Any callee whose name ends in "Rpc" counts, whatever type declares it.
                if (tn == "get_IsOwner" || tn == "get_OwnerClientId" || tn == "ChangeOwnership"
                    || tn.EndsWith("Rpc", StringComparison.Ordinal))
                    return true;
                // EquipItem is depth 0, so callees are followed down to depth 3, and at depth 3
                // only names are checked.
                if (depth >= 3) continue;
                Type decl = target.DeclaringType;
                // Engine and base-class methods are judged only by their name above; only
                // GrabbableObject subclasses are entered.
                if (decl == null || decl == typeof(GrabbableObject)
                    || !typeof(GrabbableObject).IsAssignableFrom(decl)) continue;
                if (ScanSensitive(target, depth + 1, visited)) return true;
                // EquipItem may be a coroutine; its body lives in the state machine.
                var iter = target.GetCustomAttribute<IteratorStateMachineAttribute>();
                if (iter != null
                    && ScanSensitive(AccessTools.Method(iter.StateMachineType, "MoveNext"),
                        depth + 1, visited)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returning false with __result set makes the caller run Run in place of vanilla's
        /// coroutine. Every early return true, and any exception, leaves the grab to vanilla
        /// unchanged.
        /// </summary>
        private static bool GrabObjectPrefix(PlayerControllerB __instance, ref IEnumerator __result)
        {
            try
            {
                if (!Plugin.PredictGrabs.Value || !Net.IsRemoteClient) return true;
                if (!Net.IsLocalPlayer(__instance)) return true;
                // The automated test harness calls GrabObject directly and reads its return value
                // as the result; let it exercise the vanilla path.
                if (__instance.isTestingPlayer) return true;

                GrabbableObject obj = PCB.currentlyGrabbingObject(__instance);
                // An object that is already held or pocketed, or that has no item properties, is
                // not predicted.
                if (obj == null || obj.itemProperties == null || obj.isHeld || obj.isPocketed) return true;
                NetworkObject no = obj.NetworkObject;
                if (no == null || !no.IsSpawned) return true;
                if (States.ContainsKey(no.NetworkObjectId) || Blocked(obj)
                    || IsOwnerSensitive(obj.GetType())) return true;
                // -1 means no slot can take this item, and vanilla deals with a full inventory.
                if (PCB.FirstEmptyItemSlot(__instance, obj) == -1) return true;

                // LockHeld starts true so that inputs are buffered from the first frame.
                // AliveFrame is seeded here and refreshed by Run on every step.
                var state = new GrabState
                {
                    P = __instance,
                    Obj = obj,
                    Id = no.NetworkObjectId,
                    Start = Time.time,
                    AliveFrame = Time.frameCount,
                    LockHeld = true,
                };
                // Registered before Run first steps, so a confirmation that arrives quickly still
                // finds its state.
                States[state.Id] = state;
                __result = Run(state);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Grab prediction setup failed, using vanilla grab: {ex}");
                return true;
            }
        }

        /// <summary>
        /// Intercepts only while the RPC is actually executing on this owning remote client, and
        /// only for a grab that this player is tracking. Otherwise vanilla runs. Once intercepted,
        /// vanilla's body is suppressed even if handling throws.
        /// </summary>
        private static bool GrabClientRpcPrefix(PlayerControllerB __instance,
            bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
            if (!States.TryGetValue(grabbedObject.NetworkObjectId, out GrabState s)
                || s.P != __instance) return true;

            try
            {
                if (grabValidated)
                {
                    s.Acked = true;
                    s.AckTime = Time.time;
                    Plugin.Debug($"Host confirmed grab of {Name(s)}");
                    // While Run is alive it sees Acked on its next step and finishes there.
                    if (!s.CoroutineAlive)
                    {
                        // The coroutine is no longer running; finalize here.
                        FinishGrab(s);
                        // The lock is released only if this object is still the one mid-grab;
                        // buffered inputs are cleared here, not replayed.
                        if (PCB.currentlyGrabbingObject(s.P) == s.Obj && s.P.isGrabbingObjectAnimation)
                            ReleaseLock(s, false);
                        States.Remove(s.Id);
                    }
                }
                else
                {
                    s.Invalidated = true;
                    Plugin.Debug($"Host refused grab of {Name(s)}; undoing");
                    // Rollback owns the lock only if the player is still grabbing this object.
                    if (!s.CoroutineAlive)
                        Rollback(s, PCB.currentlyGrabbingObject(s.P) == s.Obj);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error handling grab confirmation: {ex}");
            }
            return false; // suppress vanilla body
        }

        private static string Name(GrabState s) => s.Obj != null && s.Obj.itemProperties != null
            ? s.Obj.itemProperties.itemName : "?";

        /// <summary>
        /// Replaces vanilla's grab coroutine: it applies the pick-up, waits 0.1 s, plays sounds,
        /// then loops until the grab is finalized and the animation has ended. Every exit either
        /// releases the lock and removes the state, or calls Rollback, which removes it.
        /// </summary>
        private static IEnumerator Run(GrabState s)
        {
            PlayerControllerB p = s.P;
            GrabbableObject obj = s.Obj;
            // Clears vanilla's validation flags so that a result from an earlier grab is not read
            // for this one.
            PCB.grabbedObjectValidated(p) = false;
            PCB.grabInvalidated(p) = false;

            try { ApplyPredictedGrab(s); }
            catch (Exception ex) { Plugin.Log.LogError($"Predicting grab of {Name(s)} failed: {ex}"); }

            // A refusal during this short wait skips the grab sounds below.
            while (Time.time - s.Start < 0.1f && !s.Invalidated)
            {
                s.AliveFrame = Time.frameCount;
                yield return null;
            }
            s.AliveFrame = Time.frameCount;
            if (!s.Invalidated && obj != null)
            {
                try
                {
                    var sfx = StartOfRound.Instance.playerGrabSFX;
                    if (sfx != null && sfx.Length > 0)
                        p.itemAudio.PlayOneShot(sfx[UnityEngine.Random.Range(0, sfx.Length)]);
                    // Vanilla uses currentlyGrabbingObject as the held item, not the slot.
                    if (PCB.currentlyGrabbingObject(p) == obj)
                        obj.parentObject = p.localItemHolder;
                    if (obj.itemProperties.grabSFX != null)
                        p.itemAudio.PlayOneShot(obj.itemProperties.grabSFX, 1f);
                }
                catch (Exception ex) { Plugin.Log.LogError(ex); }
            }

            // Vanilla keeps the action blocked while the host decides; here the lock
            // lasts only as long as the animation, once the host has confirmed.
            float animEnd = Time.time + Mathf.Max(0f, p.grabObjectAnimationTime - 0.2f);
            // The lock ends 0.2 s before the animation would: grabObjectAnimationTime 0.4 gives
            // 0.2 s from here, and anything at or below 0.2 means no extra wait.
            while (true)
            {
                s.AliveFrame = Time.frameCount;
                if (s.Invalidated)
                {
                    Rollback(s, ownsLock: true);
                    yield break;
                }
                // Finish only once ownership has arrived, or after a grace period
                // following the host's confirmation.
                if (!s.Finalized && s.Acked && obj != null
                    && (obj.IsOwner || Time.time - s.AckTime > OwnershipGrace))
                    FinishGrab(s);
                // Both conditions are needed: a grab confirmed early but owned late keeps the lock
                // until FinishGrab has run.
                if (s.Finalized && Time.time >= animEnd)
                    break;
                if (!s.Acked && Time.time - s.Start > AckTimeout)
                {
                    // Never let the pickup stay in limbo without an answer from the host.
                    Plugin.Log.LogWarning($"No answer from host about picking up {Name(s)} after {AckTimeout} s; undoing the pick-up.");
                    Rollback(s, ownsLock: true);
                    yield break;
                }
                yield return null;
            }

            // Buffered presses are replayed only after the item is finalized in hand.
            ReleaseLock(s, replay: true);
            States.Remove(s.Id);
        }

        /// <summary> Vanilla's pickup, applied immediately, minus everything that points at the
        /// host: no ownership change and no RPCs. </summary>
        private static void ApplyPredictedGrab(GrabState s)
        {
            PlayerControllerB p = s.P;
            GrabbableObject obj = s.Obj;
            Transform t = obj.transform;
            // Snapshot of the transform and the floor and fall state, which Rollback restores
            // exactly.
            s.OldParent = t.parent;
            s.OldLocalPos = t.localPosition;
            s.OldLocalRot = t.localRotation;
            s.OldLocalScale = t.localScale;
            s.OldHasHitGround = obj.hasHitGround;
            s.OldReachedFloorTarget = obj.reachedFloorTarget;
            s.OldInFactory = obj.isInFactory;
            s.OldInElevator = obj.isInElevator;
            s.OldInShipRoom = obj.isInShipRoom;
            s.OldHasBeenHeld = obj.hasBeenHeld;
            s.OldFallTime = obj.fallTime;
            s.OldTargetFloor = obj.targetFloorPosition;
            s.OldStartFalling = obj.startFallingPosition;
            s.OldFloorYRot = obj.floorYRot;

            // PrevSlot lets Rollback switch back to the slot that was selected before.
            s.PrevSlot = p.currentItemSlot;
            s.Slot = PCB.FirstEmptyItemSlot(p, obj);
            PCB.SwitchToItemSlot(p, s.Slot, obj);
            // Applied is set straight after the slot switch, so Rollback cleans up slots and
            // fields even if a later step throws (Run catches the exception).
            s.Applied = true;  // everything below must be undoable

            GrabbableObject held = p.currentlyHeldObjectServer;
            // If nothing ended up held, only the snapshot and slot indices remain for Rollback to
            // use.
            if (held == null) return; // slot switch refused; nothing to predict

            held.EnablePhysics(false);
            held.isHeld = true;
            held.hasHitGround = false;
            held.isInFactory = p.isInsideFactory;
            p.SetItemInElevator(p.isInHangarShipRoom, p.isInElevator, held);
            StartOfRound pm = p.playersManager != null ? p.playersManager : StartOfRound.Instance;
            Transform oldParent = held.transform.parent;
            // Reparents only when the item is not already under the props container or elevator;
            // worldPositionStays keeps it where it is in the world.
            if (oldParent != pm.propsContainer && oldParent != pm.elevatorTransform)
                held.transform.SetParent(held.isInElevator ? pm.elevatorTransform : pm.propsContainer, worldPositionStays: true);
            p.twoHanded = held.itemProperties.twoHanded;
            p.twoHandedAnimation = held.itemProperties.twoHandedAnimation;
            // Slot 50 is the slot that Rollback clears through ItemOnlySlot.
            if (p.currentItemSlot == 50 && !StartOfRound.Instance.localHasGrabbedAnItemBefore)
            {
                // Show the first-ever utility-belt pick-up tip.
                try
                {
                    // If the save already has the flag, only the in-memory flag is set, so this
                    // check is not repeated.
                    if (!ES3.Load<bool>("grabbedItemBefore", "LCGeneralSaveData", defaultValue: false))
                    {
                        HUDManager.Instance.DisplayTip("Equipped to utility belt!",
                            "Press TAB to select the utility belt. This can only hold one-handed tools.",
                            isWarning: false, useSave: false, prefsKey: "LC_Tip1");
                        var animator = HUDManager.Instance.itemOnlySlotIconFrame.GetComponent<Animator>();
                        if (animator != null) animator.SetTrigger("firstTimeSelected");
                        ES3.Save<bool>("grabbedItemBefore", true, "LCGeneralSaveData");
                    }
                    else
                    {
                        StartOfRound.Instance.localHasGrabbedAnItemBefore = true;
                    }
                }
                catch (Exception ex) { Plugin.Debug("utility belt tip: " + ex.Message); }
            }
            Plugin.Debug($"Predicted grab of {Name(s)} into slot {s.Slot}");
        }

        /// <summary> Host confirmed: take the remaining steps. Only honoured when the local
        /// player really holds this exact item. </summary>
        private static void FinishGrab(GrabState s)
        {
            // Both Run and the RPC prefix can call this, and the flag makes it run once.
            // grabbedObjectValidated is set even when the item is not held.
            if (s.Finalized) return;
            s.Finalized = true;
            PlayerControllerB p = s.P;
            PCB.grabbedObjectValidated(p) = true;
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer == s.Obj)
            {
                // GrabItemOnClient runs only with ownership; otherwise the item stays held without
                // that step, and a warning is logged.
                if (s.Obj.IsOwner)
                {
                    s.Obj.GrabItemOnClient();
                }
                else
                {
                    Plugin.Log.LogWarning($"Host confirmed {Name(s)} but never gave us ownership; item functions may not work until re-grabbed.");
                }
                p.isHoldingObject = true;
            }
        }

        /// <summary>
        /// Clears the lock flags before the queued discard and the replay, so these run with the
        /// grab animation already over. replay false discards the buffered presses instead.
        /// </summary>
        private static void ReleaseLock(GrabState s, bool replay)
        {
            PlayerControllerB p = s.P;
            s.LockHeld = false;
            p.playerBodyAnimator.SetBool("GrabValidated", true);
            p.isGrabbingObjectAnimation = false;
            if (p.queueDiscardObject)
            {
                // Vanilla: a discard requested during the animation runs once it ends.
                p.DiscardHeldObject();
                p.queueDiscardObject = false;
            }
            if (replay)
                InputBuffer.Replay(p);
            else
                InputBuffer.Clear(p);
        }

        /// <summary>
        /// Removes the state first, so LockingStateFor and a late RPC no longer see it. ownsLock is
        /// true when Run calls, or when the player is still mid-grab of this object. Only then are
        /// the player's animation, slot selection and input buffer reset. On exception, the lock
        /// flags are still cleared when ownsLock is true.
        /// </summary>
        private static void Rollback(GrabState s, bool ownsLock)
        {
            States.Remove(s.Id);
            s.LockHeld = false;
            PlayerControllerB p = s.P;
            GrabbableObject obj = s.Obj;
            try
            {
                bool removedFromSlot = false;
                if (s.Applied && obj != null)
                {
                    // Slots are cleared only if they still hold this object, so a slot since
                    // reused by another item is left alone.
                    if (s.Slot == 50)
                    {
                        if (p.ItemOnlySlot == obj)
                        {
                            p.ItemOnlySlot = null;
                            HUDManager.Instance.itemOnlySlotIcon.enabled = false;
                        }
                    }
                    else if (s.Slot >= 0 && s.Slot < p.ItemSlots.Length
                          && p.ItemSlots[s.Slot] == obj)
                    {
                        p.ItemSlots[s.Slot] = null;
                        if (s.Slot < HUDManager.Instance.itemSlotIcons.Length)
                            HUDManager.Instance.itemSlotIcons[s.Slot].enabled = false;
                    }
                    // removedFromSlot decides below whether the previous slot is selected again.
                    if (p.currentlyHeldObjectServer == obj)
                    {
                        removedFromSlot = true;
                        p.currentlyHeldObjectServer = null;
                    }
                    // Only undo the object's own fields: if the host silently did adopt this
                    // very item (confirmation lost in the same lag), its real pickup is still
                    // on the way and vanilla logic repairs it.
                    if (obj.playerHeldBy == p)
                    {
                        obj.playerHeldBy = null;
                        obj.parentObject = null;
                        obj.isHeld = false;
                        obj.isPocketed = false;
                        p.SetItemInElevator(s.OldInShipRoom, s.OldInElevator, obj);
                        obj.transform.SetParent(s.OldParent, worldPositionStays: false);
                        obj.transform.localPosition = s.OldLocalPos;
                        obj.transform.localRotation = s.OldLocalRot;
                        obj.transform.localScale = s.OldLocalScale;
                        obj.EnablePhysics(true);
                        obj.EnableItemMeshes(true);
                        obj.hasHitGround = s.OldHasHitGround;
                        obj.reachedFloorTarget = s.OldReachedFloorTarget;
                        obj.isInFactory = s.OldInFactory;
                        obj.fallTime = s.OldFallTime;
                        obj.targetFloorPosition = s.OldTargetFloor;
                        obj.startFallingPosition = s.OldStartFalling;
                        obj.floorYRot = s.OldFloorYRot;
                        // hasBeenHeld was set permanently by the pickup (found-scrap
                        // bookkeeping); undo that side effect too.
                        if (!s.OldHasBeenHeld && obj.hasBeenHeld)
                        {
                            obj.hasBeenHeld = false;
                            StartOfRound som = StartOfRound.Instance;
                            // Found-scrap value is reduced only if the item was outside the ship,
                            // during a round on a level that spawns scrap.
                            if (!s.OldInShipRoom && som != null && !som.inShipPhase
                                && som.currentLevel != null && som.currentLevel.spawnEnemiesAndScrap
                                && RoundManager.Instance != null)
                                RoundManager.Instance.valueOfFoundScrapItems -= obj.scrapValue;
                        }
                    }
                    else if (obj.playerHeldBy != null && obj.parentObject == p.localItemHolder)
                    {
                        // Already adopted by someone else: we don't undo that, but make sure
                        // the prediction doesn't linger as a stray local-hand model.
                        obj.parentObject = obj.playerHeldBy.serverItemHolder;
                    }
                }
                if (ownsLock)
                {
                    // A dead or uncontrolled player gets no slot switch, only twoHanded cleared.
                    if (removedFromSlot && !p.isPlayerDead && p.isPlayerControlled)
                        PCB.SwitchToItemSlot(p, s.PrevSlot, null);
                    else
                        p.twoHanded = false;
                    PCB.SetSpecialGrabAnimationBool(p, false, obj);
                    // If something else is still held, the body animator is kept in its holding
                    // state.
                    if (p.currentlyHeldObjectServer != null)
                        p.playerBodyAnimator.SetBool("Grab", true);
                    p.playerBodyAnimator.SetBool("GrabInvalidated", true);
                    p.isGrabbingObjectAnimation = false;
                    PCB.currentlyGrabbingObject(p) = null;
                    p.queueDiscardObject = false;
                    PCB.grabInvalidated(p) = false;
                    InputBuffer.Clear(p);
                }
                if (obj != null && obj.itemProperties != null)
                {
                    // Removes the item's weight above 1 and clamps the result to 1–10. Example:
                    // carryWeight 1.2 and item weight 1.15 give 1.05.
                    p.carryWeight = Mathf.Clamp(p.carryWeight - (obj.itemProperties.weight - 1f), 1f, 10f);
                    StartOfRound.Instance.SendChangedWeightEvent();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Undoing grab of {Name(s)} failed: {ex}");
                if (ownsLock)
                {
                    p.isGrabbingObjectAnimation = false;
                    PCB.currentlyGrabbingObject(p) = null;
                }
            }
        }
    }
}
