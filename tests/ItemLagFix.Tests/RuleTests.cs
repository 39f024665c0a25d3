/*
 * Tests for the plug-in's helpers: the bookkeeping of Patch, Compat's member checks, the search
 * for network-reference arguments, the one-time ack counter, and GrabPrediction's rules for items
 * that need ownership and for a full inventory. Tests that need the plug-in loaded first read
 * World.Player, which runs World's static constructor. Counters that the plug-in's start has
 * already changed are compared by their difference.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ItemLagFix.Tests
{
    public class RuleTests
    {
        static void Throws() { throw new System.InvalidOperationException("bad transpiler"); }
        /// <summary>
        /// A transpiler that throws as soon as Harmony runs it, so that Patch must fail on a target
        /// that does exist.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> BadTranspiler(System.Collections.Generic.IEnumerable<CodeInstruction> i) { Throws(); return i; }
        /// <summary>
        /// Two NetworkObjectReference parameters on either side of a bool, used to test the search
        /// by name and the fallback to the last reference.
        /// </summary>
        public static void Sample(NetworkObjectReference a, bool b, NetworkObjectReference c) { }

        [Fact]
        public void PatchCountsMissingAndThrowingTargetsButSkipsOptionalOnes()
        {
            var _ = World.Player;
            // Read first, because starting the plug-in has already changed both counts.
            int failed = Plugin.Failed, patched = Plugin.Patched;
            string output = World.Capture(() =>
            {
                // An optional target that is missing returns false without printing anything or
                // counting as a failure. A missing required target and a throwing transpiler are
                // each counted, which gives the +2 below, and neither adds to Patched.
                Assert.False(Plugin.Patch(null, "optional part", optional: true));
                Assert.False(Plugin.Patch(null, "required part"));
                Assert.False(Plugin.Patch(AccessTools.Method(typeof(RuleTests), nameof(Sample)), "broken",
                    transpiler: Plugin.HM(typeof(RuleTests), nameof(BadTranspiler))));
            });
            Assert.Equal(failed + 2, Plugin.Failed);
            Assert.Equal(patched, Plugin.Patched);
            Assert.Contains("Target for 'required part' not found; that part is disabled.", output);
            Assert.DoesNotContain("optional part", output);
            Assert.Contains("Patching RuleTests.Sample (broken) failed", output);
        }

        [Fact]
        public void RequireTurnsOffOnlyTheFeatureMissingAMember()
        {
            var _ = World.Player;
            bool ok = true;
            string output = World.Capture(() => ok = Compat.Require("Test feature",
                () => Compat.Has(typeof(PlayerControllerB), "throwingObject", "SwitchToItemSlot(Int32,GrabbableObject)", "noSuchField")));
            Assert.False(ok);
            Assert.Contains("Test feature is turned off: this game version lacks PlayerControllerB.noSuchField.", output);
            Assert.True(Compat.Require("Other feature", () => Compat.Has(typeof(PlayerControllerB), "ItemSlots")));
        }

        [Fact]
        public void RefArgumentIsFoundByNameElseTheLastOne()
        {
            var m = typeof(RuleTests).GetMethod(nameof(Sample));
            // "a" matches by name at index 0. "grabbedObject" matches nothing, so the last
            // reference parameter, at index 2, is chosen past the bool. Throws has no parameters,
            // so the result is -1.
            Assert.Equal(0, Net.RefArgIndex(m, "a"));
            Assert.Equal(2, Net.RefArgIndex(m, "grabbedObject"));
            Assert.Equal(-1, Net.RefArgIndex(typeof(RuleTests).GetMethod(nameof(Throws), BindingFlags.NonPublic | BindingFlags.Static), "a"));
            // A bool element is not a reference, and index 3 lies beyond the single-element array,
            // so both calls return false.
            Assert.False(Net.TryArgRef(new object[] { true }, 0, out _));
            Assert.False(Net.TryArgRef(new object[] { true }, 3, out _));
        }

        [Fact]
        public void AckIsSwallowedOnceAndExpires()
        {
            var _ = World.Player;
            // Each added id may be consumed once within 1 s of being added.
            var acks = new AckCounter<ulong>("test", 1f);
            acks.Add(7);
            Assert.True(acks.TryConsume(7));
            Assert.False(acks.TryConsume(7));
            acks.Add(8);
            // After 1.5 s, more than the 1 s lifetime, id 8 has expired and is no longer consumed.
            World.Frames(1, 1.5f);
            Assert.False(acks.TryConsume(8));
        }

        [Fact]
        public void ItemsWhoseEquipNeedsOwnershipAreNotPredicted()
        {
            // LungProp counts as owner-sensitive, so it is left out of grab prediction, while
            // ClipboardItem is not.
            Assert.True(GrabPrediction.IsOwnerSensitive(typeof(LungProp)));
            Assert.False(GrabPrediction.IsOwnerSensitive(typeof(ClipboardItem)));
        }

        [Fact]
        public void FullInventoryUsesTheGamesGrab()
        {
            var _ = World.Player;
            var p = World.Player;
            // A single slot that is already filled leaves the inventory full.
            p.ItemSlots = new GrabbableObject[] { World.Item() };
            p.currentItemSlot = 0;
            p.currentlyGrabbingObject = World.Item();
            var e = p.GrabObject();
            // A grab with a full inventory opens no prediction and is left to the game.
            Assert.Empty(GrabPrediction.States);
            p.ItemSlots = new GrabbableObject[4];
            p.currentlyGrabbingObject = null;
        }
    }
}
