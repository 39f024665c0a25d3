/*
 * Reads the settings and turns on each feature in turn, so that one that fails to start does not
 * stop the rest. Awake binds every config entry, creates the Harmony instance, then runs each
 * feature's setup routine inside a try/catch wrapper. Setup routines can route their hooks through
 * Patch, which applies a hook and records the outcome in the shared Patched and Failed counters.
 * The log source, settings and Harmony instance are internal statics, so other code in the
 * assembly reads them directly. They must be set before any setup routine runs.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ItemLagFix
{
    // Makes Lethal Company feel responsive on laggy connections by predicting results that a
    // frame-accurate single-player game would do, and confirms with the host afterwards.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed to the Harmony constructor in Awake, so this string is the Harmony id for
        /// every patch applied through Patch.
        /// </summary>
        public const string GUID = "dalvavia.ItemLagFix";
        public const string NAME = "ItemLagFix";
        public const string VERSION = "1.1.0";

        /// <summary>
        /// Null until Awake runs. Awake sets it first, before anything that can log.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        // --- configuration ---
        internal static ConfigEntry<bool> PredictDrops;
        internal static ConfigEntry<bool> PredictGrabs;
        internal static ConfigEntry<bool> PredictFurniturePlacement;
        internal static ConfigEntry<bool> PredictKeyDespawn;
        internal static ConfigEntry<bool> BufferInputs;
        /// <summary>
        /// The value is limited to 0.05–2 seconds by the AcceptableValueRange in its description.
        /// </summary>
        internal static ConfigEntry<float> BufferWindow;
        /// <summary>
        /// A single comma-separated string. It is stored as typed and not split here.
        /// </summary>
        internal static ConfigEntry<string> GrabBlocklist;
        internal static ConfigEntry<bool> PredictEnemyMovement;
        /// <summary>
        /// Limited to 0–250 milliseconds by its AcceptableValueRange.
        /// </summary>
        internal static ConfigEntry<int> EnemyLookAheadMs;
        internal static ConfigEntry<bool> DisableNagle;
        internal static ConfigEntry<bool> CacheFindObjectOfType;
        internal static ConfigEntry<bool> StripLogSpam;
        internal static ConfigEntry<bool> CheapInfoLogs;
        /// <summary>
        /// Limited to 0–1000 milliseconds.
        /// </summary>
        internal static ConfigEntry<int> SimulatedLatencyMs;
        internal static ConfigEntry<bool> Verbose;

        /// <summary>
        /// Patched goes up only when Patch applies a hook successfully. Failed goes up in Patch for
        /// a missing required target or a thrown error, and in Apply when a whole setup routine
        /// throws.
        /// </summary>
        internal static int Patched;
        internal static int Failed;

        /// <summary>
        /// The order matters: the logger, then the settings, then Harmony, then the feature setups,
        /// because the setups patch through the Harmony field.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            // Config.Bind returns the entry for this section and key from the plugin's config
            // file. If the entry is absent, it is created with the default value and the
            // description.
            PredictDrops = Config.Bind("Prediction", "PredictDrops", true,
                "Finish dropping/throwing/placing an item instantly instead of waiting for the host to confirm. " +
                "Lets you pick something up or drop the next item straight away.");
            PredictGrabs = Config.Bind("Prediction", "PredictGrabs", true,
                "Put a picked-up item into your inventory instantly instead of waiting for the host. If the host " +
                "refuses the grab (someone else got it first) it is undone automatically.");
            PredictFurniturePlacement = Config.Bind("Prediction", "PredictFurniturePlacement", true,
                "Placing items on ship furniture (cupboard, shelves, counters) skips the extra round trip to the host.");
            PredictKeyDespawn = Config.Bind("Prediction", "PredictKeyDespawn", true,
                "Using up a held item that gets destroyed (a key on a door, etc.) frees your hands instantly.");
            BufferInputs = Config.Bind("Prediction", "BufferInputsDuringGrab", true,
                "Remember a use/drop/pick-up press made while a pick-up is still finishing and do it as soon as it " +
                "finishes, instead of silently dropping the press like the base game does.");
            BufferWindow = Config.Bind("Prediction", "BufferWindowSeconds", 0.5f,
                new ConfigDescription("How old a remembered press may be and still be replayed.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            GrabBlocklist = Config.Bind("Prediction", "GrabPredictionBlocklist", "",
                "Comma-separated item names (as shown on the scan/tooltip, case-insensitive) that should never use " +
                "grab prediction. Items whose pick-up code needs ownership are detected and skipped automatically; " +
                "use this for anything that still misbehaves.");
            PredictEnemyMovement = Config.Bind("Entities", "PredictEnemyMovement", true,
                "Show enemies where they most likely are now instead of where they were when the last network update " +
                "was sent. Works for enemies controlled by another player (on clients: almost all of them). Turn off " +
                "if enemies look jittery.");
            EnemyLookAheadMs = Config.Bind("Entities", "EnemyLookAheadMs", 60,
                new ConfigDescription("Extra look-ahead for network delay, on top of removing the game's own smoothing " +
                    "delay. About half your ping is ideal; higher shows enemies further ahead but overshoots more " +
                    "when they turn or stop.",
                    new AcceptableValueRange<int>(0, 250)));
            DisableNagle = Config.Bind("Network", "DisableNagle", true,
                "Send every network message immediately instead of letting Steam hold it back for up to several " +
                "milliseconds to bundle it with others. Helps hosts and clients; costs a few extra packets.");
            CacheFindObjectOfType = Config.Bind("Performance", "CacheFindObjectOfType", true,
                "Replace whole-scene object searches that the game runs every frame (or on every drop) with a cached " +
                "lookup. Searches for objects that do not exist are retried at most twice per second instead of every frame.");
            StripLogSpam = Config.Bind("Performance", "StripLogSpam", true,
                "Remove Debug.Log calls from per-frame game code and from the item grab/drop/use code paths. Warnings " +
                "and errors are kept.");
            CheapInfoLogs = Config.Bind("Performance", "CheapInfoLogs", true,
                "Do not capture a stack trace for ordinary (info) log messages. Unity normally does this for every " +
                "single log line, which is the expensive part of logging. Warnings and errors keep their stack traces.");
            SimulatedLatencyMs = Config.Bind("Debug", "SimulatedLatencyMs", 0,
                new ConfigDescription("Testing only: delay every packet you send by this many milliseconds " +
                    "(adds this much to your ping). 0 = off.", new AcceptableValueRange<int>(0, 1000)));
            Verbose = Config.Bind("Debug", "VerboseLogging", false, "Log every prediction, confirmation and rollback.");

            // Must exist before the first Apply call. Otherwise Harmony.Patch inside Patch would
            // throw, and every hook would be counted as failed.
            Harmony = new Harmony(GUID);
            // Each setup runs in its own Apply wrapper, in the order listed. If one throws partway
            // through, any hooks it had already applied stay in place and the later setups still
            // run.
            Apply("drop/place/despawn prediction", DropPrediction.Apply);
            Apply("furniture placement prediction", FurniturePrediction.Apply);
            Apply("grab prediction", GrabPrediction.Apply);
            Apply("input buffering", InputBuffer.Apply);
            Apply("enemy movement prediction", EnemySmoothing.Apply);
            Apply("Nagle", NetTweaks.ApplyNagle);
            Apply("simulated latency", NetTweaks.ApplyLatencyHooks);
            Apply("FindObjectOfType cache", Perf.ApplyFindCache);
            Apply("log spam stripping", Perf.ApplyLogStrip);
            Apply("cheap info logs", Perf.ApplyCheapLogs);

            // The counts can overlap. A setup that applied two hooks and then threw adds 2 to
            // Patched and 1 to Failed.
            Log.LogInfo(NAME + " " + VERSION + " loaded (" + Patched + " patches applied, " + Failed + " failed).");
        }

        // One broken patch must not take the rest down.
        static void Apply(string what, Action a)
        {
            // Failed is incremented once per throwing setup, however many of its hooks had already
            // been counted.
            try { a(); }
            catch (Exception e) { Failed++; Log.LogError("Could not enable " + what + ": " + e); }
        }

        /// <summary>
        /// Writes only when verbose logging is on. The null check lets this be called safely before
        /// Awake has bound the setting.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (Verbose != null && Verbose.Value) Log.LogInfo(msg);
        }

        /// <summary>
        /// Returns true only when Harmony applied the hook. A null target is treated in one of two
        /// ways. If optional, it is logged through Debug and not counted. Otherwise it counts as a
        /// failure and logs a warning. When log is true, a successful patch is reported with one
        /// info line; bulk and secondary hooks pass false and stay quiet.
        /// </summary>
        internal static bool Patch(MethodBase target, string what, HarmonyMethod prefix = null,
            HarmonyMethod postfix = null, HarmonyMethod transpiler = null, bool optional = false,
            HarmonyMethod finalizer = null, bool log = true)
        {
            if (target == null)
            {
                if (optional) { Debug("'" + what + "' skipped: not in this game version."); return false; }
                Failed++;
                Log.LogWarning("Target for '" + what + "' not found; that part is disabled.");
                return false;
            }
            try
            {
                // Harmony accepts null for any of the four hook kinds, so callers pass only the
                // ones they need.
                Harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: transpiler, finalizer: finalizer);
                Patched++;
                if (log) Log.LogInfo("Patched " + target.DeclaringType?.Name + "." + target.Name + " (" + what + ").");
                return true;
            }
            catch (Exception e)
            {
                Failed++;
                // Only e.Message is logged here, unlike Apply, which logs the whole exception. The
                // null-conditional operator covers a method with no declaring type; string
                // concatenation turns that null into an empty name.
                Log.LogError("Patching " + target.DeclaringType?.Name + "." + target.Name + " (" + what + ") failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the named method on t through AccessTools, which also matches non-public methods,
        /// and wraps it for Patch. A priority of -1, the default, keeps HarmonyMethod's own
        /// priority. For example, HM(t, "Prefix", 800) sets priority 800, and Harmony runs
        /// higher-priority hooks before lower ones on the same target.
        /// </summary>
        internal static HarmonyMethod HM(Type t, string name, int priority = -1)
        {
            var m = new HarmonyMethod(AccessTools.Method(t, name));
            if (priority >= 0) m.priority = priority;
            return m;
        }
    }
}
