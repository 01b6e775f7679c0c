/*
 * Harmony postfix on each SpringManAI Update that gives the enemy's object one PeterController the
 * first time it runs.
 */
namespace PeterHead.Patchers
{
    [HarmonyLib.HarmonyPatch]
    internal class CoilPatch 
    {
        [HarmonyLib.HarmonyPatch(typeof(SpringManAI), "Update")]
        [HarmonyLib.HarmonyPostfix]
        static void addController (SpringManAI __instance)
        {
            // Without this check, a new controller would be added every frame.
            if (__instance.gameObject.GetComponent<PeterController>() == null)
            {
                PeterHeadBase.mls.LogInfo("Instantiating Peter");
                __instance.gameObject.AddComponent<PeterController>();
            }
        }
    }
}
