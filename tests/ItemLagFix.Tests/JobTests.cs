/*
 * Tests that load the plug-in once and then drive the game's player, furniture, enemy and
 * transport methods to check its predicted drops, grabs and placements, its handling of the host's
 * echoes, enemy look-ahead, transport flags, simulated latency, FindObjectOfType caching and log
 * stripping. World builds a single shared scene in its static constructor, with the plug-in
 * started first and the local player then registered as client 1. Every test reuses that player,
 * so JobTests resets it before each test. Host replies are played through AsHost, and time moves
 * only through Frames. Parallel runs are switched off because the player, the console and the
 * clock are shared.
 */
using System;
using System.IO;
using GameNetcodeStuff;
using ItemLagFix;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemLagFix.Tests
{
    /// <summary>Starts the plug-in once, as the host does, and plays one remote client.</summary>
    public static class World
    {
        /// <summary>
        /// Everything the plug-in printed while starting, kept so that a test can check its load
        /// report later.
        /// </summary>
        public static readonly string StartOutput;
        public static readonly PlayerControllerB Player;

        /// <summary>
        /// The plug-in is started before any round object exists, with the console redirected so
        /// its start messages land in StartOutput.
        /// </summary>
        static World()
        {
            var console = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { new GameObject().AddComponent<Plugin>(); }
            finally { Console.SetOut(console); }
            StartOutput = sw.ToString();
            // Client id 1 rather than 0, which Netcode reserves for the server, so the scene acts
            // as a remote client whose ClientRpcs come from a host.
            NetworkManager.Singleton = new NetworkManager { IsClient = true, IsConnectedClient = true, LocalClientId = 1 };
            var g = new GameObject();
            g.AddComponent<StartOfRound>();
            g.AddComponent<RoundManager>();
            var net = g.AddComponent<GameNetworkManager>();
            Player = Spawned<PlayerControllerB>();
            // Owner id, playerClientId and LocalClientId are all 1, so this player is the local
            // one, and ConfirmPlaceOnFurnitureClientRpc(1) is addressed to it.
            Player.NetworkObject.ChangeOwnership(1);
            Player.playerClientId = 1;
            net.localPlayerController = Player;
        }

        /// <summary>A new GameObject with a spawned NetworkObject and the given component.</summary>
        public static T Spawned<T>() where T : Component
        {
            // The NetworkObject is spawned before T is added, so T starts on an object that is
            // already spawned.
            var g = new GameObject();
            g.AddComponent<NetworkObject>().Spawn();
            return g.AddComponent<T>();
        }

        public static GrabbableObject Item(string name = "Flashlight")
        {
            var item = Spawned<GrabbableObject>();
            item.itemProperties = new Item { itemName = name };
            // A non-zero value lets the grab test see whether the round's found-scrap total
            // changes.
            item.scrapValue = 30;
            return item;
        }

        public static void Hold(GrabbableObject item)
        {
            // The item goes into the first empty slot, and isHeld is set separately by hand.
            Player.SwitchToItemSlot(Player.FirstEmptyItemSlot(item), item);
            item.isHeld = true;
        }

        /// <summary>Runs a ClientRpc as it runs when the host's call arrives.</summary>
        public static void AsHost(NetworkBehaviour b, Action rpc)
        {
            // Outside this call the stage stays Send, so a test that calls a ClientRpc directly
            // hits the early return at the stage check, as if the call were only being sent.
            b.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            try { rpc(); }
            finally { b.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send; }
        }

        public static string Capture(Action a)
        {
            var console = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // The finally block restores the console even when the action throws, so a failing
            // test does not silence the ones after it.
            try { a(); }
            finally { Console.SetOut(console); }
            return sw.ToString();
        }

        /// <summary>
        /// With the default step, Frames(3) is 0.15 s, Frames(12) is 0.6 s and Frames(20, 1f) is 20
        /// s.
        /// </summary>
        public static void Frames(int n, float dt = 0.05f) { for (int i = 0; i < n; i++) Time.Advance(dt); }
    }

    public class JobTests
    {
        static PlayerControllerB P => World.Player;

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor clears the shared player
        /// before every test: four empty slots, slot 0 selected, nothing held or being grabbed, all
        /// flags false and no grab predictions.
        /// </summary>
        public JobTests()
        {
            P.ItemSlots = new GrabbableObject[4];
            P.currentItemSlot = 0;
            P.currentlyHeldObjectServer = P.currentlyGrabbingObject = null;
            P.isHoldingObject = P.throwingObject = P.isGrabbingObjectAnimation = false;
            GrabPrediction.Reset();
        }

        [Fact]
        public void StartAppliesEveryFeatureWithoutFailures()
        {
            // The patch count in the load line must equal Plugin.Patched with no failures, and the
            // output must contain no warning. The remaining asserts pin the configuration
            // defaults: every feature on, a 0.5 s buffer window, 60 ms enemy look-ahead and an
            // empty blocklist.
            Assert.Contains("loaded (" + Plugin.Patched + " patches applied, 0 failed)", World.StartOutput);
            Assert.Contains("Patched ClipboardItem.Update (cache FindObjectOfType", World.StartOutput);
            Assert.DoesNotContain("strip Debug.Log", World.StartOutput);
            Assert.DoesNotContain("Warning", World.StartOutput);
            Assert.True(Plugin.PredictDrops.Value && Plugin.PredictGrabs.Value && Plugin.DisableNagle.Value);
            Assert.Equal(0.5f, Plugin.BufferWindow.Value);
            Assert.Equal(60, Plugin.EnemyLookAheadMs.Value);
            Assert.Equal("", Plugin.GrabBlocklist.Value);
        }

        [Fact]
        public void DropFreesHandsAtOnceAndSwallowsTheEcho()
        {
            var item = World.Item();
            World.Hold(item);
            P.DiscardHeldObject();
            // The slot, the throw flag and the held object are all cleared before any reply from
            // the host arrives.
            Assert.Null(P.ItemSlots[P.currentItemSlot]);
            Assert.False(P.throwingObject);
            Assert.Null(P.currentlyHeldObjectServer);
            P.throwingObject = true; // a later throw is under way; the old echo must not end it
            // The first echo for this item is swallowed, so the throw that is under way keeps its
            // flag.
            World.AsHost(P, () => P.ThrowObjectClientRpc(false, false, Vector3.zero, item.NetworkObject, 0));
            Assert.True(P.throwingObject);
            // The same echo a second time is no longer counted as pending, so the game's own
            // handler runs and ends the throw.
            World.AsHost(P, () => P.ThrowObjectClientRpc(false, false, Vector3.zero, item.NetworkObject, 0));
            Assert.False(P.throwingObject);
        }

        [Fact]
        public void DespawnFreesHandsAtOnce()
        {
            var item = World.Item("Key");
            World.Hold(item);
            P.DespawnHeldObject();
            Assert.False(P.throwingObject);
            Assert.Null(P.currentlyHeldObjectServer);
            // The despawned item is hidden at once instead of waiting for the host.
            Assert.False(item.meshesEnabled);
            P.throwingObject = true;
            World.AsHost(P, P.DespawnHeldObjectClientRpc);
            Assert.True(P.throwingObject);
            P.throwingObject = false;
        }

        [Fact]
        public void FurniturePlacementIsLocalAndEchoIsSwallowed()
        {
            var surface = World.Spawned<PlaceableObjectsSurface>();
            var sg = surface.gameObject;
            // With the surface at y = 1, itemPlacementPosition returns a point with y = 1, which
            // can never equal Vector3.zero, so PlaceObject never stops at its zero check.
            sg.transform.position = new Vector3(0, 1, 0);
            surface.parentTo = sg.GetComponent<NetworkObject>();
            var item = World.Item();
            World.Hold(item);
            surface.PlaceObject(P);
            // The stub's ServerRpc body is empty, so the item can only have been parented to the
            // surface by the plug-in's local placement.
            Assert.Same(sg.transform, item.transform.parent);
            Assert.Null(P.currentlyHeldObjectServer);
            var second = World.Item();
            World.Hold(second);
            // The host's confirmation of the first placement arrives while a second item is in
            // hand. It is swallowed, so the second item is not put down on top.
            World.AsHost(surface, () => surface.ConfirmPlaceOnFurnitureClientRpc(1));
            Assert.Same(second, P.currentlyHeldObjectServer);
            P.DiscardHeldObject();
        }

        static void StartGrab(GrabbableObject item)
        {
            P.hoveringOverItem = item;
            // Hovering over the item and then pressing interact is the same path the game's input
            // takes to start a grab.
            P.Interact_performed(new UnityEngine.InputSystem.InputAction.CallbackContext(true));
        }

        [Fact]
        public void GrabIsPredictedConfirmedOrRolledBack()
        {
            var item = World.Item();
            int scrap = RoundManager.Instance.valueOfFoundScrapItems;
            StartGrab(item);
            Assert.Same(item, P.currentlyHeldObjectServer);
            // The host refuses the grab. After 0.15 s the prediction is undone: the hand is empty,
            // the item was never marked as held, the found-scrap total is unchanged and the grab
            // animation is cleared.
            World.AsHost(P, () => P.GrabObjectClientRpc(false, item.NetworkObject));
            World.Frames(3);
            Assert.Null(P.currentlyHeldObjectServer);
            Assert.False(item.hasBeenHeld);
            Assert.Equal(scrap, RoundManager.Instance.valueOfFoundScrapItems);
            Assert.False(P.isGrabbingObjectAnimation);

            StartGrab(item);
            // Ownership passes to client 1 before the confirming reply arrives, and 0.6 s later
            // the grab has settled with no prediction left open.
            item.NetworkObject.ChangeOwnership(1);
            World.AsHost(P, () => P.GrabObjectClientRpc(true, item.NetworkObject));
            World.Frames(12);
            Assert.True(P.isHoldingObject);
            Assert.False(P.isGrabbingObjectAnimation);
            Assert.Empty(GrabPrediction.States);
            P.DiscardHeldObject();
        }

        [Fact]
        public void UnansweredGrabRollsBackAndBlocklistUsesTheGamesGrab()
        {
            var item = World.Item("Big Bolt");
            StartGrab(item);
            // With no reply at all, 20 s of one-second frames is enough for the prediction to time
            // out and be rolled back.
            World.Frames(20, 1f);
            Assert.Null(P.currentlyHeldObjectServer);
            Assert.Empty(GrabPrediction.States);

            // The entry " big BOLT " only matches "Big Bolt" if entries are trimmed and compared
            // without regard to case. The grab then goes the game's way, so nothing is in hand
            // until the host replies.
            Plugin.GrabBlocklist.Value = " big BOLT ,shovel";
            try
            {
                StartGrab(item);
                Assert.Null(P.currentlyHeldObjectServer);
                World.AsHost(P, () => P.GrabObjectClientRpc(false, item.NetworkObject));
                World.Frames(1);
            }
            finally { Plugin.GrabBlocklist.Value = ""; }
        }

        [Fact]
        public void DropPressedDuringGrabIsReplayedWhenItEnds()
        {
            var item = World.Item();
            StartGrab(item);
            // A drop pressed during a predicted grab is held back, so the item stays in hand until
            // the grab ends.
            P.Discard_performed(new UnityEngine.InputSystem.InputAction.CallbackContext(true));
            Assert.Same(item, P.currentlyHeldObjectServer);
            item.NetworkObject.ChangeOwnership(1);
            World.AsHost(P, () => P.GrabObjectClientRpc(true, item.NetworkObject));
            World.Frames(12);
            // Once the grab is confirmed and 0.6 s has passed, the buffered drop is replayed and
            // the hands are empty.
            Assert.Null(P.currentlyHeldObjectServer);

            var late = World.Item();
            StartGrab(late);
            P.Discard_performed(new UnityEngine.InputSystem.InputAction.CallbackContext(true));
            // The 1 s spent here is longer than the default 0.5 s buffer window.
            World.Frames(20);
            late.NetworkObject.ChangeOwnership(1);
            World.AsHost(P, () => P.GrabObjectClientRpc(true, late.NetworkObject));
            World.Frames(12);
            Assert.Same(late, P.currentlyHeldObjectServer); // older than BufferWindowSeconds: dropped
        }

        [Fact]
        public void EnemyOfAnotherPlayerIsShownAhead()
        {
            var enemy = World.Spawned<EnemyAI>();
            World.AsHost(enemy, () => enemy.UpdateEnemyPositionClientRpc(new Vector3(10, 0, 0)));
            // The two updates are 1 unit apart and 0.2 s apart, which gives the plug-in a speed
            // from which to extrapolate.
            World.Frames(1, 0.2f);
            World.AsHost(enemy, () => enemy.UpdateEnemyPositionClientRpc(new Vector3(11, 0, 0)));
            // The enemy is put exactly on the last received point. The stub's Lerp from x = 11
            // toward serverPosition 11 would leave it at 11, so any x above 11.05 can only come
            // from the look-ahead.
            enemy.transform.position = new Vector3(11, 0, 0);
            World.Frames(1, 0.05f);
            enemy.Update();
            Assert.True(enemy.transform.position.x > 11.05f);
            // Only the drawn position moves ahead: the received serverPosition itself is left as
            // it was.
            Assert.Equal(new Vector3(11, 0, 0), enemy.serverPosition);
        }

        [Fact]
        public void NagleIsOffOnlyWhileTheSettingIsOn()
        {
            var t = new FacepunchTransport();
            // With the setting on, Reliable gains the NoNagle flag. With it off, the plain mapping
            // returns, and the finally block restores the default.
            Assert.Equal(SendType.Reliable | SendType.NoNagle, t.NetworkDeliveryToSendType(NetworkDelivery.Reliable));
            Plugin.DisableNagle.Value = false;
            try { Assert.Equal(SendType.Reliable, t.NetworkDeliveryToSendType(NetworkDelivery.Reliable)); }
            finally { Plugin.DisableNagle.Value = true; }
        }

        [Fact]
        public void SimulatedLatencyIsAppliedOnConnectAndOnChange()
        {
            // Steam is marked as valid so that the latency setting is pushed into
            // SteamNetworkingUtils.
            SteamClient.IsValid = true;
            Plugin.SimulatedLatencyMs.Value = 120;
            P.ConnectClientToPlayerObject();
            Assert.Equal(120, SteamNetworkingUtils.FakeSendPacketLag);
            // A change to the setting takes effect at once, with no reconnect needed.
            Plugin.SimulatedLatencyMs.Value = 0;
            Assert.Equal(0, SteamNetworkingUtils.FakeSendPacketLag);
        }

        [Fact]
        public void FindObjectOfTypeIsCached()
        {
            var wolf = World.Spawned<BushWolfEnemy>();
            wolf.Update();
            Assert.Null(wolf.vehicle);
            // The vehicle is added after the first miss, so only the cache can explain the null
            // result that follows.
            var first = new GameObject().AddComponent<VehicleController>();
            wolf.Update();
            Assert.Null(wolf.vehicle); // a miss is not searched again within 0.5 s
            // 0.6 s is past the 0.5 s during which a miss stays cached, so the next Update
            // searches again and finds the first vehicle.
            World.Frames(1, 0.6f);
            wolf.Update();
            Assert.Same(first, wolf.vehicle);
            // A cached hit is kept even when a second vehicle exists.
            new GameObject().AddComponent<VehicleController>();
            wolf.Update();
            Assert.Same(first, wolf.vehicle);
            // Once the cached vehicle is destroyed, the cache entry is no longer alive, so the
            // search runs again and finds the remaining vehicle.
            UnityEngine.Object.Destroy(first.gameObject);
            wolf.Update();
            Assert.NotSame(first, wolf.vehicle);
            Assert.NotNull(wolf.vehicle);
        }

        [Fact]
        public void LogSpamIsStrippedButWarningsStay()
        {
            var shower = new GameObject().AddComponent<ShowerTrigger>();
            shower.showerOn = true;
            // A timeOn above 60 makes Update reach both its Debug.Log and its LogWarning, so one
            // call shows which of the two is stripped.
            shower.timeOn = 61f;
            string output = World.Capture(shower.Update);
            Assert.DoesNotContain("Shower on for", output);
            Assert.Contains("Shower left running", output);
        }

        [Fact]
        public void InfoLogsCaptureNoStackTrace()
        {
            // Plain info logs are set to record no stack trace.
            Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        }
    }
}
