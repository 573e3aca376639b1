// Stand-in for Unity's Mesh, MeshFilter, Material, Shader, textures, ImageConversion, Sprite and Rect:
// not Unity; only what the mod calls. Plain data holders (vertices, colours, pixels, properties by name);
// nothing is drawn or uploaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAFloat = 20
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        Default = 7
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;

        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private int[] _triangles = new int[0];

        public Mesh()
        {
        }

        public Bounds bounds { get; set; }

        // stand-in-only: how often MarkDynamic and UploadMeshData were called, and whether the CPU copy was freed
        public bool IsDynamic { get; private set; }
        public bool IsReadable { get; private set; } = true;

        public bool isReadable => IsReadable;

        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public Color32[] colors32
        {
            get => _colors.Select(c => (Color32)c).ToArray();
            set => _colors = value != null ? value.Select(c => (Color)c).ToArray() : new Color[0];
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                // Only the range of each index is checked here; Unity also rejects an index count
                // that is not a multiple of three, which this setter accepts.
                int[] t = value ?? new int[0];
                foreach (int i in t)
                {
                    if (i < 0 || i >= _vertices.Length)
                        throw new ArgumentException("Mesh.triangles: index " + i + " is out of bounds of " + _vertices.Length + " vertices.");
                }
                _triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        /// <summary>
        /// A single submesh is all that exists here: the count is fixed and every submesh argument
        /// below is ignored, while Unity has a settable subMeshCount with a separate index list for
        /// each submesh.
        /// </summary>
        public int subMeshCount => 1;

        public int[] GetTriangles(int submesh) => triangles;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped without effect in this stub; Unity stores UV channels
        /// 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles?.ToArray();
        public void SetTriangles(int[] inTriangles, int submesh) => triangles = inTriangles;
        /// <summary>
        /// calculateBounds is ignored because the triangles setter always recalculates bounds,
        /// whereas Unity skips that step when it is false.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds) => triangles = inTriangles?.ToArray();
        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds) => triangles = inTriangles;

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(_vertices);
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _triangles = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void MarkDynamic() => IsDynamic = true;

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes here, so vertices and the other arrays stay readable
            // afterwards, unlike Unity, which reports an error when the data of a mesh made
            // non-readable is accessed.
            if (markNoLongerReadable)
                IsReadable = false;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices)
                b.Encapsulate(v);
            bounds = b;
        }

        // area-weighted face normals summed at each vertex
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            _normals = n;
        }

        // tangents along the u direction of the uvs, w = handedness
        public void RecalculateTangents()
        {
            var tan = new Vector3[_vertices.Length];
            var bit = new Vector3[_vertices.Length];
            bool hasUv = _uv.Length == _vertices.Length;
            for (int i = 0; hasUv && i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-12f)
                    continue;
                float r = 1f / det;
                Vector3 t = (e1 * d2.y - e2 * d1.y) * r, s = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += t; tan[b] += t; tan[c] += t;
                bit[a] += s; bit[b] += s; bit[c] += s;
            }
            var result = new Vector4[_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        internal override Object ShallowCopy()
        {
            var copy = (Mesh)base.ShallowCopy();
            copy._vertices = (Vector3[])_vertices.Clone();
            copy._normals = (Vector3[])_normals.Clone();
            copy._tangents = (Vector4[])_tangents.Clone();
            copy._uv = (Vector2[])_uv.Clone();
            copy._colors = (Color[])_colors.Clone();
            copy._triangles = (int[])_triangles.Clone();
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }

        // as in Unity, reading mesh gives this filter its own copy the first time
        public Mesh mesh
        {
            get
            {
                // Whether the mesh is already this filter's own copy is told only by a name ending
                // in " Instance", so a shared mesh named that way is handed out without copying,
                // while Unity tracks which mesh the filter instantiated.
                if (_mesh != null && !_mesh.name.EndsWith(" Instance"))
                {
                    Mesh own = Instantiate(_mesh);
                    own.name = _mesh.name + " Instance";
                    _mesh = own;
                }
                return _mesh;
            }
            set => _mesh = value;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        // stand-in-only: the property names this shader declares (Material.HasProperty reads them)
        public readonly HashSet<string> Properties = new HashSet<string>();

        private static readonly string[] StandardProperties =
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_BumpScale",
            "_EmissionColor", "_EmissionMap"
        };

        private static readonly string[] ParticleProperties = { "_TintColor", "_MainTex", "_InvFade" };

        public Shader()
        {
        }

        // stand-in-only: a shader with these property names
        public static Shader Create(string name, params string[] properties)
        {
            var shader = new Shader { name = name };
            foreach (string p in properties)
                shader.Properties.Add(p);
            return shader;
        }

        // the real shader names the game uses, each with the properties it declares; others get _Color and _MainTex
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (Known.TryGetValue(name, out Shader shader) && shader)
                return shader;
            // Any name not yet known still yields a new shader here, whereas Unity's Shader.Find
            // returns null for a shader it does not have.
            string[] props;
            if (name == "Standard" || name.StartsWith("Custom/"))
                props = StandardProperties;
            else if (name.Contains("Particles"))
                props = ParticleProperties;
            else
                props = new[] { "_Color", "_MainTex" };
            shader = Create(name, props);
            shader.hideFlags = HideFlags.DontSave;
            Known[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name) => Material.IdOf(name);

        public bool HasProperty(string property) => Properties.Contains(property);

        /// <summary>
        /// Settable in this stub; Unity's Shader.renderQueue is read-only.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
    }

    public class Material : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        private HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        // a copy of the source's shader, properties and keywords
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _vectors = new Dictionary<string, Vector4>(source._vectors);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
        }

        internal static int IdOf(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
                Names[id] = name;
            }
            return id;
        }

        private static string NameOf(int id) => Names.TryGetValue(id, out string n) ? n : "#" + id;

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set => _keywords = new HashSet<string>(value ?? new string[0]);
        }

        // declared by the shader, or set on this material
        public bool HasProperty(string name) =>
            (shader != null && shader.HasProperty(name)) || _colors.ContainsKey(name) || _floats.ContainsKey(name) ||
            _textures.ContainsKey(name) || _vectors.ContainsKey(name);

        /// <summary>
        /// Both overloads count a value merely set on the material as a property, whereas Unity's
        /// HasProperty asks only the material's shader.
        /// </summary>
        public bool HasProperty(int id) => HasProperty(NameOf(id));

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetColor(int id, Color value) => SetColor(NameOf(id), value);
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : Color.clear;
        public Color GetColor(int id) => GetColor(NameOf(id));

        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public float GetFloat(int id) => GetFloat(NameOf(id));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public Vector4 GetVector(string name) => _vectors.TryGetValue(name, out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f);

        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(NameOf(id), value);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int id) => GetTexture(NameOf(id));

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            foreach (var p in source._vectors) _vectors[p.Key] = p.Value;
            foreach (string k in source._keywords) _keywords.Add(k);
        }

        internal override Object ShallowCopy()
        {
            var copy = (Material)base.ShallowCopy();
            copy._colors = new Dictionary<string, Color>(_colors);
            copy._floats = new Dictionary<string, float>(_floats);
            copy._textures = new Dictionary<string, Texture>(_textures);
            copy._vectors = new Dictionary<string, Vector4>(_vectors);
            copy._keywords = new HashSet<string>(_keywords);
            return copy;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
            this.mipChain = mipChain;
            this.linear = linear;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; internal set; } = true;
        // stand-in-only: how it was made and how often Apply was called
        public bool mipChain { get; private set; }
        public bool linear { get; private set; }
        public int ApplyCount { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!_white)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.DontSave };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        internal void Resize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            _pixels = new Color[width * height];
        }

        private void CheckReadable()
        {
            if (!isReadable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity
            // clamps or repeats them according to the texture's wrap mode.
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return _pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height)
                _pixels[y * width + x] = color;
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])_pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return _pixels.Select(c => (Color32)c).ToArray();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: " + (colors?.Length ?? 0) + " colours for " + _pixels.Length + " pixels.");
            _pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: " + (colors?.Length ?? 0) + " colours for " + _pixels.Length + " pixels.");
            _pixels = colors.Select(c => (Color)c).ToArray();
        }

        // copies from the active render texture (or fills black when none is active)
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Color c = from != null ? from.Pixel((int)source.x + x, (int)source.y + y) : Color.black;
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            ApplyCount++;
            if (makeNoLongerReadable)
                isReadable = false;
        }

        internal override Object ShallowCopy()
        {
            var copy = (Texture2D)base.ShallowCopy();
            copy._pixels = (Color[])_pixels.Clone();
            return copy;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private Color[] _pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            this.depth = depth;
            _pixels = new Color[this.width * this.height];
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth)
        {
        }

        public int depth { get; set; }

        public bool Create() => true;
        public void Release()
        {
        }

        // stand-in-only: what a camera "rendered" into it (plain pixels, settable by a test)
        public Color[] Pixels
        {
            get => _pixels;
            set => _pixels = value ?? new Color[width * height];
        }

        internal Color Pixel(int x, int y) =>
            x >= 0 && y >= 0 && x < width && y < height && y * width + x < _pixels.Length ? _pixels[y * width + x] : Color.black;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped here, while a Unity sprite keeps it and exposes it as Sprite.pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    // LoadImage decodes PNG (all standard colour types, 8-bit depth) into the texture's pixels
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// Only 8-bit, non-interlaced PNG data is decoded, so JPG, 16-bit or interlaced PNG input
        /// returns false here though Unity's LoadImage accepts it; the texture also keeps the
        /// format it was built with, whereas Unity switches the format to match the loaded image.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null)
                return false;
            Color[] pixels;
            int w, h;
            try
            {
                if (!Png.Decode(data, out w, out h, out pixels))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            tex.isReadable = true;
            tex.Resize(w, h);
            tex.SetPixels(pixels);
            tex.Apply(true, markNonReadable);
            return true;
        }

        // the mod looks this type up as "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule"
        // (Unity keeps it in a module assembly): that name is answered with this assembly
        [ModuleInitializer]
        internal static void ResolveModules()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string wanted = new AssemblyName(args.Name).Name;
                return wanted != null && wanted.StartsWith("UnityEngine.") && wanted.EndsWith("Module")
                    ? typeof(ImageConversion).Assembly
                    : null;
            };
        }
    }

    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool Decode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 8 || !data.Take(8).SequenceEqual(Signature))
                return false;
            int depth = 0, colourType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > data.Length)
                    return false;
                if (type == "IHDR")
                {
                    width = BigEndian(data, body);
                    height = BigEndian(data, body + 4);
                    depth = data[body + 8];
                    colourType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE")
                    palette = data.Skip(body).Take(length).ToArray();
                else if (type == "tRNS")
                    paletteAlpha = data.Skip(body).Take(length).ToArray();
                else if (type == "IDAT")
                    idat.Write(data, body, length);
                else if (type == "IEND")
                    break;
                pos = body + length + 4;
            }
            if (width <= 0 || height <= 0 || depth != 8 || interlace != 0)
                return false;
            int channels = colourType == 0 ? 1 : colourType == 2 ? 3 : colourType == 3 ? 1 : colourType == 4 ? 2 : colourType == 6 ? 4 : 0;
            if (channels == 0)
                return false;

            idat.Position = 0;
            byte[] raw;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            using (var all = new MemoryStream())
            {
                z.CopyTo(all);
                raw = all.ToArray();
            }
            int stride = width * channels;
            if (raw.Length < height * (stride + 1))
                return false;
            var rows = new byte[height][];
            byte[] previous = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                var row = new byte[stride];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? row[i - channels] : 0, up = previous[i], upLeft = i >= channels ? previous[i - channels] : 0;
                    int add = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? Paeth(left, up, upLeft) : 0;
                    row[i] = (byte)(row[i] + add);
                }
                rows[y] = row;
                previous = row;
            }

            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                // PNG rows run top to bottom; Unity's pixel rows run bottom to top
                byte[] row = rows[height - 1 - y];
                for (int x = 0; x < width; x++)
                {
                    int o = x * channels;
                    byte r, g, b, a = 255;
                    switch (colourType)
                    {
                        case 0: r = g = b = row[o]; break;
                        case 2: r = row[o]; g = row[o + 1]; b = row[o + 2]; break;
                        case 3:
                            int index = row[o];
                            if (palette == null || index * 3 + 2 >= palette.Length)
                                return false;
                            r = palette[index * 3]; g = palette[index * 3 + 1]; b = palette[index * 3 + 2];
                            if (paletteAlpha != null && index < paletteAlpha.Length)
                                a = paletteAlpha[index];
                            break;
                        case 4: r = g = b = row[o]; a = row[o + 1]; break;
                        default: r = row[o]; g = row[o + 1]; b = row[o + 2]; a = row[o + 3]; break;
                    }
                    pixels[y * width + x] = new Color32(r, g, b, a);
                }
            }
            return true;
        }

        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
