// Stand-in for UnityEngine.Object: identity, the live-object registry, destruction, lookups and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine.Object on top of a static registry. Each new object takes the next
    /// negative instance ID and joins Registry. The == operator and bool treat a destroyed object
    /// as null. Destroy only queues the object with a due time on Engine.PendingDestroy, and the
    /// Find methods filter the registry in creation order. Instantiate copies a GameObject tree,
    /// maps each original to its copy and repoints component fields through that map. It then
    /// places the root and activates the copies, parents before children.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        // Every object ever created and not yet destroyed, in creation order.
        internal static readonly List<Object> Registry = new List<Object>();
        private static int lastId;

        private int m_InstanceID;
        private string m_Name;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object()
        {
            m_InstanceID = --lastId;
            Registry.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name ?? "";
        internal virtual void SetName(string value) => m_Name = value;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        internal bool Alive => !m_Destroyed;

        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_Destroyed, yNull = (object)y == null || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_Destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed || obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            Engine.PendingDestroy.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        /// <summary>
        /// A non-root object is left as it is, without the warning Unity logs for a non-root
        /// object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null || go.transform.parent != null) return;
            go.m_Scene = SceneManager.DontDestroyOnLoadHandle;
        }

        // Prefabs, inactive objects (unless asked for) and DontSave objects are left out, as Unity's Find does.
        private static IEnumerable<Object> SceneObjects(Type type, bool includeInactive)
        {
            foreach (var o in Registry.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (((o.hideFlags | (go?.hideFlags ?? HideFlags.None)) & HideFlags.DontSave) != 0) continue;
                if (go != null && (!go.scene.IsValid() || !includeInactive && !go.activeInHierarchy)) continue;
                yield return o;
            }
        }

        public static Object[] FindObjectsOfType(Type type) => SceneObjects(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => SceneObjects(type, includeInactive).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => SceneObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// The sort mode is ignored here, so results always come in registry creation order, while
        /// Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindObjectOfType<T>() where T : Object => SceneObjects(typeof(T), false).Cast<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => SceneObjects(typeof(T), includeInactive).Cast<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => SceneObjects(type, false).FirstOrDefault();

        internal static T[] AllOfType<T>() where T : Object
            => Registry.Where(o => !o.m_Destroyed && o is T).Cast<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null);

        private static Object CloneObject(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? place)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An object that is neither a GameObject nor a Component is copied field by field
                // with no RepointFields pass. Its lists and arrays therefore stay shared with the
                // original, whereas Unity's copy of serialized data gives the copy its own.
                Object copy = (Object)original.MemberwiseClone();
                copy.Reborn(original.name + "(Clone)");
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var order = new List<GameObject>();
            GameObject root = CloneTree(source, map, order);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component) RepointFields(pair.Value, map);
            root.name = source.name + "(Clone)";

            Transform t = root.transform, from = source.transform;
            t.m_LocalPosition = from.m_LocalPosition;
            t.m_LocalRotation = from.m_LocalRotation;
            t.m_LocalScale = from.m_LocalScale;
            if (place.HasValue || (parent != null && worldStays))
            {
                Vector3 pos = place.HasValue ? place.Value.Item1 : from.position;
                Quaternion rot = place.HasValue ? place.Value.Item2 : from.rotation;
                t.m_LocalPosition = pos;
                t.m_LocalRotation = rot;
                if (parent != null) t.SetParent(parent, true);
            }
            else if (parent != null) t.SetParent(parent, false);
            if (parent == null) root.m_Scene = SceneManager.GetActiveScene().handle;

            foreach (var go in order) go.Activate();
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<GameObject> order)
        {
            var go = new GameObject(source);
            map[source] = go;
            order.Add(go);
            for (int i = 0; i < source.m_Components.Count; i++) map[source.m_Components[i]] = go.m_Components[i];
            foreach (var child in source.transform.m_Children)
            {
                GameObject c = CloneTree(child.gameObject, map, order);
                c.transform.m_LocalPosition = child.m_LocalPosition;
                c.transform.m_LocalRotation = child.m_LocalRotation;
                c.transform.m_LocalScale = child.m_LocalScale;
                c.transform.AttachTo(go.transform);
            }
            return go;
        }

        // Fresh identity for a copy made by MemberwiseClone.
        internal void Reborn(string newName)
        {
            m_InstanceID = --lastId;
            m_Destroyed = false;
            m_DestroyQueued = false;
            if (newName != null) m_Name = newName;
            Registry.Add(this);
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        private static readonly Dictionary<Type, FieldInfo[]> CopyFields = new Dictionary<Type, FieldInfo[]>();

        // References to objects inside the copied tree are pointed at their copies and lists and arrays are copied, as
        // Unity's clone does.
        private static void RepointFields(Object copy, Dictionary<Object, Object> map)
        {
            Type type = copy.GetType();
            if (!CopyFields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (Type level = type; level != null && level.Assembly != typeof(Object).Assembly; level = level.BaseType)
                    list.AddRange(level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                CopyFields[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                object value = f.GetValue(copy);
                if (value is Object o)
                {
                    if (map.TryGetValue(o, out var to)) f.SetValue(copy, to);
                }
                // Run-time listeners are not copied, as in Unity; the copy gets its own empty event.
                else if (value is Events.UnityEventBase)
                    f.SetValue(copy, Activator.CreateInstance(value.GetType(), true));
                else if (value is Array array)
                {
                    var fresh = (Array)array.Clone();
                    for (int i = 0; i < fresh.Length; i++)
                        if (fresh.GetValue(i) is Object e && map.TryGetValue(e, out var m)) fresh.SetValue(m, i);
                    f.SetValue(copy, fresh);
                }
                else if (value is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var fresh = (IList)Activator.CreateInstance(f.FieldType);
                    foreach (var e in list) fresh.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    f.SetValue(copy, fresh);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Invoke(so, "Awake");
            Engine.Invoke(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
        public static Object[] FindObjectsOfTypeAll(Type type)
            => Object.Registry.Where(o => !o.m_Destroyed && type.IsInstanceOfType(o)).ToArray();
        /// <summary>
        /// Always gives null, whatever the path, whereas Unity loads the asset at that path under a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
