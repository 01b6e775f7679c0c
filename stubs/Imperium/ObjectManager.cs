// Stand-in for the debug add-on: its object lookup, which returns the cached object, else the
// first active object of that name and caches it, and a plug-in under its GUID.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Imperium
{
    [BepInPlugin("giosuel.Imperium", "Imperium", "1.0.0")]
    public class ImperiumPlugin : BaseUnityPlugin
    {
    }
}

namespace Imperium.Core.Lifecycle
{
    public class ObjectManager
    {
        private readonly Dictionary<string, GameObject> ObjectCache = new Dictionary<string, GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject FindObject(string objName)
        {
            if (ObjectCache.TryGetValue(objName, out GameObject cached) && cached != null)
            {
                return cached;
            }

            GameObject found = GameObject.Find(objName);
            if (found != null)
            {
                ObjectCache[objName] = found;
            }

            return found;
        }
    }
}
