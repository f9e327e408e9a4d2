// Stand-in for the Unity engine: objects, components, transforms and a frame loop, just enough for
// the plug-in and the game stand-ins to run. Time.Step is the host's call that plays a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Live = new();

        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Unlike Unity, the copy gets fresh components of the same types, running their Awake,
            // without the original's field values or child objects.
            foreach (var component in original.components.Where(c => c is not Transform).ToArray())
                copy.AddComponent(component.GetType());
            return copy;
        }

        // Removes the object and everything below it.
        public static void Destroy(Object obj)
        {
            // Unlike Unity, which destroys at the end of the frame and also accepts a component,
            // this removes the object at once and throws for anything but a GameObject.
            var root = ((GameObject)obj).transform;
            Live.RemoveAll(g =>
            {
                for (var t = g.transform; t != null; t = t.parent)
                    if (t == root) return true;
                return false;
            });
        }

        /// <summary>
        /// Unlike Unity, this includes objects made inactive with SetActive(false).
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found)
                    return found;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            GetComponent<T>() ?? Live.Where(g => g.transform.parent == transform && (includeInactive || g.activeSelf))
                .Select(g => g.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
    }

    // Positions add up along the parents; rotations are kept but not composed.
    public class Transform : Component
    {
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion rotation;

        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Transform parent { get => _parent; set => SetParent(value); }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value + _parent.position * -1f;
        }

        // Keeps the world position, as Unity does.
        public void SetParent(Transform parent)
        {
            var world = position;
            _parent = parent;
            position = world;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Quaternion
    {
        /// <summary>
        /// Unity's identity is (0, 0, 0, 1); this one is a default struct with no components.
        /// </summary>
        public static Quaternion identity => default;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        // host: plays one frame that lasts the given seconds; an Update that throws is printed and
        // the frame goes on.
        public static void Step(float seconds)
        {
            unscaledTime += seconds;
            frameCount++;
            // Unlike Unity, inactive objects are updated too.
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!Object.Live.Contains(behaviour.gameObject))
                    continue;
                try
                {
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                        ?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Unlike Unity, which loads the scene in the next frame, this raises sceneLoaded at once
        /// with an empty Scene.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
