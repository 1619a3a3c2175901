// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform). Not the engine: a plain replacement that keeps the engine rules the
// add-on relies on (destroyed objects equal null, deferred Destroy, the lifecycle messages found
// by name, Instantiate cloning a hierarchy) so that the add-on's code can run.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject is kept in a static list that drives scripts. EngineLoop.RunFrame gathers
    /// the live MonoBehaviours, runs Start and then Update, flushes the Destroy queue and advances
    /// Time.time by 0.125 seconds. Changes in activation pass through SetActive, SetParent, enabled
    /// and AddComponent into Wake and Sleep, which send Awake, OnEnable and OnDisable by
    /// reflection. Destruction sends OnDestroy through Kill. Instantiate builds an inactive copy
    /// with CloneTree, then parents it and activates it.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private string m_name;
        internal bool m_destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject clone = GameObject.CloneTree(original);
            if (worldPositionStays)
            {
                clone.transform.localPosition = original.transform.position;
                clone.transform.localRotation = original.transform.rotation;
            }
            return Finish(clone, original, parent, worldPositionStays);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            GameObject clone = GameObject.CloneTree(original);
            clone.transform.SetParent(parent, false);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return Finish(clone, original, parent, false);
        }

        private static GameObject Finish(GameObject clone, GameObject original, Transform parent, bool worldPositionStays)
        {
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, worldPositionStays);
            // The clone was built inactive; activating it runs Awake and OnEnable where it is live.
            clone.SetActive(original.activeSelf);
            return clone;
        }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj) && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// Does nothing here. The engine keeps such an object alive when a scene loads, but
        /// EngineLoop.DestroyAll destroys every root object, including any passed to this method.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.All)
            {
                if (!go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal static void FlushDestroys()
        {
            // OnDestroy handlers may queue more objects; they are destroyed in the same pass.
            for (int i = 0; i < PendingDestroy.Count; i++) DestroyImmediate(PendingDestroy[i]);
            PendingDestroy.Clear();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy) Activate();
            else if (wasActive && !activeInHierarchy) Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            }
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Wake();
            return component;
        }

        private Component GetComponent(Type type) => m_components.Find(type.IsInstanceOfType);

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T found) return found;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in m_components) if (c is T found) result.Add(found);
            return result.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            result.AddRange(GetComponents<T>());
            foreach (Transform child in transform.m_children) child.gameObject.CollectInChildren(result, includeInactive);
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) if (c is MonoBehaviour behaviour) behaviour.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Component c in m_components.ToArray()) if (c is MonoBehaviour behaviour) behaviour.Sleep();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Deactivate();
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviour.Kill();
            m_components.Remove(component);
            component.m_destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (Component c in m_components.ToArray()) if (c is MonoBehaviour behaviour) behaviour.Kill();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            m_destroyed = true;
            transform.SetParent(null, false);
            foreach (Component c in m_components) c.m_destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// Copies a hierarchy, inactive at its root and with nothing started: each component is a new
        /// instance with the public fields copied (engine components copy all their fields), so a
        /// script's private state starts fresh.
        /// </summary>
        internal static GameObject CloneTree(GameObject source)
        {
            var clone = new GameObject(source.name) { layer = source.layer, m_activeSelf = false, hideFlags = source.hideFlags };
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                Component copy = clone.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                CopyFields(c, copy);
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childClone = CloneTree(child.gameObject);
                childClone.m_activeSelf = child.gameObject.m_activeSelf;
                childClone.transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        private static void CopyFields(Component from, Component to)
        {
            if (from is Behaviour b) ((Behaviour)to).m_enabled = b.m_enabled;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The engine's Instantiate also copies private fields marked [SerializeField]
                    // and skips public fields of types it cannot serialize. Here a script's
                    // private fields are always skipped, and every public field is copied whatever
                    // its type.
                    if (!f.IsPublic && !engineType) continue;
                    object value = f.GetValue(from);
                    // Values are copied as they stand, and only arrays get a shallow clone. A
                    // public list or other reference object is therefore shared with the original,
                    // and references to objects inside the copied hierarchy still point at the
                    // original's objects. The engine instead gives the clone its own lists and
                    // remaps such references to the clone's counterparts.
                    f.SetValue(to, value is Array array ? array.Clone() : value);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour behaviour)
                {
                    if (value) behaviour.Wake();
                    else behaviour.Sleep();
                }
            }
        }
    }

    /// <summary>
    /// Scripts. Awake runs once when first live in the hierarchy, OnEnable/OnDisable as enabled or
    /// activation changes, Start before the first Update, OnDestroy on destruction. The messages are
    /// private methods found by name, so a patched method runs patched.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_awake;
        private bool m_live;
        private bool m_started;

        internal bool IsLive => m_live && !m_destroyed;

        internal void Wake()
        {
            if (m_destroyed || !gameObject.activeInHierarchy) return;
            if (!m_awake)
            {
                m_awake = true;
                Send("Awake");
            }
            if (enabled && !m_live && !m_destroyed && gameObject.activeInHierarchy)
            {
                m_live = true;
                Send("OnEnable");
            }
        }

        internal void Sleep()
        {
            if (!m_live) return;
            m_live = false;
            Send("OnDisable");
        }

        internal void Kill()
        {
            Sleep();
            if (m_awake) Send("OnDestroy");
        }

        internal void Tick(bool start)
        {
            if (!IsLive || start == m_started) return;
            if (start) m_started = true;
            Send(start ? "Start" : "Update");
        }

        private void Send(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                // As the engine does, an exception in a message is logged and the frame goes on.
                Debug.LogError(ex.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Messages[(type, message)] = found;
            return found;
        }
    }

    /// <summary>Host entry of the stand-in: the engine's frame loop.</summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 0.125f;

        /// <summary>One frame: Start where due, Update, the pending destroys, then the clock moves on.</summary>
        public static void RunFrame()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                foreach (Component c in go.m_components) if (c is MonoBehaviour behaviour && behaviour.IsLive) behaviours.Add(behaviour);
            }
            foreach (MonoBehaviour behaviour in behaviours) behaviour.Tick(true);
            foreach (MonoBehaviour behaviour in behaviours) behaviour.Tick(false);
            Object.FlushDestroys();
            Time.time += FrameSeconds;
        }

        /// <summary>Unloads everything, as when the game quits to the menu.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go.transform.parent == null) Object.DestroyImmediate(go);
            Object.FlushDestroys();
        }
    }

    public sealed class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Matches only a direct child with exactly this name. The engine's Find also accepts a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string name) => m_children.Find(child => child.name == name);

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition);
            set => localPosition = m_parent == null ? value : Vector3.Scale(Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position), Vector3.Reciprocal(m_parent.lossyScale));
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            if (!wasActive && gameObject.activeInHierarchy) gameObject.Activate();
            else if (wasActive && !gameObject.activeInHierarchy) gameObject.Deactivate();
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }
}
