// Stand-in for Unity's Renderer family (MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer), Light,
// Camera and UnityEngine.Rendering's enums: not Unity; only what the mod calls. Data holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers keep a material array with a per-slot flag telling whether that slot already holds
    /// its own copy, and they compute a world box from the corners of the mesh's local box. Line
    /// and trail renderers only store points and settings. Cameras map points between world and
    /// screen through their transform, using the pixel size of the target texture or else the
    /// screen.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        // which slots already hold this renderer's own copy (made by reading material/materials)
        private bool[] _own = new bool[0];

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        /// <summary>
        /// This checks only that the renderer is enabled and its object is active in the hierarchy;
        /// in Unity isVisible is true only while some camera renders the renderer, so here no
        /// camera plays a part.
        /// </summary>
        public bool isVisible => _enabled && gameObject != null && gameObject.activeInHierarchy;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                    _own = new bool[1];
                }
                _materials[0] = value;
                _own[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _own = new bool[_materials.Length];
            }
        }

        // as in Unity: reading gives this renderer its own copy of the shared material the first time
        public Material material
        {
            get
            {
                if (_materials.Length == 0)
                    return null;
                MakeOwn(0);
                return _materials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                    MakeOwn(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private void MakeOwn(int i)
        {
            if (_own.Length != _materials.Length)
                Array.Resize(ref _own, _materials.Length);
            if (_own[i] || _materials[i] == null)
                return;
            _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
            _own[i] = true;
        }

        // the world box of the mesh this renderer shows (the transform's position when it has none)
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = LocalMesh();
                if (mesh == null || transform == null)
                    return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 lo = local.min, hi = local.max;
                var world = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        internal virtual Mesh LocalMesh()
        {
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }

        internal override Mesh LocalMesh() => sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }

        public float startWidth
        {
            get => widthCurve.Evaluate(0f) * widthMultiplier;
            set => widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth));
        }

        public float endWidth
        {
            get => widthCurve.Evaluate(1f) * widthMultiplier;
            set => widthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value));
        }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
                throw new IndexOutOfRangeException("LineRenderer.SetPosition: index " + index + " of " + _positions.Length);
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null)
                return;
            for (int i = 0; i < positions.Length && i < _positions.Length; i++)
                _positions[i] = positions[i];
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(_positions, positions, n);
            return n;
        }

        // drops points closer than tolerance to the line through their neighbours (Ramer-Douglas-Peucker)
        public void Simplify(float tolerance)
        {
            if (_positions.Length < 3)
                return;
            var keep = new bool[_positions.Length];
            keep[0] = keep[_positions.Length - 1] = true;
            Mark(0, _positions.Length - 1, tolerance, keep);
            _positions = _positions.Where((p, i) => keep[i]).ToArray();
        }

        private void Mark(int from, int to, float tolerance, bool[] keep)
        {
            float worst = 0f;
            int at = -1;
            Vector3 a = _positions[from], ab = _positions[to] - a;
            for (int i = from + 1; i < to; i++)
            {
                Vector3 ap = _positions[i] - a;
                float d = (ap - Vector3.Project(ap, ab)).magnitude;
                if (d > worst)
                {
                    worst = d;
                    at = i;
                }
            }
            if (at < 0 || worst <= tolerance)
                return;
            keep[at] = true;
            Mark(from, at, tolerance, keep);
            Mark(at, to, tolerance, keep);
        }
    }

    public class TrailRenderer : Renderer
    {
        private readonly List<Vector3> _points = new List<Vector3>();

        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }

        /// <summary>
        /// This counts only points given through AddPosition; unlike Unity, points never expire
        /// after time seconds, and emitting does not stop points from being added.
        /// </summary>
        public int positionCount => _points.Count;

        public void Clear() => _points.Clear();

        // stand-in-only: the host may add points as the trail's object moves
        public void AddPosition(Vector3 position) => _points.Add(position);
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Here the aspect is always derived from the pixel size and has no setter, unlike Unity,
        /// where aspect can be set.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // stand-in-only: how often Render was called
        public int RenderCount { get; private set; }

        // the enabled camera tagged MainCamera on an active object
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.gameObject.CompareTag("MainCamera"))
                        return c;
                }
                return null;
            }
        }

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        // nothing is drawn: the target keeps its pixels
        public void Render() => RenderCount++;

        // perspective projection: x, y in pixels from the bottom left, z the distance along the view
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 scale = transform.lossyScale;
            local = new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
            if (orthographic)
            {
                return new Vector3(pixelWidth * 0.5f + local.x / (orthographicSize * aspect) * pixelWidth * 0.5f,
                    pixelHeight * 0.5f + local.y / orthographicSize * pixelHeight * 0.5f, local.z);
            }
            float z = local.z;
            float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float w = Math.Abs(z) > 1e-6f ? z : 1e-6f;
            float nx = local.x * f / aspect / w, ny = local.y * f / w;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 s = WorldToScreenPoint(position);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }

        /// <summary>
        /// This always casts a perspective ray from the camera's position and ignores orthographic;
        /// Unity starts the ray on the near clip plane and casts parallel rays for an orthographic
        /// camera.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float f = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float nx = position.x / pixelWidth * 2f - 1f, ny = position.y / pixelHeight * 2f - 1f;
            Vector3 dir = new Vector3(nx * f * aspect, ny * f, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }
}
