/*
 * Entry point that BepInEx runs once on load: Awake binds every setting to the config file,
 * creates one shared Harmony instance and then runs each feature's Apply method in turn. Each
 * Apply runs inside its own try/catch, so a part that throws is logged and counted as failed while
 * the rest still load. The shared Patch helper is what the parts use to install patches; it turns
 * a missing target or a Harmony error into a warning or error plus a count, and the totals are
 * reported in one line at the end of Awake.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ItemLagFix.V1
{
    /// <summary>
    /// Removes the waiting that makes items feel heavy in Lethal Company: binds the settings and applies each part of the
    /// mod, counting the patches that were applied and those that failed.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dalvavia.ItemLagFix";
        public const string NAME = "ItemLagFix";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Static so the other classes can log; it hides the inherited Logger and is set first
        /// thing in Awake, before anything that logs.
        /// </summary>
        internal static new ManualLogSource Log;
        /// <summary>
        /// Single instance under the plugin ID; it must exist before any Apply runs, since Patch
        /// uses it.
        /// </summary>
        internal static Harmony Harmony;

        // core feature toggles (set in BepInEx/config/dalvavia.ItemLagFix.cfg)
        internal static ConfigEntry<bool> PredictDrops;
        internal static ConfigEntry<bool> PredictGrabs;
        internal static ConfigEntry<bool> PredictFurniturePlacement;
        internal static ConfigEntry<bool> PredictKeyDespawn;
        internal static ConfigEntry<bool> BufferInputs;
        internal static ConfigEntry<float> BufferWindow;
        internal static ConfigEntry<string> GrabBlocklist;
        internal static ConfigEntry<bool> DisableNagle;
        internal static ConfigEntry<bool> CacheFindObjectOfType;
        internal static ConfigEntry<bool> StripLogSpam;
        internal static ConfigEntry<bool> CheapInfoLogs;
        internal static ConfigEntry<int> SimulatedLatencyMs;
        internal static ConfigEntry<bool> Verbose;

        /// <summary>
        /// Running totals of patches installed and of parts or patches that failed; one feature can
        /// add several failures.
        /// </summary>
        internal static int Patched, Failed;

        void Awake()
        {
            Log = base.Logger;

            // Bind reads the current value from the config file, or writes the default with its
            // description when the key is missing.
            PredictDrops = Config.Bind("Prediction", "PredictDrops", true,
                "Finish dropping/throwing/placing an item instantly instead of waiting for the host to confirm. " +
                "Lets you pick something up or drop the next item straight away.");
            PredictGrabs = Config.Bind("Prediction", "PredictGrabs", true,
                "Put a picked-up item into your inventory instantly instead of waiting for the host. If the host refuses " +
                "the grab (someone else got it first) it is undone automatically.");
            PredictFurniturePlacement = Config.Bind("Prediction", "PredictFurniturePlacement", true,
                "Placing items on ship furniture (cupboard, shelves, counters) skips the extra round trip to the host.");
            PredictKeyDespawn = Config.Bind("Prediction", "PredictKeyDespawn", true,
                "Using up a held item that gets destroyed (a key on a door, etc.) frees your hands instantly.");
            BufferInputs = Config.Bind("Prediction", "BufferInputsDuringGrab", true,
                "Remember a use/drop/pick-up press made while a pick-up is still finishing and do it as soon as it finishes, " +
                "instead of silently dropping the press like the base game does.");
            // The range limits accepted values to 0.05 to 2 seconds.
            BufferWindow = Config.Bind("Prediction", "BufferWindowSeconds", 0.5f,
                new ConfigDescription("How old a remembered press may be and still be replayed.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            GrabBlocklist = Config.Bind("Prediction", "GrabPredictionBlocklist", "",
                "Comma-separated item names (as shown on the scan/tooltip, case-insensitive) that should never use grab " +
                "prediction. Items whose pick-up code needs ownership are detected and skipped automatically; use this for " +
                "anything that still misbehaves.");
            DisableNagle = Config.Bind("Network", "DisableNagle", true,
                "Send every network message immediately instead of letting Steam hold it back for up to several milliseconds " +
                "to bundle it with others. Helps hosts and clients; costs a few extra packets.");
            CacheFindObjectOfType = Config.Bind("Performance", "CacheFindObjectOfType", true,
                "Replace whole-scene object searches that the game runs every frame (or on every drop) with a cached lookup. " +
                "Searches for objects that do not exist are retried at most twice per second instead of every frame.");
            StripLogSpam = Config.Bind("Performance", "StripLogSpam", true,
                "Remove Debug.Log calls from per-frame game code and from the item grab/drop/use code paths. " +
                "Warnings and errors are kept.");
            CheapInfoLogs = Config.Bind("Performance", "CheapInfoLogs", true,
                "Do not capture a stack trace for ordinary (info) log messages. Unity normally does this for every single " +
                "log line, which is the expensive part of logging. Warnings and errors keep their stack traces.");
            // Range 0 to 1000 ms; 0 leaves Steam's fake lag off.
            SimulatedLatencyMs = Config.Bind("Debug", "SimulatedLatencyMs", 0,
                new ConfigDescription("Testing only: delay every packet you send by this many milliseconds (adds this much to your ping). 0 = off.",
                    new AcceptableValueRange<int>(0, 1000)));
            Verbose = Config.Bind("Debug", "VerboseLogging", false, "Log every prediction, confirmation and rollback.");

            Harmony = new Harmony(GUID);

            // The prediction parts run before the network and performance tweaks;
            // ApplyLatencyHooks must run after SimulatedLatencyMs is bound, since it subscribes to
            // its SettingChanged event.
            Apply("drop/place/despawn prediction",   DropPrediction.Apply);
            Apply("furniture placement prediction",  FurniturePrediction.Apply);
            Apply("grab prediction",                 GrabPrediction.Apply);
            Apply("input buffering",                 InputBuffer.Apply);
            Apply("Nagle",                           NetTweaks.ApplyNagle);
            Apply("simulated latency",               NetTweaks.ApplyLatencyHooks);
            Apply("FindObjectOfType cache",          Perf.ApplyFindCache);
            Apply("log spam stripping",              Perf.ApplyLogStrip);
            Apply("cheap info logs",                 Perf.ApplyCheapLogs);

            // Reached even when some parts failed, since Apply never lets an exception out.
            Log.LogInfo(NAME + " " + VERSION + " loaded (" + Patched + " patches applied, " + Failed + " failed).");
        }

        static void Apply(string what, Action a)
        {
            // Only exceptions thrown directly by a part land here; failures inside Patch are
            // already caught and counted there.
            try { a(); }
            catch (Exception e) { Failed++; Log.LogError("Could not enable " + what + ": " + e); }
        }

        internal static void Debug(string msg)
        {
            // Checks Verbose for null so calls made before Awake binds the setting are dropped
            // instead of throwing.
            if (Verbose != null && Verbose.Value) Log.LogInfo(msg);
        }

        /// <summary>Patch one method; logs and counts but never throws.</summary>
        internal static bool Patch(MethodBase target, string what, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            // A null target, as produced by the lookups when a type or method is missing, is
            // reported as a warning rather than an error.
            if (target == null) { Failed++; Log.LogWarning("Target for '" + what + "' not found; that part is disabled."); return false; }
            // Any of prefix, postfix and transpiler may be null; the return value tells callers
            // such as ApplyLogStrip whether to count the patch.
            try { Harmony.Patch(target, prefix, postfix, transpiler); Patched++; return true; }
            catch (Exception e) { Failed++; Log.LogError("Patching " + target.DeclaringType?.Name + "." + target.Name + " (" + what + ") failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Builds a HarmonyMethod for a named method; a negative priority leaves Harmony's default
        /// ordering, any other value overrides it.
        /// </summary>
        internal static HarmonyMethod HM(Type t, string name, int priority = -1)
        {
            var h = new HarmonyMethod(AccessTools.Method(t, name));
            if (priority >= 0) h.priority = priority;
            return h;
        }
    }
}
