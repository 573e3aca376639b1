// Stand-in for Unity's Component, Behaviour and MonoBehaviour: not Unity; only what the mod calls.
// Unity messages (Awake, OnEnable, Start, Update, ...) are found by reflection on the real methods,
// public or not, on any base class, so Harmony patches on them fire.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject go) => _gameObject = go;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null)
                    _gameObject.name = value;
                else
                    base.name = value;
            }
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string other) => _gameObject.CompareTag(other);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => _gameObject.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => _gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            _gameObject.SendMessage(methodName, value, options);

        // ---- lifecycle, driven by GameObject ----

        internal virtual void OnHierarchyActivated()
        {
        }

        internal virtual void OnHierarchyDeactivated()
        {
        }

        internal virtual void TearDown(bool active)
        {
            Destroyed = true;
            Live.Remove(this);
            _gameObject?.Components.Remove(this);
        }

        internal override void DestroyNow()
        {
            if (Destroyed)
                return;
            // Destroying a Transform here destroys its whole GameObject, while Unity refuses to
            // destroy a transform component, logs an error and leaves the object in place.
            if (this is Transform)
            {
                _gameObject?.DestroyNow();
                return;
            }
            TearDown(_gameObject != null && _gameObject.activeInHierarchy);
        }
    }

    public class Behaviour : Component
    {
        internal bool EnabledRaw = true;
        internal bool Awoken;
        internal bool EnableSent;
        internal bool Started;

        public bool enabled
        {
            get => EnabledRaw;
            set
            {
                if (EnabledRaw == value)
                    return;
                EnabledRaw = value;
                if (Destroyed || gameObject == null || !gameObject.activeInHierarchy || !Awoken)
                    return;
                if (value)
                    SendEnable();
                else
                    SendDisable();
            }
        }

        public bool isActiveAndEnabled => !Destroyed && EnabledRaw && gameObject != null && gameObject.activeInHierarchy;

        internal override void OnHierarchyActivated()
        {
            if (Destroyed)
                return;
            if (!Awoken)
            {
                Awoken = true;
                Messages.Call(this, "Awake");
                if (Destroyed || !gameObject.activeInHierarchy)
                    return;
            }
            if (EnabledRaw && !EnableSent)
                SendEnable();
        }

        internal override void OnHierarchyDeactivated()
        {
            if (EnableSent)
                SendDisable();
        }

        private void SendEnable()
        {
            EnableSent = true;
            Messages.Call(this, "OnEnable");
        }

        private void SendDisable()
        {
            EnableSent = false;
            // Coroutines stop whenever OnDisable is sent, so setting enabled to false also ends
            // them here; in Unity only deactivating the GameObject or destroying the component
            // stops coroutines, and a merely disabled MonoBehaviour keeps running them.
            if (this is MonoBehaviour mb)
                mb.StopAllCoroutines();
            Messages.Call(this, "OnDisable");
        }

        internal override void TearDown(bool active)
        {
            if (EnableSent)
                SendDisable();
            if (this is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                mb.CancelInvoke();
            }
            if (Awoken)
                Messages.Call(this, "OnDestroy");
            base.TearDown(active);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new ArgumentNullException(nameof(routine));
            // Throws InvalidOperationException for an inactive GameObject, whereas Unity logs this
            // message as an error and returns null.
            if (!isActiveAndEnabled && !(gameObject != null && gameObject.activeInHierarchy))
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return Frames.StartRoutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Messages.Find(GetType(), methodName, 0);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.Owner == this)
                routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine) => Frames.StopRoutine(this, routine);

        public void StopAllCoroutines() => Frames.StopRoutines(this);

        public void Invoke(string methodName, float time) => Frames.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Frames.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Frames.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => Frames.CancelInvokes(this, methodName);

        public bool IsInvoking(string methodName) => Frames.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    // stand-in-only: finds and calls Unity message methods by reflection
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> Cache = new Dictionary<(Type, string, int), MethodInfo>();

        // the method named name on type or a base class, taking `args` parameters (-1: any count of 0 or 1)
        internal static MethodInfo Find(Type type, string name, int args)
        {
            var key = (type, name, args);
            if (Cache.TryGetValue(key, out MethodInfo found))
                return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition)
                        continue;
                    int n = m.GetParameters().Length;
                    if (args >= 0 ? n == args : n <= 1)
                    {
                        if (found == null || n == 0)
                            found = m;
                    }
                }
                if (found != null)
                    break;
            }
            Cache[key] = found;
            return found;
        }

        internal static void Call(Component target, string name) => Call(target, name, null, false);

        // calls target.name(), or target.name(value) when the method takes a parameter; errors are logged like Unity does
        internal static bool Call(Component target, string name, object value, bool withValue)
        {
            MethodInfo m = Find(target.GetType(), name, withValue ? -1 : 0);
            if (m == null)
                return false;
            object[] args = null;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == 1)
            {
                Type pt = ps[0].ParameterType;
                if (value == null || pt.IsInstanceOfType(value))
                    args = new[] { value ?? (pt.IsValueType ? Activator.CreateInstance(pt) : null) };
                else
                {
                    try
                    {
                        args = new[] { Convert.ChangeType(value, pt) };
                    }
                    catch (Exception)
                    {
                        args = new[] { pt.IsValueType ? Activator.CreateInstance(pt) : null };
                    }
                }
            }
            try
            {
                object result = m.Invoke(target, args);
                // Here any message whose method returns IEnumerator is started as a coroutine,
                // including Awake and Update, while Unity lets Start be a coroutine but does not
                // run Awake or Update as one.
                if (result is IEnumerator routine && target is MonoBehaviour mb && !mb.Destroyed)
                    Frames.StartRoutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }
    }
}
