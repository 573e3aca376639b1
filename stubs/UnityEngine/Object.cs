// Stand-in for Unity's Object: not Unity; only what the mod calls. Objects live in a plain registry;
// Destroy takes effect at the end of the frame (Frames.Tick), Instantiate deep-clones GameObject hierarchies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextId = 1;
        // every live object, in creation order
        internal static readonly List<Object> Live = new List<Object>();
        // destroys waiting for the end of the frame: (object, time it is due)
        internal static readonly List<KeyValuePair<Object, float>> Pending = new List<KeyValuePair<Object, float>>();

        private string _name = "";
        private int _id;
        internal bool Destroyed;

        public Object()
        {
            _id = _nextId++;
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
                return;
            Pending.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// Here allowDestroyingAssets is ignored and any object is destroyed at once; Unity refuses
        /// to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
                return;
            obj.DestroyNow();
        }

        // marks this object gone; GameObject and Component tear down what they own first
        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        // stand-in-only: runs the destroys that are due (the frame loop calls this at the end of a frame)
        internal static void RunPendingDestroys(bool all)
        {
            for (int i = 0; i < Pending.Count; i++)
            {
                var p = Pending[i];
                if (!all && p.Value > Time.time + 1e-6f)
                    continue;
                Pending.RemoveAt(i--);
                if (!IsNull(p.Key))
                    p.Key.DestroyNow();
            }
        }

        // roots that outlive Frames.Reset, as such objects outlive a scene load
        internal static readonly HashSet<GameObject> Kept = new HashSet<GameObject>();

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                Kept.Add(go.transform.root.gameObject);
        }

        // ---- find ----

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live.ToArray())
            {
                if (!(o is T t) || o.Destroyed)
                    continue;
                if (!includeInactive)
                {
                    if (o is GameObject go && !go.activeInHierarchy)
                        continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy)
                        continue;
                }
                found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// This overload also returns objects on inactive GameObjects, unlike the generic overload
        /// it sits beside; Unity's FindObjectsOfType(Type) leaves such objects out.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => !o.Destroyed && type.IsInstanceOfType(o)).ToArray();
        }

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, null, null, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, position, rotation, true);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneObject(original, parent, position, rotation, true);

        public static Object Instantiate(Object original) => CloneObject(original, null, null, null, false);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            CloneObject(original, null, position, rotation, true);

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // assets (materials, meshes, clips ...): a field-by-field copy with a new identity
                Object copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, map);
            }

            Transform t = clone.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (position.HasValue)
                {
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (worldStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
            }
            else if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }

            clone.Awaken();
            if (original is Component c)
                return (Object)map[c];
            return clone;
        }

        internal virtual Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy._id = _nextId++;
            copy.Destroyed = false;
            Live.Add(copy);
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, true);
            go.layer = source.layer;
            go.tag = source.tag;
            go.ActiveSelfRaw = source.activeSelf;
            map[source] = go;
            if (source.transform.GetType() != typeof(Transform))
                ((Transform)go.AddComponentRaw(source.transform.GetType())).CopyLayout(source.transform);
            Transform st = source.transform, gt = go.transform;
            map[st] = gt;
            gt.localPosition = st.localPosition;
            gt.localRotation = st.localRotation;
            gt.localScale = st.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform || c.Destroyed)
                    continue;
                Component copy = go.AddComponentRaw(c.GetType());
                map[c] = copy;
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneHierarchy(st.GetChild(i).gameObject, map);
                child.transform.SetParent(gt, false);
            }
            return go;
        }

        private static readonly BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static IEnumerable<FieldInfo> FieldsOf(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                if (t.Assembly == typeof(Object).Assembly && (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)))
                    continue;
                foreach (FieldInfo f in t.GetFields(AllInstance))
                {
                    if (!f.IsInitOnly || !f.FieldType.IsValueType)
                        yield return f;
                }
            }
        }

        /// <summary>
        /// Reflection copies every instance field, including private ones without SerializeField.
        /// Unity's Instantiate copies only serialized fields and leaves the rest at their initial
        /// values.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType()))
            {
                if (f.IsLiteral)
                    continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
            if (from is Behaviour b)
                ((Behaviour)to).EnabledRaw = b.EnabledRaw;
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            if (value is Object)
                return map.TryGetValue(value, out object mapped) ? mapped : value;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate)
                return value;
            if (map.TryGetValue(value, out object done))
                return done;
            if (type.IsArray)
            {
                var array = (Array)value;
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (!type.GetElementType().IsPrimitive)
                {
                    for (int i = 0; i < array.Length; i++)
                        copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, list.Count);
                map[value] = copy;
                foreach (object item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsValueType)
            {
                // structs: copy their fields too, so lists or objects inside them are remapped
                if (!type.IsSerializable || type.Assembly == typeof(Object).Assembly)
                    return value;
                object boxed = value;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(boxed, CopyValue(f.GetValue(value), map));
                return boxed;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(AllInstance))
                    {
                        if (!f.IsLiteral)
                            f.SetValue(copy, CopyValue(f.GetValue(value), map));
                    }
                }
                return copy;
            }
            return value;
        }
    }

    // a data asset; what it holds is up to its subclasses
    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        /// <summary>
        /// In this stub the result is always null, whatever the path. Unity loads the asset at that
        /// path under a Resources folder and gives null only when none matches.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
