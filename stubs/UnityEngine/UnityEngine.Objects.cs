// Host stand-in: the Unity engine's object model (Object, GameObject, Component, Transform, MonoBehaviour) and the
// frame loop that calls Awake/Start/Update and steps coroutines. Plain code written for this plug-in's runs; not Unity's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        internal bool destroyed;
        readonly int id = ++nextId;
        string objName;
        public virtual string name { get => objName ?? GetType().Name; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// This stub destroys the object at once, so it reads as null and OnDestroy runs right
        /// away, unlike Unity, which defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void Destroy(Object obj, float delay) { if (delay <= 0) Destroy(obj); else Engine.DestroyLater(obj, Time.time + delay); }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object obj) { var go = obj as GameObject ?? (obj as Component)?.gameObject; if (go != null) go.dontDestroy = true; }
        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        // Copies a hierarchy as Instantiate does: every object and component first, then the components' fields, with
        // references to objects inside the copied hierarchy pointed at their copies, then Awake/OnEnable as they attach.
        static Object Clone(Object original, Transform parent)
        {
            if (original is Component c) return Clone(c.gameObject, parent) is GameObject g ? g.GetComponent(c.GetType()) : null;
            // Any other Object comes back as the same instance in this stub, unlike Unity, which
            // also copies non-GameObject objects such as ScriptableObjects.
            if (!(original is GameObject go)) return original;
            var map = new Dictionary<Object, Object>();
            var order = new List<(Component from, Component to)>();
            GameObject CopyTree(GameObject src, Transform into, string name)
            {
                var copy = new GameObject(name) { layer = src.layer, tag = src.tag, active = src.activeSelf };
                map[src] = copy;
                map[src.transform] = copy.transform;
                CopyFields(src.transform, copy.transform, typeof(Transform), null);
                copy.transform.localPosition = src.transform.localPosition;
                copy.transform.localRotation = src.transform.localRotation;
                copy.transform.localScale = src.transform.localScale;
                if (into != null) copy.transform.SetParent(into, false);
                foreach (var comp in src.components.Where(x => !(x is Transform) && !x.destroyed))
                {
                    var nc = (Component)Activator.CreateInstance(comp.GetType(), true);
                    map[comp] = nc;
                    order.Add((comp, nc));
                }
                foreach (var child in src.transform.children.ToList()) CopyTree(child.gameObject, copy.transform, child.gameObject.name);
                return copy;
            }
            var root = CopyTree(go, parent, go.name + "(Clone)");
            foreach (var (from, to) in order)
            {
                CopyFields(from, to, typeof(MonoBehaviour), map);
                if (from is Behaviour b) ((Behaviour)to).SetEnabledSilently(b.enabled);
            }
            foreach (var (from, to) in order) ((GameObject)map[from.gameObject]).Attach(to);
            return root;
        }
        static void CopyFields(object from, object to, Type stopAt, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != stopAt && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (map == null || value == null) return value;
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : value;
            if (value is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                return na;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var nl = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) nl.Add(Remap(item, map));
                return nl;
            }
            return value;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored here, unlike Unity, which orders the results by instance ID
        /// when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            bool all = inactive == FindObjectsInactive.Include;
            IEnumerable<Object> found = GameObject.all.Where(g => all || g.activeInHierarchy);
            found = found.Concat(found.SelectMany(g => ((GameObject)g).components.Where(c => all || !(c is Behaviour b) || b.enabled)));
            return found.OfType<T>().Where(x => x).ToArray();
        }
        /// <summary>
        /// This overload also returns inactive objects and disabled components, unlike Unity, whose
        /// FindObjectsByType without a FindObjectsInactive argument excludes inactive objects.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) => GameObject.all.Cast<Object>().Concat(GameObject.all.SelectMany(g => g.components)).Where(type.IsInstanceOfType).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy;
        internal int sceneHandle = SceneManagement.SceneManager.activeHandle;
        internal bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            // Every object gets a RectTransform here, unlike Unity, where only UI objects have one
            // and all others have a plain Transform.
            transform = new RectTransform();
            Attach(transform);
            all.Add(this);
            foreach (var t in types) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(sceneHandle);
        public void SetActive(bool value)
        {
            if (active == value) return;
            var wasActive = GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject.activeInHierarchy).ToList();
            active = value;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b.destroyed || b.gameObject.activeInHierarchy == wasActive.Contains(b)) continue;
                if (value) Engine.Activated(b);
                else { if (b.enabled) Engine.Call(b, "OnDisable"); b.StopAllCoroutines(); }
            }
        }
        public bool CompareTag(string t) => tag == t;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type t) => components.Where(c => !c.destroyed && t.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; result.AddRange(g.GetComponents<T>()); foreach (var ch in g.transform.children) Walk(ch.gameObject); }
            Walk(this);
            return result.ToArray();
        }
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        /// <summary>
        /// Only the name is matched, so a path with '/' finds nothing unless an object is named
        /// that way, unlike Unity, which walks such a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToList()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            destroyed = true;
            all.Remove(this);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public Component[] GetComponents(Type t) => gameObject.GetComponents(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => gameObject.tag == t;
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) { if (mb.enabled && gameObject.activeInHierarchy) Engine.Call(mb, "OnDisable"); Engine.Call(mb, "OnDestroy"); mb.StopAllCoroutines(); }
            destroyed = true;
            gameObject?.components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Vector3 position
        {
            // The parents' scale is ignored in this stub's position and rotation conversions,
            // unlike Unity, which applies it to world positions.
            get => parentT == null ? localPosition : parentT.position + parentT.rotation * localPosition;
            set => localPosition = parentT == null ? value : Inverse(parentT.rotation) * (value - parentT.position);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetAsLastSibling() { if (parentT != null) { parentT.children.Remove(this); parentT.children.Add(this); } }
        public void SetAsFirstSibling() { if (parentT != null) { parentT.children.Remove(this); parentT.children.Insert(0, this); } }
        public int GetSiblingIndex() => parentT?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i) { if (parentT != null) { parentT.children.Remove(this); parentT.children.Insert(Math.Min(i, parentT.children.Count), this); } }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        /// <summary>
        /// The transform's own localScale is ignored here too, unlike Unity, whose TransformPoint
        /// scales the point before rotating and offsetting it.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Inverse(rotation) * (p - position);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void DetachChildren() { foreach (var c in children.ToList()) c.SetParent(null); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal void SetEnabledSilently(bool value) => isEnabled = value;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy) Engine.Call(mb, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> p) { this.p = p; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> p) { this.p = p; } public override bool keepWaiting => p(); }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } = true; public float progress => isDone ? 1 : 0; public bool allowSceneActivation { get; set; } = true; }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int suspendedFrame;
        internal float resumeAt;
        internal bool done;
        internal MonoBehaviour owner;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started;
        public bool useGUILayout { get; set; }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.done = true; coroutines.Remove(co); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var co in coroutines.Where(c => c.stack.Contains(routine)).ToList()) StopCoroutine(co); }
        public void StopAllCoroutines() { foreach (var co in coroutines.ToList()) StopCoroutine(co); }
        /// <summary>
        /// Invoke runs as a coroutine in this stub, so StopAllCoroutines also drops pending
        /// Invokes, unlike Unity, where Invoke calls are separate from coroutines.
        /// </summary>
        public void Invoke(string method, float delay) => StartCoroutine(InvokeLater(method, delay));
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which cancels the behaviour's pending Invoke
        /// calls.
        /// </summary>
        public void CancelInvoke() { }
        IEnumerator InvokeLater(string method, float delay) { yield return new WaitForSeconds(delay); Engine.Call(this, method); }
        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>The stand-in's frame loop: the host calls Step() once a frame.</summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingAwake = new List<MonoBehaviour>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void Register(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) { Call(mb, "Awake"); if (!mb.destroyed && mb.enabled) Call(mb, "OnEnable"); }
            else pendingAwake.Add(mb);
        }

        static readonly List<(Object obj, float due)> doomed = new List<(Object, float)>();
        internal static void DestroyLater(Object obj, float due) => doomed.Add((obj, due));

        internal static void Activated(MonoBehaviour mb)
        {
            if (pendingAwake.Remove(mb)) Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        public static object Call(MonoBehaviour mb, string method)
        {
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    var r = m.Invoke(mb, null);
                    if (r is IEnumerator e) mb.StartCoroutine(e);
                    return r;
                }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); return null; }
            }
            return null;
        }

        /// <summary>Runs one frame: Start for new behaviours, Update, coroutines, LateUpdate.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var mb in pendingAwake.ToList())
                if (mb.destroyed) pendingAwake.Remove(mb);
                else if (mb.gameObject.activeInHierarchy) { pendingAwake.Remove(mb); Call(mb, "Awake"); }
            behaviours.RemoveAll(b => b.destroyed);
            var live = behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled && !pendingAwake.Contains(b)).ToList();
            foreach (var mb in live) if (!mb.started && !mb.destroyed) { mb.started = true; Call(mb, "Start"); }
            // FixedUpdate runs exactly once per Step in this stub, unlike Unity, which runs it on
            // a fixed timestep, zero or several times per frame.
            foreach (var mb in live) if (!mb.destroyed && mb.isActiveAndEnabled) Call(mb, "FixedUpdate");
            foreach (var mb in live) if (!mb.destroyed && mb.isActiveAndEnabled) Call(mb, "Update");
            foreach (var mb in behaviours.ToList())
                if (!mb.destroyed && mb.gameObject.activeInHierarchy)
                    foreach (var co in mb.coroutines.ToList()) Advance(co);
            foreach (var mb in live) if (!mb.destroyed && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
            foreach (var d in doomed.Where(d => Time.time >= d.due).ToList()) { doomed.Remove(d); Object.Destroy(d.obj); }
            Input.EndFrame();
        }

        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (!Ready(co)) return;
                co.waitingOn = null;
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); more = false; co.stack.Clear(); }
                if (!more)
                {
                    if (co.stack.Count > 0) co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; co.owner.coroutines.Remove(co); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
                co.waitingOn = y ?? co;
                co.suspendedFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                // The wait counts against Time.time, the same clock as WaitForSeconds, unlike
                // Unity, which measures WaitForSecondsRealtime in unscaled real time.
                if (y is WaitForSecondsRealtime wr) co.resumeAt = Time.time + wr.seconds;
                if (y == null || y is WaitForEndOfFrame || y is WaitForFixedUpdate || y is WaitForSeconds || y is WaitForSecondsRealtime) return;
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.waitingOn)
            {
                case null: return true;
                case Coroutine self when self == co: return Time.frameCount > co.suspendedFrame; // yield return null: resume next frame
                case WaitForSeconds _: case WaitForSecondsRealtime _: return Time.time >= co.resumeAt;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                // WaitForEndOfFrame and WaitForFixedUpdate fall here, so they resume on the next
                // frame's coroutine pass. Unity resumes WaitForEndOfFrame at the end of the
                // current frame and WaitForFixedUpdate after the next physics step.
                default: return true;
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// offsetMin and offsetMax are stored on their own here, unlike Unity, which derives them
        /// from the anchors, anchoredPosition and sizeDelta, so setting one leaves the others
        /// unchanged.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The rect starts at 0,0 and takes sizeDelta as its size, unlike Unity, where x and y are
        /// minus the pivot times the size and the size also depends on the anchors and the parent.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }
}
