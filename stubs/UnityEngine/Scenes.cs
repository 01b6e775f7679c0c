// Stand-in for the game engine (UnityEngine.SceneManagement, UnityEngine.AI): the level scene, the
// DontDestroyOnLoad and HideAndDontSave scenes, and a navigation mesh that does not exist here, so
// every sample and path query answers false.
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private static readonly string[] Names = { string.Empty, "Level", "DontDestroyOnLoad", "HideAndDontSave" };
        private readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public bool IsValid() => _handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return Object.AllOfType<GameObject>().Where(obj => obj.transform.parent == null && obj.ownScene == self).ToArray();
        }

        public static bool operator ==(Scene left, Scene right) => left._handle == right._handle;
        public static bool operator !=(Scene left, Scene right) => left._handle != right._handle;
        public override bool Equals(object other) => other is Scene scene && scene == this;
        public override int GetHashCode() => _handle;

        internal static int IndexOf(string name) => System.Array.IndexOf(Names, name);
    }

    public static class SceneManager
    {
        internal static Scene DontDestroyOnLoadScene => new Scene(2);
        internal static Scene HiddenScene => new Scene(3);

        public static Scene GetActiveScene() => new Scene(1);

        public static Scene GetSceneByName(string name)
        {
            int index = Scene.IndexOf(name);
            return index > 0 ? new Scene(index) : default;
        }

        /// <summary>
        /// Unity accepts only root objects here and throws otherwise; this stub sets the scene of
        /// any object, parented or not.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene) => gameObject.ownScene = scene;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }

        /// <summary>
        /// The path is left untouched, so its status stays PathInvalid; Unity fills in the path it
        /// is given.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => false;
    }
}
