/*
 * Plugin entry point. Awake records the plugin's file location and creates the shared logger. It
 * then loads the Peter asset bundle from beside the plugin file into static fields and applies
 * every Harmony patch in this assembly. The logger must exist before LoadAssets logs, and the
 * assets are loaded before the patches start attaching controllers that read them.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PeterHead.Patchers;
using System.Reflection;
using UnityEngine;

namespace PeterHead
{
    [BepInPlugin(modGUID, modName, modVersion)]
    public class PeterHeadBase : BaseUnityPlugin
    {
        private readonly Harmony harmony = new Harmony(modGUID);

        private static PeterHeadBase Instance;

        public static ManualLogSource mls;
        private const string modGUID = "RalriTra.PeterHead";
        private const string modName = "PeterHead";
        private const string modVersion = "1.0.2";

		public static AssetBundle PeterAssets;
		public static UnityEngine.GameObject PeterPrefab;
        public static UnityEngine.AudioClip Walk;
        public static UnityEngine.AudioClip Hit;
        public static UnityEngine.AudioClip Laugh0;
        public static UnityEngine.AudioClip Laugh1;
        public static UnityEngine.AudioClip Laugh2;

        public static string modDir;
		void Awake()
        {
            // Only the first plugin instance is kept.
            if (Instance == null)
            {
                Instance = this;
            }

            modDir = Info.Location;

            mls = BepInEx.Logging.Logger.CreateLogSource(modGUID);

            LoadAssets();

            mls.LogInfo("PeterHead is awake");
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
		
		private static void LoadAssets()
        {
			try
            {
                // Info.Location is the plugin file's path. Its directory joined with "peterhead"
                // gives the bundle file.
                PeterAssets = UnityEngine.AssetBundle.LoadFromFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modDir), "peterhead"));
            }
            catch (System.Exception e)
            {
                mls.LogError("AssetBundle failed to load -- " + e.Message);
                // On failure every asset field stays unassigned, and later readers get null.
                return;
            }

            // If the bundle is null, the first LoadAsset throws and the remaining fields are left
            // unset.
            try
            {
				PeterPrefab = PeterAssets.LoadAsset<GameObject>("PeterHead.prefab");
                Walk = PeterAssets.LoadAsset<AudioClip>("PeterWalk.ogg");
                Hit = PeterAssets.LoadAsset<AudioClip>("PeterKill.ogg");
                Laugh0 = PeterAssets.LoadAsset<AudioClip>("PeterLaugh.ogg");
                // The numbers are offset: Laugh1 loads PeterLaugh0 and Laugh2 loads PeterLaugh1.
                Laugh1 = PeterAssets.LoadAsset<AudioClip>("PeterLaugh0.ogg");
                Laugh2 = PeterAssets.LoadAsset<AudioClip>("PeterLaugh1.ogg");
				mls.LogInfo("Peter Assets Loaded");
            }
            catch (System.Exception e)
            {
				mls.LogError("Failed to load assets -- " + e.Message);
            }
        }
    }
}
