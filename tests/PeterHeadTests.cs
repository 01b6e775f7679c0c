/*
 * Tests a plugin that loads a head prefab and sound clips from an asset bundle and then dresses
 * each coil head (SpringManAI) with them. The first test checks the statics on
 * PeterHead.PeterHeadBase after loading, and the error logged when no bundle is found. The others
 * build bare coil heads, advance EngineLoop, and check the added controller, the hidden model, the
 * swapped spring noises and the hit sound played while chasing.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class PeterHeadTests
    {
        public PeterHeadTests() => Game.Reset();

        [Fact]
        public void BundleBesideThePluginSetsThePrefabAndClipsElseTheErrorIsLogged()
        {
            Assert.Contains("Peter Assets Loaded", Game.LoadLog);
            Assert.Equal("PeterHead", Static<GameObject>("PeterPrefab").name);
            // Maps each static to its clip: Walk is PeterWalk, Hit is PeterKill, and Laugh0 to
            // Laugh2 are PeterLaugh, PeterLaugh0 and PeterLaugh1.
            Assert.Equal(new[] { "PeterWalk", "PeterKill", "PeterLaugh", "PeterLaugh0", "PeterLaugh1" }, new[] { "Walk", "Hit", "Laugh0", "Laugh1", "Laugh2" }.Select(clip => Static<AudioClip>(clip).name));

            string modDir = Static<string>("modDir");
            // modDir holds the plugin's dll path; pointing it into a folder with no bundle makes
            // LoadAssets fail.
            Game.SetStatic("PeterHead.PeterHeadBase", "modDir", Path.Combine(Path.GetTempPath(), "no-bundle", "PeterHead.dll"));
            try
            {
                Traverse.Create(Game.PartType("PeterHead.PeterHeadBase")).Method("LoadAssets").GetValue();
                Assert.Contains("[Error: RalriTra.PeterHead] Failed to load assets -- ", Game.Log.ToString());
            }
            finally
            {
                // Restoring modDir and loading again puts the assets back for the other tests.
                Game.SetStatic("PeterHead.PeterHeadBase", "modDir", modDir);
                Traverse.Create(Game.PartType("PeterHead.PeterHeadBase")).Method("LoadAssets").GetValue();
            }
        }

        [Fact]
        public void CoilHeadGetsOnePeterHeadWithLaughsAndItsModelHidden()
        {
            SpringManAI coilHead = CoilHead(withModel: true);
            coilHead.transform.position = new Vector3(3f, 0f, 4f);
            EngineLoop.Run(0.1f);

            // Exactly one controller, even after several frames.
            Assert.Single(coilHead.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "PeterController");
            Transform peter = coilHead.transform.Find("PeterHead(Clone)");
            Assert.Equal(coilHead.transform.position, peter.position);
            Assert.True(peter.GetComponent<MeshRenderer>().enabled);
            // The original model's renderer is turned off while the head's stays on.
            Assert.False(coilHead.transform.Find("SpringManModel").GetComponentsInChildren<MeshRenderer>().Single().enabled);
            // The spring noises are replaced by the three laughs, in order.
            Assert.Equal(new[] { Static<AudioClip>("Laugh0"), Static<AudioClip>("Laugh1"), Static<AudioClip>("Laugh2") }, coilHead.springNoises);

            // A coil head without a SpringManModel child gets an error instead.
            CoilHead(withModel: false);
            EngineLoop.Run(0.1f);
            Assert.Contains("[Error: RalriTra.PeterHead] Failed to find Spring Man Model:", Game.Log.ToString());
        }

        [Fact]
        public void HitSoundPlaysWhileTheCoilHeadChasesAndStopsWhenItHoldsStill()
        {
            SpringManAI coilHead = CoilHead(withModel: true);
            // Chasing and moving 0.1 units per frame for five frames keeps the hit sound going.
            coilHead.movingTowardsTargetPlayer = true;
            for (int frame = 0; frame < 5; frame++)
            {
                coilHead.transform.position += new Vector3(0.1f, 0f, 0f);
                EngineLoop.Step();
            }

            Assert.True(coilHead.creatureSFX.isPlaying);
            Assert.Same(Static<AudioClip>("Hit"), coilHead.creatureSFX.clip);

            // One frame without movement stops it.
            EngineLoop.Step();
            Assert.False(coilHead.creatureSFX.isPlaying);
        }

        private static SpringManAI CoilHead(bool withModel)
        {
            var coilHead = new GameObject("CoilHead");
            if (withModel)
            {
                // The model is a SpringManModel child with a Body holding the renderer that gets
                // hidden.
                Level.Child(Level.Child(coilHead, "SpringManModel"), "Body").AddComponent<MeshRenderer>();
            }

            var springMan = coilHead.AddComponent<SpringManAI>();
            // creatureSFX is the source the hit sound plays on.
            springMan.creatureSFX = coilHead.AddComponent<AudioSource>();
            return springMan;
        }

        private static T Static<T>(string field) => (T)Game.GetStatic("PeterHead.PeterHeadBase", field);
    }
}
