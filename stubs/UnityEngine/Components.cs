// Stand-in for the game engine (UnityEngine): the built-in components, physics and asset bundles
// the parts touch. No colliders or physics exist here, so a raycast never hits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Light : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }

    /// <summary>
    /// Play makes isPlaying true until Stop.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }

    /// <summary>
    /// A bundle here is a text file of asset names, one a line (blank placeholder art): a .prefab
    /// name loads as a game object asset holding one disabled MeshRenderer, an audio name as an
    /// AudioClip, and an unlisted name as null.
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly string[] AudioExtensions = { ".ogg", ".wav", ".mp3" };
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        private HashSet<string> _names;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var names = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0);
            return new AssetBundle { name = Path.GetFileName(path), _names = new HashSet<string>(names) };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_names.Contains(name))
            {
                return null;
            }

            if (!_assets.TryGetValue(name, out Object asset))
            {
                string extension = Path.GetExtension(name).ToLowerInvariant();
                string assetName = Path.GetFileNameWithoutExtension(name);
                if (extension == ".prefab")
                {
                    var prefab = new GameObject(assetName);
                    prefab.MakeAsset();
                    prefab.AddComponent<MeshRenderer>().enabled = false;
                    asset = prefab;
                }
                else if (AudioExtensions.Contains(extension))
                {
                    asset = new AudioClip { name = assetName };
                }

                _assets[name] = asset;
            }

            return asset as T;
        }
    }
}
