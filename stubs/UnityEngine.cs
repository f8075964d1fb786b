// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI and TextMeshPro), which can't be
// had here: a plain object tree with only the members the plug-in and the game stand-in call. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        // A deep copy of the object with its components and children, as a prefab is copied.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = original.Copy();
            // The copy keeps the original's name and runs no Awake on its cloned components. Unity
            // instead appends "(Clone)" to the name and wakes the copy's scripts.
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        // The engine defers Destroy to the end of the frame; here both take the object out at once.
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            o.destroyed = true;
            // Only the object itself is marked destroyed and detached, and its children and
            // components stay live. Unity destroys the whole hierarchy.
            if (o is GameObject go) go.transform.SetParent(null);
            if (o is Component c) c.gameObject.components.Remove(c);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => GetComponent<Transform>();
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        // As in the engine, a MonoBehaviour's Awake runs as soon as it is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Awake runs even when the object is inactive. Unity waits to call it until the object
            // is first active.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            !includeInactive && !activeSelf ? Array.Empty<T>()
                : GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.components.Clear();
            foreach (Component c in components) copy.Attach(c.Clone());
            foreach (Transform child in transform.children) child.gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component { }
    public class ScriptableObject : Object { }
    public class CanvasRenderer : Component { }
    public class Material : Object { }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = new(1f, 1f, 1f);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored, so no position ever changes. Unity, given true,
            // adjusts the local position to keep the world position.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched, by exact name. Unity also accepts a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
        public Transform GetChild(int index) => children[index];
        public void SetAsLastSibling() => SetParent(parent);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal override Component Clone()
        {
            var copy = (Transform)base.Clone();
            copy.children = new();
            copy.parent   = null;
            return copy;
        }
    }

    // Offsets are the rect's corners relative to its anchors, so they follow anchoredPosition, sizeDelta and pivot, and
    // setting one moves the others as the engine does.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        /// <summary>
        /// anchoredPosition and localPosition are separate fields here. In Unity, setting one moves
        /// the other.
        /// </summary>
        public Vector2 anchoredPosition, sizeDelta;

        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta        -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta        += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one  => new(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float   yMin   => y;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        // Reads "#rrggbb" only, the one form the plug-in writes.
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            if (html.Length != 7 || html[0] != '#' || !uint.TryParse(html.AsSpan(1), NumberStyles.HexNumber, null, out uint v)) return false;
            color = new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Round(float f) => (float)Math.Round(f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ForEach(l => l());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool  raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new();
        public Navigation         navigation;
        public bool               interactable = true;

        public class ButtonClickedEvent : Events.UnityEvent { }
    }

    public struct Navigation
    {
        public Mode mode;
        public enum Mode { None }
    }

    public class Scrollbar : MonoBehaviour
    {
        /// <summary>
        /// value is a plain field, with no clamping to the 0 to 1 range that Unity's Scrollbar
        /// applies.
        /// </summary>
        public float value;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset         font;
        public Material              fontSharedMaterial;
        public string                text;
        public float                 fontSize;
        public bool                  enableAutoSizing;
        public FontStyles            fontStyle;
        public TextAlignmentOptions  alignment;
        public TextOverflowModes     overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Center }
    public enum TextOverflowModes { Overflow }
}
