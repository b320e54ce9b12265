/*
 * Stand-in for the Unity runtime: a plain in-memory scene of game objects, components and
 * transforms with only the members the plug-in calls, so its code runs outside the engine. There
 * is no rendering and no physics beyond a ray against the stand-in terrain. Engine.Frame plays the
 * player loop: it advances Time.time and calls Update on every active MonoBehaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.TerrainTools;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";
        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o && this == o;
        public override int GetHashCode() => _id;

        public static T? FindObjectOfType<T>() where T : Object => Live<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>().ToArray();

        private static IEnumerable<T> Live<T>()
            => GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.Components.OfType<T>());

        // Copies the object's hierarchy; components are created anew, with their fields at defaults.
        public static GameObject Instantiate(GameObject original, Transform? parent)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.activeSelf);
            // Rotation is not copied here, whereas Unity's Instantiate keeps the original's
            // rotation.
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.Components.Where(c => c is not Transform))
                copy.Add((Component)Activator.CreateInstance(c.GetType())!);
            foreach (Transform child in original.transform.Children.ToList())
                Instantiate(child.gameObject, copy.transform);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once here, whereas Unity defers Destroy until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.Components.ToList()) Destroy(c);
                go.transform.SetParent(null, true);
                GameObject.All.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.Components.Remove(c);
                Engine.Call(c, "OnDestroy");
            }
            obj.Destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Components.Add(transform);
            transform.gameObject = this;
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public static GameObject? Find(string name) => All.FirstOrDefault(go => go.activeInHierarchy && go.name == name);

        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)Add(Activator.CreateInstance<T>());

        public Component AddComponent(Il2CppSystem.Type type)
        {
            // An injected type must be registered before it can be added, as under IL2CPP.
            if (type.Managed.Assembly != typeof(GameObject).Assembly && !Il2CppInterop.Runtime.Injection.ClassInjector.Registered.Contains(type.Managed))
                throw new InvalidOperationException($"{type.Managed} is not registered in IL2CPP.");
            return Add((Component)Activator.CreateInstance(type.Managed)!);
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            // Awake runs here even on an inactive game object, whereas Unity waits until the
            // object is first activated.
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform? parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;

        // Parents add their position only; rotation and scale don't carry down in this stand-in.
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Only a direct child with the exact name matches here, whereas Unity also accepts a path
        /// separated by slashes.
        /// </summary>
        public Transform? Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Degrees, applied z, then x, then y, as in Unity.
        public static Quaternion Euler(float x, float y, float z)
        {
            double r = Math.PI / 360.0;
            double cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r);
            double cz = Math.Cos(z * r), sz = Math.Sin(z * r);
            return new((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz),
                (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(float px, float py) => px >= xMin && px < xMax && py >= yMin && py < yMax;
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
        public static float value => (float)Source.NextDouble();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Source.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(Source.NextDouble());
                return new((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // Every layer but Ignore Raycast, layer 2.
        public const int DefaultRaycastLayers = ~(1 << 2);

        // The only collider is the stand-in terrain's ground where it is loaded.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hit = default;
            Vector3 probe = origin;
            float height = 0f;
            // The layer mask and the trigger setting are ignored here, whereas Unity filters
            // colliders by both.
            if (direction.y == 0f || !TerrainSampler.TrySampleHeight(ref probe, ref height)) return false;
            float t = (height - origin.y) / direction.y;
            Vector3 point = origin + direction * t;
            probe = point;
            if (t < 0f || t > maxDistance || !TerrainSampler.TrySampleHeight(ref probe, ref height)) return false;
            hit.point = point;
            return true;
        }
    }

    /// <summary>The player loop: what the engine does each frame.</summary>
    public static class Engine
    {
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            // Only Update is called here: there is no Start before the first Update and no
            // LateUpdate, both of which Unity calls.
            foreach (GameObject go in GameObject.All.ToList())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components.ToList())
                        if (c is MonoBehaviour && !c.Destroyed) Call(c, "Update");
        }

        // Unity's messages are private methods found by name.
        internal static void Call(Component component, string message)
            => component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private UnityAction? _listeners;
        public void AddListener(UnityAction call) => _listeners += call;
        public void Invoke() => _listeners?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode>? sceneLoaded;
        /// <summary>
        /// The listeners run at once and no scene is loaded, whereas Unity loads the scene in a
        /// later frame and raises sceneLoaded then.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
