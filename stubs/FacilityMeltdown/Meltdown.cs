// Stand-in for the meltdown add-on: a plug-in under the GUID GuaranteeApparatus checks, whose
// assets hold the handler prefab; a meltdown has started once a handler exists.
using BepInEx;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using Unity.Netcode;
using UnityEngine;

namespace FacilityMeltdown
{
    [BepInPlugin("me.loaforc.facilitymeltdown", "FacilityMeltdown", "1.0.0")]
    public class MeltdownPlugin : BaseUnityPlugin
    {
        public static MeltdownAssets assets { get; private set; }

        private void Awake()
        {
            var prefab = new GameObject("MeltdownHandler");
            prefab.MakeAsset();
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<MeltdownHandler>();
            assets = new MeltdownAssets { meltdownHandlerPrefab = prefab };
        }
    }

    public class MeltdownAssets
    {
        public GameObject meltdownHandlerPrefab { get; set; }
    }
}

namespace FacilityMeltdown.API
{
    public static class MeltdownAPI
    {
        public static bool MeltdownStarted => MeltdownHandler.Instance != null;
    }
}

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class MeltdownHandler : NetworkBehaviour
    {
        public LungProp causingLungProp;

        public static MeltdownHandler Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }
    }
}
