/*
 * Hooks floor generation with two Harmony patches. The prefix on GenerateNewFloor clears the
 * per-round fallback flag and readies the services before the floor is built. The postfix on
 * GeneratedFloorPostProcessing cleans up room injection, resolves pending scan-node and setpiece
 * work, and evaluates apparatus placement last. Every step runs through SafeRun, so a failing step
 * is logged and the remaining steps still run.
 */
using System;
using HarmonyLib;

namespace GuaranteeApparatus
{
    internal static class RoundManagerPatches
    {
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
        [HarmonyPrefix]
        private static void GenerateNewFloorPrefix(RoundManager __instance)
        {
            // The reset is unguarded and comes before any step that can fail, so the previous
            // round's value does not reach this floor's evaluation.
            GuaranteeApparatusPlugin.HasSpawnedFallbackThisRound = false;
            SafeRun("GenerateNewFloorPrefix/ScanNodeSupportService.EnsureMessagingReady", ScanNodeSupportService.EnsureMessagingReady);
            SafeRun("GenerateNewFloorPrefix/VanillaApparatusSetpieceService.EnsureMessagingReady", VanillaApparatusSetpieceService.EnsureMessagingReady);
            SafeRun("GenerateNewFloorPrefix/VanillaApparatusRoomInjectionService.PrepareForFloorGeneration", () => VanillaApparatusRoomInjectionService.PrepareForFloorGeneration(__instance));
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GeneratedFloorPostProcessing))]
        [HarmonyPostfix]
        private static void GeneratedFloorPostProcessingPostfix(RoundManager __instance)
        {
            SafeRun("GeneratedFloorPostProcessing/VanillaApparatusRoomInjectionService.Cleanup", VanillaApparatusRoomInjectionService.Cleanup);
            SafeRun("GeneratedFloorPostProcessing/ScanNodeSupportService.EnsureMessagingReady", ScanNodeSupportService.EnsureMessagingReady);
            SafeRun("GeneratedFloorPostProcessing/ScanNodeSupportService.TryResolvePending", () => ScanNodeSupportService.TryResolvePending(__instance));
            SafeRun("GeneratedFloorPostProcessing/VanillaApparatusSetpieceService.EnsureMessagingReady", VanillaApparatusSetpieceService.EnsureMessagingReady);
            SafeRun("GeneratedFloorPostProcessing/VanillaApparatusSetpieceService.TryResolvePending", VanillaApparatusSetpieceService.TryResolvePending);
            // Evaluation runs after all other steps here, even when one of them has failed and
            // been logged.
            SafeRun("GeneratedFloorPostProcessing/ApparatusValidator.Evaluate", () => ApparatusValidator.Evaluate(__instance));
        }

        /// <summary>
        /// Exceptions are logged as warnings naming the step and the exception type, and nothing is
        /// rethrown, so the patched game method carries on normally.
        /// </summary>
        private static void SafeRun(string operationName, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                GuaranteeApparatusPlugin.Log.LogWarning($"{operationName} failed; continuing without that step. {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
