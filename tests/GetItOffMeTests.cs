/*
 * Exercises a plugin that lets a player pull a snare flea (CentipedeAI) off their head and that
 * takes over the flea's suffocation damage. Each test builds fleas as bare GameObjects, optionally
 * clinging to a PlayerControllerB, advances time with EngineLoop, and reads the results from the
 * flea's fields, the player's health and the shared Game.Log. Settings are changed through Set,
 * which writes statics on GetItOffMe.GetItOffMeBase, so every test begins from Game.Reset in the
 * constructor. The "game" collection keeps these tests from running alongside the others that
 * share that state.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class GetItOffMeTests
    {
        public GetItOffMeTests() => Game.Reset();

        [Fact]
        public void SnareFleaStartAddsOneRemoverUnlessTheMechanicIsOff()
        {
            // Clinging to nobody, so only the start-up behaviour is checked.
            CentipedeAI flea = Flea(null);
            // One frame runs the flea's Start, where the remover is added.
            EngineLoop.Step();
            // Starting the same flea a second time must not add another remover, so exactly one is
            // expected.
            AccessTools.Method(typeof(CentipedeAI), "Start").Invoke(flea, null);
            Assert.Single(Removers(flea));

            // With the mechanic off, a fresh flea's start adds nothing.
            Set("MechanicEnabled", false);
            flea = Flea(null);
            EngineLoop.Step();
            Assert.Empty(Removers(flea));
        }

        [Fact]
        public void RemovalIsTriedEveryIntervalUntilItSucceeds()
        {
            // Suffocation is off so only removal attempts run, and chance 0 makes each attempt
            // fail.
            Set("SuffocationEnabled", false);
            Set("CentipedeRemovalChance", 0f);
            Set("RemovalInterval", 0.5f);
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            CentipedeAI flea = Flea(player);
            // With a 0.5 s interval, 3.1 s holds attempts at 0.5, 1.0 … 3.0, which is six logged
            // failures.
            EngineLoop.Run(3.1f);
            Assert.Equal(6, Game.Count(Game.Log.ToString(), "Player was unsuccessful in getting the snare flea off their head."));
            Assert.NotNull(flea.clingingToPlayer);

            // Chance 1 makes the next attempt succeed; death chance 0 keeps the flea alive after
            // it lets go.
            Set("CentipedeRemovalChance", 1f);
            Set("CentipedeDeathChance", 0f);
            EngineLoop.Run(3f);
            Assert.Null(flea.clingingToPlayer);
            Assert.False(flea.isEnemyDead);

            // Re-attaching restarts the attempts; this time death chance 1 kills the flea once it
            // is pulled off.
            flea.clingingToPlayer = player;
            Set("CentipedeDeathChance", 1f);
            EngineLoop.Run(3f);
            Assert.Null(flea.clingingToPlayer);
            Assert.True(flea.isEnemyDead);
            // One stop line per successful removal, so two in all.
            Assert.Equal(2, Game.Count(Game.Log.ToString(), "Stopped Calling AttemptCentipedeRemoval"));

            // Clean run with the custom interval off: the configured 0.5 s is then ignored and
            // only three attempts fit in 3.1 s, so the period used lies between about 0.78 s and
            // 1.03 s.
            Game.Reset();
            Set("SuffocationEnabled", false);
            Set("CentipedeRemovalChance", 0f);
            Set("CustomIntervalEnabled", false);
            Set("RemovalInterval", 0.5f);
            Flea(new GameObject("Player").AddComponent<PlayerControllerB>());
            EngineLoop.Run(3.1f);
            Assert.Equal(3, Game.Count(Game.Log.ToString(), "Player was unsuccessful"));
        }

        [Fact]
        public void SuffocationDealsTheConfiguredDamageWhenTheIntervalRunsOutAndTheHurtChanceHits()
        {
            // Removal is off so the flea stays on and only suffocation acts; hurt chance 1 makes
            // every due hit land.
            Set("MechanicEnabled", false);
            Set("SuffocationHurtChance", 1f);
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.health = 30;
            // The flea's private damage countdown, read later to show it stops moving.
            var interval = Traverse.Create(Flea(player)).Field<float>("damagePlayerInterval");
            // The first frame already deals a hit: 30 becomes 15.
            EngineLoop.Step();
            Assert.Equal(15, player.health);
            // The countdown then restarts: 1.9 s later there is no hit yet, 0.2 s more and the
            // second 15 lands, taking health to 0 with suffocation as the cause.
            EngineLoop.Run(1.9f);
            Assert.Equal(15, player.health);
            EngineLoop.Run(0.2f);
            Assert.Equal(0, player.health);
            Assert.Equal(CauseOfDeath.Suffocation, player.causeOfDeath);

            // Hurt chance 0 with the custom hurt chance on: three seconds pass without damage.
            Set("SuffocationHurtChance", 0f);
            player.health = 30;
            EngineLoop.Run(3f);
            Assert.Equal(30, player.health);
            // With the custom hurt chance off, the configured 0 is ignored and a hit lands within
            // two seconds.
            Set("CustomHurtChance", false);
            EngineLoop.Run(2f);
            Assert.Equal(15, player.health);

            // Disabling suffocation both blocks damage and freezes the countdown at the value
            // captured here.
            Set("SuffocationEnabled", false);
            float left = interval.Value;
            EngineLoop.Run(3f);
            Assert.Equal(15, player.health);
            Assert.Equal(left, interval.Value);
            Assert.Contains("Suffocation is disabled. Damage is not going through.", Game.Log.ToString());
        }

        [Fact]
        public void LoggingFalseSilencesTheModsLines()
        {
            // Set before Game.Reset and put back in finally, since later tests expect the plugin's
            // log lines.
            var logging = (ConfigEntry<bool>)Game.GetStatic("GetItOffMe.GetItOffMeBase", "LoggingEnabled");
            logging.Value = false;
            try
            {
                Game.Reset();
                Flea(new GameObject("Player").AddComponent<PlayerControllerB>());
                EngineLoop.Run(2f);
                // Two seconds of a clinging flea must produce no line naming the plugin.
                Assert.DoesNotContain("GetItOffMe", Game.Log.ToString());
            }
            finally
            {
                logging.Value = true;
            }
        }

        /// <summary>
        /// Builds a flea on its own GameObject; null leaves it clinging to nobody.
        /// </summary>
        private static CentipedeAI Flea(PlayerControllerB clingingTo)
        {
            var flea = new GameObject("SnareFlea").AddComponent<CentipedeAI>();
            flea.clingingToPlayer = clingingTo;
            return flea;
        }

        /// <summary>
        /// Finds remover components by type name rather than by type.
        /// </summary>
        private static MonoBehaviour[] Removers(CentipedeAI flea) =>
            flea.GetComponents<MonoBehaviour>().Where(b => b.GetType().Name == "CentipedeRemover").ToArray();

        /// <summary>
        /// Writes a named static on GetItOffMe.GetItOffMeBase through Game.SetStatic; these are
        /// member names there, not the config file's keys.
        /// </summary>
        private static void Set(string setting, object value) => Game.SetStatic("GetItOffMe.GetItOffMeBase", setting, value);
    }
}
