// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, RectTransform,
// Behaviour, MonoBehaviour), its coroutines and the player loop that the start and the tests drive.
// No renderer: one world per process, advanced one frame at a time by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed, destroyQueued;
        [NonSerialized] string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o) || o.destroyQueued) return;
            o.destroyQueued = true;
            EngineLoop.pendingDestroys.Add(o);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Instantiate takes a GameObject or a component");
            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.CopyTree(source, map);
            Cloner.CopyFields(map);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }
    }

    static class Cloner
    {
        public static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // The copy keeps the source's name, unlike Unity, whose Instantiate appends (Clone) to
            // the copied root's name.
            var copy = new GameObject(source.name, source.transform.GetType(), false);
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components)
                if (!(component is Transform))
                    map[component] = copy.AddComponentSilently(component.GetType());
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.AttachTo(copy.transform);
            }
            return copy;
        }

        /// <summary>Copies serialized state: public or [SerializeField] fields of game types, every
        /// field not marked [NonSerialized] of the engine's own; references into the tree are remapped.</summary>
        public static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToList())
            {
                if (pair.Key is GameObject) continue;
                for (var type = pair.Key.GetType(); type != typeof(Object) && type != typeof(Component); type = type.BaseType)
                {
                    bool engine = type.Assembly == typeof(Object).Assembly;
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsNotSerialized || field.IsInitOnly) continue;
                        if (!engine && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                        if (Copy(field.GetValue(pair.Key), field.FieldType, map, out object value))
                            field.SetValue(pair.Value, value);
                    }
                }
            }
        }

        static bool Copy(object value, Type type, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            if (value is Object o) { if (map.TryGetValue(o, out var mapped)) result = mapped; return true; }
            if (value is Array array && type.IsArray && array.Rank == 1)
            {
                var element = type.GetElementType();
                var copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (Copy(array.GetValue(i), element, map, out var item)) copy.SetValue(item, i);
                result = copy;
                return true;
            }
            // Only Objects, strings, value types and one-dimensional arrays are copied. A List or
            // a plain [Serializable] class instance stays as the new component's own initializer
            // set it, unlike Unity, which serializes and copies both.
            return value == null ? !type.IsValueType && typeof(Object).IsAssignableFrom(type)
                : value is string || type.IsValueType;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelf_ = true, activeNow;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types) : this(name, types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, Type transformType, bool root)
        {
            this.name = name;
            transform = (Transform)AddComponentSilently(transformType);
            if (root) { EngineLoop.roots.Add(this); activeNow = true; }
        }

        public GameObject gameObject => this;
        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal Component AddComponentSilently(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = AddComponentSilently(type);
            if (activeNow && component is Behaviour behaviour) behaviour.Activate();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            UpdateActivation();
        }

        /// <summary>Brings the subtree's OnEnable/OnDisable in line with activeInHierarchy.</summary>
        internal void UpdateActivation()
        {
            bool now = activeInHierarchy;
            if (now == activeNow) { if (now) foreach (var c in transform.children.ToList()) c.gameObject.UpdateActivation(); return; }
            activeNow = now;
            foreach (var component in components.ToList())
                if (component is Behaviour behaviour && Alive(behaviour))
                {
                    if (now) behaviour.Activate();
                    else behaviour.Deactivate();
                }
            foreach (var child in transform.children.ToList()) child.gameObject.UpdateActivation();
        }

        /// <summary>
        /// The name is matched whole, unlike Unity, which treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.AllObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public void SendMessage(string methodName, object value = null)
        {
            bool received = false;
            foreach (var component in components.ToList())
                if (component is MonoBehaviour behaviour && Alive(behaviour))
                {
                    var method = EngineLoop.FindMethod(behaviour.GetType(), methodName);
                    if (method == null) continue;
                    received = true;
                    EngineLoop.Invoke(behaviour, method, method.GetParameters().Length == 1 ? new[] { value } : null);
                }
            if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;
        /// <summary>
        /// localRotation is stored but never applied when points are mapped, unlike Unity, where it
        /// rotates the transform.
        /// </summary>
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == ancestor) return true;
            return false;
        }
        public Transform GetChild(int index) => children[index];
        public void SetAsFirstSibling() { var list = Siblings; list.Remove(this); list.Insert(0, this); }
        public void SetAsLastSibling() { var list = Siblings; list.Remove(this); list.Add(this); }
        /// <summary>
        /// For a root object, this list is a fresh copy of the roots, so SetAsFirstSibling and
        /// SetAsLastSibling leave the root order unchanged, unlike Unity, which reorders scene
        /// roots.
        /// </summary>
        List<Transform> Siblings => parentTransform != null ? parentTransform.children : EngineLoop.roots.Select(g => g.transform).ToList();

        /// <summary>
        /// worldPositionStays is ignored and local values are always kept as they are, unlike
        /// Unity, which adjusts them to keep the world pose when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parentTransform == null) EngineLoop.roots.Remove(gameObject);
            else parentTransform.children.Remove(this);
            parentTransform = null;
            if (newParent == null) EngineLoop.roots.Add(gameObject);
            else AttachTo(newParent);
            gameObject.UpdateActivation();
        }

        internal void AttachTo(Transform newParent) { parentTransform = newParent; newParent.children.Add(this); }

        /// <summary>Maps a point of this transform's local space into its parent's space.</summary>
        internal virtual Vector2 ToParent(Vector2 local) => new Vector2(local.x * localScale.x, local.y * localScale.y);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>A root canvas covers the screen; below it, the rect follows the parent's rect.</summary>
        Rect ParentRect
        {
            get
            {
                if (parentTransform is RectTransform p) return p.rect;
                return new Rect(0, 0, 0, 0);
            }
        }

        internal bool IsRootCanvas => GetComponent<Canvas>() != null && !(parentTransform is RectTransform);

        public Rect rect
        {
            get
            {
                if (IsRootCanvas)
                {
                    float factor = GetComponent<Canvas>().scaleFactor;
                    return new Rect(-Screen.width / factor / 2, -Screen.height / factor / 2, Screen.width / factor, Screen.height / factor);
                }
                var p = ParentRect;
                var size = Vector2.Scale(anchorMax - anchorMin, p.size) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector2 ToParent(Vector2 local)
        {
            var scaled = base.ToParent(local);
            if (IsRootCanvas) return scaled;
            var p = ParentRect;
            var anchorMinPoint = p.min + Vector2.Scale(anchorMin, p.size);
            var anchorMaxPoint = p.min + Vector2.Scale(anchorMax, p.size);
            var reference = anchorMinPoint + Vector2.Scale(anchorMaxPoint - anchorMinPoint, pivot);
            return reference + anchoredPosition + scaled;
        }

        /// <summary>Local point to screen pixels, through the parent chain up to the root canvas.</summary>
        public Vector2 LocalToScreen(Vector2 local)
        {
            Transform t = this;
            while (t is RectTransform r && !r.IsRootCanvas) { local = t.ToParent(local); t = t.parentTransform; }
            if (!(t is RectTransform root)) return local;
            float factor = root.GetComponent<Canvas>().scaleFactor;
            return new Vector2(Screen.width / 2f, Screen.height / 2f) + local * factor;
        }

        public Vector2 ScreenToLocal(Vector2 screen)
        {
            var origin = LocalToScreen(Vector2.zero);
            var unitX = LocalToScreen(Vector2.right) - origin;
            var unitY = LocalToScreen(Vector2.up) - origin;
            var d = screen - origin;
            return new Vector2(unitX.x != 0 ? d.x / unitX.x : 0, unitY.y != 0 ? d.y / unitY.y : 0);
        }

        public bool ScreenContains(Vector2 screen)
        {
            var r = rect;
            var a = LocalToScreen(r.min);
            var b = LocalToScreen(r.min + r.size);
            return screen.x >= Math.Min(a.x, b.x) && screen.x <= Math.Max(a.x, b.x)
                && screen.y >= Math.Min(a.y, b.y) && screen.y <= Math.Max(a.y, b.y);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken, enabledNow, started;
        [NonSerialized] bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => Alive(this) && enabledSelf && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken) { awoken = true; EngineLoop.Send(this, "Awake"); }
            if (enabledSelf && !enabledNow && Alive(this) && gameObject.activeInHierarchy) { enabledNow = true; EngineLoop.Send(this, "OnEnable"); }
        }

        internal void Deactivate()
        {
            if (!enabledNow) return;
            enabledNow = false;
            EngineLoop.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The routine starts even when the object is inactive and is stopped only at the next
        /// frame, unlike Unity, which refuses to start a coroutine on an inactive object and logs
        /// an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (EngineLoop.Step(coroutine)) EngineLoop.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in EngineLoop.coroutines.Where(c => c.owner == (object)this)) c.stopped = true;
            EngineLoop.coroutines.RemoveAll(c => c.stopped);
            if (EngineLoop.running != null && EngineLoop.running.owner == (object)this) EngineLoop.running.stopped = true;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool stopped;
        internal float resumeAt;
    }

    public sealed class WaitForSecondsRealtime
    {
        public readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>The player loop. One frame: time advances 1/60 s, new behaviours Start, Update,
    /// coroutines, LateUpdate, the canvas update, then the end-of-frame destroys.</summary>
    public static partial class EngineLoop
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static Coroutine running;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Queue<Action> posted = new Queue<Action>();
        static Thread mainThread = Thread.CurrentThread;

        public const float FrameTime = 1f / 60f;
        public static bool IsMainThread => Thread.CurrentThread == mainThread;
        public static void Post(Action action) { lock (posted) posted.Enqueue(action); }

        internal static IEnumerable<GameObject> AllObjects()
        {
            var stack = new Stack<Transform>(roots.Select(g => g.transform).Reverse());
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!Object.Alive(t.gameObject)) continue;
                yield return t.gameObject;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        /// <summary>Every live behaviour, in hierarchy order.</summary>
        public static List<Behaviour> Behaviours() =>
            AllObjects().ToList().SelectMany(g => g.components.OfType<Behaviour>()).Where(Object.Alive).ToList();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
            return methods[(type, name)] = found;
        }

        /// <summary>Calls an engine message by name; an exception is logged as an error and the frame goes on.</summary>
        internal static void Send(Behaviour target, string message, params object[] args)
        {
            var method = FindMethod(target.GetType(), message);
            if (method != null) Invoke(target, method, method.GetParameters().Length == 0 ? null : args);
        }

        internal static void Invoke(object target, MethodInfo method, object[] args)
        {
            try { method.Invoke(target, args); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>Advances a coroutine to its next yield; false when it has ended.</summary>
        internal static bool Step(Coroutine c)
        {
            var previous = running;
            running = c;
            try
            {
                if (c.stopped || !c.routine.MoveNext() || c.stopped) return false;
                // Only WaitForSecondsRealtime delays resumption. Any other yielded value, a nested
                // IEnumerator or Coroutine included, resumes on the next frame, unlike Unity,
                // which waits for a yielded routine to finish.
                c.resumeAt = c.routine.Current is WaitForSecondsRealtime wait ? Time.realtimeSinceStartup + wait.waitTime : 0;
                return true;
            }
            catch (Exception ex) { Debug.LogException(ex); return false; }
            finally { running = previous; }
        }

        /// <summary>
        /// No FixedUpdate or physics step runs, and each frame advances a fixed 1/60 s rather than
        /// Unity's measured frame time.
        /// </summary>
        public static void Frame()
        {
            mainThread = Thread.CurrentThread;
            Time.Advance(FrameTime);
            while (true)
            {
                Action action;
                lock (posted) { if (posted.Count == 0) break; action = posted.Dequeue(); }
                Guard(action);
            }
            foreach (var b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Behaviours())
                if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (c.stopped) continue;
                if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.stopped = true; continue; }
                if (Time.realtimeSinceStartup < c.resumeAt) continue;
                if (!Step(c)) c.stopped = true;
            }
            coroutines.RemoveAll(c => c.stopped);
            foreach (var b in Behaviours())
                if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Canvas.UpdateCanvases();
            Input.EndFrame();
            DestroyPending();
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int i = 0; i < frames; i++) Frame();
        }

        static void DestroyPending()
        {
            while (pendingDestroys.Count > 0)
            {
                var batch = pendingDestroys.ToList();
                pendingDestroys.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var b in g.components.OfType<Behaviour>().Where(Object.Alive).ToList())
                {
                    b.Deactivate();
                    if (b.awoken) Send(b, "OnDestroy");
                }
                foreach (var c in g.components) c.destroyed = true;
                if (g.transform.parentTransform != null) g.transform.parentTransform.children.Remove(g.transform);
                else roots.Remove(g);
                g.destroyed = true;
            }
            else if (o is Component c)
            {
                // Destroying a Transform is silently skipped here, whereas Unity refuses it and
                // logs an error.
                if (c is Transform) return;
                if (c is Behaviour b) { b.Deactivate(); if (b.awoken) Send(b, "OnDestroy"); }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void SendAll(string message, params object[] args)
        {
            foreach (var b in Behaviours()) Send(b, message, args);
        }

        /// <summary>The app goes to the background (true) or comes back (false).</summary>
        public static void Pause(bool paused)
        {
            if (paused) SendAll("OnApplicationFocus", false);
            SendAll("OnApplicationPause", paused);
            if (!paused) SendAll("OnApplicationFocus", true);
        }

        public static void Quit()
        {
            SendAll("OnApplicationQuit");
            foreach (var root in roots.ToList()) Object.Destroy(root);
            DestroyPending();
        }

        /// <summary>A clean world for the next test: every object destroyed, time, input, settings and logs reset.</summary>
        public static void Reset()
        {
            mainThread = Thread.CurrentThread;
            foreach (var root in roots.ToList()) Object.Destroy(root);
            DestroyPending();
            roots.Clear(); coroutines.Clear(); pendingDestroys.Clear();
            lock (posted) posted.Clear();
            Time.Reset(); Input.EndFrame(); PlayerPrefs.DeleteAll(); Debug.Errors.Clear(); Handheld.VibrateCount = 0;
            Screen.width = 750; Screen.height = 1334; Screen.safeArea = new Rect(0, 0, 750, 1334);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
    /// <summary>
    /// AddComponent here never reads RequireComponent or DisallowMultipleComponent, so a required
    /// component is not added and a duplicate is not refused, unlike Unity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { }
}
