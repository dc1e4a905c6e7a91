// Stand-in for Unity's UnityEngine assembly: plain in-process objects, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        private static int s_nextId;
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();

        private int m_instanceId;
        internal bool m_destroyed;
        private string m_name = "";

        public Object()
        {
            Register(this);
        }

        internal static void Register(Object o)
        {
            lock (Live)
            {
                o.m_instanceId = ++s_nextId;
                o.m_destroyed = false;
                Live[o.m_instanceId] = o;
            }
        }

        // A component's name is its GameObject's name, as in Unity.
        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject != null) c.m_gameObject.name = value;
                else m_name = value ?? "";
            }
        }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => m_instanceId;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            // Destroyed objects and null are equal, as in Unity.
            return ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        // Destruction is immediate (no end-of-frame queue).
        public static void Destroy(Object obj) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        private static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform t: DestroyNow(t.gameObject); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            lock (Live) Live.Remove(m_instanceId);
        }

        /// <summary>
        /// The body is empty. Unity keeps the target alive across scene loads, while this call has
        /// no effect at all.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// sortMode is ignored, and results always come in instance-id order. In Unity, None leaves
        /// the order unspecified.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Find<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();

        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        // Live objects in instance-id (creation) order.
        private static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            List<Object> snapshot;
            lock (Live) snapshot = Live.Values.ToList();
            foreach (var o in snapshot)
            {
                if (!(o is T t) || !Alive(o)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                }
                yield return t;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            if (position.HasValue)
            {
                if (parent != null) t.SetParentSilently(parent, false);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    t.SetParentSilently(parent, false);
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
                else t.SetParentSilently(parent, false);
            }
            else
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            GameObject.ActivateNew(clone);
            return map.TryGetValue(original, out var result) ? result : clone;
        }

        // Copy of a non-scene object (material, texture, ...): a member-wise copy with a new id.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            Register(copy);
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
