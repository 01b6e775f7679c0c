// Stand-in for the game engine (UnityEngine): the object model the parts use. Objects, game
// objects, components and transforms, plain but real: destroyed objects compare equal to null,
// Instantiate deep-copies a hierarchy, Destroy takes effect at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        [NonSerialized] private string _name = string.Empty;
        [NonSerialized] internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object left, Object right) =>
            IsNull(left) ? IsNull(right) : !IsNull(right) && ReferenceEquals(left, right);

        public static bool operator !=(Object left, Object right) => !(left == right);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        /// <summary>
        /// Equals is plain reference identity here, so a destroyed object does not equal null;
        /// Unity's Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unity's ToString adds the type in parentheses after the name; here it is the name alone.
        /// </summary>
        public override string ToString() => name;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj))
            {
                PendingDestroy.Add(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null)
            {
                // The whole root is moved here even for a child object; Unity only warns for a
                // non-root object and leaves it where it is.
                SceneManager.MoveGameObjectToScene(gameObject.transform.root.gameObject, SceneManager.DontDestroyOnLoadScene);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.Clone(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.AwakeAll();
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent);
            Transform transform = (copy as GameObject)?.transform ?? ((Component)(Object)copy).transform;
            transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Live.OfType<T>().Where(obj => !obj.destroyed && obj.InScene(includeInactive)).ToArray();

        internal static T[] AllOfType<T>() => Live.Where(obj => !obj.destroyed).OfType<T>().ToArray();

        internal virtual bool InScene(bool includeInactive) => false;

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (!obj.destroyed)
                {
                    obj.DestroyNow();
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Neither Awake nor OnEnable runs here, where Unity sends both to a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal Scene ownScene;
        [NonSerialized] private bool _activeSelf = true;

        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public Scene scene => transform.root.gameObject.ownScene;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// The name is matched whole here; Unity also treats a name with '/' as a path through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => FindObjectsOfType<GameObject>().FirstOrDefault(obj => obj.name == name);

        /// <summary>
        /// Stand-in only: makes this root a prefab or asset, which lives in no scene, as the game's
        /// content would.
        /// </summary>
        public void MakeAsset() => ownScene = default;

        public void SetActive(bool value)
        {
            // Only Awake runs on activation here; Unity also sends OnEnable, and OnDisable on
            // deactivation.
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (!wasActive && activeInHierarchy)
            {
                AwakeAll();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy && scene.IsValid())
            {
                (component as MonoBehaviour)?.RunAwake();
            }

            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(gameObject.GetComponents<T>());
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        internal void AwakeAll()
        {
            if (!activeInHierarchy || !scene.IsValid())
            {
                return;
            }

            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
            {
                behaviour.RunAwake();
            }
        }

        internal override bool InScene(bool includeInactive) =>
            scene.IsValid() && scene != SceneManager.HiddenScene && (includeInactive || activeInHierarchy);

        /// <summary>
        /// No OnDestroy message is sent here, unlike Unity, which calls it on each destroyed
        /// behaviour.
        /// </summary>
        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }

            // The components stay listed, so a destroyed component still leads to its object, as
            // in the engine.
            foreach (Component component in components)
            {
                component.MarkDestroyed();
            }

            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }

        /// <summary>
        /// Copies the hierarchy with its components; every reference to an object inside the copied
        /// hierarchy is pointed at its copy. Awake is left to the caller.
        /// </summary>
        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }

            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, _activeSelf = source._activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Skip(1).Where(c => !c.destroyed))
            {
                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(componentCopy);
                map[component] = componentCopy;
            }

            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }

            return copy;
        }

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies only serialized fields (public, or marked SerializeField) and
                    // deep-copies serializable classes and lists. Here every instance field that
                    // is neither NonSerialized nor readonly is copied, private fields and property
                    // backing fields included. Any other reference is shared, and Object
                    // references are remapped only when held directly or in arrays.
                    if ((field.Attributes & (FieldAttributes.NotSerialized | FieldAttributes.InitOnly)) == 0)
                    {
                        field.SetValue(target, Remap(field.GetValue(source), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out Object copy) ? copy : obj;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    }

                    return arrayCopy;
                default:
                    return value;
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        internal override bool InScene(bool includeInactive) => owner.InScene(includeInactive);

        internal override void DestroyNow()
        {
            owner.components.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>
    /// World position is the parent's world position plus the local position; rotation and scale
    /// are only stored.
    /// </summary>
    public class Transform : Component
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get => _parent; set => SetParent(value); }

        public Transform root => _parent == null ? this : _parent.root;

        public int childCount => children.Count;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        /// <summary>
        /// rotation and localRotation are two separate stored values here; in Unity one follows
        /// from the other and the parent.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Scene oldScene = gameObject.scene;
            _parent?.children.Remove(this);
            _parent = newParent;
            if (newParent == null)
            {
                gameObject.ownScene = oldScene;
            }
            else
            {
                newParent.children.Add(this);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Only direct children with exactly this name match here; Unity also accepts a '/' path to
        /// deeper children.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current._parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
