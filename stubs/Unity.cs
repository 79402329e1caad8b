// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events): an object tree,
// components, Instantiate, UI fields, coroutines and Update stepped a frame at a time by the host
// (Frames.Step), and Input and Time set by the host. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Casts the original to Component, so only components can be cloned here; Unity's
        /// Instantiate also takes a GameObject.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var component = (Component)(object)original;
            var copy = component.gameObject.Clone(parent);
            return (T)(object)copy.components[component.gameObject.components.IndexOf(component)];
        }

        /// <summary>
        /// Takes only a GameObject and removes it at once; Unity also destroys components and waits
        /// until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = (GameObject)obj;
            go.transform.SetParent(null, false);
            go.Forget();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform;
        public bool activeSelf = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            all.Add(this);
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { activeSelf = value; }

        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object, and Start is never called; Unity waits
            // for the object to become active and calls Start before the first Update.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // The engine calls Awake as the component is added.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public static GameObject Find(string name)
        {
            return all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject Clone(Transform parent)
        {
            // Components are shallow copies here, so lists, arrays and events stay shared with the
            // original, no Awake runs and the name is kept. Unity copies serialized fields, remaps
            // references inside the copied tree, calls Awake and adds "(Clone)" to the root's
            // name.
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.components.Clear();
            foreach (var c in components)
            {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
                if (cc is Transform t)
                {
                    t.parent = null;
                    t.children = new List<Transform>();
                    copy.transform = t;
                }
            }
            copy.transform.SetParent(parent, false);
            foreach (var child in transform.children)
                child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal void Forget()
        {
            all.Remove(this);
            foreach (var child in transform.children)
                child.gameObject.Forget();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }

        internal object Copy() { return MemberwiseClone(); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default(T);
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Nothing ties the routine to this behaviour, so deactivating its object does not stop the
        /// routine, unlike Unity.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { Frames.Start(routine); }
    }

    public class Transform : Component
    {
        public Transform parent;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// worldPositionStays is ignored here; Unity uses it to keep the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Transform Find(string n) { return children.FirstOrDefault(c => c.gameObject.name == n); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;

        /// <summary>The rect in its own space: only its size is read.</summary>
        public Rect rect { get { return new Rect(0f, 0f, Size.x, Size.y); } }

        private Vector2 Size
        {
            get
            {
                var p = parent as RectTransform;
                var ps = p != null ? p.Size : Vector2.zero;
                return new Vector2((anchorMax.x - anchorMin.x) * ps.x + sizeDelta.x, (anchorMax.y - anchorMin.y) * ps.y + sizeDelta.y);
            }
        }

        /// <summary>The rect on the screen, placed from the anchors, pivot and position within its parents.</summary>
        internal Rect ScreenRect
        {
            get
            {
                var p = parent as RectTransform;
                var pr = p != null ? p.ScreenRect : new Rect(0f, 0f, 0f, 0f);
                var size = Size;
                var px = pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
                var py = pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
                return new Rect(px - size.x * pivot.x, py - size.y * pivot.y, size.x, size.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var r = rect.ScreenRect;
            return screenPoint.x >= r.x && screenPoint.x <= r.x + r.width && screenPoint.y >= r.y && screenPoint.y <= r.y + r.height;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public class Font : Object { }

    public class Sprite : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() { return new T { name = path }; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public enum KeyCode { PageUp, PageDown }

    /// <summary>Set by the host; keys count as pressed for one frame.</summary>
    public static class Input
    {
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }

    /// <summary>Set by the host.</summary>
    public static class Time
    {
        public static float unscaledTime;
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    public enum TextAnchor { MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Overflow }

    /// <summary>The host's frame: Update on every active MonoBehaviour, then the coroutines.</summary>
    public static class Frames
    {
        private static readonly List<KeyValuePair<IEnumerator, object>> routines = new List<KeyValuePair<IEnumerator, object>>();

        internal static void Start(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(new KeyValuePair<IEnumerator, object>(routine, routine.Current));
        }

        public static void Step()
        {
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.OfType<MonoBehaviour>().ToArray())
                    c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            }
            var running = routines.ToArray();
            routines.Clear();
            foreach (var r in running)
            {
                // Only WaitUntil is waited on; any other yielded value resumes the routine on the
                // next step, whereas Unity honours waits such as WaitForSeconds.
                if (r.Value is WaitUntil w && !w.predicate()) routines.Add(r);
                else Start(r.Key);
            }
            Input.keysDown.Clear();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text;
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }
        public Sprite sprite;
        public Type type;
    }

    public class Button : Behaviour
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }

    public class InputField : Behaviour
    {
        public enum ContentType { Standard, IntegerNumber }
        public string text;
        public ContentType contentType;
        public Text textComponent;
    }

    public class GraphicRaycaster : Behaviour { }
}
