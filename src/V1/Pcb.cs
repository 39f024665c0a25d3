/*
 * Exposes private PlayerControllerB members to the patches. Field refs give read and write access
 * to grab and throw state. Open delegates over three private methods are built once, with thin
 * static wrappers that take the player as first argument. All lookups run in the static
 * initializers, once per process.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ItemLagFix.V1;

// Accessors and compiled closures over the game's private PlayerControllerB members, resolved once.
internal static class PCB
{
    /// <summary>
    /// Looked up with an exact parameter list, so only the overload taking a GrabbableObject is
    /// bound.
    /// </summary>
    private static readonly MethodInfo mFirstEmptyItemSlot =
        AccessTools.Method(typeof(PlayerControllerB), "FirstEmptyItemSlot", new Type[] { typeof(GrabbableObject) });

    private static readonly MethodInfo mSwitchToItemSlot =
        AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot", new Type[] { typeof(int), typeof(GrabbableObject) });

    private static readonly MethodInfo mSetSpecialGrabAnimationBool =
        AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool", new Type[] { typeof(bool), typeof(GrabbableObject) });

    /// <summary>
    /// A FieldRef returns a ref to the field, so assigning to the call result writes the player's
    /// field directly.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject> currentlyGrabbingObject =
        AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject>("currentlyGrabbingObject");

    internal static readonly AccessTools.FieldRef<PlayerControllerB, Coroutine> grabObjectCoroutine =
        AccessTools.FieldRefAccess<PlayerControllerB, Coroutine>("grabObjectCoroutine");

    // Value types below: write through the ref (`PCB.grabInvalidated(p) = true`), never `ref ref`.
    internal static readonly AccessTools.FieldRef<PlayerControllerB, bool> grabbedObjectValidated =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabbedObjectValidated");

    internal static readonly AccessTools.FieldRef<PlayerControllerB, bool> grabInvalidated =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabInvalidated");

    internal static readonly AccessTools.FieldRef<PlayerControllerB, bool> throwingObject =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");

    /// <summary>
    /// Passing null as the instance makes an open delegate whose first argument is the player; the
    /// true flag requests virtual dispatch.
    /// </summary>
    private static readonly Func<PlayerControllerB, GrabbableObject, int> dFirstEmptyItemSlot =
        AccessTools.MethodDelegate<Func<PlayerControllerB, GrabbableObject, int>>(mFirstEmptyItemSlot, null, true);

    private static readonly Action<PlayerControllerB, int, GrabbableObject> dSwitchToItemSlot =
        AccessTools.MethodDelegate<Action<PlayerControllerB, int, GrabbableObject>>(mSwitchToItemSlot, null, true);

    private static readonly Action<PlayerControllerB, bool, GrabbableObject> dSetSpecialGrabAnimationBool =
        AccessTools.MethodDelegate<Action<PlayerControllerB, bool, GrabbableObject>>(
            mSetSpecialGrabAnimationBool, null, true);

    /// <summary>
    /// The wrappers keep callers away from the delegate fields and forward their arguments in
    /// order.
    /// </summary>
    internal static int FirstEmptyItemSlot(PlayerControllerB p, GrabbableObject o) { return dFirstEmptyItemSlot(p, o); }
    internal static void SwitchToItemSlot(PlayerControllerB p, int slot, GrabbableObject o) { dSwitchToItemSlot(p, slot, o); }
    internal static void SetSpecialGrabAnimationBool(PlayerControllerB p, bool on, GrabbableObject o)
    {
        dSetSpecialGrabAnimationBool(p, on, o);
    }
}
