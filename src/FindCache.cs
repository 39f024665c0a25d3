/*
 * Cuts per-frame cost in three ways, each gated by its own setting. FindCache keeps one found
 * object per requested type, and a transpiler redirects FindObjectOfType<T>() calls in a fixed
 * list of methods to it. A second transpiler turns Debug.Log(object) calls into pops. It is
 * applied to per-frame methods across the game's assembly, to listed item-path methods and to the
 * pick-up coroutine, but only where a scan of the raw IL finds such a call. ApplyCheapLogs also
 * turns off stack traces for Info-level messages.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;

namespace ItemLagFix
{
    /// <summary>
    /// Caching stand-in for Object.FindObjectOfType&lt;T&gt;(), which walks every live object. It is
    /// substituted by transpiler at chosen call sites. A found value is returned while it is alive
    /// and, for components, active; otherwise the search runs again, and a miss is retried no
    /// sooner than the short interval below.
    /// </summary>
    public static class FindCache
    {
        private const float MissRetrySeconds = 0.5f;

        public static T Get<T>() where T : UnityEngine.Object
        {
            var slot = Slot<T>.Value;
            // Because T is constrained to UnityEngine.Object, != uses Unity's comparison, so a
            // destroyed object counts as null and so does a component whose GameObject is
            // inactive; both lead to a new search.
            if (slot != null && (!(slot is Component c) || c.gameObject.activeInHierarchy)) return slot;

            float now = Time.realtimeSinceStartup;
            // NextSearch starts at 0, so the first call always searches; after a miss, calls
            // inside the retry interval return null at once.
            if (now < Slot<T>.NextSearch) return null;

            slot = UnityEngine.Object.FindObjectOfType<T>();
            Slot<T>.Value = slot;
            // a miss is retried; a hit is rechecked only by the lifetime and activity tests above
            Slot<T>.NextSearch = slot == null ? now + MissRetrySeconds : 0f;
            return slot;
        }

        /// <summary>
        /// Each closed type such as Slot&lt;Camera&gt; has its own static Value and NextSearch, so
        /// types never share a cached result.
        /// </summary>
        private static class Slot<T> where T : UnityEngine.Object
        {
            internal static T Value;
            internal static float NextSearch;
        }
    }

    /// <summary>
    /// Per-frame cost cuts: FindObjectOfType calls in chosen methods go through FindCache, and
    /// Debug.Log calls are stripped from per-frame methods and from the item handling paths.
    /// </summary>
    internal static class Perf
    {
        private static readonly MethodInfo cachedGet = AccessTools.Method(typeof(FindCache), nameof(FindCache.Get));

        private static readonly (string Type, string Method)[] findTargets =
        {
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
            // Low priority makes this transpiler run after higher-priority transpilers on the same
            // method.
            var transpiler = new HarmonyMethod(AccessTools.Method(typeof(Perf), nameof(FindTranspiler))) { priority = Priority.Low };
            foreach (var (type, method) in findTargets)
            {
                var t = AccessTools.TypeByName(type);
                Plugin.Patch(t == null ? null : Compat.QMethod(t, method), "cache FindObjectOfType in " + type + "." + method,
                    transpiler: transpiler, log: true);
            }
        }

        // swaps parameterless Object.FindObjectOfType<T>() calls for FindCache.Get<T>()
        private static IEnumerable<CodeInstruction> FindTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                // Only a direct call to the parameterless generic overload on UnityEngine.Object
                // is swapped; overloads with arguments are left alone. Both methods take nothing
                // and return T, so the stack is unchanged.
                if (inst.opcode == OpCodes.Call && inst.operand is MethodInfo m && m.IsGenericMethod &&
                    m.Name == nameof(UnityEngine.Object.FindObjectOfType) && m.DeclaringType == typeof(UnityEngine.Object) &&
                    m.GetParameters().Length == 0)
                    inst.operand = cachedGet.MakeGenericMethod(m.GetGenericArguments());
                yield return inst;
            }
        }
        /// <summary>
        /// Only the Debug.Log(object) overload is matched; the other Debug.Log overloads stay.
        /// </summary>
        private static readonly MethodInfo debugLog = AccessTools.Method(typeof(Debug), nameof(Debug.Log), new[] { typeof(object) });
        private static readonly HashSet<string> perFrameNames = new HashSet<string>
        {
            "Update", "LateUpdate", "FixedUpdate", "DoAIInterval",
        };
        // Methods on the pick-up, use, drop and player sync paths whose logging is stripped too.
        private static readonly (string Type, string Method)[] itemPathTargets =
        {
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

        internal static void ApplyLogStrip()
        {
            if (!Plugin.StripLogSpam.Value) return;
            // Last priority makes this transpiler run after the others on the same method, so it
            // sees the calls they leave in place.
            var transpiler = new HarmonyMethod(AccessTools.Method(typeof(Perf), nameof(LogTranspiler))) { priority = Priority.Last };

            var asm = typeof(PlayerControllerB).Assembly;
            var targets = new List<MethodBase>();
            foreach (var type in AccessTools.GetTypesFromAssembly(asm))
            {
                if (type.IsGenericTypeDefinition) continue; // open generic definitions can't be patched
                MethodInfo[] methods;
                // Types whose methods cannot be listed are skipped instead of stopping the scan.
                try { methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); } catch { continue; }
                foreach (var m in methods)
                    if (perFrameNames.Contains(m.Name) && !m.IsAbstract && m.GetParameters().Length == 0 && CallsDebugLog(m))
                        targets.Add(m);
            }

            foreach (var (type, method) in itemPathTargets)
            {
                var t = AccessTools.TypeByName(type);
                var m = t == null ? null : Compat.QMethod(t, method);
                // Contains keeps a method already found by the per-frame scan from being added
                // twice.
                if (m != null && CallsDebugLog(m) && !targets.Contains(m)) targets.Add(m);
            }

            // the pick-up coroutine: GrabObject lives in a compiler-generated class
            // (<GrabObject>d__N), and its MoveNext holds the per-pick-up logging.
            var grabClass = typeof(PlayerControllerB).GetNestedTypes(AccessTools.all)
                .FirstOrDefault(n => n.Name.StartsWith("<GrabObject>d__"));
            var moveNext = grabClass == null ? null : AccessTools.Method(grabClass, nameof(IEnumerator.MoveNext));
            if (moveNext != null && CallsDebugLog(moveNext)) targets.Add(moveNext);

            int count = 0;
            foreach (var m in targets)
                if (!skip.Contains(m.DeclaringType?.Name + "." + m.Name) && Plugin.Patch(m, "strip Debug.Log", transpiler: transpiler, log: false)) count++;
            Plugin.Log.LogInfo($"Stripped Debug.Log spam from {count} methods.");
        }

        // Never stripped.
        private static readonly HashSet<string> skip = new HashSet<string>
        {
            "GrabbableObject.Start"
        };

        private static bool CallsDebugLog(MethodBase m)
        {
            byte[] il;
            try { il = m.GetMethodBody()?.GetILAsByteArray(); } catch { return false; }
            if (il == null) return false;
            var module = m.Module;
            // Every byte position is tried as a possible call, not only instruction starts; the
            // table check and resolution keep only tokens that truly resolve to Debug.Log(object),
            // and the bound keeps four operand bytes in range.
            for (int i = 0; i + 4 < il.Length; i++)
            {
                if (il[i] != 0x28) continue; // call
                int token = BitConverter.ToInt32(il, i + 1);
                // The top byte of a token names its table, so the token 0x0A000012 belongs to
                // table 0x0A.
                int table = token >> 24;
                if (table != 0x0A && table != 0x06 && table != 0x2B) continue; // MemberRef / MethodDef / MethodSpec
                try { if (module.ResolveMethod(token, m.DeclaringType?.IsGenericType == true ? m.DeclaringType.GetGenericArguments() : null, null) == debugLog) return true; }
                catch { }
            }
            return false;
        }

        private static IEnumerable<CodeInstruction> LogTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                if (inst.opcode == OpCodes.Call && inst.operand is MethodInfo m && m == debugLog)
                {
                    // Debug.Log(object) takes one argument and returns nothing, so a pop keeps the
                    // stack balanced, and its argument is still evaluated. Changing the
                    // instruction in place keeps its labels, so branches to it still land.
                    inst.opcode = OpCodes.Pop;
                    inst.operand = null;
                }
                yield return inst;
            }
        }

        /// <summary>
        /// Stops Unity capturing a stack trace for Info-level (Log) messages. Warnings and errors
        /// keep their traces.
        /// </summary>
        internal static void ApplyCheapLogs()
        {
            if (!Plugin.CheapInfoLogs.Value) return;
            // This setting is global, so it covers every Log-level message, not only those from
            // the patched methods.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Plugin.Log.LogInfo("Info-level log messages no longer capture stack traces.");
        }
    }
}
