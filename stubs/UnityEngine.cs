// Stand-in for Unity's core object model (UnityEngine); not the real engine. It keeps a plain tree of
// objects and components, calls Awake, Update, OnGUI and OnDestroy as the engine does, and takes the
// host's input for one frame at a time. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        private string _name;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        // The engine's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other) || (other == null && _destroyed);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, so the object already compares equal to null on
            // the next line. Unity's Destroy waits until after the current frame's Update loop.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                GameObject.All.Remove(gameObject);

                foreach (Transform child in gameObject.transform.Children.ToArray())
                {
                    DestroyImmediate(child.gameObject);
                }

                foreach (Component component in gameObject.Components)
                {
                    (component as MonoBehaviour)?.Call("OnDestroy");
                    component._destroyed = true;
                }
            }
            else if (obj is Component component)
            {
                (component as MonoBehaviour)?.Call("OnDestroy");
                // Nothing here stops a Transform from being removed, and if one were, the next
                // component would be read as the object's transform. Unity refuses to destroy a
                // Transform.
                component.gameObject.Components.Remove(component);
            }

            obj._destroyed = true;
        }

        /// <summary>
        /// A deep copy of the object's tree and its components. Fields that point into the copied tree
        /// point at the copies; everything else is shared, as with the engine's serialized references.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject clone = Copy(original, parent, copies);

            foreach (Object copy in copies.Values.Where(c => c is Component))
            {
                for (Type type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                               BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(copy) is Object target && copies.TryGetValue(target, out Object mapped))
                        {
                            field.SetValue(copy, mapped);
                        }
                    }
                }
            }

            return clone;
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var clone = new GameObject(original.name + (copies.Count == 0 ? "(Clone)" : ""), null);
            copies[original] = clone;
            clone.SetActive(original.activeSelf);

            foreach (Component component in original.Components)
            {
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                clone.Components.Add(copy);
                copies[component] = copy;

                if (copy is Transform transform)
                {
                    transform.Children = new List<Transform>();
                    transform.Parent = null;
                    transform.SetParent(parent);
                }
            }

            foreach (Transform child in original.transform.Children)
            {
                Copy(child.gameObject, clone.transform, copies);
            }

            return clone;
        }
    }

    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);

            if (components == null)
            {
                // A copy being made by Instantiate brings its own components.
                return;
            }

            Type transform = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(transform);

            foreach (Type type in components.Where(t => t != transform))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes here. Unity would also run OnEnable or OnDisable and, on an
            // object's first activation, Awake.
            _active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object, where Unity waits until the object
            // becomes active.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);

            // Awake runs as the component is added, as the engine does.
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return transform.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return transform.GetComponentInParent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return transform.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name => gameObject.name;

        public T GetComponent<T>()
        {
            return gameObject.Components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(at.gameObject.Components.OfType<T>());

            foreach (Transform child in at.Children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        internal Transform Parent;

        /// <summary>
        /// A plain stored value that is not kept relative to the parent, so moving a parent leaves
        /// its children where they were, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent => Parent;

        public int childCount => Children.Count;

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// worldPositionStays is ignored, since position is never recomputed when the parent
        /// changes.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Parent?.Children.Remove(this);
            Parent = newParent;
            newParent?.Children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            Parent?.Children.Remove(this);
            Parent?.Children.Insert(0, this);
        }

        /// <summary>
        /// A direct child by name.
        /// </summary>
        public Transform Find(string childName)
        {
            // Unlike Unity's Find, a name with slashes is not followed as a path.
            return Children.FirstOrDefault(c => c.name == childName);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Messages =
            new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        // The engine finds its messages by name, private ones included.
        internal void Call(string message)
        {
            var key = new KeyValuePair<Type, string>(GetType(), message);

            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                     BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[key] = method;
            }

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    /// <summary>
    /// Stand-in only: the host runs one frame of the engine's loop with this.
    /// </summary>
    public static class PlayerLoop
    {
        public static void Step()
        {
            Run("Update");
            GUI.BeginFrame();
            // OnGUI runs once per frame here. Unity may call it several times a frame, once for
            // each GUI event.
            Run("OnGUI");
            Input.EndFrame();
            GUI.EndFrame();
            Time.frameCount++;
        }

        private static void Run(string message)
        {
            foreach (GameObject gameObject in GameObject.All.ToArray())
            {
                foreach (MonoBehaviour behaviour in gameObject.Components.OfType<MonoBehaviour>().ToArray())
                {
                    // An earlier call this frame may have destroyed or switched off this one.
                    if (behaviour != null && gameObject.activeInHierarchy)
                    {
                        behaviour.Call(message);
                    }
                }
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None,
        Tab,
        Escape,
        E,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt,
        JoystickButton1,
        JoystickButton3,
        JoystickButton7
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static KeyCode _pressed;

        public static Vector3 mousePosition { get; set; }

        public static Vector2 mouseScrollDelta { get; set; }

        internal static KeyCode Pressed => _pressed;

        public static bool GetKey(KeyCode key)
        {
            return Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            // At most one key is down in a frame here, where Unity reports each key pressed in it.
            return key != KeyCode.None && key == _pressed;
        }

        /// <summary>
        /// Stand-in only: the keys held during the next frame; the last one goes down in it.
        /// </summary>
        public static void SetKeys(params KeyCode[] keys)
        {
            Held.Clear();
            Held.UnionWith(keys);
            _pressed = keys.Length > 0 ? keys[keys.Length - 1] : KeyCode.None;
        }

        internal static void EndFrame()
        {
            Held.Clear();
            _pressed = KeyCode.None;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the actual screen or window size.
        /// </summary>
        public static int width { get; } = 1920;

        public static int height { get; } = 1080;
    }

    public class Camera : Behaviour
    {
    }

    public class Material : Object
    {
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    /// <summary>
    /// A blank placeholder: pixels are kept but never drawn.
    /// </summary>
    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * width + x] = color;
        }

        /// <summary>
        /// Does nothing here; Unity uploads the changed pixels to the graphics card.
        /// </summary>
        public void Apply()
        {
        }
    }

    /// <summary>
    /// A blank placeholder sprite: a named region of a blank texture.
    /// </summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect textureRect { get; private set; }

        /// <summary>
        /// Stand-in only: a blank 32x32 sprite with a name.
        /// </summary>
        public static Sprite Blank(string name)
        {
            return new Sprite { name = name, texture = new Texture2D(32, 32) { name = name }, textureRect = new Rect(0f, 0f, 32f, 32f) };
        }
    }
}
