/*
 * Builds katana, sheath and wakizashi meshes and materials from OBJ and PNG resources embedded in
 * the assembly, caching each by resource name. LoadMesh parses a file once and, along the way,
 * records a sheath's mouth, a blade's shape and a katana's glow shell. Because of that,
 * SayaMouthFor, GlowMeshFor and ShapeOf load the mesh first when their entry is absent. Materials
 * are copies of the game sword's material with the embedded textures swapped in. Apply hides an
 * item prefab's own renderers and colliders under its attach point, then adds a child node
 * carrying the new mesh, material and box collider, plus any variant effects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace Iaido_Katana;

internal static partial class KatanaModel
{
    // Meshes and textures are embedded in the dll. The emission only shows through the
    // game sword material's own emission pass.
    internal const float GlowFrom = 0.47f;
    /// <summary>
    /// Apply moves the existing trail tip transform under attach to this local position.
    /// </summary>
    private static readonly Vector3 TrailTip = new Vector3(-0.16f, 0f, 1.8f);
    // A flat normal map replaces the material's own one.
    private static Texture2D _flatNormal;
    internal static Mesh KatanaMeshFor(string look) => LoadMesh(MeshName("katana", look));
    internal static Mesh SayaMeshFor(string look) => LoadMesh(MeshName("saya", look));

    // A look without a mesh of its own uses the shared one.
    private static string MeshName(string kind, string look)
    {
        // For kind "saya" and look "x", this checks for Iaido_Katana.saya_x.obj and falls back to
        // saya.obj. Looks without their own file therefore share one cache entry.
        if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("Iaido_Katana." + kind + "_" + look + ".obj") == null)
        {
            return kind + ".obj";
        }
        return kind + "_" + look + ".obj";
    }

    // The open end of a sheath, measured when its mesh is loaded.
    internal static Vector3 SayaMouthFor(string look)
    {
        string name = MeshName("saya", look);
        // Only LoadMesh fills Mouths, so a failed load leaves the entry absent and the result is
        // Vector3.zero.
        if (!Mouths.ContainsKey(name))
        {
            LoadMesh(name);
        }
        return Mouths.TryGetValue(name, out Vector3 mouth) ? mouth : Vector3.zero;
    }

    // The open end of a sheath, the mean of its lowest points.
    private static Vector3 OpenEnd(List<Vector3> vertices)
    {
        // The first pass finds the lowest y. The second averages every vertex within 0.01 of it,
        // so a ring of rim vertices gives its centre. An empty list returns zero.
        float lowest = float.MaxValue;
        foreach (Vector3 v in vertices)
        {
            lowest = Mathf.Min(lowest, v.y);
        }
        Vector3 sum = Vector3.zero;
        int n = 0;
        foreach (Vector3 v in vertices)
        {
            if (v.y < lowest + 0.01f)
            {
                sum += v;
                n++;
            }
        }
        return n > 0 ? sum / n : Vector3.zero;
    }

    // Where the wakizashi's blade begins along its height.
    internal const float WakizashiBladeFrom = 0.35f;

    /// <summary>
    /// Returns null when the mesh fails to load or has no triangle wholly above GlowFrom.
    /// </summary>
    internal static Mesh GlowMeshFor(string look)
    {
        string name = MeshName("katana", look);
        if (!Glows.ContainsKey(name))
        {
            LoadMesh(name);
        }
        return Glows.TryGetValue(name, out Mesh glow) ? glow : null;
    }

    // Keeps the triangles that lie wholly at or above the line, with their vertices
    // shared and new uvs from their position.
    internal static void ShellOf(
        List<Vector3> v, List<Vector3> n, List<int> tris, float from,
        List<Vector3> sv, List<Vector3> sn, List<Vector2> suv, List<int> stris)
    {
        // Maps each source vertex index to its index in the shell, so a vertex shared by several
        // kept triangles is copied once.
        Dictionary<int, int> made = new Dictionary<int, int>();
        // A trailing group of fewer than three indices is ignored.
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            if (v[tris[i]].y < from || v[tris[i + 1]].y < from || v[tris[i + 2]].y < from)
            {
                continue;
            }
            for (int k = 0; k < 3; k++)
            {
                int j = tris[i + k];
                if (!made.TryGetValue(j, out int index))
                {
                    index = sv.Count;
                    made[j] = index;
                    sv.Add(v[j]);
                    sn.Add(n[j]);
                    // UVs are a flat projection of position. A vertex at x 0.05, y 1.0 gets uv
                    // (0.2, 1.2).
                    suv.Add(new Vector2(v[j].x * 4f, v[j].y * 1.2f));
                }
                stris.Add(index);
            }
        }
    }

    internal static Mesh WakizashiMesh() => LoadMesh("wakizashi.obj");
    internal static BladeShape ShapeFor(string look) => ShapeOf(MeshName("katana", look));
    internal static BladeShape WakizashiShape() => ShapeOf("wakizashi.obj");
    /// <summary>
    /// Uses the same lazy fill as SayaMouthFor and yields null when the mesh could not be parsed.
    /// </summary>
    private static BladeShape ShapeOf(string name)
    {
        if (!Shapes.ContainsKey(name))
        {
            LoadMesh(name);
        }
        return Shapes.TryGetValue(name, out BladeShape s) ? s : null;
    }
    internal static Mesh WakizashiSayaMesh() => LoadMesh("wakizashi_saya.obj");
    internal static Material WakizashiMaterial()
    {
        // The cached material is reused only while it has not been destroyed.
        if (Materials.TryGetValue("wakizashi", out Material cached) && cached)
        {
            return cached;
        }
        Texture2D diffuse = LoadTexture("wakizashi_d.png");
        Texture2D metallic = LoadTexture("wakizashi_m.png");
        Material source = KromMaterial();
        // Nothing is cached on failure, so a later call tries again.
        if (!diffuse || !metallic || !source)
        {
            return null;
        }
        // The material is copied, so the game sword's own material is left unchanged.
        Material material = new Material(source) { name = "IaidoKatana_wakizashi", color = Color.white };
        material.SetTexture("_MainTex", diffuse);
        material.SetTexture("_MetallicGlossMap", metallic);
        if (material.HasProperty("_BumpMap"))
        {
            material.SetTexture("_BumpMap", FlatNormal());
        }
        if (material.HasProperty("_MetalColor"))
        {
            material.SetColor("_MetalColor", Color.white);
        }
        // The emission texture is optional. Without it, no warning is logged and the emission
        // colour is black.
        Texture2D glow = LoadTexture("wakizashi_e.png", true);
        if (material.HasProperty("_EmissionMap"))
        {
            material.SetTexture("_EmissionMap", glow);
            material.SetColor("_EmissionColor", glow ? GlowStrength : Color.black);
        }
        Materials["wakizashi"] = material;
        return material;
    }

    /// <summary>
    /// Holds only variants that Apply has built, so this returns null before Apply has run for that
    /// name.
    /// </summary>
    internal static Material MaterialFor(string variant) =>
        Materials.TryGetValue(variant, out Material material) ? material : null;

    // The material of the game's own sword, the variants are copies of it.
    private static Material KromMaterial()
    {
        // Any missing step along the path from prefab to renderer yields null.
        GameObject krom = PrefabManager.Instance.GetPrefab("THSwordKrom");
        Transform attach = krom ? krom.transform.Find("attach") : null;
        MeshRenderer renderer = attach ? attach.GetComponentInChildren<MeshRenderer>(true) : null;
        return renderer ? renderer.sharedMaterial : null;
    }

    /// <summary>
    /// Returns true only when the new node was added. A false return before the renderer loop
    /// leaves the prefab untouched.
    /// </summary>
    internal static bool Apply(GameObject prefab, string variant)
    {
        Transform attach = prefab.transform.Find("attach");
        Mesh mesh = KatanaMeshFor(variant);

        // A variant whose mesh or textures are missing keeps the placeholder.
        Texture2D diffuse = LoadTexture("katana_" + variant + "_d.png"), metallic = LoadTexture("katana_" + variant + "_m.png");
        if (!attach || !mesh || !diffuse || !metallic)
        {
            Plugin.Log.LogWarning("katana model for " + prefab.name + " could not be built, it keeps the placeholder look");
            return false;
        }

        // Take the blank's look and colliders off everywhere, keeping its material as a fallback.
        Material material = null;
        // Every renderer under attach is disabled along with the colliders on its object. The
        // first material found is kept.
        foreach (MeshFilter filter in attach.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (renderer)
            {
                if (!material)
                {
                    material = renderer.sharedMaterial;
                }
                renderer.enabled = false;
                foreach (Collider each in filter.GetComponents<Collider>())
                {
                    each.enabled = false;
                }
            }
        }
        // The game sword's material is preferred. The blank's material is used only when
        // KromMaterial finds none.
        material = KromMaterial() ?? material;
        if (!material)
        {
            return false;
        }

        // The node takes attach's layer so it is rendered and hit under the same layer rules.
        GameObject node = new GameObject("katana") { layer = attach.gameObject.layer };
        node.transform.SetParent(attach, false);
        node.transform.localPosition = NodePosition;
        node.transform.localRotation = NodeRotation;
        node.AddComponent<MeshFilter>().sharedMesh = mesh;

        Material variantMaterial = new Material(material) { name = "IaidoKatana_" + variant, color = Color.white };
        variantMaterial.SetTexture("_MainTex", diffuse);
        variantMaterial.SetTexture("_MetallicGlossMap", metallic);
        if (variantMaterial.HasProperty("_BumpMap"))
        {
            variantMaterial.SetTexture("_BumpMap", FlatNormal());
        }
        if (variantMaterial.HasProperty("_MetalColor"))
        {
            variantMaterial.SetColor("_MetalColor", Color.white);
        }
        Texture2D glow = LoadTexture("katana_" + variant + "_e.png", true);
        if (variantMaterial.HasProperty("_EmissionMap"))
        {
            variantMaterial.SetTexture("_EmissionMap", glow);
            variantMaterial.SetColor("_EmissionColor", glow ? GlowStrength : Color.black);
        }
        node.AddComponent<MeshRenderer>().sharedMaterial = variantMaterial;
        // Stored under the variant name, which MaterialFor later reads.
        Materials[variant] = variantMaterial;

        // The box covers the whole mesh, and the tip the trail reads is moved to the new blade.
        BoxCollider collider = node.AddComponent<BoxCollider>();
        collider.center = mesh.bounds.center;
        collider.size = mesh.bounds.size;
        Transform tip = attach.Find("equiped/trail/tip");
        if (tip)
        {
            tip.localPosition = TrailTip;
        }
        // flametal passes both the glow shell and the blade shape to its effect. thunderblood
        // first turns off the prefab's own VFX object.
        if (variant == "flametal")
        {
            KatanaFx.BladeLightning(node.transform, GlowMeshFor(variant), ShapeFor(variant));
        }
        if (variant == "thunderblood")
        {
            Transform vfx = attach.Find("VFX");
            if (vfx)
            {
                vfx.gameObject.SetActive(false);
            }
            KatanaFx.ThunderbloodLightning(node.transform, ShapeFor(variant));
        }
        return true;
    }

    /// <summary>
    /// All caches are keyed by resource file name, except Materials, which uses the variant name or
    /// "wakizashi".
    /// </summary>
    private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, Vector3> Mouths = new Dictionary<string, Vector3>();
    private static readonly Dictionary<string, Mesh> Glows = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, BladeShape> Shapes = new Dictionary<string, BladeShape>();

    // Reads an obj with one index per corner and as many uvs and normals as vertices.
    private static Mesh LoadMesh(string name)
    {
        // A cached mesh is returned only while it still exists as a Unity object.
        if (Meshes.TryGetValue(name, out Mesh cached) && cached)
        {
            return cached;
        }
        byte[] bytes = ReadResource(name);
        if (bytes == null)
        {
            return null;
        }
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Vector3> normals = new List<Vector3>();
        List<int> triangles = new List<int>();
        // Lines split on '\n' and Trim removes a trailing '\r', so both line endings parse the
        // same way.
        foreach (string line in System.Text.Encoding.ASCII.GetString(bytes).Split('\n'))
        {
            string[] parts = line.Trim().Split(' ');
            // Blank lines, comments and short records have fewer than three parts and are skipped.
            if (parts.Length < 3)
            {
                continue;
            }
            switch (parts[0])
            {
                case "v":
                    vertices.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                    break;
                case "vt":
                    uvs.Add(new Vector2(F(parts[1]), F(parts[2])));
                    break;
                case "vn":
                    normals.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                    break;
                case "f":
                    // Each face field is parsed as a plain integer, so faces must be triangles
                    // with one index per corner. OBJ counts from 1, so "f 1 2 3" becomes 0, 1, 2.
                    triangles.Add(int.Parse(parts[1]) - 1);
                    triangles.Add(int.Parse(parts[2]) - 1);
                    triangles.Add(int.Parse(parts[3]) - 1);
                    break;
            }
        }
        // Vertex i uses uv i and normal i, so unequal counts reject the file. Nothing is cached,
        // so every later call re-reads it.
        if (vertices.Count == 0 || vertices.Count != uvs.Count || vertices.Count != normals.Count)
        {
            return null;
        }
        // The prefix test covers saya.obj and saya_look.obj, but not wakizashi_saya.obj, which
        // gets no mouth.
        if (name.StartsWith("saya"))
        {
            Mouths[name] = OpenEnd(vertices);
        }
        if (name.StartsWith("katana") || name == "wakizashi.obj")
        {
            // BladeFx.Shape receives the height where the glowing or bare blade begins: GlowFrom
            // for katanas, WakizashiBladeFrom for the wakizashi.
            Shapes[name] = BladeFx.Shape(vertices, name.StartsWith("katana") ? GlowFrom : WakizashiBladeFrom);
        }

        // A katana mesh with nothing above the glow line gets no shell.
        if (name.StartsWith("katana"))
        {
            List<Vector3> shellVertices = new List<Vector3>(), shellNormals = new List<Vector3>();
            List<Vector2> shellUvs = new List<Vector2>();
            List<int> shellTriangles = new List<int>();
            ShellOf(vertices, normals, triangles, GlowFrom, shellVertices, shellNormals, shellUvs, shellTriangles);
            if (shellTriangles.Count > 0)
            {
                Mesh shell = new Mesh { name = "IaidoKatana_glow_" + name };
                shell.SetVertices(shellVertices);
                shell.SetNormals(shellNormals);
                shell.SetUVs(0, shellUvs);
                shell.SetTriangles(shellTriangles, 0);
                shell.RecalculateBounds();
                // The CPU copy is released here, which is why mouth, shape and shell are all taken
                // from the parsed lists beforehand.
                shell.UploadMeshData(true);
                Glows[name] = shell;
            }
        }
        Mesh mesh = new Mesh { name = "IaidoKatana_" + name };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        // Tangents are computed after normals and UVs are set, because the normal map path of the
        // material needs them.
        mesh.RecalculateTangents();
        mesh.UploadMeshData(true);
        Meshes[name] = mesh;
        return mesh;
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal mark whatever the system locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // ImageConversion is a UnityEngine module assembly of its own, so the call is
    // looked up rather than making this dll depend on it.
    private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
        ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
    /// <summary>
    /// Returns null when the resource is missing, when the reflected LoadImage method was not
    /// found, or when decoding fails.
    /// </summary>
    private static Texture2D LoadTexture(string name, bool optional = false)
    {
        byte[] bytes = ReadResource(name, optional);
        if (bytes == null)
        {
            return null;
        }
        // The 2 by 2 size is replaced by LoadImage. The texture keeps mipmaps and is sRGB; the
        // true passed to LoadImage makes it non-readable afterwards.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "IaidoKatana_" + name };
        if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { texture, bytes, true }))
        {
            return null;
        }
        // Point filtering and clamping keep the texture's pixels sharp and stop the edges from
        // wrapping.
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    private static Texture2D FlatNormal()
    {
        // One texture is created and shared by every material that gets a flat normal.
        if (_flatNormal)
        {
            return _flatNormal;
        }
        // A normal map has to be linear.
        _flatNormal = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "IaidoKatana_flat_normal" };
        Color[] pixels = new Color[16];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = new Color(1f, 0.5f, 1f, 0.5f);
        }
        _flatNormal.SetPixels(pixels);
        // Uploads without regenerating mips and frees the CPU copy.
        _flatNormal.Apply(false, true);
        return _flatNormal;
    }

    private static byte[] ReadResource(string name, bool optional = false)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Iaido_Katana." + name);
        if (stream == null)
        {
            if (!optional)
            {
                Plugin.Log.LogWarning(name + " is missing from the dll");
            }
            return null;
        }
        using MemoryStream memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    // Where the katana node sits under the attach point.
    internal static readonly Vector3 NodePosition = new Vector3(0f, 0f, -0.33f);
    internal static readonly Quaternion NodeRotation = new Quaternion(0f, -0.7071068f, -0.7071068f, 0f);
    // The emission colour of a blade with a glow texture.
    private static readonly Color GlowStrength = new Color(2.4f, 2.4f, 2.4f);

}
