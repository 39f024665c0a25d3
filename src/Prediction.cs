/*
 * Provides two client-side features, installed as Harmony patches: enemy movement prediction and
 * predicted item grabs. EnemySmoothing records each received enemy position RPC in a per-enemy
 * Track and derives a smoothed velocity and update interval from the samples. Around every
 * EnemyAI.Update it briefly swaps the synced target for an extrapolated one, clamped in length and
 * by a navmesh raycast, and restores the target afterwards. GrabPrediction replaces the GrabObject
 * coroutine on a remote client with Run, which applies the pick-up locally and saves the item's
 * prior state in a GrabState keyed by network object id. The host's GrabObjectClientRpc answer
 * sets Acked or Invalidated on that state, and the coroutine, or the RPC prefix itself once the
 * coroutine stopped running, finishes or rolls back the grab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ItemLagFix
{
    /// <summary>
    /// Remote clients see enemies late, between sparse position updates. Extrapolate each
    /// remote enemy's synced target by its measured velocity, clamped against the navmesh
    /// so it cannot slide through walls. Applied around EnemyAI.Update: the predicted target
    /// is set before Update runs and the real one restored afterwards, so prediction error
    /// never accumulates.
    /// </summary>
    internal static class EnemySmoothing
    {
        private const float MaxPredictMeters = 2.5f;  // cap on the predicted displacement
        private const float StaleSeconds = 0.75f;     // no update this long -> stop extrapolating
        private const float TeleportSpeed = 30f;      // m/s; an observed jump this fast is a
                                                      // teleport: drop history,
                                                      // never smear velocity through it
        private const float FadeSeconds = 0.2f;       // ease correction in past the hold point
        /// <summary>
        /// Time of the next sweep of destroyed enemies; Purge moves it 10 s ahead, and it starts at
        /// zero, so the first received update after load triggers a sweep.
        /// </summary>
        private static float nextPurge;
        // Per-enemy receive history.
        private static readonly Dictionary<EnemyAI, Track> tracks = new Dictionary<EnemyAI, Track>();

        /// <summary>
        /// Installs nothing unless the compatibility check passes. The Update patch is only
        /// installed once a receive postfix is bound, because Track entries and their velocities
        /// come only from received updates.
        /// </summary>
        internal static void Apply()
        {
            var t = typeof(EnemyAI);
            var self = typeof(EnemySmoothing);
            if (!Compat.Require("Enemy movement prediction", () =>
                Compat.Has(t, "serverPosition", "syncMovementSpeed", "isEnemyDead", "inSpecialAnimation", "Update")
                & Compat.AuditCode(typeof(EnemySmoothing))))
                return;
            bool syncBound = false;
            // Either RPC name may exist with a single Vector3 parameter; each successful patch
            // marks the sync as bound, and binding both is harmless.
            foreach (var n in new[] { "UpdateEnemyPositionRpc", "UpdateEnemyPositionClientRpc" })
                if (Plugin.Patch(Compat.QMethod(t, n, new[] { typeof(Vector3) }, true), "enemy position updates",
                    null, Plugin.HM(self, nameof(ReceivePostfix)), null, true, null))
                    syncBound = true;
            if (!syncBound)
            {
                Plugin.Log.LogWarning("Enemy movement prediction is turned off: could not find the enemy position update in this game version.");
                return;
            }
            // A finalizer rather than a postfix restores the real target, because Harmony runs
            // finalizers even when Update throws, so a predicted target cannot be left in
            // serverPosition.
            Plugin.Patch(AccessTools.DeclaredMethod(t, "Update"), "enemy movement prediction",
                Plugin.HM(self, nameof(UpdatePrefix)), null, null, false,
                Plugin.HM(self, nameof(UpdateFinalizer)));
        }

        internal static void Reset() => tracks.Clear();

        /// <summary>
        /// Runs after the position RPC; __0 is its Vector3 argument, the new synced position. The
        /// owner and calls for which Net.IsExecutingRpc reports false are ignored.
        /// </summary>
        private static void ReceivePostfix(EnemyAI __instance, Vector3 __0)
        {
            if (__instance.IsOwner || !Net.IsExecutingRpc(__instance)) return;
            float now = Time.time;
            if (now > nextPurge) Purge(now);
            if (!tracks.TryGetValue(__instance, out var tr))
            {
                // A first sample stores only position and time; HasVel stays false, so no
                // prediction happens until a second usable sample arrives.
                tracks[__instance] = new Track { LastPos = __0, LastTime = now };
                return;
            }
            float dt = now - tr.LastTime;
            // A sample under 20 ms after the previous one moves LastPos but keeps LastTime, so the
            // next dt spans from the older sample and never divides a step by a tiny interval.
            if (dt < 0.02f) { tr.LastPos = __0; return; } // too close to the last one to be a new sample
            var step = __0 - tr.LastPos;
            // teleports are instant; never smear velocity through that
            if (dt > StaleSeconds || step.magnitude > TeleportSpeed * dt)
            { tr.HasVel = false; tr.Vel = Vector3.zero; }
            else
            {
                var v = step / dt;
                // Exponential smoothing with weight 0.6 on the new sample: an old 2 m/s and a new
                // 4 m/s give 2 + 0.6 × 2 = 3.2 m/s.
                tr.Vel = tr.HasVel ? Vector3.Lerp(tr.Vel, v, 0.6f) : v;
                tr.HasVel = true;
                // Tracks the usual gap between updates with weight 0.3, kept within 0.1–0.6 s:
                // from 0.2 s, a 0.4 s gap gives 0.26 s.
                tr.Interval = Mathf.Clamp(Mathf.Lerp(tr.Interval, dt, 0.3f), 0.1f, 0.6f);
            }
            tr.LastPos = __0; tr.LastTime = now;
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null through the overloaded ==, so their keys
        /// are collected first and removed afterwards, since a Dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        private static void Purge(float now)
        {
            nextPurge = now + 10f;
            var dead = new List<EnemyAI>();
            foreach (var kv in tracks) if (kv.Key == null) dead.Add(kv.Key);
            foreach (var k in dead) tracks.Remove(k);
        }

        /// <summary>
        /// The triple-underscore parameters bind the private EnemyAI fields by name; serverPosition
        /// is by ref so it can be replaced for the length of Update. __state tells the finalizer
        /// whether a swap was made.
        /// </summary>
        private static void UpdatePrefix(EnemyAI __instance, ref Vector3 ___serverPosition,
            float ___syncMovementSpeed, bool ___isEnemyDead, bool ___inSpecialAnimation, out bool __state)
        {
            __state = false;
            if (!Plugin.PredictEnemyMovement.Value || __instance.IsOwner
                || ___isEnemyDead || ___inSpecialAnimation)
                return; // dead/animating enemies are anchored and moved by local logic
            // A zero target counts as not yet synced, and an enemy with no Track has no samples to
            // extrapolate.
            if (___serverPosition == Vector3.zero || !tracks.TryGetValue(__instance, out var tr))
                return;
            // A difference over 1 cm (0.0001 squared) means the target changed without passing
            // through this prefix and finalizer pair; LastTime is reset with it so extrapolation
            // restarts from zero.
            if ((___serverPosition - tr.LastPos).sqrMagnitude > 0.0001f)
            {   // a sync came since the last frame: fresh baseline, no stale velocity
                tr.LastPos = ___serverPosition; tr.LastTime = Time.time; tr.HasVel = false; tr.Vel = Vector3.zero;
                return;
            }
            if (!tr.HasVel) return;
            float since = Time.time - tr.LastTime; // hold: no fresh data past the interval
            // Look-ahead is the configured milliseconds plus syncMovementSpeed clamped to 0–0.5 s.
            float look = Plugin.EnemyLookAheadMs.Value / 1000f + Mathf.Clamp(___syncMovementSpeed, 0f, 0.5f);
            // Elapsed time is capped at Interval so the prediction holds still once the expected
            // update is due. Example: Vel 4 m/s, Interval 0.2 s, look 0.1 s: at since 0.1 s pred
            // is 4 × 0.2 = 0.8 m, and from 0.2 s on it stays at 1.2 m.
            Vector3 pred = tr.Vel * (Mathf.Min(since, tr.Interval) + look);
            float fadeStart = tr.Interval * 1.2f + 0.05f; // past the expected gap: ease off rather than snap back
            // With Interval 0.2 s fading starts at 0.29 s; at 0.39 s the offset is halved and from
            // 0.49 s it is zero.
            if (since > fadeStart) pred *= Mathf.Clamp01(1f - (since - fadeStart) / FadeSeconds);
            // 0.0004 is 0.02 squared.
            if (pred.sqrMagnitude < 0.0004f) return; // under 2 cm: below anything visible
            // Keeps the direction and shortens the offset to 2.5 m.
            if (pred.sqrMagnitude > MaxPredictMeters * MaxPredictMeters) pred = pred.normalized * MaxPredictMeters;
            // never slide the target through level geometry
            if (NavMesh.SamplePosition(tr.LastPos, out var src, 1.5f, NavMesh.AllAreas)
                && NavMesh.Raycast(src.position, src.position + pred, out var wall, NavMesh.AllAreas))
            {
                float full = pred.magnitude;
                pred *= full > 0f ? Mathf.Clamp01(wall.distance / full) : 0f;
            }
            // Predicted is anchor plus offset; the anchor equals serverPosition to within 1 cm
            // here because of the rebaseline check above. Real is kept for the finalizer.
            tr.Real = ___serverPosition; tr.Predicted = tr.LastPos + pred;
            ___serverPosition = tr.Predicted; __state = true;
        }

        /// <summary>
        /// Any movement Update applied to the predicted target is carried over onto the real one.
        /// </summary>
        private static void UpdateFinalizer(EnemyAI __instance, ref Vector3 ___serverPosition, bool __state)
        {
            if (!__state || !tracks.TryGetValue(__instance, out var tr)) return;
            Vector3 move = ___serverPosition - tr.Predicted;
            ___serverPosition = tr.Real + move;              // back to the real target
            // Shifting the anchor by the same amount keeps LastPos equal to serverPosition, so the
            // next prefix does not mistake Update's own movement for a new sync and drop the
            // velocity.
            tr.LastPos += move;                              // same offset on the held anchor
        }

        /// <summary>
        /// A class, so entries fetched with TryGetValue are changed in place without writing them
        /// back. Interval starts at 0.2 s until measured.
        /// </summary>
        private sealed class Track
        {
            public Vector3 LastPos;
            public float LastTime;
            public Vector3 Vel;
            public bool HasVel;
            public float Interval = 0.2f;
            public Vector3 Real, Predicted;
        }
    }

    /// <summary>
    /// One in-flight predicted grab. Applied is set once the item has been switched into a slot,
    /// Acked or Invalidated come from the host's answer, Finalized from FinishGrab, and LockHeld
    /// while this grab owns the player's grab lock. The Old fields are the snapshot Rollback
    /// restores.
    /// </summary>
    internal sealed class GrabState
    {
        internal PlayerControllerB P;
        internal GrabbableObject Obj;
        internal ulong Id;
        internal int PrevSlot, Slot = -1;
        internal bool Applied, Acked, Invalidated, Finalized, LockHeld;
        internal float Start, AckTime;
        internal int AliveFrame;       // last Time.frameCount the coroutine ran a frame
        internal Transform OldParent;  // the grab may reparent the item before confirmation,
                                       // so a refusal must restore it
        internal Vector3 OldLocalPos, OldLocalScale;
        internal Quaternion OldLocalRot;
        internal bool OldHasHitGround, OldReachedFloorTarget, OldInFactory, OldInElevator, OldInShipRoom,
            OldHasBeenHeld;
        internal float OldFallTime;
        internal Vector3 OldTargetFloor, OldStartFalling;
        internal int OldFloorYRot;
        /// <summary>
        /// Run stamps AliveFrame on each resume; a coroutine that has not resumed for more than two
        /// frames counts as stopped, and the RPC prefix then handles the answer itself.
        /// </summary>
        internal bool CoroutineAlive => Time.frameCount - AliveFrame <= 2;
    }

    /// Client-side grab prediction. Vanilla grabs wait for the host's answer before
    /// anything happens. Here the pick-up plays at once and is unwound if the host refuses.
    internal static class GrabPrediction
    {
        /// <summary>
        /// Keyed by network object id, so at most one predicted grab per object; a second grab of
        /// the same object falls back to vanilla.
        /// </summary>
        internal static readonly Dictionary<ulong, GrabState> States = new Dictionary<ulong, GrabState>();
        /// <summary>
        /// Argument positions in GrabObjectClientRpc of the grabbed object reference and the first
        /// bool, found in Apply; -1 until then.
        /// </summary>
        private static int ackRefIdx = -1, ackBoolIdx = -1;
        private static bool reparentOnGrab;
        private static HashSet<string> blocklist = new HashSet<string>();
        /// <summary>
        /// The config string last parsed, compared by reference so the set is rebuilt only when the
        /// config value object changes.
        /// </summary>
        private static string blocklistRaw;
        private static readonly Dictionary<Type, bool> sensitiveCache = new Dictionary<Type, bool>();
        /// <summary>
        /// Seconds without any host answer before Run undoes the grab.
        /// </summary>
        private const float AckTimeout = 15f;
        /// <summary>
        /// Seconds after the ack to wait for item ownership before finishing the grab anyway.
        /// </summary>
        private const float OwnershipGrace = 3f;

        internal static void Apply()
        {
            var t = typeof(PlayerControllerB);
            var self = typeof(GrabPrediction);
            if (!Compat.Require("Grab prediction", () =>
                PCB.HasGrabMethods & Compat.Has(t, "GrabObject", "GrabObjectClientRpc")
                & Compat.AuditCode(typeof(GrabPrediction), typeof(GrabState))))
                return;
            var grabClientRpc = AccessTools.Method(t, "GrabObjectClientRpc");
            ackRefIdx = Net.RefArgIndex(grabClientRpc, "grabbedObject");
            // GrabClientRpcPrefix reads the answer through these two indices, so prediction stays
            // off if either is missing.
            ackBoolIdx = Array.FindIndex(grabClientRpc.GetParameters(), p => p.ParameterType == typeof(bool));
            if (ackRefIdx < 0 || ackBoolIdx < 0)
            {
                Plugin.Log.LogWarning("Grab prediction is turned off: GrabObjectClientRpc has an unexpected shape in this game version.");
                return;
            }
            // Scans the original IL for any use of a field named propsContainer; when the IL
            // cannot be read, the result falls back to whether the item-only slot member exists.
            try // reparent on grab only if the game version does so itself
            { reparentOnGrab = PatchProcessor.GetOriginalInstructions(grabClientRpc).Any(
                ci => ci.operand is FieldInfo fi && fi.Name == "propsContainer"); }
            catch { reparentOnGrab = PCB.ItemOnlySlot.Exists; }
            Plugin.Patch(AccessTools.Method(t, "GrabObject"), "grab prediction",
                Plugin.HM(self, nameof(GrabObjectPrefix)), null, null, false, null);
            Plugin.Patch(grabClientRpc, "grab confirmation",
                Plugin.HM(self, nameof(GrabClientRpcPrefix)), null, null, false, null);
        }

        internal static void Reset()
        {
            States.Clear();
        }

        // The in-flight grab that currently holds this player's grab lock, if any.
        internal static GrabState LockingStateFor(PlayerControllerB p)
        {
            foreach (var s in States.Values)
                if (s.P == p && s.LockHeld && s.CoroutineAlive) return s;
            return null;
        }

        /// <summary>
        /// Example: "Shovel, key ,," parses to {Shovel, key}, matched case-insensitively against
        /// itemName. A null itemName is looked up as "", which is never in the set because empty
        /// entries are skipped.
        /// </summary>
        private static bool Blocked(GrabbableObject obj)
        {
            string raw = Plugin.GrabBlocklist.Value ?? "";
            if (!ReferenceEquals(raw, blocklistRaw))
            {
                blocklistRaw = raw;
                blocklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in raw.Split(','))
                {
                    string n = s.Trim();
                    if (n.Length > 0) blocklist.Add(n);
                }
            }
            return blocklist.Count > 0 && obj.itemProperties != null
                && blocklist.Contains(obj.itemProperties.itemName ?? "");
        }

        // An item whose EquipItem overrides (or what they call) read ownership or do
        // network work may behave differently while the grab is only predicted, so such
        // items use the vanilla grab. The blocklist is for the rare item this misses:
        // use its itemName.
        internal static bool IsOwnerSensitive(Type type)
        {
            // Results are cached per type, negatives included. The walk checks each class's own
            // EquipItem from the item type upward, stops before GrabbableObject, and ends at the
            // first hit; visited is shared so a method seen at one level is not scanned again.
            if (sensitiveCache.TryGetValue(type, out bool known)) return known;
            bool r = false;
            var visited = new HashSet<MethodBase>();
            for (Type c = type; c != null && c != typeof(GrabbableObject) && !r; c = c.BaseType)
            {
                var m = Compat.QMethod(c, "EquipItem", Type.EmptyTypes, true);
                if (m != null && ScanSensitive(m, 0, visited)) r = true;
            }
            sensitiveCache[type] = r;
            if (r) Plugin.Debug(type.Name + " picks up with ownership-dependent code; not predicting its grab");
            return r;
        }

        // True if the method reads ownership, changes it, or calls an Rpc; follows calls
        // into item subclasses (and their iterator MoveNext) up to depth 3.
        private static bool ScanSensitive(MethodBase m, int depth, HashSet<MethodBase> visited)
        {
            if (m == null || !visited.Add(m)) return false;
            List<CodeInstruction> ins;
            try { ins = PatchProcessor.GetOriginalInstructions(m); }
            catch { return true; } // cannot read it -> assume the worst
            foreach (var c in ins)
            {
                if (!(c.operand is MethodBase mb)) continue;
                string n = mb.Name;
                if (n == "get_IsOwner" || n == "get_OwnerClientId" || n == "ChangeOwnership"
                    || n.EndsWith("Rpc", StringComparison.Ordinal))
                    return true;
                if (depth >= 3) continue;
                Type dt = mb.DeclaringType;
                // Only methods declared on GrabbableObject subclasses are followed;
                // GrabbableObject's own methods and other types are not.
                if (dt == null || dt == typeof(GrabbableObject) || !typeof(GrabbableObject).IsAssignableFrom(dt))
                    continue;
                if (ScanSensitive(mb, depth + 1, visited)) return true;
                // An iterator method's body runs in its state machine's MoveNext, so that is
                // scanned as well.
                var iter = mb.GetCustomAttribute<IteratorStateMachineAttribute>();
                if (iter != null && ScanSensitive(AccessTools.Method(iter.StateMachineType, "MoveNext"), depth + 1, visited))
                    return true;
            }
            return false;
        }

        // prefix on PlayerControllerB.GrabObject: replaces the coroutine with a predicted one.
        private static bool GrabObjectPrefix(PlayerControllerB __instance, ref IEnumerator __result)
        {
            try
            {
                if (!Plugin.PredictGrabs.Value) return true;
                if (!Net.IsRemoteClient || !Net.IsLocalPlayer(__instance)) return true;
                if (PCB.isTestingPlayer.Get(__instance, false))
                    return true;
                GrabbableObject obj = PCB.currentlyGrabbingObject(__instance);
                if (obj == null || obj.itemProperties == null || obj.isHeld || obj.isPocketed) return true;
                NetworkObject noObj = obj.NetworkObject;
                if (noObj == null || !noObj.IsSpawned) return true;
                if (States.ContainsKey(noObj.NetworkObjectId)) return true;
                if (Blocked(obj) || IsOwnerSensitive(obj.GetType())) return true;
                // -1 means no free slot; the vanilla grab handles the full-inventory case.
                if (PCB.FirstEmptyItemSlot(__instance, obj) == -1) return true;
                // LockHeld starts true: from here until ReleaseLock or Rollback this grab owns the
                // player's grab lock.
                var s = new GrabState { P = __instance, Obj = obj, Id = noObj.NetworkObjectId, Start = Time.time, AliveFrame = Time.frameCount, LockHeld = true };
                States[s.Id] = s;
                __result = Run(s);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Grab prediction setup failed, using vanilla grab: {ex}");
                return true;
            }
        }

        // The host's answer to a predicted grab: confirm it or undo it.
        private static bool GrabClientRpcPrefix(PlayerControllerB __instance, object[] __args)
        {
            if (!__instance.IsOwner || !Net.IsRemoteClient || !Net.IsExecutingRpc(__instance)) return true;
            if (!Net.TryArgRef(__args, ackRefIdx, out var grabbed) || !(__args[ackBoolIdx] is bool ok)) return true;
            if (!States.TryGetValue(grabbed.NetworkObjectId, out var s) || s.P != __instance)
                return true;
            try
            {
                if (ok)
                {
                    s.Acked = true;
                    s.AckTime = Time.time;
                    Plugin.Debug("Host confirmed grab of " + Name(s));
                    // While Run is alive it sees Acked on its next frame and finishes itself;
                    // otherwise the grab is completed here, releasing the lock without replaying
                    // input only if the player is still mid-grab with this object.
                    if (!s.CoroutineAlive) // finished while waiting for the reply
                    {
                        FinishGrab(s);
                        if (PCB.currentlyGrabbingObject(s.P) == s.Obj && s.P.isGrabbingObjectAnimation)
                            ReleaseLock(s, replay: false);
                        States.Remove(s.Id);
                    }
                }
                else
                {
                    s.Invalidated = true;
                    Plugin.Debug("Host refused grab of " + Name(s) + "; undoing");
                    // ownsLock is true only while the player's currentlyGrabbingObject is still
                    // this object, so a later grab's lock is left alone.
                    if (!s.CoroutineAlive) // the coroutine is gone: it never saw the flag
                        Rollback(s, ownsLock: PCB.currentlyGrabbingObject(s.P) == s.Obj);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error handling grab confirmation: {ex}");
            }
            return false;
        }

        private static string Name(GrabState s) => s.Obj != null && s.Obj.itemProperties != null ? s.Obj.itemProperties.itemName : "?";

        // Hand-run replacement of PlayerControllerB.GrabObject.
        private static IEnumerator Run(GrabState s)
        {
            PlayerControllerB p = s.P;
            GrabbableObject obj = s.Obj;
            PCB.SetGrabbedObjectValidated(p, false);
            PCB.SetGrabInvalidated(p, false);
            try
            {
                // A failure here is only logged; if it came before the slot switch, Applied stays
                // false and a later Rollback skips the slot and transform restore.
                ApplyPredictedGrab(s);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Predicting grab of {Name(s)} failed: {ex}");
            }

            // let an early refusal skip the grab sounds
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
                    AudioClip[] stock = PCB.playerGrabSFX.Get(StartOfRound.Instance, null);
                    if (stock != null && stock.Length > 0)
                        p.itemAudio.PlayOneShot(stock[Random.Range(0, stock.Length)]);
                    if (PCB.currentlyGrabbingObject(p) == obj)
                        obj.parentObject = p.localItemHolder;
                    if (obj.itemProperties.grabSFX != null)
                        p.itemAudio.PlayOneShot(obj.itemProperties.grabSFX, 1f);
                }
                catch (Exception ex) { Plugin.Log.LogError(ex); }
            }

            // Example: a 0.5 s grab animation time gives an end 0.3 s from now; below 0.2 s the
            // end is now.
            float animEnd = Time.time + Mathf.Max(0f, p.grabObjectAnimationTime - 0.2f);
            while (true)
            {
                s.AliveFrame = Time.frameCount;
                if (s.Invalidated)
                {
                    Rollback(s, ownsLock: true);
                    yield break;
                }
                // Finishing waits for item ownership, or for 3 s after the ack if ownership never
                // arrives.
                if (!s.Finalized && s.Acked && obj != null
                    && (obj.IsOwner || Time.time - s.AckTime > OwnershipGrace))
                    FinishGrab(s);
                // Leaving the loop needs both a finished grab and a past animEnd; an early ack
                // still waits out the animation.
                if (s.Finalized && Time.time >= animEnd) break;
                // The timeout counts from Start and only while unanswered; an acked grab waiting
                // for ownership cannot time out.
                if (!s.Acked && Time.time - s.Start > AckTimeout)
                {
                    Plugin.Log.LogWarning($"No answer from host about picking up {Name(s)} after {AckTimeout:0} s; undoing the pick-up.");
                    Rollback(s, ownsLock: true);
                    yield break;
                }
                yield return null;
            }

            ReleaseLock(s, replay: true);
            States.Remove(s.Id);
        }

        // mirrors the local part of vanilla's pick-up, saving what a refusal must restore
        private static void ApplyPredictedGrab(GrabState s)
        {
            PlayerControllerB p = s.P;
            GrabbableObject obj = s.Obj;
            Transform tf = obj.transform;
            s.OldParent = tf.parent;
            s.OldLocalPos = tf.localPosition;
            s.OldLocalRot = tf.localRotation;
            s.OldLocalScale = tf.localScale;
            s.OldHasHitGround = obj.hasHitGround;
            s.OldReachedFloorTarget = PCB.reachedFloorTarget.Get(obj, false);
            s.OldInFactory = obj.isInFactory;
            s.OldInElevator = obj.isInElevator;
            s.OldInShipRoom = obj.isInShipRoom;
            s.OldHasBeenHeld = PCB.hasBeenHeld.Get(obj, false);
            s.OldFallTime = obj.fallTime;
            s.OldTargetFloor = obj.targetFloorPosition;
            s.OldStartFalling = obj.startFallingPosition;
            s.OldFloorYRot = PCB.floorYRot.Get(obj, 0);
            s.PrevSlot = p.currentItemSlot;
            s.Slot = PCB.FirstEmptyItemSlot(p, obj);
            PCB.SwitchToItemSlot(p, s.Slot, obj);
            s.Applied = true;

            GrabbableObject held = p.currentlyHeldObjectServer;
            if (held == null) return;
            held.EnablePhysics(false);
            held.isHeld = true;
            held.hasHitGround = false;
            held.isInFactory = p.isInsideFactory;
            p.SetItemInElevator(p.isInHangarShipRoom, p.isInElevator, held);
            StartOfRound room = p.playersManager != null ? p.playersManager : StartOfRound.Instance;
            Transform par = held.transform.parent;
            // Reparents only when the item is not already under the props container or elevator;
            // worldPositionStays true keeps its world pose.
            if (reparentOnGrab && par != room.propsContainer && par != room.elevatorTransform)
                held.transform.SetParent(held.isInElevator ? room.elevatorTransform : room.propsContainer, true);
            p.twoHanded = held.itemProperties.twoHanded;
            p.twoHandedAnimation = held.itemProperties.twoHandedAnimation;
            // first pick-up into the utility belt slot shows the vanilla tip
            if (p.currentItemSlot == 50 && PCB.localHasGrabbedAnItemBefore.Exists
                && !PCB.localHasGrabbedAnItemBefore.Get(StartOfRound.Instance, false))
            {
                try { UtilityBeltTip(); }
                catch (Exception ex) { Plugin.Debug("utility belt tip: " + ex.Message); }
            }
            Plugin.Debug($"Predicted grab of {Name(s)} into slot {s.Slot}");
        }

        // Slot 50 is the utility belt. Non-inlined so a missing game member can only
        // fail inside this method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        [CompatOptional]
        private static void UtilityBeltTip()
        {
            // The save file flag decides whether the tip is shown; once it is set, only the
            // in-memory flag is updated.
            if (!ES3.Load("grabbedItemBefore", "LCGeneralSaveData", false))
            {
                HUDManager.Instance.DisplayTip("Equipped to utility belt!",
                    "Press TAB to select the utility belt. This can only hold one-handed tools.",
                    isWarning: false, useSave: false, prefsKey: "LC_Tip1");
                Image frame = PCB.itemOnlySlotIconFrame.Get(HUDManager.Instance, null);
                Animator anim = frame != null ? frame.GetComponent<Animator>() : null;
                if (anim != null)
                    anim.SetTrigger("firstTimeSelected");
                ES3.Save("grabbedItemBefore", true, "LCGeneralSaveData");
            }
            else
                PCB.localHasGrabbedAnItemBefore.Set(StartOfRound.Instance, true);
        }

        // Run once the host's ack is in hand and ownership has arrived (or the grace
        // period ran out). No-op if already finished.
        private static void FinishGrab(GrabState s)
        {
            // Finalized is set before any work, so the RPC prefix and Run cannot both complete the
            // grab.
            if (s.Finalized) return;
            s.Finalized = true;
            PlayerControllerB p = s.P;
            PCB.SetGrabbedObjectValidated(p, true);
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer == s.Obj)
            {
                // GrabItemOnClient runs only when this client owns the item; without ownership the
                // item is still marked held.
                if (s.Obj.IsOwner) s.Obj.GrabItemOnClient();
                else Plugin.Log.LogWarning("Host confirmed " + Name(s)
                    + " but never gave us ownership; item functions may not work until re-grabbed.");
                p.isHoldingObject = true;
            }
        }

        /// <summary>
        /// A drop queued during the grab is carried out now. replay chooses between firing the
        /// input buffered during the grab and discarding it.
        /// </summary>
        private static void ReleaseLock(GrabState s, bool replay)
        {
            PlayerControllerB p = s.P;
            s.LockHeld = false;
            p.playerBodyAnimator.SetBool("GrabValidated", true);
            p.isGrabbingObjectAnimation = false;
            if (PCB.queueDiscardObject.Get(p, false))
            {
                p.DiscardHeldObject(false, null, default(Vector3), true);
                PCB.queueDiscardObject.Set(p, false);
            }
            if (replay) InputBuffer.Replay(p);
            else InputBuffer.Clear(p); // a refused grab must never fire what was pressed mid-flight
        }

        // Returns the local client to its true state. ownsLock says whether we still hold
        // isGrabbingObjectAnimation / currentlyGrabbingObject.
        private static void Rollback(GrabState s, bool ownsLock)
        {
            // Removing the state first means a late answer for this id finds nothing and passes to
            // vanilla.
            States.Remove(s.Id);
            s.LockHeld = false;
            PlayerControllerB p = s.P;
            GrabbableObject obj = s.Obj;
            try
            {
                bool wasHeld = false;
                if (s.Applied && obj != null)
                {
                    // take the item out of whichever slot it landed in - unless something
                    // else has already been put there
                    if (s.Slot == 50)
                    {
                        // ReferenceEquals checks that the slot still holds this item, so an item
                        // put there since is kept.
                        if (ReferenceEquals(PCB.ItemOnlySlot.Get(p, null), obj))
                        {
                            PCB.ItemOnlySlot.Set(p, null);
                            Image ico = PCB.SlotIcon(50);
                            if (ico != null) ico.enabled = false;
                        }
                    }
                    else if (s.Slot >= 0 && s.Slot < p.ItemSlots.Length && ReferenceEquals(p.ItemSlots[s.Slot], obj))
                    {
                        p.ItemSlots[s.Slot] = null;
                        Image ico = PCB.SlotIcon(s.Slot);
                        if (ico != null) ico.enabled = false;
                    }
                    if (p.currentlyHeldObjectServer == obj)
                    {
                        wasHeld = true;
                        p.currentlyHeldObjectServer = null;
                    }
                    // Restoring applies only while this player still holds the item; the parent is
                    // set without keeping the world pose, and then the saved local position,
                    // rotation and scale are applied.
                    if (ReferenceEquals(obj.playerHeldBy, p))
                    {
                        obj.playerHeldBy = null;
                        obj.parentObject = null;
                        obj.isHeld = false;
                        obj.isPocketed = false;
                        p.SetItemInElevator(s.OldInShipRoom, s.OldInElevator, obj);
                        // restore the full transform
                        obj.transform.SetParent(s.OldParent, false);
                        obj.transform.localPosition = s.OldLocalPos;
                        obj.transform.localRotation = s.OldLocalRot;
                        obj.transform.localScale = s.OldLocalScale;
                        obj.EnablePhysics(true);
                        obj.EnableItemMeshes(true);
                        obj.hasHitGround = s.OldHasHitGround;
                        PCB.reachedFloorTarget.Set(obj, s.OldReachedFloorTarget);
                        obj.isInFactory = s.OldInFactory;
                        obj.fallTime = s.OldFallTime;
                        obj.targetFloorPosition = s.OldTargetFloor;
                        obj.startFallingPosition = s.OldStartFalling;
                        PCB.floorYRot.Set(obj, s.OldFloorYRot);
                        // only undo what the predicted grab could have changed - an item that
                        // was already held before keeps the scrap it has been credited
                        if (PCB.hasBeenHeld.Exists && !s.OldHasBeenHeld && PCB.hasBeenHeld.Get(obj, false))
                        {
                            PCB.hasBeenHeld.Set(obj, false);
                            var som = StartOfRound.Instance;
                            var rm = RoundManager.Instance;
                            if (!s.OldInShipRoom && som != null && !som.inShipPhase
                                && som.currentLevel != null && som.currentLevel.spawnEnemiesAndScrap && rm != null)
                                PCB.valueOfFoundScrapItems.Set(rm,
                                    PCB.valueOfFoundScrapItems.Get(rm, 0) - obj.scrapValue);
                        }
                    }
                    else if (obj.playerHeldBy != null && obj.parentObject == p.localItemHolder)
                    {
                        // another player holds this object now
                        obj.parentObject = obj.playerHeldBy.serverItemHolder;
                    }
                }
                if (ownsLock)
                {
                    // Switches back to the previous slot only when the item had been the held
                    // object and the player is alive and controlled; otherwise only the two-handed
                    // flag is cleared.
                    if (wasHeld && !p.isPlayerDead && p.isPlayerControlled)
                        PCB.SwitchToItemSlot(p, s.PrevSlot, null);
                    else
                        p.twoHanded = false;
                    PCB.SetSpecialGrabAnimationBool(p, false, obj);
                    if (p.currentlyHeldObjectServer != null) p.playerBodyAnimator.SetBool("Grab", true);
                    p.playerBodyAnimator.SetBool("GrabInvalidated", true);
                    p.isGrabbingObjectAnimation = false;
                    PCB.SetCurrentlyGrabbingObject(p, null);
                    PCB.queueDiscardObject.Set(p, false);
                    PCB.SetGrabInvalidated(p, false);
                    InputBuffer.Clear(p);
                }
                if (obj != null && obj.itemProperties != null)
                {
                    // Subtracts the item's extra weight and clamps to 1–10: carry 1.3 with weight
                    // 1.2 gives 1.1.
                    p.carryWeight = Mathf.Clamp(p.carryWeight - (obj.itemProperties.weight - 1f), 1f, 10f);
                    PCB.SendChangedWeightEvent();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Undoing grab of {Name(s)} failed: {ex}");
                // After a failure the grab lock is still released so the player can grab again.
                if (ownsLock)
                {
                    p.isGrabbingObjectAnimation = false;
                    PCB.SetCurrentlyGrabbingObject(p, null);
                }
            }
        }
    }
}
