/*
 * Gives a snare flea repeated chances to be pulled off the player it clings to. Start finds the
 * CentipedeAI on the same object and schedules AttemptCentipedeRemoval on a fixed interval; Update
 * keeps IsClingingToPlayer in step with the AI and restarts the schedule once it has stopped.
 * While the flea clings, each attempt rolls against the removal chance, and a success stops the
 * clinging, may kill the flea and cancels further attempts.
 */
using System;


using UnityEngine;

namespace GetItOffMe.Patches {
    public class CentipedeRemover : MonoBehaviour {
        private CentipedeAI centipede;
        public bool IsClingingToPlayer;

        private void Start() {
            centipede = GetComponent<CentipedeAI>();

            // With the custom interval off the period is 1 second; with it on and RemovalInterval
            // at 2.5, the first attempt comes 2.5 seconds after Start and then every 2.5 seconds.
            var time = GetItOffMeBase.CustomIntervalEnabled ? GetItOffMeBase.RemovalInterval : 1f;

            InvokeRepeating("AttemptCentipedeRemoval", time, time);
        }

        private void Update() {
            if (centipede != null) IsClingingToPlayer = centipede.clingingToPlayer != null ? true : false;

            // A flea that clings again after a removal gets its attempts back, one interval later.
            if (IsClingingToPlayer && !IsInvoking("AttemptCentipedeRemoval")) Start();
        }

        private void AttemptCentipedeRemoval() {
            // The AI is looked up in Start, so without a CentipedeAI on the object every attempt
            // does nothing.
            if (centipede == null) return;
            
            if (IsClingingToPlayer) {
                if (UnityEngine.Random.value <= GetItOffMeBase.CentipedeRemovalChance) { // success
                    IsClingingToPlayer = false;

                    centipede.StopClingingClientRpc(false);
                    centipede.StopClingingServerRpc(false);


                    // Snare flea got yoinked off too hard, now dying.....
                    if (GetItOffMeBase.CentipedeCanDie && UnityEngine.Random.value <= GetItOffMeBase.CentipedeDeathChance) {
                        centipede.KillEnemy(true);
                        GetItOffMeBase.logger.LogInfo("Player yoinked off the snare flea too hard, causing the snare flea to die.");
                    }
                    
                    // After a success, no more attempts are made until the same flea clings again
                    // and Update starts them anew.
                    CancelInvoke("AttemptCentipedeRemoval");

                    GetItOffMeBase.logger.LogInfo("Stopped Calling AttemptCentipedeRemoval because snare flea has already been removed.");
                } else {
                    GetItOffMeBase.logger.LogInfo("Player was unsuccessful in getting the snare flea off their head.");
                }
                
                GetItOffMeBase.logger.LogInfo($"Hurt Chance -> {GetItOffMeBase.SuffocationHurtChance}({GetItOffMeBase.SuffocationEnabled})" + 
                        $" <-> Death Chance -> {GetItOffMeBase.CentipedeDeathChance}({GetItOffMeBase.CentipedeCanDie})");
            }
        }
    }

}
