// Stand-in for Unity's UnityEngine assembly: plain in-process game objects and components, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        private bool m_activeSelf = true;
        internal bool m_dying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Component.Create(typeof(Transform), this);
            m_components.Add(m_transform);
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_transform = (Transform)Component.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
            m_components.Add(m_transform);
            if (components == null) return;
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => m_transform;

        public GameObject gameObject => this;

        public int layer { get; set; }

        /// <summary>
        /// Unity throws when a tag that is not defined in the project's tag list is set; this stub
        /// takes any string.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf || m_destroyed) return false;
                var parent = m_transform?.m_parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            ChangeActivation(this, () => m_activeSelf = value);
        }

        // Runs `change` and then sends Awake/OnEnable or OnDisable to every object of the subtree whose
        // activeInHierarchy flipped.
        internal static void ChangeActivation(GameObject root, Action change)
        {
            var objects = new List<GameObject>();
            root.CollectSubtree(objects);
            var before = objects.Select(o => o.activeInHierarchy).ToList();
            change();
            for (int i = 0; i < objects.Count; i++)
            {
                var go = objects[i];
                if (!Alive(go)) continue;
                bool now = go.activeInHierarchy;
                if (now && !before[i]) go.SendActivated();
                else if (!now && before[i]) go.SendDeactivated();
            }
        }

        // Called for freshly built hierarchies (Instantiate): Awake/OnEnable where active.
        internal static void ActivateNew(GameObject root)
        {
            var objects = new List<GameObject>();
            root.CollectSubtree(objects);
            foreach (var go in objects)
                if (Alive(go) && go.activeInHierarchy) go.SendActivated();
        }

        internal void CollectSubtree(List<GameObject> list)
        {
            list.Add(this);
            foreach (var child in m_transform.m_children.ToList()) child.gameObject.CollectSubtree(list);
        }

        private void SendActivated()
        {
            foreach (var c in m_components.ToList())
            {
                if (!(c is MonoBehaviour mb) || !Alive(mb)) continue;
                mb.EnsureAwake();
                if (Alive(mb) && mb.enabled && activeInHierarchy) mb.SendOnEnable();
            }
        }

        private void SendDeactivated()
        {
            foreach (var c in m_components.ToList())
                if (c is MonoBehaviour mb && Alive(mb)) mb.SendOnDisable();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // Unity throws MissingReferenceException when a destroyed object is used; this stub
            // throws InvalidOperationException here.
            if (m_destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            if (componentType == typeof(Transform)) return m_transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_transform is RectTransform existing) return existing;
                return ReplaceTransform();
            }
            var component = Component.Create(componentType, this);
            m_components.Add(component);
            if (component is MonoBehaviour mb && activeInHierarchy)
            {
                mb.EnsureAwake();
                if (Alive(mb) && mb.enabled && activeInHierarchy) mb.SendOnEnable();
            }
            return component;
        }

        private RectTransform ReplaceTransform()
        {
            var old = m_transform;
            var rect = (RectTransform)Component.Create(typeof(RectTransform), this);
            rect.m_localPosition = old.m_localPosition;
            rect.m_localRotation = old.m_localRotation;
            rect.m_localScale = old.m_localScale;
            rect.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
            rect.m_children.AddRange(old.m_children);
            foreach (var child in rect.m_children) child.m_parent = rect;
            m_components[m_components.IndexOf(old)] = rect;
            m_transform = rect;
            old.MarkDestroyed();
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            // A destroyed object gives null in this stub, unlike Unity, which throws
            // MissingReferenceException on the call.
            if (m_destroyed) return null;
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c) && Alive(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => c is T && Alive(c)).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            CollectInChildren(typeof(T), includeInactive, all, true);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            CollectInChildren(typeof(T), includeInactive, all, false);
            return all.ToArray();
        }

        private bool CollectInChildren<T>(Type type, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) return false;
            foreach (var c in m_components)
            {
                if (!type.IsInstanceOfType(c) || !Alive(c)) continue;
                into.Add((T)(object)c);
                if (firstOnly) return true;
            }
            foreach (var child in m_transform.m_children.ToList())
                if (child.gameObject.CollectInChildren(type, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        /// <summary>
        /// Unity throws for a tag that is not defined in the tag list; here such a tag only matches
        /// objects given that string, and otherwise gives an empty array.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => Live.Values.OfType<GameObject>().Where(g => Alive(g) && g.activeInHierarchy && g.tag == tag).ToArray();

        internal void DestroyGameObject()
        {
            if (m_dying || m_destroyed) return;
            var objects = new List<GameObject>();
            CollectSubtree(objects);
            foreach (var go in objects) go.m_dying = true;
            foreach (var go in objects)
                foreach (var c in go.m_components.ToList())
                    if (c is MonoBehaviour mb && Alive(mb)) mb.SendOnDisable();
            foreach (var go in objects)
                foreach (var c in go.m_components.ToList())
                    if (c is MonoBehaviour mb && Alive(mb) && mb.m_awoken) mb.SendMessageNow("OnDestroy");
            var parent = m_transform.m_parent;
            if (parent != null) parent.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            foreach (var go in objects)
            {
                foreach (var c in go.m_components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        // Instantiate support: builds the clone tree (no messages sent), filling `map` original -> clone.
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            var root = CloneShape(source, map, pairs);
            foreach (var (from, to) in pairs) Component.CopyFields(from, to, map);
            return root;
        }

        private static GameObject CloneShape(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var clone = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            clone.m_activeSelf = source.m_activeSelf;
            if (source.m_transform is RectTransform) clone.ReplaceTransform();
            map[source] = clone;
            map[source.m_transform] = clone.m_transform;
            pairs.Add((source.m_transform, clone.m_transform));
            foreach (var c in source.m_components)
            {
                if (c is Transform || !Alive(c)) continue;
                var copy = Component.Create(c.GetType(), clone);
                clone.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in source.m_transform.m_children)
            {
                var childClone = CloneShape(child.gameObject, map, pairs);
                childClone.m_transform.m_parent = clone.m_transform;
                clone.m_transform.m_children.Add(childClone.m_transform);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] private static GameObject t_owner;
        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = t_owner;
            t_owner = null;
        }

        internal static Component Create(Type type, GameObject owner)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Cannot add component of type " + type);
            t_owner = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = owner;
                if (c is MonoBehaviour mb) MonoBehaviour.All.Add(mb);
                return c;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                t_owner = null;
            }
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.m_transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void DestroyComponent()
        {
            if (m_gameObject != null && m_gameObject.m_dying) return;
            if (this is MonoBehaviour mb)
            {
                if (mb.m_dying) return;
                mb.m_dying = true;
                mb.SendOnDisable();
                if (mb.m_awoken) mb.SendMessageNow("OnDestroy");
            }
            m_gameObject?.m_components.Remove(this);
            MarkDestroyed();
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // Instantiate support: copies instance fields declared below the stand-in's own base classes,
        // re-pointing references into the original hierarchy at their clones.
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).m_enabled = fb.m_enabled;
            if (from is Transform ft)
            {
                var tt = (Transform)to;
                tt.m_localPosition = ft.m_localPosition;
                tt.m_localRotation = ft.m_localRotation;
                tt.m_localScale = ft.m_localScale;
            }
            // Unity's Instantiate copies only serialized fields and deep-copies serializable
            // nested objects. This stub copies every instance field, private non-serialized ones
            // included. It shares other reference values with the original, except Unity objects
            // and arrays or lists of them, which are remapped to their clones.
            foreach (var f in FieldsOf(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_fields[type] = list.ToArray();
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var clone) ? clone : o;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case System.Collections.IList list when value.GetType().IsGenericType
                    && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                    && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var newList = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                default:
                    return value;
            }
        }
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
                if (!(this is MonoBehaviour mb) || !mb.m_awoken || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                if (value) mb.SendOnEnable();
                else mb.SendOnDisable();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awoken;
        internal bool m_started;
        internal bool m_onEnableSent;
        internal bool m_dying;

        internal void EnsureAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            SendMessageNow("Awake");
        }

        internal void SendOnEnable()
        {
            if (m_onEnableSent) return;
            m_onEnableSent = true;
            SendMessageNow("OnEnable");
        }

        internal void SendOnDisable()
        {
            if (!m_onEnableSent) return;
            m_onEnableSent = false;
            SendMessageNow("OnDisable");
        }

        // Finds a parameterless method by name on the runtime type or a base class, any visibility.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return s_messages[(type, name)] = found;
        }

        internal bool SendMessageNow(string name)
        {
            var method = FindMessage(GetType(), name);
            if (method == null) return false;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                FrameLoop.Report(e.InnerException ?? e, GetType().Name + "." + name);
            }
            return true;
        }

        public void Invoke(string methodName, float time) => FrameLoop.Schedule(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => FrameLoop.Schedule(this, methodName, time, repeatRate);

        public void CancelInvoke() => FrameLoop.Cancel(this, null);

        public void CancelInvoke(string methodName) => FrameLoop.Cancel(this, methodName);

        public bool IsInvoking() => FrameLoop.IsScheduled(this, null);

        public bool IsInvoking(string methodName) => FrameLoop.IsScheduled(this, methodName);
    }
}
