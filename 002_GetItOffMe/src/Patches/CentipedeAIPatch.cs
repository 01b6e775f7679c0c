using System;
using System.Reflection;

using UnityEngine;

using HarmonyLib;

namespace GetItOffMe.Patches {
    
    [HarmonyPatch(typeof(CentipedeAI))]
    internal class CentipedeAIPatch {
        /// <summary>
        /// Reflection handle to the private damage timer; it is null if the game renames that
        /// field, and both reads and writes below would then throw.
        /// </summary>
        private static FieldInfo DamagePlayerInterval = typeof(CentipedeAI)
            .GetField("damagePlayerInterval", BindingFlags.NonPublic | BindingFlags.Instance);


        // Patch to place a specialized component on the snare flea, allowing you to redirect and modify
        // the functions within the module
        [HarmonyPatch("Start")]
        [HarmonyPrefix]
        public static void Prefix(CentipedeAI __instance) {
            // When the mechanic is off, no remover is attached, so snare fleas keep their normal
            // behaviour.
            if (!GetItOffMeBase.MechanicEnabled) return; // USER COMPATIBILITY

            // Start can run again on the same object, and a second remover would double the
            // removal attempts per interval.
            if (__instance.GetComponent<CentipedeRemover>() == null) { // We don't want duplicate components
                __instance.gameObject.AddComponent<CentipedeRemover>();
                GetItOffMeBase.logger.LogInfo("Patched the Snare flea with the Centipede Removal Mechanic.");
            }
        }

        // Patch to stop suffocating the players if the player has "suffocation" disabled
        // We can also modify how damaging the snare flea is
        [HarmonyPatch("DamagePlayerOnIntervals")]
        [HarmonyPrefix]
        public static bool DamagePlayerOnIntervals_Prefix(ref CentipedeAI __instance) {
            // HAHAHA!! PLAYER'S IMMUNE TO NEVER ENDING SUFFOCATION FROM THE SNARE FLEA (sad bepis noise)
            if (!GetItOffMeBase.SuffocationEnabled) {
                // Runs before the original method, so returning false skips the game's own damage
                // as well; it logs every frame the method runs.
                GetItOffMeBase.logger.LogInfo("Suffocation is disabled. Damage is not going through.");
                return false;
            }

            // obtain the value 
            float currInterval = (float)DamagePlayerInterval.GetValue(__instance);

            // the value was run out, which means we can stimulate damaging the player
            if (currInterval <= 0) {
                // player's chance of getting hurted
                if (UnityEngine.Random.value <= GetItOffMeBase.SuffocationHurtChance 
                        && GetItOffMeBase.CustomHurtChance) {

                    // The timer is reset below before the original method runs, so the game does
                    // not deal its own damage on top of this.
                    __instance.clingingToPlayer.DamagePlayer(
                            GetItOffMeBase.SuffocationDamage,
                            true,
                            true,
                            CauseOfDeath.Suffocation,
                            0,
                            false,
                            new Vector3()
                        );

                    GetItOffMeBase.logger.LogInfo($"Player took {GetItOffMeBase.SuffocationDamage} damage.");
                }
                // without a custom hurt chance, every interval hurts.... 
                else if (!GetItOffMeBase.CustomHurtChance) {
                    __instance.clingingToPlayer.DamagePlayer(
                            GetItOffMeBase.SuffocationDamage,
                            true,
                            true,
                            CauseOfDeath.Suffocation,
                            0,
                            false,
                            new Vector3()
                        );

                    GetItOffMeBase.logger.LogInfo($"Player took {GetItOffMeBase.SuffocationDamage} damage.");
                }

                // we wait for 2 seconds..... 
                DamagePlayerInterval.SetValue(__instance, 2);
            }

            return true;

        }
    }

}
