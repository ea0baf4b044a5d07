// Stand-in for Unity's UnityEngine objects, components, assets and input, not the real engine:
// just enough for PortalSelector to run here. Textures keep their pixels; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        internal bool keep;

        public Object() => Live.Add(this);

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static T Instantiate<T>(T original) where T : Object
        {
            // A shallow copy in this stub, so a GameObject clone shares its component list with
            // the original, unlike Unity, which clones the object and its components.
            var clone = (T)original.MemberwiseClone();
            clone.name = original.name + "(Clone)";
            Live.Add(clone);
            return clone;
        }

        // Copies the public fields of each component, as Unity copies the serialized ones,
        // then wakes the copies in order.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone is always active and each copy gets Awake at once, even from an inactive
            // original, unlike Unity, where an inactive original gives an inactive clone that is
            // not woken; children are not copied, and only public fields are, not private
            // serialized ones.
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            var made = new List<Component>();
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                Component copy = clone.Attach(c.GetType());
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    f.SetValue(copy, f.GetValue(c));
                made.Add(copy);
            }
            made.ForEach(StandInLoop.Wake);
            return clone;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction takes effect at once here, so the object compares equal to null straight
            // away, unlike Unity, which destroys it after the current Update loop.
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                    Live.Remove(c);
                    StandInLoop.Send(c, "OnDestroy");
                }
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A component passed here is ignored in this stub, unlike Unity, which keeps the
            // component's GameObject.
            if (target is GameObject go) go.keep = true;
        }

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)Attach(transformType);
            foreach (Type t in components.Where(t => t != transformType)) AddComponent(t);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = Attach(componentType);
            StandInLoop.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored and position stays a world value, unlike Unity, where
        /// parenting changes the local or world position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture => _white ??= White();

        private static Texture2D White()
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, Color.white);
            return t;
        }

        private Color32[] Pixels => _pixels ??= new Color32[width * height];
        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates are always clamped here, unlike Unity, which repeats them when
        /// wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Pixels.Length);
        public void Apply(bool updateMipmaps = true) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, textureRect = rect, name = texture.name };
    }

    // A named property bag: the properties are the ones set on it.
    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(string name) => this.name = name;

        public Material(Material source) : this(source.name)
        {
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string propertyName) => _values.ContainsKey(propertyName);
        public void SetFloat(string propertyName, float value) => _values[propertyName] = value;
        public void SetVector(string propertyName, Vector4 value) => _values[propertyName] = value;
        public float GetFloat(string propertyName) => _values.TryGetValue(propertyName, out object v) && v is float f ? f : 0f;
        public Vector4 GetVector(string propertyName) => _values.TryGetValue(propertyName, out object v) && v is Vector4 w ? w : default;
    }

    public class Font : Object
    {
        public Font(string name) => this.name = name;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}
