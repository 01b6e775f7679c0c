/*
 * Entry point of a BepInEx plugin that changes how a clinging snare flea behaves. Awake binds the
 * config entries, applies the Harmony patches in the assembly, then copies each entry's value into
 * a public static field. The patches and CentipedeRemover read those static fields, not the config
 * entries, so they see the values as loaded at startup; nothing shown calls SetValues again.
 */
using System.Reflection;

using UnityEngine;

using HarmonyLib;

using BepInEx;
using BepInEx.Configuration;

namespace GetItOffMe {
    
    /// <summary>
    /// BepInPlugin registers the class with BepInEx under the identifiers in PluginInfo; BepInEx
    /// then creates it as a component and Unity calls its Awake.
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    internal class GetItOffMeBase : BaseUnityPlugin {
        
        // static fields
        private static GetItOffMeBase Instance;

        /// <summary>
        /// One logger for the whole plugin; its on/off switch is static, so turning it off silences
        /// every caller.
        /// </summary>
        public static PluginLogger logger = new PluginLogger();

        // ConfigFile variables
        private static ConfigEntry<bool> LoggingEnabled, ConfigMechanicEnabled;

        /// <summary>
        /// Chances are fractions compared with UnityEngine.Random.value, which lies between 0 and
        /// 1: 0.25 succeeds about one time in four, and a value of 1 or more always succeeds.
        /// </summary>
        private static ConfigEntry<float> ConfigCentipedeRemovalChance;

        private static ConfigEntry<bool> ConfigCustomIntervalEnabled;

        /// <summary>
        /// Seconds between removal attempts, used only when the custom interval is on; otherwise
        /// CentipedeRemover uses 1 second.
        /// </summary>
        private static ConfigEntry<float> ConfigRemovalInterval;

        private static ConfigEntry<bool> ConfigSuffocationEnabled;

        private static ConfigEntry<bool> ConfigCustomHurtChance;

        private static ConfigEntry<float> ConfigSuffocationHurtChance;

        /// <summary>
        /// Whole hit points passed to DamagePlayer each time suffocation hurts.
        /// </summary>
        private static ConfigEntry<int> ConfigSuffocationDamage;

        private static ConfigEntry<bool> ConfigCentipedeCanDie;

        private static ConfigEntry<float> ConfigCentipedeDeathChance;

        // static variables
        public static bool MechanicEnabled;
        /// <summary>
        /// These statics keep their defaults, false or 0, until SetValues has run.
        /// </summary>
        public static float CentipedeRemovalChance;

        public static bool CustomIntervalEnabled;
        public static float RemovalInterval;

        public static bool SuffocationEnabled;
        public static bool CustomHurtChance;
        public static float SuffocationHurtChance;
        public static int SuffocationDamage;

        public static bool CentipedeCanDie;
        public static float CentipedeDeathChance;

        /// <summary>
        /// Binding must come before SetValues, which reads each entry's Value; the patches are
        /// applied in between, before the statics are filled.
        /// </summary>
        private void Awake() {
            if (Instance == null) Instance = this;

            BindConfig();
            // Applies every Harmony-annotated class in this assembly, including the CentipedeAI
            // patches.
            new Harmony(PluginInfo.PLUGIN_NAME).PatchAll(Assembly.GetExecutingAssembly());

            SetValues();

            logger.LogInfo("Plugin has been awoken!");
        }

        /// <summary>
        /// Config.Bind returns the entry for each section and key, taking its value from the config
        /// file if present and otherwise from the given default.
        /// </summary>
        private void BindConfig() {
            ConfigCentipedeCanDie = Config.Bind<bool>(
                    "Removal Settings",
                    "Can Die",
                    true,
                    "Whether or not the snare flea has a chance of dying after you get it off your head."
                );
            ConfigCentipedeDeathChance = Config.Bind<float>(
                    "Removal Settings",
                    "Death Chance",
                    0.2f,
                    "The chance in percentage of which the snare flea can die after getting removed from player heads."
                );

            ConfigSuffocationEnabled = Config.Bind<bool>("Suffocation Settings", "Enabled", true);
            ConfigCustomHurtChance = Config.Bind<bool>("Suffocation Settings", "Custom Hurt Chance", true);
            // This chance is used only when Custom Hurt Chance is true; otherwise every interval
            // hurts.
            ConfigSuffocationHurtChance = Config.Bind<float>(
                    "Suffocation Settings",
                    "Suffocation Hurt Chance",
                    0.35f,
                    "The chance in percentage of which the snare flea will damage you."
                );
            ConfigSuffocationDamage = Config.Bind<int>("Suffocation Settings", "Damage", 10);

            ConfigMechanicEnabled = Config.Bind<bool>("General",
                "Enabled",
                true,
                "Disable the mechanics of the mod if it conflicts with other mods."
            );
            ConfigCentipedeRemovalChance = Config.Bind<float>(
                "General",
                "Removal Chance",
                .25f,
                "The success rate of players getting rid of snare fleas clinging on their head."
            );
            ConfigCustomIntervalEnabled = Config.Bind<bool>("General", "Custom Interval", true);
            ConfigRemovalInterval =
                Config.Bind<float>(
                    "General",
                    "Removal Interval",
                    1f,
                    "The amount of seconds it'll take before player either gets hurt, or before snare flea gets removed"
                );

            LoggingEnabled = Config.Bind<bool>("Debugging", "Logging", true);
        }
        /// <summary>
        /// The logging switch is applied here, so anything logged before this point is shown even
        /// when logging is configured off.
        /// </summary>
        private void SetValues() {
            logger.EnableLogging(LoggingEnabled.Value);

            MechanicEnabled = ConfigMechanicEnabled.Value;

            CentipedeRemovalChance = ConfigCentipedeRemovalChance.Value;

            CustomIntervalEnabled = ConfigCustomIntervalEnabled.Value;
            RemovalInterval = ConfigRemovalInterval.Value;

            SuffocationEnabled = ConfigSuffocationEnabled.Value;
            CustomHurtChance = ConfigCustomHurtChance.Value;
            SuffocationHurtChance = ConfigSuffocationHurtChance.Value;
            SuffocationDamage = ConfigSuffocationDamage.Value;

            CentipedeCanDie = ConfigCentipedeCanDie.Value;
            CentipedeDeathChance = ConfigCentipedeDeathChance.Value;
        }
    }

}
