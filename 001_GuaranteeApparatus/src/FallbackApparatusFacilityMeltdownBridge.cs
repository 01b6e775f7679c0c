/*
 * Starts another plugin's meltdown sequence when a fallback apparatus is first picked up. Attach
 * adds a watcher only when that plugin is registered and all the reflected members IsLoaded lists
 * were found. The watcher polls every frame until the prop shows any held signal, then calls
 * TryBeginMeltdownForFallback once and removes itself. That call does anything only on the server
 * and only when no meltdown has started. It then spawns the plugin's handler prefab with the prop
 * recorded as its cause.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GuaranteeApparatus
{
    internal sealed class FallbackApparatusFacilityMeltdownBridge : MonoBehaviour
    {
        private LungProp _lungProp;
        private bool _checked;

        public static void Attach(LungProp lungProp)
        {
            if (!FacilityMeltdownCompatibility.IsLoaded)
            {
                return;
            }

            var bridge = lungProp.GetComponent<FallbackApparatusFacilityMeltdownBridge>() ??
                         lungProp.gameObject.AddComponent<FallbackApparatusFacilityMeltdownBridge>();
            bridge._lungProp = lungProp;
        }

        /// <summary>
        /// _checked stops a second call in the same frame, because Destroy only takes effect at the
        /// end of the frame.
        /// </summary>
        private void Update()
        {
            if (_checked)
            {
                return;
            }

            if (_lungProp == null)
            {
                Destroy(this);
                return;
            }

            // Any one of the three held signals is enough. While none of them is set, the watcher
            // keeps waiting.
            if (!_lungProp.hasBeenHeld && !_lungProp.isHeld && _lungProp.playerHeldBy == null)
            {
                return;
            }

            _checked = true;
            FacilityMeltdownCompatibility.TryBeginMeltdownForFallback(_lungProp);
            Destroy(this);
        }
    }

    internal static class FacilityMeltdownCompatibility
    {
        private const string FacilityMeltdownGuid = "me.loaforc.facilitymeltdown";

        /// <summary>
        /// Types and members are resolved by name once, when the class is first used. A lookup that
        /// fails leaves its entry null, and IsLoaded requires each member it lists to be non-null.
        /// </summary>
        private static readonly Type MeltdownApiType = AccessTools.TypeByName("FacilityMeltdown.API.MeltdownAPI");
        private static readonly Type MeltdownPluginType = AccessTools.TypeByName("FacilityMeltdown.MeltdownPlugin");
        private static readonly Type MeltdownAssetsType = AccessTools.TypeByName("FacilityMeltdown.MeltdownAssets");
        private static readonly Type MeltdownHandlerType = AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler");

        private static readonly System.Reflection.PropertyInfo MeltdownStartedProperty =
            AccessTools.Property(MeltdownApiType, "MeltdownStarted");
        private static readonly System.Reflection.PropertyInfo AssetsProperty =
            AccessTools.Property(MeltdownPluginType, "assets");
        private static readonly System.Reflection.PropertyInfo MeltdownHandlerPrefabProperty =
            AccessTools.Property(MeltdownAssetsType, "meltdownHandlerPrefab");
        private static readonly System.Reflection.FieldInfo CausingLungPropField =
            AccessTools.Field(MeltdownHandlerType, "causingLungProp");

        public static bool IsLoaded =>
            Chainloader.PluginInfos.ContainsKey(FacilityMeltdownGuid) &&
            MeltdownStartedProperty != null &&
            AssetsProperty != null &&
            MeltdownHandlerPrefabProperty != null &&
            MeltdownHandlerType != null &&
            CausingLungPropField != null;

        public static void TryBeginMeltdownForFallback(LungProp lungProp)
        {
            if (!IsLoaded || lungProp == null)
            {
                return;
            }

            var networkManager = NetworkManager.Singleton;
            // Only the server spawns the handler. Clients return here, and so does any call made
            // while no network manager exists.
            if (networkManager == null || !networkManager.IsServer)
            {
                return;
            }

            if (GetMeltdownStarted())
            {
                return;
            }

            // AssetsProperty is read with a null instance, so it is treated as static. A failed
            // read yields null, and the method then ends at the prefab check.
            var assets = SafeGetValue(null, AssetsProperty);
            var handlerPrefab = SafeGetValue(assets, MeltdownHandlerPrefabProperty) as GameObject;
            if (handlerPrefab == null)
            {
                return;
            }

            var handlerObject = UnityEngine.Object.Instantiate(handlerPrefab);
            var handlerComponent = handlerObject.GetComponent(MeltdownHandlerType);
            var handlerNetworkObject = handlerObject.GetComponent<NetworkObject>();

            // A prefab lacking either component is destroyed before anything is assigned or
            // spawned.
            if (handlerComponent == null || handlerNetworkObject == null)
            {
                UnityEngine.Object.Destroy(handlerObject);
                return;
            }

            // The causing prop is assigned before Spawn, so it is already set when the network
            // object spawns.
            CausingLungPropField.SetValue(handlerComponent, lungProp);

            if (!handlerNetworkObject.IsSpawned)
            {
                // With destroyWithScene set to false, the spawned handler is not destroyed when
                // its scene unloads.
                handlerNetworkObject.Spawn(destroyWithScene: false);
            }

            GuaranteeApparatusPlugin.Verbose(
                "Facility Meltdown compatibility bridge spawned a meltdown handler for fallback apparatus pickup.");
        }

        /// <summary>
        /// Any result other than a true bool counts as not started, including a failed read, so the
        /// spawn goes ahead.
        /// </summary>
        private static bool GetMeltdownStarted()
        {
            try
            {
                return SafeGetValue(null, MeltdownStartedProperty) is bool meltdownStarted && meltdownStarted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null property and a throwing getter both yield null, so callers test the result
        /// instead of catching exceptions.
        /// </summary>
        private static object SafeGetValue(object instance, System.Reflection.PropertyInfo property)
        {
            if (property == null)
            {
                return null;
            }

            try
            {
                return property.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }
    }
}
