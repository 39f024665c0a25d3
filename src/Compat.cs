/*
 * Resolves game members by name at runtime so each feature can confirm what it depends on before
 * any patch is applied. QField, QMethod and HasOne search a type and then its base classes. Has
 * and AuditCode append every failure to the shared Missing list, and Require reads that list back
 * to log one warning per disabled feature. OptField and the PCB helpers wrap single members, so a
 * missing member gives a fallback or does nothing instead of throwing. Net gathers the client,
 * ownership and RPC-argument checks, and AckCounter counts predicted actions per key so that their
 * server echoes can be skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;

namespace ItemLagFix
{
    /// <summary>
    /// Feature negotiation with the running game build: every piece of the
    /// game's surface is resolved by name first, and a feature only goes live
    /// when everything it touches is confirmed to exist. Builds that rename or
    /// remove something simply lose that one feature, logged as a warning, and
    /// the rest keeps working.
    /// </summary>
    static class Compat
    {
        /// <summary>
        /// DeclaredOnly limits each lookup to one class, and the loops below climb BaseType
        /// themselves. A member in a base class is still found, and the declaration nearest to the
        /// starting type wins.
        /// </summary>
        const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>Field lookup that walks up the class hierarchy, so inherited
        /// fields are still found.</summary>
        internal static FieldInfo QField(Type t, string name)
        {
            for (Type c = t; c != null; c = c.BaseType)
            {
                var f = c.GetField(name, Declared);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Returns the first method with this name whose parameter types equal args exactly. With
        /// args null, the first method of that name wins whatever its overload. declaredOnly stops
        /// the search after t itself. Example: FirstEmptyItemSlot with Type.EmptyTypes matches only
        /// the parameterless overload, because the length check rejects the one-argument one.
        /// </summary>
        internal static MethodInfo QMethod(Type t, string name, Type[] args = null, bool declaredOnly = false)
        {
            for (Type c = t; c != null; c = declaredOnly ? null : c.BaseType)
            {
                foreach (var m in c.GetMethods(Declared))
                {
                    if (m.Name != name) continue;
                    if (args == null) return m;
                    var p = m.GetParameters();
                    if (p.Length != args.Length) continue;
                    bool same = true;
                    for (int i = 0; i < p.Length && same; i++) same = p[i].ParameterType == args[i];
                    if (same) return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Shared across every check. Require notes its count before a check runs, so it reports
        /// only the entries that check added.
        /// </summary>
        internal static readonly List<string> Missing = new List<string>();

        /// <summary>Confirms a list of members each exist on the type or its
        /// bases. "Name(T1,T2)" checks a method overload, anything else is a
        /// field, property or method. On failure returns false and records what
        /// was missing so the caller can report it once.</summary>
        internal static bool Has(Type t, params string[] specs)
        {
            bool ok = true;
            // Every spec is checked even after a failure, so one call records all the missing
            // members. Each entry is prefixed with the type name, or with just a dot when t is
            // null.
            foreach (var s in specs) if (!HasOne(t, s)) { ok = false; Missing.Add(t?.Name + "." + s); }
            return ok;
        }

        /// <summary>
        /// A spec without '(' matches a field, property or method of that name anywhere up the
        /// hierarchy. With parentheses, parameter types are compared by their short Type.Name.
        /// Example: "ConfirmPlaceOnFurnitureClientRpc(Int32)" splits into that name and the parts
        /// ["Int32"], and it matches a one-parameter method taking System.Int32; writing "int"
        /// would not match.
        /// </summary>
        static bool HasOne(Type t, string spec)
        {
            if (t == null) return false;
            int open = spec.IndexOf('(');
            if (open < 0)
            {
                if (QField(t, spec) != null) return true;
                for (Type c = t; c != null; c = c.BaseType)
                    if (c.GetProperties(Declared).Any(p => p.Name == spec)) return true;
                for (Type c = t; c != null; c = c.BaseType)
                    if (c.GetMethods(HarmonyLib.AccessTools.allDeclared).Any(m => m.Name == spec)) return true;
                return false;
            }
            string name = spec.Substring(0, open);
            // RemoveEmptyEntries turns "Foo()" into zero parts, so it matches only a parameterless
            // overload.
            string[] parts = spec.Substring(open + 1).TrimEnd(')').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(s => s.Trim()).ToArray();
            for (Type c = t; c != null; c = c.BaseType)
            {
                foreach (var m in c.GetMethods(HarmonyLib.AccessTools.allDeclared))
                {
                    if (m.Name != name) continue;
                    var p = m.GetParameters();
                    if (p.Length != parts.Length) continue;
                    bool same = true;
                    for (int i = 0; i < p.Length && same; i++) same = p[i].ParameterType.Name == parts[i];
                    if (same) return true;
                }
            }
            return false;
        }

        /// <summary>Whole-type audit: every method and constructor body of the
        /// given types (and their nested types) is scanned for references that
        /// this build cannot resolve. Methods marked with
        /// <see cref="CompatOptionalAttribute"/> are skipped.</summary>
        internal static bool AuditCode(params Type[] types)
        {
            bool ok = true;
            foreach (var t in types) ok &= AuditType(t);
            return ok;
        }

        /// <summary>
        /// Abstract methods are skipped because they have no body. Each failing method adds one
        /// entry naming the method and its first unresolved reference, and nested types are audited
        /// recursively.
        /// </summary>
        static bool AuditType(Type t)
        {
            bool ok = true;
            foreach (MethodBase m in t.GetMethods(Declared).Cast<MethodBase>()
                                      .Concat(t.GetConstructors(Declared)))
            {
                if (m.IsAbstract || m.GetCustomAttributes(typeof(CompatOptionalAttribute), false).Length > 0) continue;
                string missing = IlTokens.FirstUnresolved(m);
                if (missing == null) continue;
                ok = false;
                Missing.Add(m.Name + ": " + missing);
            }
            foreach (var nested in t.GetNestedTypes(Declared)) ok &= AuditType(nested);
            return ok;
        }

        /// <summary>Names one feature, and returns whether it is safe to go
        /// live, logging why exactly when it is not. Exceptions while checking
        /// count as missing too: a probe that crashes must not take the game
        /// down with it.</summary>
        internal static bool Require(string feature, Func<bool> check)
        {
            // Example: if Missing already holds 2 entries and this check adds
            // PlayerControllerB.throwingObject, Skip(2) puts only that one entry in the warning.
            int before = Missing.Count;
            bool ok;
            try { ok = check(); }
            catch (Exception e) { ok = false; Missing.Add(e.Message); }
            if (!ok)
                Plugin.Log.LogWarning(feature + " is turned off: this game version lacks " +
                    string.Join(", ", Missing.Skip(before)) + ".");
            return ok;
        }
    }

    /// <summary>Marks a method whose unresolved references are acceptable,
    /// so the audit skips it instead of failing the type.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class CompatOptionalAttribute : Attribute { }

    /// <summary>Instance or static field resolved by name once. Because a field
    /// may not exist on every build, keep one of these instead of accessing the
    /// field directly.</summary>
    sealed class OptField<V>
    {
        readonly FieldInfo f;
        internal OptField(Type t, string name)
        {
            f = Compat.QField(t, name);
            // A field whose type does not fit V is treated as absent, so Get returns the fallback
            // and Set does nothing instead of failing on a cast.
            if (f != null && !typeof(V).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(V)) f = null;
        }
        internal bool Exists { get { return f != null; } }
        internal V Get(object o, V fallback = default(V))
        {
            if (f == null) return fallback;
            // A static field is read with a null target, so the caller's object is ignored. Any
            // failure while reading or casting returns the fallback.
            try { return (V)f.GetValue(f.IsStatic ? null : o); } catch { return fallback; }
        }
        internal void Set(object o, V v)
        {
            if (f == null) return;
            try { f.SetValue(f.IsStatic ? null : o, v); } catch { }
        }
    }

    /// <summary>
    /// Game members that may be renamed, moved or removed between builds,
    /// resolved once by name. Callers go through these helpers, so a missing
    /// member costs a feature, not the mod.
    /// </summary>
    static class PCB
    {
        static readonly Type T = typeof(PlayerControllerB);

        internal static readonly OptField<GrabbableObject> currentlyGrabbingObjectF = new OptField<GrabbableObject>(T, "currentlyGrabbingObject");
        internal static readonly OptField<bool> grabbedObjectValidatedF = new OptField<bool>(T, "grabbedObjectValidated");
        internal static readonly OptField<bool> grabInvalidatedF = new OptField<bool>(T, "grabInvalidated");
        internal static readonly OptField<bool> throwingObjectF = new OptField<bool>(T, "throwingObject");

        internal static GrabbableObject currentlyGrabbingObject(PlayerControllerB p) { return currentlyGrabbingObjectF.Get(p); }
        internal static void SetCurrentlyGrabbingObject(PlayerControllerB p, GrabbableObject o) { currentlyGrabbingObjectF.Set(p, o); }
        internal static void SetGrabbedObjectValidated(PlayerControllerB p, bool v) { grabbedObjectValidatedF.Set(p, v); }
        internal static void SetGrabInvalidated(PlayerControllerB p, bool v) { grabInvalidatedF.Set(p, v); }
        internal static void SetThrowingObject(PlayerControllerB p, bool v) { throwingObjectF.Set(p, v); }

        // FirstEmptyItemSlot(GrabbableObject) is preferred; the no-arg one is
        // the fallback for builds that lack it.
        static readonly MethodInfo firstEmpty1 = Compat.QMethod(T, "FirstEmptyItemSlot", new[] { typeof(GrabbableObject) });
        static readonly MethodInfo firstEmpty0 = Compat.QMethod(T, "FirstEmptyItemSlot", Type.EmptyTypes);
        static readonly MethodInfo switchToItemSlot = Compat.QMethod(T, "SwitchToItemSlot", new[] { typeof(int), typeof(GrabbableObject) });
        static readonly MethodInfo setSpecialGrabAnimationBool = Compat.QMethod(T, "SetSpecialGrabAnimationBool", new[] { typeof(bool), typeof(GrabbableObject) });
        internal static readonly OptField<GrabbableObject> ItemOnlySlot = new OptField<GrabbableObject>(T, "ItemOnlySlot");

        internal static readonly OptField<bool> isTestingPlayer = new OptField<bool>(T, "isTestingPlayer");
        internal static readonly OptField<AudioClip[]> playerGrabSFX = new OptField<AudioClip[]>(typeof(StartOfRound), "playerGrabSFX");
        internal static readonly OptField<bool> queueDiscardObject = new OptField<bool>(T, "queueDiscardObject");
        static readonly MethodInfo sendChangedWeightEvent = Compat.QMethod(typeof(StartOfRound), "SendChangedWeightEvent", Type.EmptyTypes);

        /// <summary>
        /// True only when at least one FirstEmptyItemSlot overload exists, together with
        /// SwitchToItemSlot, SetSpecialGrabAnimationBool and the three grab-state fields. The
        /// invoke wrappers below do not null-check their MethodInfo, so this must hold before they
        /// are called.
        /// </summary>
        internal static bool HasGrabMethods
        {
            get
            {
                return (firstEmpty1 != null || firstEmpty0 != null)
                    && switchToItemSlot != null && setSpecialGrabAnimationBool != null
                    && currentlyGrabbingObjectF.Exists && grabbedObjectValidatedF.Exists && grabInvalidatedF.Exists;
            }
        }

        internal static int FirstEmptyItemSlot(PlayerControllerB p, GrabbableObject o)
        {
            // Uses the one-argument overload when it exists, otherwise the parameterless one, and
            // unboxes the result to int.
            return firstEmpty1 != null ? (int)firstEmpty1.Invoke(p, new object[] { o }) : (int)firstEmpty0.Invoke(p, null);
        }
        internal static void SwitchToItemSlot(PlayerControllerB p, int slot, GrabbableObject o)
        {
            // Reflection wraps anything the game method throws in TargetInvocationException.
            // Rethrowing the inner exception gives callers the game's own exception type.
            try { switchToItemSlot.Invoke(p, new object[] { slot, o }); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
        internal static void SetSpecialGrabAnimationBool(PlayerControllerB p, bool on, GrabbableObject o)
        {
            try { setSpecialGrabAnimationBool.Invoke(p, new object[] { on, o }); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
        internal static void SendChangedWeightEvent()
        {
            // Does nothing when the method is missing or no StartOfRound exists, and any exception
            // from the call is dropped.
            if (sendChangedWeightEvent == null || StartOfRound.Instance == null) return;
            try { sendChangedWeightEvent.Invoke(StartOfRound.Instance, null); } catch { }
        }

        internal static readonly OptField<Image> itemOnlySlotIcon = new OptField<Image>(typeof(HUDManager), "itemOnlySlotIcon");
        internal static readonly OptField<Image> itemOnlySlotIconFrame = new OptField<Image>(typeof(HUDManager), "itemOnlySlotIconFrame");

        /// <summary>
        /// Slot 50 goes to the HUD's itemOnlySlotIcon field. Any other slot indexes itemSlotIcons,
        /// and a missing HUD, a missing array or an out-of-range slot gives null. Example: with
        /// four icons, slot 3 returns the last icon and slot 4 returns null.
        /// </summary>
        internal static Image SlotIcon(int slot)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return null;
            if (slot == 50) return itemOnlySlotIcon.Get(hud);
            if (slot < 0 || hud.itemSlotIcons == null || slot >= hud.itemSlotIcons.Length) return null;
            return hud.itemSlotIcons[slot];
        }

        internal static readonly OptField<bool> localHasGrabbedAnItemBefore = new OptField<bool>(typeof(StartOfRound), "localHasGrabbedAnItemBefore");
        internal static readonly OptField<bool> hasBeenHeld = new OptField<bool>(typeof(GrabbableObject), "hasBeenHeld");
        internal static readonly OptField<bool> reachedFloorTarget = new OptField<bool>(typeof(GrabbableObject), "reachedFloorTarget");
        internal static readonly OptField<int> floorYRot = new OptField<int>(typeof(GrabbableObject), "floorYRot");

        internal static readonly OptField<int> valueOfFoundScrapItems = new OptField<int>(typeof(RoundManager), "valueOfFoundScrapItems");
    }

    /// <summary>Small networking helpers shared by the prediction patches.</summary>
    static class Net
    {
        /// <summary>
        /// A host is both client and server, so this is false there, and every prediction gated on
        /// it stays off for the host.
        /// </summary>
        internal static bool IsRemoteClient
        {
            get
            {
                var nm = NetworkManager.Singleton;
                return nm != null && nm.IsClient && !nm.IsServer && nm.IsConnectedClient;
            }
        }

        internal static PlayerControllerB LocalPlayer
        {
            get
            {
                var gm = GameNetworkManager.Instance;
                return gm != null ? gm.localPlayerController : null;
            }
        }

        /// <summary>
        /// Requires both Netcode ownership and identity with the game's local player controller.
        /// </summary>
        internal static bool IsLocalPlayer(PlayerControllerB p)
        {
            return p != null && p.IsOwner && p == LocalPlayer;
        }

        // Netcode's internal RPC execution stage; when it cannot be read,
        // the RPC is assumed to be executing.
        static readonly FieldInfo execStage = HarmonyLib.AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        /// <summary>True while the RPC body is actually executing.</summary>
        internal static bool IsExecutingRpc(NetworkBehaviour b)
        {
            // Reads Netcode's stage as an integer and treats any nonzero value as executing. A
            // missing field or a failed read also counts as executing, so the echo prefixes still
            // go on to their key check.
            if (execStage == null) return true;
            try { return Convert.ToInt32(execStage.GetValue(b)) != 0; }
            catch { return true; }
        }

        /// <summary>
        /// Returns the index of the NetworkObjectReference parameter with the given name. If no
        /// such parameter has that name, the last NetworkObjectReference parameter is used; -1
        /// means there is none or m is null. Example: for (NetworkObjectReference a, bool b,
        /// NetworkObjectReference c) and the name grabbedObject, the result is 2.
        /// </summary>
        internal static int RefArgIndex(MethodBase m, string name)
        {
            if (m == null) return -1;
            var ps = m.GetParameters();
            int last = -1;
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].ParameterType == typeof(NetworkObjectReference))
                {
                    if (ps[i].Name == name) return i;
                    last = i;
                }
            return last;
        }
        internal static bool TryArgRef(object[] args, int idx, out NetworkObjectReference r)
        {
            r = default(NetworkObjectReference);
            // Null args, an index out of range or an argument of another type all fail and leave r
            // at its default.
            if (args != null && idx >= 0 && idx < args.Length && args[idx] is NetworkObjectReference)
            { r = (NetworkObjectReference)args[idx]; return true; }
            return false;
        }
    }

    /// <summary>
    /// Swallows the server's echo when it merely confirms what the client
    /// already did (meaning: the exact same key is already queued when
    /// the echo comes in). Confirmations are counted per key, and anything
    /// unconfirmed for too long expires, so a confirmation that never
    /// arrives cannot block later ones.
    /// </summary>
    sealed class AckCounter<TKey>
    {
        /// <summary>
        /// Count is how many predicted actions with this key still wait for their echo. Time is
        /// when the latest of them was queued.
        /// </summary>
        struct Entry { public int Count; public float Time; }
        readonly Dictionary<TKey, Entry> map = new Dictionary<TKey, Entry>();
        readonly float expiry;
        readonly string name;

        internal AckCounter(string name, float expirySeconds = 20f)
        { this.name = name; expiry = expirySeconds; }

        internal void Add(TKey key)
        {
            Entry e;
            // A missing key leaves e zeroed, so the first Add yields a count of 1. Each Add
            // refreshes the time for the whole key, so older pending confirmations stay alive as
            // long as the newest one.
            map.TryGetValue(key, out e);
            e.Count++;
            e.Time = Time.realtimeSinceStartup;
            map[key] = e;
        }

        internal bool TryConsume(TKey key)
        {
            Entry e;
            if (!map.TryGetValue(key, out e)) return false;
            // Age is measured from the latest Add. Example: with the default 20 s, adds at 0 s and
            // 5 s followed by an echo at 24 s (19 s old) consume normally. An echo at 26 s
            // discards both pending confirmations and lets the echo run.
            if (Time.realtimeSinceStartup - e.Time > expiry)
            {
                map.Remove(key);
                Plugin.Debug("[" + name + "] dropped stale pending confirmation for " + key);
                return false;
            }
            // One echo consumes one count, and the key is removed at zero, so two queued drops of
            // the same item swallow exactly two echoes.
            if (--e.Count <= 0) map.Remove(key); else map[key] = e;
            return true;
        }

        internal void Clear() { map.Clear(); }
    }
}
