/*
 * Stand-in for the Unity engine (UnityEngine with .UI, .Events and .SceneManagement), which is a
 * program and not served by any registry. Only what the mod calls, with the engine's behaviour
 * that it relies on: a destroyed object compares equal to null; AddComponent<RectTransform>()
 * becomes the object's transform; Find takes a name or an "a/b" path; Instantiate copies a
 * hierarchy with its components; activeInHierarchy follows the parents; a button keeps its click
 * listeners. Nothing is drawn. Loading a scene destroys every object of the scene before it.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool Destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.Destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) here, unlike
        /// Unity, whose Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>Destroys at once: an object with its children and components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction until after the current frame's update, so the object still
            // compares as live until then; this stub removes it before Destroy returns.
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            if (go == null)
            {
                Component component = obj as Component;
                if (component != null) component.gameObject.Components.Remove(component);
                obj.Destroyed = true;
                return;
            }
            go.transform.SetParent(null, false);
            go.DestroyTree();
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy keeps the original's name unchanged, unlike Unity, which appends "(Clone)"
            // to an instantiated object's name.
            GameObject copy = original.CopyTree();
            copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live object, so that loading a scene can take them.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Live.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            if (component is Transform)
            {
                Transform old = transform;
                Transform replacement = (Transform)(Component)component;
                replacement.TakePlaceOf(old);
                Components.Remove(old);
                old.Destroyed = true;
                Attach(replacement);
                return component;
            }
            Attach(component);
            // Awake runs even when the object or a parent is inactive, unlike Unity, which delays
            // Awake until the object first becomes active.
            component.Awake();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in Components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is Transform t) transform = t;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in Components) component.Destroyed = true;
            Destroyed = true;
            Live.Remove(this);
        }

        internal GameObject CopyTree()
        {
            GameObject copy = new GameObject(name) { layer = layer, activeSelf = activeSelf, hideFlags = hideFlags };
            foreach (Component component in Components)
            {
                if (component is Transform) continue;
                // MemberwiseClone copies every field and leaves references pointing at the
                // original hierarchy's objects, unlike Unity, which copies serialized fields and
                // remaps references inside the copied hierarchy to the new objects.
                Component clone = component.Copy();
                copy.Attach(clone);
                clone.Awake();
            }
            if (transform is RectTransform) copy.AddComponent<RectTransform>();
            foreach (Transform child in transform.Children) child.gameObject.CopyTree().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>Depth first from this object; inactive objects only when asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.Children)
            {
                found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>This object, then each parent in turn.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Runs when the component is added.</summary>
        protected internal virtual void Awake() { }

        internal virtual Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; }
        public int childCount { get { return Children.Count; } }

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
        }

        /// <summary>A child by name, or a descendant by an "a/b" path.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.Find(child => child.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        internal void TakePlaceOf(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (Transform child in Children) child.parent = this;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases() { }
    }

    public sealed class Font : Object
    {
    }

    public static class Resources
    {
        /// <summary>The engine's built-in asset of that name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // Each call makes a new object, unlike Unity, which returns the same built-in asset
            // every time.
            return new T { name = path };
        }
    }

    public sealed class Texture2D : Object
    {
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * width + x] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), (byte)(color.a * 255f));
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The rect, pivot and pixelsPerUnit are ignored here, unlike Unity, which builds the
            // sprite from them.
            return new Sprite { texture = texture };
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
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
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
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

        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
    }

    public static class Time
    {
        /// <summary>Seconds since the start; set by whoever drives the frames.</summary>
        public static float unscaledTime { get; set; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum TextureFormat { RGBA32 = 4 }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
}

namespace UnityEngine.Events
{
    /// <summary>A wrapped parameterless callback.</summary>
    public sealed class UnityAction : Il2CppSystem.Delegate
    {
        public static implicit operator UnityAction(System.Action action)
        {
            return action == null ? null : new UnityAction { Managed = action };
        }

        public void Invoke()
        {
            ((System.Action)Managed)?.Invoke();
        }
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            int at = _listeners.FindIndex(listener => Equals(listener.Managed, call.Managed));
            if (at >= 0) _listeners.RemoveAt(at);
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) listener.Invoke();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "Menu" };

        public static Scene GetActiveScene()
        {
            return _active;
        }

        /// <summary>Destroys every object of the scene before, then makes the named scene the active one.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity finishes loading on the next frame and keeps objects marked DontDestroyOnLoad;
            // here every root object is destroyed and the scene switched at once.
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go.transform.parent == null) Object.Destroy(go);
            }
            _active = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public string text { get; set; } = "";
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        internal override Component Copy()
        {
            Button copy = (Button)base.Copy();
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }

    public sealed class GraphicRaycaster : Behaviour
    {
        public bool ignoreReversedGraphics { get; set; } = true;
    }
}
