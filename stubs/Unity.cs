// Stand-in for the Unity engine (UnityEngine, UnityEngine.EventSystems, UnityEngine.UI), which
// cannot be had here. Plain: a scene graph of named objects with components and parent/child
// order, per-frame key state that the host sets, and event dispatch to components. Nothing is
// drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of every engine object; false once destroyed, as in Unity.</summary>
    public class Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        private static readonly List<Object> Live = new();

        public string name { get; set; } = string.Empty;
        internal bool destroyed;

        protected Object() => Live.Add(this);

        public static implicit operator bool(Object? o) => o is not null && !o.destroyed;

        /// <summary>
        /// This stub destroys at once, unlike Unity, which waits until the end of the current
        /// frame; here a destroyed object already reads false on the next line.
        /// </summary>
        public static void Destroy(Object? o)
        {
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else if (o is not null) o.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>The stand-in never unloads a scene by itself, so every object already stays.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
        }

        /// <summary>Live components of type T on active objects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        /// <summary>Every object gets a RectTransform here; the stand-in has no 3D transforms.</summary>
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new RectTransform();
            transform.Attach(this);
            _components.Add(transform);
        }

        /// <summary>
        /// This stub only sets the flag, unlike Unity, which also calls OnEnable or OnDisable on
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            _components.Add(c);
            return c;
        }

        public T? GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : class => _components.OfType<T>().ToArray();

        public T? GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            foreach (var c in _components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; } = null!;
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            // The name is copied once here, unlike Unity, where a component's name always reads
            // its GameObject's current name.
            name = go.name;
        }

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new();

        public Transform? parent { get; private set; }
        public int childCount => _children.Count;
        internal IReadOnlyList<Transform> Children => _children;

        public void SetParent(Transform? newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform GetChild(int index) => _children[index];

        /// <summary>Moves this object to the end of its parent's children, i.e. drawn on top.</summary>
        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public float pitch { get; set; } = 1f;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum SystemLanguage
    {
        English, Korean, Japanese, ChineseSimplified
    }

    /// <summary>Key state of the current frame; the host sets it before running a frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();
        private static readonly HashSet<KeyCode> WentDown = new();
        private static readonly HashSet<KeyCode> WentUp = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => WentDown.Contains(key);
        public static bool GetKeyUp(KeyCode key) => WentUp.Contains(key);

        /// <summary>Host: a physical edge during the coming frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) WentDown.Add(key);
            else if (!down && Held.Remove(key)) WentUp.Add(key);
        }

        /// <summary>Host: the frame is over, so its edges are gone.</summary>
        public static void EndFrame()
        {
            WentDown.Clear();
            WentUp.Clear();
        }
    }

    public static class Time
    {
        /// <summary>Host-advanced frame counter.</summary>
        public static int frameCount { get; set; }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Debug
    {
        /// <summary>
        /// This stub writes to the console, not to Unity's log.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine($"[Unity] Warning: {message}");
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface ICancelHandler : IEventSystemHandler
    {
        void OnCancel(BaseEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>Set by the host once it has made the scene's event system.</summary>
        public static EventSystem? current { get; set; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => EventSystem = eventSystem;

        public EventSystem EventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<in T>(T handler, BaseEventData eventData);

        public static readonly EventFunction<ICancelHandler> cancelHandler = (h, e) => h.OnCancel(e);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, e) => h.OnSubmit(e);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);

        /// <summary>Calls the handler on every enabled component of the object that implements T.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : class, IEventSystemHandler
        {
            // Objects that are not active still get the call in this stub; Unity skips handlers
            // whose behaviour is not active and enabled.
            var handlers = target.GetComponents<T>().Where(h => h is not Behaviour b || b.enabled).ToList();
            foreach (var handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }

        /// <summary>The object itself or its nearest parent that handles T.</summary>
        public static GameObject? GetEventHandler<T>(GameObject? root) where T : class, IEventSystemHandler
        {
            for (var t = root?.transform; t != null; t = t.parent)
            {
                // Any component of type T counts here, even on an inactive object or a disabled
                // behaviour, both of which Unity passes over.
                if (t.gameObject.GetComponent<T>() != null) return t.gameObject;
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform? content { get; set; }
    }
}
