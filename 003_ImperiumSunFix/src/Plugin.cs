/*
 * Redirects Imperium's object lookup for the name "Sun" by patching ObjectManager.FindObject with
 * a Harmony prefix at startup. The prefix searches all loaded Light objects for one named Sun
 * outside the HideAndDontSave scene, caches a match in Imperium's object cache, and skips the
 * original method; other names and cached lookups run the original.
 */
using BepInEx;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ImperiumSunFix;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(ImperiumGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private const string PluginGuid = "modmaker.imperiumsunfix";
    private const string PluginName = "ImperiumSunFix";
    private const string PluginVersion = "1.0.0";
    private const string ImperiumGuid = "giosuel.Imperium";
    private const string SunName = "Sun";

    private void Awake()
    {
        MethodInfo? findObjectMethod = AccessTools.Method(
            "Imperium.Core.Lifecycle.ObjectManager:FindObject",
            new[] { typeof(string) }
        );

        // AccessTools returns null when the Imperium method can't be resolved, such as when the
        // soft dependency is absent, so nothing gets patched.
        if (findObjectMethod is null)
        {
            return;
        }

        new Harmony(PluginGuid).Patch(
            original: findObjectMethod,
            prefix: new HarmonyMethod(typeof(Plugin), nameof(FindObjectPrefix))
        );
        Logger.LogInfo("Patched Imperium's Sun lookup");
    }

    private static bool FindObjectPrefix(
        string objName,
        Dictionary<string, GameObject> ___ObjectCache,
        ref GameObject __result
    )
    {
        if (objName != SunName || ___ObjectCache.ContainsKey(objName))
        {
            return true;
        }

        Scene hiddenScene = SceneManager.GetSceneByName("HideAndDontSave");
        __result = Resources.FindObjectsOfTypeAll<Light>()
            .Select(light => light.gameObject)
            .FirstOrDefault(obj => obj.name == SunName && obj.scene != hiddenScene);

        // Only a match is cached, so a failed search is retried on the next call.
        if (__result != null)
        {
            ___ObjectCache[objName] = __result;
        }

        // Returning false skips the original even on a miss, which leaves the caller a null
        // result.
        return false;
    }
}
