// Stand-in for Unity's animation system (Animator, controllers, override controllers, clips, events,
// asset bundles): not Unity; only what the mod calls. Clips hold no curves: an Animator plays one state per
// layer, advances its clip's time each frame (Frames.PhysicsStep or AnimationStep), fires the clip's events and writes the
// model's pose (the bones below it as Rebind found them) back to the bones, as the clips would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Motion : Object
    {
    }

    public sealed class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public string stringParameter = "";
        public int intParameter;
        public float floatParameter;
        public Object objectReferenceParameter;
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public class AnimationClip : Motion
    {
        private readonly List<AnimationEvent> _events = new List<AnimationEvent>();

        // settable in the stand-in
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 30f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping { get; set; }
        public bool legacy { get; set; }
        public bool humanMotion { get; set; } = true;

        public AnimationEvent[] events
        {
            get => _events.OrderBy(e => e.time).ToArray();
            set
            {
                _events.Clear();
                if (value != null)
                    _events.AddRange(value);
            }
        }

        public void AddEvent(AnimationEvent evt) => _events.Add(evt);

        /// <summary>
        /// Does nothing in this stub; Unity's SampleAnimation poses the object's bones at that time
        /// of the clip.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; } = true;
        /// <summary>
        /// Always true in this stub; Unity reports false for an avatar that was not built
        /// correctly.
        /// </summary>
        public bool isValid => true;
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal string Name;
        internal string Tag;
        internal string Layer;
        internal float Time;
        internal float Length;
        internal float Speed;
        internal bool Loop;

        public int fullPathHash => Animator.StringToHash((Layer ?? "") + "." + Name);
        public int shortNameHash => Animator.StringToHash(Name ?? "");
        public int nameHash => fullPathHash;
        public int tagHash => Animator.StringToHash(Tag ?? "");
        public float normalizedTime => Length > 0f ? Time / Length : 0f;
        public float length => Length;
        public float speed => Speed;
        /// <summary>
        /// Fixed at 1 in this stub; Unity gives the value of the state's speed multiplier
        /// parameter.
        /// </summary>
        public float speedMultiplier => 1f;
        public bool loop => Loop;
        public bool IsTag(string tag) => Tag == tag;
        public bool IsName(string name) => Name == name || (Layer + "." + Name) == name;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip Clip;
        internal float Weight;

        public AnimationClip clip => Clip;
        public float weight => Weight;
    }

    public class RuntimeAnimatorController : Object
    {
        // stand-in-only: a state of the controller; a trigger of the same name starts it
        public sealed class State
        {
            public string Name;
            public string Tag;
            public int Layer;
            public AnimationClip Clip;
            public bool Loop;
        }

        internal readonly List<State> States = new List<State>();
        // stand-in-only: the layers (index = layer); each has an idle state named "idle"
        public List<string> LayerNames = new List<string> { "Base Layer", "UpperBody" };
        // stand-in-only: seconds a change of state blends from the old one
        public float TransitionSeconds = 0.1f;

        public virtual AnimationClip[] animationClips =>
            States.Where(s => s.Clip != null).Select(s => s.Clip).Distinct().ToArray();

        // stand-in-only: adds a state whose trigger starts the clip (tag "attack" unless said otherwise)
        public State AddState(string trigger, AnimationClip clip) => AddState(trigger, clip, "attack", 0, false);

        public State AddState(string trigger, AnimationClip clip, string tag, int layer, bool loop)
        {
            var s = new State { Name = trigger, Tag = tag, Layer = layer, Clip = clip, Loop = loop };
            States.RemoveAll(x => x.Name == trigger && x.Layer == layer);
            States.Add(s);
            return s;
        }

        internal virtual RuntimeAnimatorController Base => this;

        internal virtual AnimationClip Resolve(AnimationClip clip) => clip;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private RuntimeAnimatorController _controller;
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController()
        {
        }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            _controller = controller;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                _overrides.Clear();
            }
        }

        internal override RuntimeAnimatorController Base => _controller != null ? _controller.Base : this;

        // the clips of the controller below, before this one's overrides
        private AnimationClip[] Originals => _controller != null ? OriginalsOf(_controller) : new AnimationClip[0];

        private static AnimationClip[] OriginalsOf(RuntimeAnimatorController c) =>
            c is AnimatorOverrideController o ? o.Originals : c.animationClips;

        public override AnimationClip[] animationClips => Originals.Select(Resolve).ToArray();

        internal override AnimationClip Resolve(AnimationClip clip)
        {
            if (clip == null)
                return null;
            AnimationClip below = _controller != null ? _controller.Resolve(clip) : clip;
            return _overrides.TryGetValue(clip, out AnimationClip over) && over != null ? over : below;
        }

        public int overridesCount => Originals.Length;

        public AnimationClip this[AnimationClip original]
        {
            get => _overrides.TryGetValue(original, out AnimationClip c) ? c : null;
            set
            {
                if (original == null)
                    return;
                if (value == null)
                    _overrides.Remove(original);
                else
                    _overrides[original] = value;
            }
        }

        public AnimationClip this[string name]
        {
            get
            {
                AnimationClip original = Originals.FirstOrDefault(c => c.name == name);
                return original != null ? this[original] : null;
            }
            set
            {
                foreach (AnimationClip original in Originals.Where(c => c.name == name))
                    this[original] = value;
            }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip original in Originals)
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, this[original]));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
                this[pair.Key] = pair.Value;
        }
    }

    public enum AnimatorUpdateMode
    {
        Normal,
        AnimatePhysics,
        UnscaledTime
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    public class Animator : Behaviour
    {
        private sealed class Playing
        {
            internal RuntimeAnimatorController.State State;
            internal float Time;
        }

        private sealed class Layer
        {
            internal Playing Current;
            internal Playing Next;
            internal float Blend;
            internal float BlendFor;
            internal float Weight;
        }

        private RuntimeAnimatorController _controller;
        private readonly List<Layer> _layers = new List<Layer>();
        private readonly Dictionary<int, AnimatorControllerParameter> _params = new Dictionary<int, AnimatorControllerParameter>();
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly List<(Transform Bone, Vector3 Position, Quaternion Rotation)> _pose = new List<(Transform, Vector3, Quaternion)>();

        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => _controller != null && isActiveAndEnabled;
        public bool hasBoundPlayables => isInitialized;

        static Animator()
        {
            Frames.PhysicsStep += dt => StepAll(dt, true);
            Frames.AnimationStep += dt => StepAll(dt, false);
        }

        // AnimatePhysics animators advance with the physics step, before Update; the others after Update
        private static void StepAll(float dt, bool physics)
        {
            foreach (Animator a in Object.Live.OfType<Animator>().ToArray())
            {
                if (a.isActiveAndEnabled && (a.updateMode == AnimatorUpdateMode.AnimatePhysics) == physics)
                    a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : dt);
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                // The playing states survive a new controller that shares the same base, such as
                // an override of the current one; Unity rebinds and restarts the states on any
                // assignment.
                bool same = _controller != null && value != null && ReferenceEquals(_controller.Base, value.Base);
                _controller = value;
                if (!same)
                    Rebind();
            }
        }

        public int layerCount => _controller != null ? _controller.Base.LayerNames.Count : 0;

        public string GetLayerName(int layer) => _controller != null && layer >= 0 && layer < layerCount ? _controller.Base.LayerNames[layer] : "";

        public int GetLayerIndex(string name) => _controller != null ? _controller.Base.LayerNames.IndexOf(name) : -1;

        public float GetLayerWeight(int layer) => layer == 0 ? 1f : LayerAt(layer)?.Weight ?? 0f;

        public void SetLayerWeight(int layer, float weight)
        {
            Layer l = LayerAt(layer);
            if (l != null)
                l.Weight = Mathf.Clamp01(weight);
        }

        // binds the transforms below the animator, taking their pose now as the model's pose
        public void Rebind()
        {
            _pose.Clear();
            foreach (Transform bone in GetComponentsInChildren<Transform>(true))
            {
                if (bone != transform)
                    _pose.Add((bone, bone.localPosition, bone.localRotation));
            }
            _layers.Clear();
            if (_controller == null)
                return;
            for (int i = 0; i < layerCount; i++)
                _layers.Add(new Layer { Weight = i == 0 ? 1f : 1f, Current = new Playing { State = IdleOf(i) } });
        }

        private RuntimeAnimatorController.State IdleOf(int layer) =>
            _controller.Base.States.FirstOrDefault(s => s.Layer == layer && s.Name == "idle")
            ?? new RuntimeAnimatorController.State { Name = "idle", Tag = "", Layer = layer, Loop = true };

        private Layer LayerAt(int layer)
        {
            if (_controller != null && _layers.Count != layerCount)
                Rebind();
            return layer >= 0 && layer < _layers.Count ? _layers[layer] : null;
        }

        // ---- parameters ----

        public static int StringToHash(string name)
        {
            // a stable 32-bit FNV-1a hash
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "")
                    h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public AnimatorControllerParameter[] parameters => _params.Values.ToArray();
        public int parameterCount => _params.Count;

        /// <summary>
        /// Here a name not seen before, by string or by hash, becomes a new parameter of that type;
        /// Unity logs a warning for a parameter the controller lacks and stores nothing.
        /// </summary>
        private void Set(string name, AnimatorControllerParameterType type, object value)
        {
            int hash = StringToHash(name);
            if (!_params.ContainsKey(hash))
                _params[hash] = new AnimatorControllerParameter { name = name, type = type };
            _values[hash] = value;
        }

        private void Set(int hash, AnimatorControllerParameterType type, object value)
        {
            if (!_params.ContainsKey(hash))
                _params[hash] = new AnimatorControllerParameter { name = "#" + hash, type = type };
            _values[hash] = value;
        }

        private T Get<T>(int hash) => _values.TryGetValue(hash, out object v) && v is T t ? t : default;

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        /// <summary>
        /// The damping arguments are ignored and the value is set at once; Unity moves it toward
        /// the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);

        // a trigger starts the state of that name, on whichever layer has it
        public void SetTrigger(string name)
        {
            // No transition consumes the trigger here, so it stays set until ResetTrigger; in
            // Unity, a transition that uses a trigger resets it.
            Set(name, AnimatorControllerParameterType.Trigger, true);
            StartState(name, -1, _controller?.Base.TransitionSeconds ?? 0f, 0f);
        }

        public void SetTrigger(int id)
        {
            RuntimeAnimatorController.State s = _controller?.Base.States.FirstOrDefault(x => StringToHash(x.Name) == id);
            if (s != null)
                SetTrigger(s.Name);
        }

        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, false);
        public void ResetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, false);

        // ---- states ----

        public void Play(string stateName) => Play(stateName, -1, 0f);
        public void Play(string stateName, int layer) => Play(stateName, layer, 0f);

        public void Play(string stateName, int layer, float normalizedTime)
        {
            // Negative infinity is Unity's default, which leaves a state that is already playing
            // at its current time; here it restarts the state from zero.
            StartState(stateName, layer, 0f, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        }

        // the state whose short name or full path ("Layer.state") hashes to stateNameHash
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (_controller == null)
                return;
            var candidates = new List<RuntimeAnimatorController.State>(_controller.Base.States);
            for (int i = 0; i < layerCount; i++)
                candidates.Add(IdleOf(i));
            RuntimeAnimatorController.State s = candidates.FirstOrDefault(x => (layer < 0 || x.Layer == layer) &&
                (StringToHash(x.Name) == stateNameHash || StringToHash(GetLayerName(x.Layer) + "." + x.Name) == stateNameHash));
            if (s != null)
                Play(s.Name, s.Layer, normalizedTime);
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration) => CrossFade(stateName, normalizedTransitionDuration, -1, 0f);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset = 0f)
        {
            RuntimeAnimatorController.State s = FindState(stateName, layer);
            float len = s?.Clip != null ? ClipOf(s).length : 1f;
            StartState(stateName, layer, normalizedTransitionDuration * len, normalizedTimeOffset);
        }

        /// <summary>
        /// The time offset is ignored, so the state always starts at zero; Unity starts it that
        /// many seconds in.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            StartState(stateName, layer, fixedTransitionDuration, 0f);
        }

        private RuntimeAnimatorController.State FindState(string name, int layer)
        {
            if (_controller == null)
                return null;
            string shortName = name.Contains('.') ? name.Substring(name.LastIndexOf('.') + 1) : name;
            RuntimeAnimatorController.State s = _controller.Base.States.FirstOrDefault(x => x.Name == shortName && (layer < 0 || x.Layer == layer));
            if (s == null && shortName == "idle")
                s = IdleOf(Math.Max(layer, 0));
            return s;
        }

        private void StartState(string name, int layer, float blend, float normalizedTime)
        {
            RuntimeAnimatorController.State s = FindState(name, layer);
            Layer l = s != null ? LayerAt(s.Layer) : null;
            if (l == null)
                return;
            AnimationClip clip = ClipOf(s);
            var p = new Playing { State = s, Time = normalizedTime * (clip != null ? clip.length : 1f) };
            if (blend > 0f)
            {
                if (l.Next != null)
                    l.Current = l.Next;
                l.Next = p;
                l.Blend = 0f;
                l.BlendFor = blend;
            }
            else
            {
                l.Current = p;
                l.Next = null;
            }
        }

        private AnimationClip ClipOf(RuntimeAnimatorController.State s) => s?.Clip != null ? _controller.Resolve(s.Clip) : null;

        public bool IsInTransition(int layerIndex) => LayerAt(layerIndex)?.Next != null;

        private AnimatorStateInfo Info(Playing p, int layer)
        {
            if (p == null)
                return default;
            AnimationClip clip = ClipOf(p.State);
            // speed here is the animator's overall speed; Unity reports the state's own speed.
            return new AnimatorStateInfo
            {
                Name = p.State.Name,
                Tag = p.State.Tag,
                Layer = GetLayerName(layer),
                Time = p.Time,
                Length = clip != null ? clip.length : 1f,
                Speed = speed,
                Loop = p.State.Loop
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(LayerAt(layerIndex)?.Current, layerIndex);

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Info(LayerAt(layerIndex)?.Next, layerIndex);

        private AnimatorClipInfo[] Clips(Playing p, float weight)
        {
            AnimationClip clip = p != null ? ClipOf(p.State) : null;
            return clip != null ? new[] { new AnimatorClipInfo { Clip = clip, Weight = weight } } : new AnimatorClipInfo[0];
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            return l == null ? new AnimatorClipInfo[0] : Clips(l.Current, l.Next != null ? 1f - Blend(l) : 1f);
        }

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(GetCurrentAnimatorClipInfo(layerIndex));
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            return l?.Next == null ? new AnimatorClipInfo[0] : Clips(l.Next, Blend(l));
        }

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(GetNextAnimatorClipInfo(layerIndex));
        }

        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => GetCurrentAnimatorClipInfo(layerIndex).Length;

        private static float Blend(Layer l) => l.BlendFor > 0f ? Mathf.Clamp01(l.Blend / l.BlendFor) : 1f;

        // ---- time ----

        // advances every layer by dt * speed, firing the events crossed; a finished clip goes back to idle;
        // then the bones take the model's pose again
        public void Update(float deltaTime)
        {
            if (_controller == null)
                return;
            float dt = deltaTime * speed;
            for (int i = 0; i < layerCount; i++)
            {
                Layer l = LayerAt(i);
                if (l == null)
                    continue;
                if (l.Next != null)
                {
                    l.Current.Time += dt;
                    Advance(l.Next, dt, i);
                    l.Blend += Math.Abs(deltaTime);
                    if (l.Blend >= l.BlendFor)
                    {
                        l.Current = l.Next;
                        l.Next = null;
                    }
                }
                else
                {
                    Advance(l.Current, dt, i);
                }
            }
            foreach (var (bone, position, rotation) in _pose)
            {
                if (bone)
                    bone.SetLocalPositionAndRotation(position, rotation);
            }
        }

        private void Advance(Playing p, float dt, int layer)
        {
            AnimationClip clip = ClipOf(p.State);
            float before = p.Time;
            p.Time += dt;
            if (clip == null)
                return;
            float len = Mathf.Max(clip.length, 1e-4f);
            if (fireEvents && dt > 0f)
            {
                foreach (AnimationEvent e in clip.events)
                {
                    float t = e.time;
                    bool crossed = p.State.Loop
                        ? Crosses(before, p.Time, t, len)
                        : t > before - 1e-6f && t <= p.Time && !(before > 0f && t <= before);
                    if (crossed || (before == 0f && t == 0f && p.Time > 0f))
                        Fire(e);
                }
            }
            // A finished non-looping state drops back to the layer's idle at once, unless a blend
            // is running; in Unity a state stays until a transition leaves it.
            if (p.Time >= len && !p.State.Loop)
            {
                Layer l = LayerAt(layer);
                if (l != null && (l.Current == p || l.Next == p) && l.Next == null)
                    l.Current = new Playing { State = IdleOf(layer) };
            }
        }

        private static bool Crosses(float from, float to, float t, float len)
        {
            for (float k = Mathf.Floor(from / len); k * len <= to; k++)
            {
                float at = k * len + t;
                if (at > from && at <= to)
                    return true;
            }
            return false;
        }

        // calls functionName on every MonoBehaviour of this object, with the parameter the method takes
        private void Fire(AnimationEvent e)
        {
            if (string.IsNullOrEmpty(e.functionName))
                return;
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo m = Messages.Find(mb.GetType(), e.functionName, -1);
                // An event whose method no component has is skipped without a message; Unity logs
                // an error that the event has no receiver.
                if (m == null)
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                object value = null;
                if (ps.Length == 1)
                {
                    Type t = ps[0].ParameterType;
                    if (t == typeof(string))
                        value = e.stringParameter;
                    else if (t == typeof(int))
                        value = e.intParameter;
                    else if (t == typeof(float))
                        value = e.floatParameter;
                    else if (t == typeof(AnimationEvent))
                        value = e;
                    else if (typeof(Object).IsAssignableFrom(t))
                        value = e.objectReferenceParameter;
                }
                Messages.Call(mb, e.functionName, value, ps.Length == 1);
            }
        }
    }

    public class AssetBundle : Object
    {
        // stand-in-only: what every loaded bundle holds (the art is not shipped); asked-for clips are made by name
        public static readonly List<Object> StandInAssets = new List<Object>();
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null)
                return null;
            var b = new AssetBundle { name = "bundle" };
            b._assets.AddRange(StandInAssets);
            return b;
        }

        public static AssetBundle LoadFromStream(System.IO.Stream stream)
        {
            if (stream == null)
                return null;
            using (var ms = new System.IO.MemoryStream())
            {
                stream.CopyTo(ms);
                return LoadFromMemory(ms.ToArray());
            }
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();

        public Object[] LoadAllAssets() => _assets.ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            T found = _assets.OfType<T>().FirstOrDefault(a => a.name == name);
            // Unity returns null for a name the bundle lacks; this stub makes an empty clip with
            // that name and keeps it in the bundle.
            if (found == null && typeof(T) == typeof(AnimationClip))
            {
                var clip = new AnimationClip { name = name };
                _assets.Add(clip);
                found = (T)(Object)clip;
            }
            return found;
        }

        public string[] GetAllAssetNames() => _assets.Select(a => a.name).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object a in _assets)
                    Object.DestroyImmediate(a);
            }
            _assets.Clear();
            Object.DestroyImmediate(this);
        }
    }
}
