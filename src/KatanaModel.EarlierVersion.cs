using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace Iaido_Katana
{
    // The katana and saya models: OBJ meshes and PNG textures embedded in the dll, built under the prefab's
    // "attach" node, which holds the placeholder look.
    internal static partial class KatanaModel
    {
        // Blade height in model units from which the glow shell starts.
        internal const float GlowFrom = 0.47f;

        internal static readonly Vector3 NodePosition = new Vector3(0f, 0f, -0.33f);
        internal static readonly Quaternion NodeRotation = new Quaternion(0f, -0.7071068f, -0.7071068f, 0f);
        // Where the game's trail tip sits under attach.
        private static readonly Vector3 TrailTip = new Vector3(-0.16f, 0f, 1.8f);

        // ImageConversion.LoadImage, found by reflection so no compile-time reference to its module is needed.
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        // Emission strength used when a look ships a glow texture.
        private static readonly Color GlowStrength = new Color(2.4f, 2.4f, 2.4f);
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        // The blade materials built by Apply, by look.
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Vector3> Mouths = new Dictionary<string, Vector3>();
        private static readonly Dictionary<string, Mesh> Glows = new Dictionary<string, Mesh>();

        private static Texture2D _flatNormal;
        internal static Mesh KatanaMeshFor(string look) { return LoadMesh(MeshName("katana", look)); }
        internal static Mesh SayaMeshFor(string look) { return LoadMesh(MeshName("saya", look)); }

        // kind + "_" + look when the look ships its own mesh, the shared kind + ".obj" otherwise.
        private static string MeshName(string kind, string look)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceInfo(
                       "Iaido_Katana." + kind + "_" + look + ".obj") != null
                ? kind + "_" + look + ".obj" : kind + ".obj";
        }

        // The saya's open end in model space, zero when the mesh could not be loaded.
        internal static Vector3 SayaMouthFor(string look)
        {
            string name = MeshName("saya", look);
            if (!Mouths.ContainsKey(name)) LoadMesh(name);
            return Mouths.TryGetValue(name, out Vector3 mouth) ? mouth : Vector3.zero;
        }

        // The average of the vertices within 0.01 of the lowest y.
        private static Vector3 OpenEnd(List<Vector3> vertices)
        {
            float a = float.MaxValue;
            foreach (Vector3 v in vertices) a = Mathf.Min(a, v.y);
            Vector3 sum = Vector3.zero; int n = 0;
            foreach (Vector3 v in vertices) if (v.y < a + 0.01f) { sum += v; n++; }
            return n > 0 ? sum / n : Vector3.zero;
        }

        // The part of the blade from GlowFrom up, as its own mesh.
        internal static Mesh GlowMeshFor(string look)
        {
            string name = MeshName("katana", look);
            if (!Glows.ContainsKey(name)) LoadMesh(name);
            return Glows.TryGetValue(name, out Mesh m) ? m : null;
        }

        // The triangles whose corners all lie at y >= from, copied into their own lists. UV carries position.
        internal static void ShellOf(List<Vector3> v, List<Vector3> n, List<int> tris, float from,
            List<Vector3> sv, List<Vector3> sn, List<Vector2> suv, List<int> stris)
        {
            var remap = new Dictionary<int, int>();
            for (int k = 0; k + 2 < tris.Count; k += 3)
            {
                if (v[tris[k]].y < from || v[tris[k + 1]].y < from || v[tris[k + 2]].y < from) continue;
                for (int j = 0; j < 3; j++)
                {
                    int src = tris[k + j];
                    if (!remap.TryGetValue(src, out int dst))
                    {
                        dst = sv.Count; remap[src] = dst;
                        sv.Add(v[src]); sn.Add(n[src]); suv.Add(new Vector2(v[src].x * 4f, v[src].y * 1.2f));
                    }
                    stris.Add(dst);
                }
            }
        }

        // The blade material built for a look, once Apply has run for it.
        internal static Material MaterialFor(string variant)
        {
            return Materials.TryGetValue(variant, out Material material) ? material : null;
        }

        // The material of the first renderer under the THSwordKrom prefab's attach node.
        private static Material KromMaterial()
        {
            GameObject krom = PrefabManager.Instance.GetPrefab("THSwordKrom");
            Transform a = krom ? krom.transform.Find("attach") : null;
            MeshRenderer renderer = a ? a.GetComponentInChildren<MeshRenderer>(true) : null;
            return renderer ? renderer.sharedMaterial : null;
        }

        // Returns false when the model is missing, so the caller keeps the placeholder instead of showing
        // a hole.
        internal static bool Apply(GameObject prefab, string variant)
        {
            Transform hold = prefab.transform.Find("attach");
            Mesh mesh = KatanaMeshFor(variant);
            Texture2D colour = LoadTexture("katana_" + variant + "_d.png");
            Texture2D matcap = LoadTexture("katana_" + variant + "_m.png");
            if (!hold || !mesh || !colour || !matcap)
            {
                Plugin.Log.LogWarning("katana model for " + prefab.name + " could not be built, it keeps the placeholder look");
                return false;
            }

            // Hide the placeholder's renderers and colliders, keeping its first material as a fallback.
            Material material = null;
            foreach (var f in hold.GetComponentsInChildren<MeshFilter>(true))
            {
                var r = f.GetComponent<MeshRenderer>();
                if (r)
                {
                    if (!material) material = r.sharedMaterial;
                    r.enabled = false;
                    foreach (var c in f.GetComponents<Collider>()) c.enabled = false;
                }
            }
            // The THSwordKrom material wins when there is one.
            if (KromMaterial() is Material lent) material = lent;
            if (!material) return false;

            var child = new GameObject("katana") { layer = hold.gameObject.layer };
            child.transform.SetParent(hold, false);
            child.transform.localPosition = NodePosition;
            child.transform.localRotation = NodeRotation;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;

            Material surface = new Material(material) { name = "IaidoKatana_" + variant, color = Color.white };
            surface.SetTexture("_MainTex", colour);
            surface.SetTexture("_MetallicGlossMap", matcap);
            if (surface.HasProperty("_BumpMap")) surface.SetTexture("_BumpMap", FlatNormal());
            if (surface.HasProperty("_MetalColor")) surface.SetColor("_MetalColor", Color.white);

            // Optional per-look glow texture: katana_<v>_e.png.
            Texture2D glow = LoadTexture("katana_" + variant + "_e.png", optional: true);
            if (surface.HasProperty("_EmissionMap"))
            {
                surface.SetTexture("_EmissionMap", glow);
                surface.SetColor("_EmissionColor", glow ? GlowStrength : Color.black);
            }

            child.AddComponent<MeshRenderer>().sharedMaterial = surface;
            Materials[variant] = surface;

            BoxCollider box = child.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center; box.size = mesh.bounds.size;

            Transform tip = hold.Find("equiped/trail/tip");
            if (tip) tip.localPosition = TrailTip;

            if (variant == "flametal") KatanaFx.BladeLightning(child.transform, GlowMeshFor(variant));
            return true;
        }

        private static Mesh LoadMesh(string name)
        {
            if (Meshes.TryGetValue(name, out Mesh cached) && cached) return cached;
            byte[] bytes = ReadResource(name);
            if (bytes == null) return null;

            var v = new List<Vector3>(); var t = new List<Vector2>(); var n = new List<Vector3>(); var tris = new List<int>();
            foreach (string raw in System.Text.Encoding.ASCII.GetString(bytes).Split('\n'))
            {
                string[] tok = raw.Trim().Split(' ');
                if (tok.Length < 3) continue;
                switch (tok[0])
                {
                    case "v": v.Add(new Vector3(F(tok[1]), F(tok[2]), F(tok[3]))); break;
                    case "vt": t.Add(new Vector2(F(tok[1]), F(tok[2]))); break;
                    case "vn": n.Add(new Vector3(F(tok[1]), F(tok[2]), F(tok[3]))); break;
                    case "f":
                        // Vertex, uv and normal share one index, so each face is three plain indices.
                        tris.Add(int.Parse(tok[1]) - 1);
                        tris.Add(int.Parse(tok[2]) - 1);
                        tris.Add(int.Parse(tok[3]) - 1);
                        break;
                }
            }
            if (v.Count == 0 || v.Count != t.Count || v.Count != n.Count) return null;
            if (name.StartsWith("saya")) Mouths[name] = OpenEnd(v);
            if (name.StartsWith("katana"))
            {
                var sv = new List<Vector3>(); var sn = new List<Vector3>(); var suv = new List<Vector2>(); var stris = new List<int>();
                ShellOf(v, n, tris, GlowFrom, sv, sn, suv, stris);
                if (stris.Count > 0)
                {
                    var g = new Mesh { name = "IaidoKatana_glow_" + name };
                    g.SetVertices(sv); g.SetNormals(sn); g.SetUVs(0, suv); g.SetTriangles(stris, 0);
                    g.RecalculateBounds(); g.UploadMeshData(true); Glows[name] = g;
                }
            }

            var mesh = new Mesh { name = "IaidoKatana_" + name };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, t); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            mesh.UploadMeshData(true);
            Meshes[name] = mesh;
            return mesh;
        }

        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        private static Texture2D LoadTexture(string name, bool optional = false)
        {
            byte[] png = ReadResource(name, optional);
            if (png == null) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "IaidoKatana_" + name };
            if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { texture, png, true })) return null;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        // A neutral normal map for materials that have a _BumpMap slot.
        private static Texture2D FlatNormal()
        {
            if (_flatNormal) return _flatNormal;
            _flatNormal = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear: true) { name = "IaidoKatana_flat_normal" };
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 0.5f, 1f, 0.5f);
            _flatNormal.SetPixels(pixels);
            _flatNormal.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _flatNormal;
        }

        private static byte[] ReadResource(string name, bool optional = false)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Iaido_Katana." + name))
            {
                if (stream == null) { if (!optional) Plugin.Log.LogWarning(name + " is missing from the dll"); return null; }
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
