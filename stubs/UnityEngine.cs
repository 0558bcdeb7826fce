// Stand-in for the Unity engine: only the members that src/ and the game's stand-in use. There is
// no renderer; objects live in a list, scenes are built by GameScenes, and EngineLoop.Frame runs
// one frame (input update, Start and Update on live MonoBehaviours).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Object's constructor puts every object, assets and components included, into one shared live
    /// list, and the find calls, Destroy, LoadScene and EngineLoop.Frame all read that list. An
    /// object stays findable until Destroy removes it, and Awake runs through reflection as each
    /// component is attached.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => !(o is ScriptableObject)).ToArray();

        /// <summary>
        /// Removal is immediate, unlike Unity, which destroys at the end of the frame. Children go
        /// first, each with its components, so find calls stop seeing them at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Cast<Transform>().ToList()) Destroy(child.gameObject);
                foreach (var c in go.Components) Live.Remove(c);
            }
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.Persistent = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Persistent;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var t in components.Where(t => t != typeof(RectTransform))) Attach((Component)Activator.CreateInstance(t));
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        private Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            // Like Unity, Awake runs as the component is added.
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored because this stub has no active flag; in Unity, false skips
        /// inactive children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(Components.OfType<T>());
            foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public int childCount => _children.Count;

        public Transform parent
        {
            get => _parent;
            set { _parent?._children.Remove(this); _parent = value; value?._children.Add(this); }
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Only sizeDelta and pivot count, so sizeDelta (100, 50) with pivot (0.5, 0.5) gives (-50,
        /// -25, 100, 50). Unity's rect also depends on the parent's size when anchorMin and
        /// anchorMax differ.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] _properties;

        public Shader(string name, params (string, ShaderPropertyType)[] properties) { this.name = name; _properties = properties; }

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].type;
        internal bool Has(string property) => _properties.Any(p => p.name == property);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string property) => shader != null && shader.Has(property);
        public void SetColor(string property, Color value) => _values[property] = value;
        public void SetFloat(string property, float value) => _values[property] = value;
        public Color GetColor(string property) => _values.TryGetValue(property, out var v) ? (Color)v : default;
        public float GetFloat(string property) => _values.TryGetValue(property, out var v) ? (float)v : 0f;
        public Vector3 GetVector(string property) => _values.TryGetValue(property, out var v) ? (Vector3)v : default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = (H - Mathf.Floor(H)) * 6f, f = h - Mathf.Floor(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch ((int)Mathf.Floor(h) % 6)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Floor(float f) => (float)Math.Floor(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ")";
        public override string ToString() => ToString("F2");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
        public override string ToString() => ToString("F2");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class ScreenCapture
    {
        // No renderer: the shot is a blank 1x1 PNG.
        private static readonly byte[] BlankPng =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52, 0x00, 0x00, 0x00, 0x01,
            0x00, 0x00, 0x00, 0x01, 0x08, 0x00, 0x00, 0x00, 0x00, 0x3A, 0x7E, 0x9B, 0x55, 0x00, 0x00, 0x00, 0x0A, 0x49, 0x44, 0x41,
            0x54, 0x78, 0x9C, 0x63, 0x60, 0x00, 0x00, 0x00, 0x02, 0x00, 0x01, 0x48, 0xAF, 0xA4, 0x71, 0x00, 0x00, 0x00, 0x00, 0x49,
            0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82,
        };

        /// <summary>
        /// The file is written at once, unlike Unity, which writes it after the frame has rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, BlankPng);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode { get; set; }
    }

    /// <summary>The host's frame: input update, then Start (once) and Update on every live MonoBehaviour.</summary>
    public static class EngineLoop
    {
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.timeSinceLevelLoad += dt;
            InputSystem.InputSystem.Update();
            foreach (var mb in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!Object.Live.Contains(mb)) continue;
                if (!mb.Started) { mb.Started = true; Call(mb, "Start"); }
                Call(mb, "Update");
            }
        }

        private static void Call(MonoBehaviour mb, string message) =>
            mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, null);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            int index = Array.IndexOf(GameScenes.Names, sceneName);
            if (index < 0) throw new ArgumentException("scene '" + sceneName + "' is not in the build");
            LoadScene(index, mode);
        }

        /// <summary>Single mode destroys every object not kept by DontDestroyOnLoad; the scene's objects Awake, then sceneLoaded is raised.</summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = GameScenes.Names[sceneBuildIndex], buildIndex = sceneBuildIndex };
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Object.Live.OfType<GameObject>().Where(g => !g.Persistent && g.transform.parent == null).ToList()) Object.Destroy(go);
                _active = scene;
                Time.timeSinceLevelLoad = 0f;
            }
            // Unlike Unity, where LoadScene completes on the next frame, the scene is built and
            // sceneLoaded is raised before this call returns.
            GameScenes.Build(scene.name);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, A, D }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        internal LowLevel.KeyboardState State;
        /// <summary>
        /// This is never null here, while Unity gives null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public bool IsPressed(Key key) => State.IsPressed(key);
    }

    public static class InputSystem
    {
        private static readonly Queue<(InputDevice device, object state)> Events = new Queue<(InputDevice, object)>();

        /// <summary>Queued states reach the device on the next Update.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct => Events.Enqueue((device, state));

        public static void Update()
        {
            while (Events.Count > 0)
            {
                var e = Events.Dequeue();
                if (e.device is Keyboard kb && e.state is LowLevel.KeyboardState ks) kb.State = ks;
            }
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The whole keyboard: only the keys given are down.</summary>
    public struct KeyboardState
    {
        private readonly int _keys;
        public KeyboardState(params Key[] pressedKeys) { _keys = pressedKeys.Aggregate(0, (bits, k) => bits | 1 << (int)k); }
        internal bool IsPressed(Key key) => (_keys & 1 << (int)key) != 0;
    }
}
