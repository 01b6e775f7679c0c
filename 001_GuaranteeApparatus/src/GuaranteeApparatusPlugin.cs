/*
 * Acts as the plugin entry point. Awake binds every setting under the General section, keeps the
 * logger in a static field, and applies only the Harmony patches declared in RoundManagerPatches.
 * The settings, the logger and HasSpawnedFallbackThisRound are all static, so other classes read
 * them directly. The round flag is reset by the floor-generation prefix.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GuaranteeApparatus
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class GuaranteeApparatusPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so the patches applied below are registered
        /// under this plugin's identity.
        /// </summary>
        internal const string PluginGuid = "examplemaker.guaranteeapparatus";
        internal const string PluginName = "GuaranteeApparatus";
        internal const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> RespectCustomApparatus;
        internal static ConfigEntry<bool> RespectUnknownCustomApparatus;
        internal static ConfigEntry<bool> SpawnFallbackWhenUnknownCustomHasNoDetectedApparatus;
        internal static ConfigEntry<bool> GenerateScanNodesForDetectedCustomApparatus;
        internal static ConfigEntry<bool> ForceVanillaFallbackOnKnownCustomInteriors;
        internal static ConfigEntry<bool> EnableVanillaSetpieceFallback;
        internal static ConfigEntry<float> MinimumEntranceDistance;
        internal static ConfigEntry<string> FactoryFlowPatterns;

        private Harmony _harmony;

        /// <summary>
        /// A single process-wide flag that is not tied to any RoundManager instance. It is cleared
        /// at the start of each GenerateNewFloor call.
        /// </summary>
        internal static bool HasSpawnedFallbackThisRound { get; set; }

        private void Awake()
        {
            // Log and each ConfigEntry stay null until this method runs. Verbose, and any code
            // reading a setting, must not be used before Awake.
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Enable GuaranteeApparatus.");
            VerboseLogging = Config.Bind("General", "VerboseLogging", false, "Enable verbose logging for classification and validation details.");
            RespectCustomApparatus = Config.Bind("General", "RespectCustomApparatus", true, "When enabled, known custom apparatus systems suppress fallback by default.");
            RespectUnknownCustomApparatus = Config.Bind("General", "RespectUnknownCustomApparatus", true, "When enabled, detected unknown custom apparatuses suppress fallback by default.");
            SpawnFallbackWhenUnknownCustomHasNoDetectedApparatus = Config.Bind("General", "SpawnFallbackWhenUnknownCustomHasNoDetectedApparatus", true, "Allow vanilla fallback inside unknown custom interiors when no plausible custom apparatus is detected.");
            GenerateScanNodesForDetectedCustomApparatus = Config.Bind("General", "GenerateScanNodesForDetectedCustomApparatus", true, "Generate scan-node support for detected custom apparatuses when they lack discoverability metadata.");
            ForceVanillaFallbackOnKnownCustomInteriors = Config.Bind("General", "ForceVanillaFallbackOnKnownCustomInteriors", false, "Force vanilla fallback inside known custom interiors when no valid vanilla apparatus is found.");
            EnableVanillaSetpieceFallback = Config.Bind("General", "EnableVanillaSetpieceFallback", false, "Deprecated. The fallback now always prefers a strict vanilla LungMachine setpiece sourced from factory tile prefabs, so this setting is ignored.");
            MinimumEntranceDistance = Config.Bind("General", "MinimumEntranceDistance", 10f, "Minimum distance from the main dungeon entrance required for fallback placement.");
            FactoryFlowPatterns = Config.Bind("General", "FactoryFlowPatterns", "factory,facility,level1flow,level2flow", "Comma-separated flow name fragments treated as factory-like for diagnostics.");

            _harmony = new Harmony(PluginGuid);
            // CreateClassProcessor patches only the attributed methods in that one class instead
            // of scanning the whole assembly.
            _harmony.CreateClassProcessor(typeof(RoundManagerPatches)).Patch();
            Log.LogInfo("GuaranteeApparatus 1.0.0 loaded.");
        }

        /// <summary>
        /// Writes at Info level, and only while VerboseLogging is on. The entry's value is read on
        /// each call, so a change applies from the next message.
        /// </summary>
        internal static void Verbose(string message)
        {
            if (VerboseLogging.Value)
            {
                Log.LogInfo(message);
            }
        }
    }
}
