/*
 * Cuts per-frame cost in game code by rewriting its IL with Harmony transpilers and by changing
 * one Unity logging setting. One transpiler swaps parameterless FindObjectOfType<T>() calls in a
 * fixed list of methods for FindCache.Get<T>(), which keeps one cached result per type. The other
 * replaces Debug.Log(object) calls with a pop, in methods found by scanning the game assembly and
 * by fixed lists, keeping only those whose IL calls Debug.Log. Every Apply method returns at once
 * when its setting is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ItemLagFix.V1
{
    /// <summary>
    /// Replaces Object.FindObjectOfType&lt;T&gt;() - a scan of the whole scene - with a cached lookup for the places that run
    /// it every frame or on every item interaction.  The search result is re-validated cheaply each call and a fresh search is
    /// only done when the cached object is gone, so behaviour is unchanged apart from queries for objects that don't exist
    /// being retried at most every 0.5 s instead of every frame.
    /// </summary>
    public static class FindCache
    {
        /// <summary>
        /// Example: a miss at 10.0 s sets the next search to 10.5 s; calls at 10.2 s return null
        /// without scanning, and the first call at or after 10.5 s scans again.
        /// </summary>
        const float MissRetrySeconds = 0.5f;

        public static T Get<T>() where T : UnityEngine.Object
        {
            var v = Slot<T>.Value;
            // UnityEngine.Object's == treats destroyed objects as null, so a cached reference that has gone stale is
            // searched for again; so is a component whose object is no longer active.
            if (v != null && !(v is Component c && !c.gameObject.activeInHierarchy))
                return v;

            float now = Time.realtimeSinceStartup;
            if (now < Slot<T>.NextSearch)
                return null;

            v = UnityEngine.Object.FindObjectOfType<T>();   // the scan we came here to avoid - and still do when we must
            Slot<T>.Value = v;
            // After a hit the delay is 0, so once that object is destroyed or deactivated the next
            // call searches at once; only misses are throttled.
            Slot<T>.NextSearch = v == null ? now + MissRetrySeconds : 0f;
            return v;
        }

        /// <summary>
        /// A nested generic static class gives each T its own pair of fields, so a lookup is a
        /// plain static field read with no dictionary; the fields are shared by all callers.
        /// </summary>
        static class Slot<T> where T : UnityEngine.Object
        {
            internal static T Value;
            internal static float NextSearch;
        }
    }

    /// <summary>
    /// Rewrites each parameterless FindObjectOfType&lt;T&gt;() call in the listed methods into FindCache.Get&lt;T&gt;(),
    /// and strips Debug.Log calls from per-frame and item-handling game code.
    /// </summary>
    static class Perf
    {
        static readonly MethodInfo cachedGet = AccessTools.Method(typeof(FindCache), nameof(FindCache.Get));

        // methods that run FindObjectOfType every frame or on every item interaction: type / method
        static readonly (string type, string method)[] findTargets = {
            ("GameNetcodeStuff.PlayerControllerB", "Discard_performed"),
            ("ClipboardItem", "Update"),
            ("BushWolfEnemy", "Update"),
            ("VehicleController", "FixedUpdate"),
            ("ShowerTrigger", "Update"),
            ("SprayPaintItem", "LateUpdate"),
            ("RagdollGrabbableObject", "Update"),
            ("DisplayPlayerMicVolume", "Update"),
        };

        internal static void ApplyFindCache()
        {
            if (!Plugin.CacheFindObjectOfType.Value) return;

            // Priority.Low orders this transpiler after higher-priority transpilers on the same
            // method, so it sees their output.
            var t = new HarmonyMethod(AccessTools.Method(typeof(Perf), nameof(FindTranspiler))) { priority = Priority.Low };
            foreach (var (type, method) in findTargets)
            {
                var declaring = AccessTools.TypeByName(type);
                // A type or method that can't be found is passed on as null, which Patch counts as
                // a failure and logs instead of throwing.
                Plugin.Patch(declaring == null ? null : AccessTools.DeclaredMethod(declaring, method), "cache FindObjectOfType in " + type + "." + method, transpiler: t);
            }
        }

        static IEnumerable<CodeInstruction> FindTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var ci in instructions)
            {
                // Only the parameterless generic UnityEngine.Object overload is matched. Get<T> is
                // also static, takes nothing and returns T, so the call opcode and the stack stay
                // as they were and only the target changes.
                if (ci.opcode == OpCodes.Call && ci.operand is MethodInfo m && m.IsGenericMethod
                    && m.Name == "FindObjectOfType" && m.DeclaringType == typeof(UnityEngine.Object) && m.GetParameters().Length == 0)
                    ci.operand = cachedGet.MakeGenericMethod(m.GetGenericArguments());
                yield return ci;
            }
        }

        // --------------------------------------------------------------- Debug.Log strip
        internal static void ApplyLogStrip()
        {
            if (!Plugin.StripLogSpam.Value) return;

            // Priority.Last makes this transpiler run after every other transpiler on the method,
            // so Debug.Log calls left by other patches are also seen.
            var t = new HarmonyMethod(AccessTools.Method(typeof(Perf), nameof(LogTranspiler))) { priority = Priority.Last };
            var asm = typeof(PlayerControllerB).Assembly;
            var targets = new List<MethodBase>();

            // 1. per-frame lifecycle methods of game types
            foreach (var type in AccessTools.GetTypesFromAssembly(asm))
            {
                if (type.IsGenericTypeDefinition) continue;
                MethodInfo[] methods;
                // Reflecting over some types can throw, for instance when a type refers to
                // something that can't be loaded; such types are skipped.
                try { methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { continue; }
                foreach (var m in methods)
                {
                    // Only non-abstract, parameterless methods whose name is in perFrameNames
                    // qualify; overloads with parameters are ignored.
                    if (!perFrameNames.Contains(m.Name) || m.IsAbstract || m.GetParameters().Length != 0) continue;
                    if (CallsDebugLog(m)) targets.Add(m);
                }
            }

            // 2. the item grab/drop/discard/use code paths
            foreach (var (type, method) in itemPathTargets)
            {
                var declaring = AccessTools.TypeByName(type);
                var m = declaring == null ? null : AccessTools.DeclaredMethod(declaring, method);
                // Names that don't resolve are skipped silently here, unlike findTargets, and a
                // method already found by the scan above is not added twice.
                if (m != null && CallsDebugLog(m) && !targets.Contains(m)) targets.Add(m);
            }

            // 3. the body of the GrabObject coroutine (a compiler generated iterator, invisible to the loops above)
            var grabBody = typeof(PlayerControllerB).GetNestedTypes(AccessTools.all)
                .FirstOrDefault(n => n.Name.StartsWith("<GrabObject>d__"));
            var moveNext = grabBody == null ? null : AccessTools.Method(grabBody, "MoveNext");
            if (moveNext != null && CallsDebugLog(moveNext)) targets.Add(moveNext);

            int n0 = 0;
            foreach (var m in targets)
            {
                // Entries listed in skip are never patched, matched by declaring type name and
                // method name.
                if (skip.Contains(m.DeclaringType?.Name + "." + m.Name)) continue;
                if (Plugin.Patch(m, "strip Debug.Log", null, null, t)) n0++;
            }
            Plugin.Log.LogInfo($"Stripped Debug.Log spam from {n0} methods.");
        }

        static bool CallsDebugLog(MethodBase m)
        {
            byte[] code;
            try { code = m.GetMethodBody()?.GetILAsByteArray(); }
            catch { return false; }                       // no readable body
            if (code == null) return false;
            var module = m.Module;
            // Walks the raw IL bytes; the bound leaves room for the four-byte token after a call
            // opcode byte, so BitConverter never reads past the end.
            for (int i = 0; i + 4 < code.Length; i++)
            {
                if (code[i] != (byte)OpCodes.Call.Value) continue;
                int token = BitConverter.ToInt32(code, i + 1);
                int table = token >> 24;                  // MethodDef / MemberRef / MethodSpec
                if (table != 0x06 && table != 0x0A && table != 0x2B) continue;
                try
                {
                    // Passing the declaring type's generic arguments lets tokens that mention its
                    // type parameters resolve; the first call resolving to Debug.Log(object)
                    // decides the answer.
                    if (module.ResolveMethod(token, m.DeclaringType?.IsGenericType == true ? m.DeclaringType.GetGenericArguments() : null, null) == debugLog)
                        return true;
                }
                catch { /* not resolvable from this assembly - ignore it */ }
            }
            return false;
        }

        /// <summary>
        /// Only the one-argument Debug.Log(object) overload is matched, so calls that pass a
        /// context object are kept.
        /// </summary>
        static readonly MethodInfo debugLog = AccessTools.Method(typeof(Debug), nameof(Debug.Log), new[] { typeof(object) });

        static IEnumerable<CodeInstruction> LogTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var ci in instructions)
            {
                // The call takes one argument and returns nothing, so a pop leaves the stack as it
                // was; the instruction is changed in place, so labels pointing at it still work.
                // The code building the message still runs.
                if (ci.opcode == OpCodes.Call && ci.operand as MethodInfo == debugLog)
                {
                    ci.opcode = OpCodes.Pop;        // drop the string argument
                    ci.operand = null;
                }
                yield return ci;
            }
        }

        // --------------------------------------------------------------- Debug.Log strip targets
        static readonly HashSet<string> perFrameNames = new HashSet<string> { "Update", "LateUpdate", "FixedUpdate", "DoAIInterval" };

        /// <summary>
        /// Item grab, drop, use and placement methods plus the player's position, rotation and
        /// animation RPCs, patched only if they call Debug.Log.
        /// </summary>
        static readonly (string type, string method)[] itemPathTargets = {
            ("GameNetcodeStuff.PlayerControllerB", "GrabObjectClientRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "GrabObjectServerRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "ItemSecondaryUse_performed"),
            ("GameNetcodeStuff.PlayerControllerB", "DropItemAheadOfPlayer"),
            ("GameNetcodeStuff.PlayerControllerB", "DiscardHeldObject"),
            ("GameNetcodeStuff.PlayerControllerB", "DropAllHeldItems"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerPositionRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerRotationServerRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerRotationClientRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerRotationFullServerRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerRotationFullClientRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerAnimationServerRpc"),
            ("GameNetcodeStuff.PlayerControllerB", "UpdatePlayerAnimationClientRpc"),
            ("GrabbableObject", "ActivateItemRpc"),
            ("GrabbableObject", "UseItemOnClient"),
            ("GrabbableObject", "ItemInteractLeftRightOnClient"),
            ("GrabbableObject", "EnableItemMeshes"),
            ("PlaceableObjectsSurface", "PlaceObject"),
            ("PlaceableObjectsSurface", "ConfirmPlaceOnFurnitureClientRpc"),
            ("DepositItemsDesk", "PlaceItemOnCounter"),
            ("LungProp", "EquipItem"),
        };

        static readonly HashSet<string> skip = new HashSet<string> { "GrabbableObject.Start" };

        /// <summary>
        /// Info / Message log messages stop capturing a stack trace.  Warnings and errors keep the default per-type trace,
        /// so real problems are still fully diagnosable.
        /// </summary>
        internal static void ApplyCheapLogs()
        {
            if (!Plugin.CheapInfoLogs.Value) return;

            // This is a process-wide Unity setting, so info messages from every source lose their
            // stack trace, not just the game's; nothing here restores it.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Plugin.Log.LogInfo("Info-level log messages no longer capture stack traces.");
        }

    }
}
