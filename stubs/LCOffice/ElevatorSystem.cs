// Stand-in for the office interior add-on: its elevator system, which holds the apparatus it
// docks, and a plug-in under the GUID GuaranteeApparatus checks.
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LCOffice
{
    [BepInPlugin("Piggy.LCOffice", "LCOffice", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace LCOffice.Components
{
    public class ElevatorSystem : NetworkBehaviour
    {
        public LungProp inserted;
        public Transform lungParent;

        public static ElevatorSystem System { get; private set; }

        private void Awake()
        {
            System = this;
        }
    }
}
