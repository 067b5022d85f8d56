// Stand-in for the Unity engine (UnityEngine): the object tree, components, RectTransform layout in a
// screen-space overlay canvas, input, time and a frame step. It is not the engine: it draws nothing,
// and runs only Awake, Update and OnDestroy. The host part sets Screen, Input and steps the frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Object
    {
        internal bool destroyed;
        private string objectName;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Empty here. Unity moves the target into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Destruction happens at once here, so the target compares equal to null straight after
        /// the call. Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null)
            {
                return;
            }

            if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Kill();
                return;
            }

            GameObject go = (GameObject)target;
            foreach (Transform child in go.transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component c in go.components.ToArray())
            {
                c.Kill();
            }

            go.transform.SetParent(null, false);
            go.destroyed = true;
            GameObject.All.Remove(go);
        }

        /// <summary>
        /// Searches the components of active objects, as the engine does.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component c in go.components)
                {
                    if (c is T t)
                    {
                        found.Add(t);
                    }
                }
            }

            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag. Unity also calls OnEnable or OnDisable on the object's behaviours
        /// when its activity changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Adding a RectTransform replaces the plain Transform, and a Canvas brings its own
        /// RectTransform, as in the engine. Awake runs at once.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || (type == typeof(Canvas) && !(transform is RectTransform)))
            {
                var rect = new RectTransform();
                rect.Attach(this);
                transform.MoveTo(rect);
                components[components.IndexOf(transform)] = rect;
                transform = rect;
                if (type == typeof(RectTransform))
                {
                    return rect;
                }
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Call("Awake");
            }

            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }

            return null;
        }

        internal T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return null;
            }

            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }

            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal void Attach(GameObject owner) => gameObject = owner;

        internal virtual void Kill() => destroyed = true;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it calls nothing here, whereas Unity runs OnEnable or OnDisable on the change.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal override void Kill()
        {
            Call("OnDestroy");
            base.Kill();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Quaternion localRotation { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored here. In Unity a true value recomputes the local values so
        /// the object keeps its world placement.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Hands this transform's place in the tree to its replacement.
        /// </summary>
        internal void MoveTo(Transform next)
        {
            next.localRotation = localRotation;
            if (parent != null)
            {
                parent.children[parent.children.IndexOf(this)] = next;
                next.parent = parent;
            }

            foreach (Transform child in children)
            {
                child.parent = next;
                next.children.Add(child);
            }
        }
    }

    /// <summary>
    /// Laid out as the engine does in a screen-space overlay canvas, in canvas units that the
    /// canvas scale turns into screen pixels. Rotation is ignored.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Rect rect
        {
            get
            {
                Layout(out _, out Vector2 size, out _);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// The pivot's place in screen pixels.
        /// </summary>
        public Vector3 position
        {
            get => PivotInCanvas(out float scale) * scale;
            set
            {
                Vector2 now = PivotInCanvas(out float scale);
                anchoredPosition += (Vector2)value / scale - now;
            }
        }

        internal Vector2 PivotInCanvas(out float scale)
        {
            Layout(out Vector2 min, out Vector2 size, out scale);
            return min + Vector2.Scale(size, pivot);
        }

        internal void Layout(out Vector2 min, out Vector2 size, out float scale)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null || !(parent is RectTransform parentRect))
            {
                scale = canvas != null ? canvas.scaleFactor : 1f;
                min = Vector2.zero;
                size = new Vector2(Screen.width / scale, Screen.height / scale);
                return;
            }

            parentRect.Layout(out Vector2 parentMin, out Vector2 parentSize, out scale);
            Vector2 lowAnchor = parentMin + Vector2.Scale(anchorMin, parentSize);
            Vector2 highAnchor = parentMin + Vector2.Scale(anchorMax, parentSize);
            size = highAnchor - lowAnchor + sizeDelta;
            Vector2 pivotAt = lowAnchor + Vector2.Scale(highAnchor - lowAnchor, pivot) + anchoredPosition;
            min = pivotAt - Vector2.Scale(size, pivot);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            rect.Layout(out Vector2 min, out Vector2 size, out float scale);
            Vector2 p = screenPoint / scale;
            return p.x >= min.x && p.x <= min.x + size.x && p.y >= min.y && p.y <= min.y + size.y;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector2 pivotAt = rect.PivotInCanvas(out float scale);
            localPoint = screenPoint / scale - pivotAt;
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>
        /// Set by the canvas's CanvasScaler when it has one, from the screen size.
        /// </summary>
        public float scaleFactor => GetComponent<UI.CanvasScaler>()?.ScaleFor(Screen.width, Screen.height) ?? 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable so the host part can choose the screen size, while Unity's Screen.width and
        /// height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
        }
    }

    /// <summary>
    /// The host part sets the mouse; a press shows in GetMouseButtonDown for one frame only.
    /// </summary>
    public static class Input
    {
        private static bool heldLastFrame;
        private static bool pressedThisFrame;

        /// <summary>
        /// Settable here, unlike Unity, where mousePosition is read-only and comes from the device.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        public static bool leftButtonHeld { get; set; }

        /// <summary>
        /// Only the left button (0) is modelled, so every other button reads as up, unlike Unity.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && leftButtonHeld;

        public static bool GetMouseButtonDown(int button) => button == 0 && pressedThisFrame;

        internal static void NextFrame()
        {
            pressedThisFrame = leftButtonHeld && !heldLastFrame;
            heldLastFrame = leftButtonHeld;
        }
    }

    /// <summary>
    /// The engine's player loop, stepped by the host part: advances time and input, then runs Update
    /// on every enabled behaviour of an active object.
    /// </summary>
    public static class Frame
    {
        public static void Step(float seconds = 1f / 60f)
        {
            Time.Advance(seconds);
            Input.NextFrame();
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Call("Update");
                }
            }
        }
    }
}
