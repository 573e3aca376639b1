// Stand-in for Unity's GameObject: not Unity; only what the mod calls. Holds its components and Transform,
// calls Awake/OnEnable/OnDisable as it is built, activated or deactivated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelfRaw = true;
        private Transform _transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true)
        {
            Awaken();
        }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components)
                AddComponentRaw(t);
            Awaken();
        }

        // builds the object and its Transform without calling any message
        internal GameObject(string name, bool raw)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Attach(this);
            Components.Add(_transform);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => ActiveSelfRaw;
        public bool isStatic { get; set; }

        public bool activeInHierarchy
        {
            get
            {
                if (Destroyed)
                    return false;
                for (Transform t = _transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.ActiveSelfRaw)
                        return false;
                }
                return true;
            }
        }

        public bool CompareTag(string other) => tag == other;

        public void SetActive(bool value)
        {
            // A destroyed object is left alone here without any error, whereas Unity throws a
            // MissingReferenceException when SetActive is called on a destroyed GameObject.
            if (ActiveSelfRaw == value || Destroyed)
                return;
            bool was = activeInHierarchy;
            ActiveSelfRaw = value;
            bool now = activeInHierarchy;
            if (was == now)
                return;
            if (now)
                Awaken();
            else
                SendDisable(this);
        }

        private static void SendDisable(GameObject go)
        {
            foreach (Component c in go.Components.ToArray())
                c.OnHierarchyDeactivated();
            foreach (Transform child in go.transform.Children.ToArray())
            {
                if (child.gameObject.ActiveSelfRaw)
                    SendDisable(child.gameObject);
            }
        }

        // calls Awake and OnEnable on every component of the active part of this hierarchy that needs them
        internal void Awaken()
        {
            if (!activeInHierarchy)
                return;
            foreach (Component c in Components.ToArray())
                c.OnHierarchyActivated();
            foreach (Transform child in _transform.Children.ToArray())
            {
                if (child.gameObject.ActiveSelfRaw)
                    child.gameObject.Awaken();
            }
        }

        // ---- components ----

        internal Component AddComponentRaw(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a component type.");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // a RectTransform takes the place of the plain Transform; an object has only one
                if (type.IsInstanceOfType(_transform))
                    return _transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.Attach(this);
                Components[Components.IndexOf(_transform)] = t;
                _transform.ReplaceWith(t);
                _transform = t;
                return t;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentRaw(componentType);
            if (activeInHierarchy)
                c.OnHierarchyActivated();
            return c;
        }

        private IEnumerable<Component> Alive => Components.Where(c => !c.Destroyed);

        public T GetComponent<T>() => Alive.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Alive.FirstOrDefault(type.IsInstanceOfType);

        public Component GetComponent(string type) => Alive.FirstOrDefault(c => c.GetType().Name == type);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Alive.OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(Alive.OfType<T>());
        }

        public Component[] GetComponents(Type type) => Alive.Where(type.IsInstanceOfType).ToArray();

        // this object and its children, depth first
        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                yield break;
            yield return this;
            foreach (Transform child in _transform.Children.ToArray())
            {
                foreach (GameObject go in child.gameObject.Descendants(includeInactive))
                    yield return go;
            }
        }

        internal IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                    yield return t.gameObject;
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) =>
            Descendants(includeInactive).SelectMany(g => g.Alive.OfType<T>()).FirstOrDefault();

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            Descendants(includeInactive).SelectMany(g => g.Alive).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Descendants(includeInactive).SelectMany(g => g.Alive.OfType<T>()).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Descendants(includeInactive).SelectMany(g => g.Alive).Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) =>
            Ancestors(includeInactive).SelectMany(g => g.Alive.OfType<T>()).FirstOrDefault();

        public Component GetComponentInParent(Type type) =>
            Ancestors(false).SelectMany(g => g.Alive).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInParent<T>(bool includeInactive = false) =>
            Ancestors(includeInactive).SelectMany(g => g.Alive.OfType<T>()).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                Messages.Call(mb, methodName, value, true);
        }

        /// <summary>
        /// The name is compared whole with each object's name, so a name containing '/' only
        /// matches an object called exactly that, whereas Unity's GameObject.Find reads such a name
        /// as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in Live.ToArray())
            {
                if (o is GameObject go && go.name == name && go.activeInHierarchy)
                    return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (Destroyed)
                return;
            bool active = activeInHierarchy;
            foreach (Transform child in _transform.Children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
            {
                if (!(c is Transform))
                    c.TearDown(active);
            }
            _transform.Detach();
            _transform.Destroyed = true;
            Live.Remove(_transform);
            base.DestroyNow();
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }
}
