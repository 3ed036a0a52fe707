// Stand-in for UnityEngine's object model: Object (with Unity's destroyed-equals-null rule), GameObject,
// Component, Behaviour, MonoBehaviour with coroutines, Transform and RectTransform, and a frame loop
// (EngineLoop) that the host program drives in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextId = 1;
        private readonly int instanceId = nextId++;
        internal bool destroyed;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && this == null;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { EngineLoop.Schedule(Time.time + t, () => Destroy(obj, 0f)); return; }
            // With no delay, the object and its components are destroyed at once in this stub, so
            // they compare equal to null straight away. Unity defers the actual destruction until
            // after the current Update loop.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // The copy keeps the original's name in this stub, whereas Unity's Instantiate appends
            // "(Clone)" to the name of the copied root.
            GameObject copy = source.Clone(null);
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.ActivateTree();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        /// <summary>
        /// sortMode is ignored here, and results come in the order of the live list and each
        /// object's components. Unity sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components)
                .OfType<T>().Where(c => c != null).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool selfActive = true;
        internal bool awoken;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Live.Add(this);
            awoken = true;
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            if (value) ActivateTree();
            else foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true)) if (b.enabled) b.CallMessage("OnDisable");
        }

        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Components.ToArray()) c.Activate();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.ActivateTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => (c as Object) != null);
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponents<T>() => Components.OfType<T>().Where(c => (c as Object) != null).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>().Where(c => (c as Object) != null));
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name) { selfActive = selfActive };
            copy.awoken = false;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in Components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                copy.Components.Add(clone);
                // Every instance field that is not readonly, down to Component, is copied here,
                // private and non-serialized ones included. Unity's Instantiate copies only
                // serialized fields and leaves the others as the new instance's construction gives
                // them.
                foreach (FieldInfo f in AllFields(c.GetType()))
                {
                    // Each copy gets its own plain objects, as the engine gives it: arrays are copied, other
                    // plain objects are left to the copy's own field initialisers.
                    object value = f.GetValue(c);
                    if (value is Array array) f.SetValue(clone, array.Clone());
                    else if (value == null || value is Object || value is string || value.GetType().IsValueType) f.SetValue(clone, Remap(value, this, copy));
                }
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Clone(copy.transform);
            copy.awoken = true;
            return copy;
        }

        /// <summary>
        /// Only references to the object cloned at this level, and to its own components, are
        /// pointed at the copy. Unity also redirects references to any other object or component
        /// inside the copied hierarchy.
        /// </summary>
        private static object Remap(object value, GameObject from, GameObject to)
        {
            if (value is GameObject g && g == from) return to;
            if (value is Component c && c.gameObject == from) return to.GetComponent(c.GetType());
            return value;
        }

        internal static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
            }
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        internal bool activated;

        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Activate() { }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && activated)
            {
                if (b.enabled) b.CallMessage("OnDisable");
                b.CallMessage("OnDestroy");
            }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            destroyed = true;
            owner.Components.Remove(this);
        }

        internal void CallMessage(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogError($"{GetType().Name}.{method}: {e.InnerException}"); }
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (activated && gameObject.activeInHierarchy) CallMessage(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this != null && isEnabled && gameObject.activeInHierarchy;

        internal override void Activate()
        {
            if (!gameObject.awoken) return;
            if (!activated)
            {
                activated = true;
                CallMessage("Awake");
            }
            if (isEnabled && this != null) CallMessage("OnEnable");
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal bool Done;
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            // On an inactive object the first step marks the coroutine done and it ends silently.
            // Unity logs an error and does not start the coroutine.
            EngineLoop.Step(c);
            if (!c.Done) EngineLoop.Coroutines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; EngineLoop.Coroutines.Remove(routine); } }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.Coroutines.Where(c => c.Owner == (object)this).ToArray()) StopCoroutine(c);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => parent == null ? 0 : parent.Children.IndexOf(this);
        /// <summary>
        /// Only a direct child's name is matched here. Unity's Transform.Find also accepts a
        /// slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public void SetAsLastSibling() { if (parent != null) { parent.Children.Remove(this); parent.Children.Add(this); } }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            // Only world position and rotation are kept. Unity's SetParent with worldPositionStays
            // also changes local scale so that the world scale is kept.
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>
    /// Stand-in for the engine's player loop. The host program calls Tick once per frame: Start runs
    /// once for each new behaviour, then FixedUpdate, Update, the coroutines that are due, and LateUpdate.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(float time, Action action)> Scheduled = new List<(float, Action)>();

        internal static void Schedule(float time, Action action) => Scheduled.Add((time, action));

        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // Each tick runs FixedUpdate exactly once, using the frame's own length. Unity runs
            // FixedUpdate zero or more times per frame on its own fixed timestep.
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> live = Object.FindObjectsOfType<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (MonoBehaviour b in live.Where(b => b.enabled && !b.started).ToArray())
            {
                b.started = true;
                b.CallMessage("Start");
            }
            Run(live, "FixedUpdate");
            Run(live, "Update");
            foreach (Coroutine c in Coroutines.ToArray()) Step(c);
            Coroutines.RemoveAll(c => c.Done);
            Run(live, "LateUpdate");
            foreach (var s in Scheduled.Where(s => s.time <= Time.time).ToArray())
            {
                Scheduled.Remove(s);
                s.action();
            }
        }

        /// <summary>Ticks the given number of frames of the given length.</summary>
        public static void Run(int frames, float deltaTime)
        {
            for (int i = 0; i < frames; i++) Tick(deltaTime);
        }

        private static void Run(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour b in live)
                if (b != null && b.isActiveAndEnabled && b.started) b.CallMessage(message);
        }

        internal static void Step(Coroutine c)
        {
            if (c.Done) return;
            if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { c.Done = true; return; }
            if (c.Waiting is float until && Time.time < until) return;
            if (c.Waiting is Coroutine inner && !inner.Done) return;
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine: " + e); c.Done = true; return; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.Stack.Push(nested); continue; }
                if (y is WaitForSeconds w) c.Waiting = Time.time + w.Seconds;
                else if (y is Coroutine other) c.Waiting = other;
                return;
            }
            c.Done = true;
        }

        /// <summary>Destroys every live object and resets the clock, as loading a new process would.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live.ToArray()) go.DestroyNow();
            Coroutines.Clear();
            Scheduled.Clear();
        }
    }
}
