// Stand-in for the Unity engine: game objects with components, Awake/Update/OnDestroy called as
// Unity calls them, and the bits of math, physics and lookup that the plug-in uses. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<GameObject> scene = new List<GameObject>();
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        public override string ToString()
        {
            return $"{name} ({GetType().FullName})";
        }

        internal static void Register(GameObject gameObject)
        {
            lock (scene)
            {
                scene.Add(gameObject);
            }
        }

        internal static GameObject[] Scene()
        {
            lock (scene)
            {
                return scene.ToArray();
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Scene().Where(g => g.activeInHierarchy).SelectMany(g => g.Components<T>()).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)") { tag = original.tag };
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in original.Components<Component>().Where(c => !(c is Transform)))
            {
                // Each copy is a new instance of the component's type, so no field values or child
                // objects carry over, and Awake runs before the SetActive below; Unity copies
                // serialized fields and children and calls Awake only on an active copy.
                copy.Add((Component)Activator.CreateInstance(component.GetType()));
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // A component passed in takes its whole object with it, at once and without its
            // children; Unity removes only that component, destroys late in the frame and takes
            // children along.
            GameObject gameObject = obj is Component component ? component.gameObject : (GameObject)obj;
            lock (scene)
            {
                scene.Remove(gameObject);
            }
            foreach (Component part in gameObject.Components<Component>())
            {
                part.destroyed = true;
                Call(part, "OnDestroy");
            }
            gameObject.destroyed = true;
        }

        // One frame: Update on every active behaviour; an exception is logged and the frame goes on
        internal static void RunUpdates()
        {
            // Start, OnEnable and LateUpdate are never called in this stub, unlike Unity.
            foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled))
            {
                try
                {
                    Call(behaviour, "Update");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[unity] {e.InnerException ?? e}");
                }
            }
        }

        internal static void Call(Component component, string message)
        {
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Register(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Add(component);
            return component;
        }

        internal void Add(Component component)
        {
            component.gameObject = this;
            lock (components)
            {
                components.Add(component);
            }
            // Awake runs as soon as the component is added, even on an inactive object, where
            // Unity waits until the object first becomes active.
            Call(component, "Awake");
        }

        public T GetComponent<T>()
        {
            return Components<T>().FirstOrDefault();
        }

        internal T[] Components<T>()
        {
            lock (components)
            {
                return components.OfType<T>().ToArray();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // A component goes by its object's name
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public bool CompareTag(string tag)
        {
            return gameObject.tag == tag;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        /// <summary>
        /// A plain field: a child's position neither moves with its parent nor is measured from it,
        /// unlike Unity's world-space position.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent;

        public Transform root => parent == null ? this : parent.root;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // The stand-in has no geometry, so a ray hits nothing
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            // Distance is measured to each collider's object position, not its shape, and only
            // active objects count, where Unity tests the collider volume.
            return Object.FindObjectsOfType<Collider>().Where(c => (c.transform.position - position).magnitude <= radius).ToArray();
        }
    }

    public static class Resources
    {
        // Inactive objects too
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Scene().SelectMany(g => g.Components<T>()).ToArray();
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString()
        {
            return $"({x:0.0}, {y:0.0}, {z:0.0})";
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2u x (u x v), with u the vector part
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color magenta => new Color(1, 0, 1);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        // Up to max, not including it
        public static int Range(int min, int max)
        {
            lock (random)
            {
                return random.Next(min, max);
            }
        }
    }
}
