// Host stand-in: Unity's runtime services (Time, Input, Debug, Application, SceneManager, Resources, asset bundles,
// physics and rendering handles). Plain code that lets this plug-in run outside the engine; nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        /// <summary>
        /// timeScale is stored but never applied, so deltaTime here stays at 1/60 until Advance
        /// sets it, unlike Unity, where deltaTime is scaled by timeScale and unscaledDeltaTime is
        /// not.
        /// </summary>
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float unscaledTime => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - SceneManagement.SceneManager.loadTime;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys are pressed by the host (or a test) with Press/Release; GetKeyDown is true for the frame of the press.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) => held.Remove(k);
        internal static void EndFrame() => down.Clear();
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        /// <summary>
        /// This is always false, so a key release is never reported, unlike Unity, which returns
        /// true in the frame the key is let go.
        /// </summary>
        public static bool GetKeyUp(KeyCode k) => false;
        public static bool anyKeyDown => down.Count > 0;
        public static bool anyKey => held.Count > 0;
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        /// <summary>
        /// Every axis reads 0 here, whatever keys are held, unlike Unity, which reports the
        /// configured axis value.
        /// </summary>
        public static float GetAxis(string axis) => 0f;
        public static float GetAxisRaw(string axis) => 0f;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.Error.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c, float d = 0) { }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float value => (float)rng.NextDouble();
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static string version => "0.0";
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// This is the shared system temp folder, unlike Unity, which gives a folder of this
        /// application's own.
        /// </summary>
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        /// <summary>
        /// This does nothing, unlike a Unity player, which shuts the application down.
        /// </summary>
        public static void Quit() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorMode { Auto, ForceSoftware }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public static void SetGlobalFloat(string name, float value) => floats[name] = value;
        public static float GetGlobalFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public static class JsonUtility
    {
        static readonly Newtonsoft.Json.JsonSerializerSettings fields = new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new FieldResolver() };
        class FieldResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            /// <summary>
            /// Only public instance fields are written and read, unlike Unity's JsonUtility, which
            /// also includes private fields marked SerializeField.
            /// </summary>
            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type t) =>
                t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<System.Reflection.MemberInfo>().ToList();
        }
        public static string ToJson(object o) => Newtonsoft.Json.JsonConvert.SerializeObject(o, fields);
        public static string ToJson(object o, bool pretty) => Newtonsoft.Json.JsonConvert.SerializeObject(o, pretty ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, fields);
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, fields);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white;
            // Only the #RRGGBB and #RRGGBBAA forms parse here; Unity also accepts #RGB, #RGBA and
            // colour names such as "red".
            if (string.IsNullOrEmpty(s) || s[0] != '#' || (s.Length != 7 && s.Length != 9)) return false;
            try
            {
                float P(int i) => Convert.ToInt32(s.Substring(i, 2), 16) / 255f;
                c = new Color(P(1), P(3), P(5), s.Length == 9 ? P(7) : 1f);
                return true;
            }
            catch (FormatException) { return false; }
        }
        public static string ToHtmlStringRGB(Color c) => $"{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}";
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        /// <summary>
        /// This always gives null, unlike Unity, which loads the asset found at that path in a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>An asset bundle here is a zip of the plug-in's Assets folder; each entry is named "assets/" + its path, in
    /// lower case. A layout (.uxml) loads as a VisualTreeAsset; other assets (panel settings, themes) load empty.</summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static AssetBundle LoadFromFile(string path)
        {
            if (!System.IO.File.Exists(path)) return null;
            var bundle = new AssetBundle();
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            foreach (var entry in zip.Entries.Where(e => e.Name != ""))
                using (var reader = new System.IO.StreamReader(entry.Open())) bundle.texts["assets/" + entry.FullName.Replace('\\', '/').ToLowerInvariant()] = reader.ReadToEnd();
            return bundle;
        }
        public string[] GetAllAssetNames() => texts.Keys.ToArray();
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!texts.TryGetValue(name, out var text)) return null;
            return typeof(T) == typeof(UnityEngine.UIElements.VisualTreeAsset) ? UnityEngine.UIElements.VisualTreeAsset.FromUxml(text) as T : Activator.CreateInstance<T>();
        }
        public void Unload(bool all) { }
    }

    public class Texture : Object { public int width { get; set; } public int height { get; set; } }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public FilterMode filterMode { get; set; }
        public void SetPixel(int x, int y, Color c) { }
        public void SetPixels(Color[] c) { }
        public void Apply() { }
        /// <summary>
        /// The bytes are not decoded and width and height are left as they were, unlike Unity,
        /// which resizes the texture to the image it loads; any non-null array returns true.
        /// </summary>
        public bool LoadImage(byte[] data) => data != null;
    }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => new Sprite { texture = tex };
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float ppu) => new Sprite { texture = tex };
    }
    public class Font : Object { }
    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Color color { get; set; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }
    public class Mesh : Object { }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindFirstObjectByType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// The point comes back unchanged, unlike Unity, which projects a world position into pixel
        /// coordinates.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => p;
    }
    public class Renderer : Component { public bool enabled { get; set; } = true; public Material material { get; set; } = new Material(); public Material[] materials { get; set; } = new Material[0]; public Material sharedMaterial { get; set; } }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { public int positionCount { get; set; } public void SetPosition(int i, Vector3 p) { } }
    public class Light : Behaviour { }
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public void SetBool(string n, bool v) => parameters[n] = v;
        public bool GetBool(string n) => parameters.TryGetValue(n, out var v) && (bool)v;
        public void SetFloat(string n, float v) => parameters[n] = v;
        public float GetFloat(string n) => parameters.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetInteger(string n, int v) => parameters[n] = v;
        public void SetTrigger(string n) => parameters[n] = true;
        public bool fireEvents { get; set; } = true;
        public void Play(string state) { }
        public void Play(string state, int layer, float t) { }
        public void Rebind() => parameters.Clear();
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => default;
    }
    /// <summary>No animation is played: a state's length and time read 0.</summary>
    public struct AnimatorStateInfo { public float length { get; set; } public float normalizedTime { get; set; } }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.isPlaying = false;
        }
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 centerOfMass { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void AddForce(Vector3 f) { }
        public void AddForce(Vector3 f, ForceMode m) { }
    }
    public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(); }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { public float radius { get; set; } }
    public class CapsuleCollider : Collider { }
    public class Collision
    {
        public Collider collider { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
    }
    public struct ContactPoint { public Vector3 point { get; set; } public Vector3 normal { get; set; } }
    public class Joint : Component { }
    public class FixedJoint : Joint { }
    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
    public struct RaycastHit { public Vector3 point { get; set; } public Vector3 normal { get; set; } public float distance { get; set; } public Collider collider { get; set; } public Transform transform => collider?.transform; public Rigidbody rigidbody => collider?.attachedRigidbody; }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 o, Vector3 d) { origin = o; direction = d; } }
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// This always gives a mask with all bits set and ignores the names, unlike Unity, which
        /// sets only the bits of the named layers.
        /// </summary>
        public static int GetMask(params string[] names) => ~0;
        /// <summary>
        /// Every name maps to layer 0, unlike Unity, which returns -1 for a name that is not
        /// defined.
        /// </summary>
        public static int NameToLayer(string name) => 0;
    }
    /// <summary>No physics world is simulated: casts hit nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance) { hit = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance, int mask) { hit = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { hit = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance) { hit = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance, int mask) { hit = default; return false; }
        public static Collider[] OverlapSphere(Vector3 p, float r) => new Collider[0];
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.everLoaded.TryGetValue(handle, out var n) ? n : "";
        public bool isLoaded => SceneManager.names.ContainsKey(handle);
        public bool IsValid() => isLoaded;
        /// <summary>
        /// This is the scene's handle, which increases with every load, unlike Unity, which returns
        /// the scene's position in the build settings.
        /// </summary>
        public int buildIndex => handle;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { int h = handle; return GameObject.all.Where(g => g.sceneHandle == h && g.transform.parent == null).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    /// <summary>Scenes hold no content here: loading one names it, unloads the objects of the scene it replaces, and raises the events.</summary>
    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal static readonly Dictionary<int, string> everLoaded = new Dictionary<int, string>();
        internal static int activeHandle;
        internal static float loadTime;
        static int nextHandle = 1;
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static int sceneCount => names.Count;
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static Scene GetSceneAt(int i) => new Scene(names.Keys.ElementAt(i));
        public static Scene GetSceneByName(string n) => new Scene(names.FirstOrDefault(kv => kv.Value == n).Key);
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            var previous = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (var handle in names.Keys.ToList())
                {
                    foreach (var go in GameObject.all.Where(g => g.sceneHandle == handle && !g.dontDestroy && g.transform.parent == null).ToList()) Object.Destroy(go);
                    var old = new Scene(handle);
                    names.Remove(handle);
                    sceneUnloaded?.Invoke(old);
                }
            int h = nextHandle++;
            names[h] = name;
            everLoaded[h] = name;
            activeHandle = h;
            loadTime = Time.time;
            activeSceneChanged?.Invoke(previous, new Scene(h));
            sceneLoaded?.Invoke(new Scene(h), mode);
        }
        /// <summary>
        /// The scene is loaded, and its events raised, before the call returns, unlike Unity, which
        /// loads it over later frames.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string name) { LoadScene(name); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) { LoadScene(name, mode); return new AsyncOperation(); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
    public class UnityEvent<T>
    {
        readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> a) => listeners.Add(a);
        public void RemoveListener(UnityAction<T> a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T v) { foreach (var l in listeners.ToList()) l(v); }
    }
}
