/*
 * Tests Imperium's ObjectManager.FindObject as patched, creating and calling it by reflection. A
 * lookup by name must return the level's object even when that object is inactive, skip a
 * same-named object in the HideAndDontSave scene, and keep its first answer in ObjectCache; a new
 * manager starts with an empty cache.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("game")]
    public class SunFixTests
    {
        public SunFixTests() => Game.Reset();

        [Fact]
        public void SunLookupFindsTheLevelsInactiveSunNotTheHiddenCopyAndCachesIt()
        {
            var hidden = new GameObject("Sun");
            hidden.AddComponent<Light>();
            // The hidden copy lives outside the level's scene and must never be returned.
            SceneManager.MoveGameObjectToScene(hidden, SceneManager.GetSceneByName("HideAndDontSave"));
            try
            {
                var sun = new GameObject("Sun");
                sun.AddComponent<Light>();
                sun.SetActive(false);
                object objects = ObjectManager();

                Assert.Same(sun, Find(objects, "Sun"));
                Assert.Same(sun, Cache(objects)["Sun"]);
                // A later, active Sun doesn't replace the cached one.
                new GameObject("Sun").AddComponent<Light>();
                Assert.Same(sun, Find(objects, "Sun"));
                var moon = new GameObject("Moon");
                Assert.Same(moon, Find(objects, "Moon"));

                // After the reset the level's Sun is gone, so a fresh manager finds none, even
                // though the hidden copy still exists.
                Game.Reset();
                objects = ObjectManager();
                Assert.Null(Find(objects, "Sun"));
                Assert.Empty(Cache(objects));
            }
            finally
            {
                // Destroying the hidden copy keeps it from reaching later tests.
                Object.Destroy(hidden);
            }
        }

        private static object ObjectManager() => Activator.CreateInstance(AccessTools.TypeByName("Imperium.Core.Lifecycle.ObjectManager"));

        private static GameObject Find(object objects, string name) =>
            (GameObject)AccessTools.Method(objects.GetType(), "FindObject").Invoke(objects, new object[] { name });

        private static Dictionary<string, GameObject> Cache(object objects) =>
            (Dictionary<string, GameObject>)Traverse.Create(objects).Field("ObjectCache").GetValue();
    }
}
