using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Iaido_Katana
{
    internal static class KatanaFx
    {
        // The material Valheim gives the trails at runtime.
        internal static Material TrailMaterialOf(string prefab)
        {
            GameObject p = PrefabManager.Instance.GetPrefab(prefab);
            MeleeWeaponTrail trail = p ? p.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
            return trail ? TrailMaterial(trail) : null;
        }

        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Material> TrailMaterial =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");

        internal static readonly Color[] SteelTrail =
        {
            new Color(1f, 0.82f, 0.35f, 1f), new Color(1f, 0.6f, 0.15f, 0.6f), new Color(1f, 0.5f, 0.1f, 0f)
        };
        internal static readonly Color[] FlametalTrail =
        {
            new Color(0.85f, 0.95f, 1f, 1f), new Color(0.35f, 0.6f, 1f, 0.7f), new Color(0.2f, 0.35f, 1f, 0f)
        };

        internal const string LightningName = "IaidoKatana_lightning";

        // Plays the hit effect. With hiddenFor above zero, the particles of the spawned
        // copies are cleared and each particle prefab bursts again once that much real
        // time has passed.
        internal static void HitEffect(EffectList effects, Vector3 point, Quaternion rot, float hiddenFor)
        {
            GameObject[] made = effects.Create(point, rot);
            if (hiddenFor <= 0f || made == null || !Plugin.Instance) return;

            foreach (EffectList.EffectData data in effects.m_effectPrefabs)
            {
                GameObject prefab = data.m_enabled ? data.m_prefab : null;
                // Only prefabs with particles are delayed.
                if (!prefab || !prefab.GetComponentInChildren<ParticleSystem>(true)) continue;

                foreach (GameObject copy in made)
                {
                    if (!copy || copy.name.StartsWith(prefab.name) == false) continue;
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                Plugin.Instance.StartCoroutine(SparksAfter(prefab, point, rot, hiddenFor));
            }
        }

        // The delayed burst, its particles living twice as long.
        private static IEnumerator SparksAfter(GameObject prefab, Vector3 point, Quaternion rot, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            GameObject late;
            ZNetView.m_forceDisableInit = true;
            try { late = UnityEngine.Object.Instantiate(prefab, point, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (ParticleSystem ps in late.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetimeMultiplier *= 2f;
                ps.Play(false);
            }
            UnityEngine.Object.Destroy(late, 6f);
        }
        private const float SparkLife = 2f;

        // The parry glint: a four-point star at the point of contact, with a point light.
        private const float GlintSeconds = 0.3f;
        private const float GlintSize = 1.4f;
        private const float GlintLightRange = 8f;
        private const float GlintLightIntensity = 8f;

        internal static GameObject Glint(Vector3 point, bool gold = false, float seconds = 0f)
        {
            if (!Plugin.GlintOn.Value || !Plugin.Instance) return null;
            Material mat = gold ? GoldGlintMaterial() : GlintMaterial();
            if (!mat) return null;
            GameObject star = new GameObject("IaidoKatana_glint", typeof(MeshFilter), typeof(MeshRenderer));
            star.transform.position = point;
            star.GetComponent<MeshFilter>().sharedMesh = Quad();
            star.GetComponent<MeshRenderer>().sharedMaterial = mat;
            Light l = star.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = gold ? GoldLight : new Color(1f, 0.95f, 0.85f);
            l.range = gold ? 6f : GlintLightRange;
            l.intensity = 0f;
            float life = seconds > 0f ? seconds : (gold ? GoldGlintSeconds : GlintSeconds);
            Plugin.Instance.StartCoroutine(PlayGlint(star, l, life,
                gold ? GoldGlintSize : GlintSize,
                gold ? GoldGlintLight : GlintLightIntensity));
            return star;
        }

        private static IEnumerator PlayGlint(GameObject star, Light light, float seconds,
            float size, float intensity)
        {
            float start = Time.time;
            while (star)
            {
                float u = (Time.time - start) / seconds;
                if (u >= 1f) break;
                Camera cam = Camera.main;
                if (cam) star.transform.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, 45f * u);
                float open = Mathf.Sin(Mathf.PI * Mathf.Sqrt(u)) * size;
                star.transform.localScale = new Vector3(open, open, open);
                light.intensity = intensity * (1f - u);
                yield return null;
            }
            if (star) Object.Destroy(star);
        }

        // A gold glint that follows a point; MoveGlint places it each frame.
        private const float ClimbSize = 0.55f;
        private const float ClimbLight = 2.5f;
        private const float ClimbLightRange = 3f;

        internal static Transform ClimbingGlint()
        {
            if (!Plugin.GlintOn.Value) return null;
            Material mat = GoldGlintMaterial();
            if (!mat) return null;
            GameObject star = new GameObject("IaidoKatana_climbingglint", typeof(MeshFilter), typeof(MeshRenderer));
            star.GetComponent<MeshFilter>().sharedMesh = Quad();
            star.GetComponent<MeshRenderer>().sharedMaterial = mat;
            star.transform.localScale = Vector3.one * ClimbSize;
            Light l = star.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = GoldLight;
            l.range = ClimbLightRange;
            l.intensity = ClimbLight;
            return star.transform;
        }

        internal static void MoveGlint(Transform star, Vector3 point, float strength = 1f)
        {
            if (!star) return;
            star.position = point;
            Camera cam = Camera.main;
            if (cam) star.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, 90f * Time.time);
            // Scaled by strength, with a fast flicker.
            star.localScale = Vector3.one * ClimbSize * strength
                * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f));
            Light l = star.GetComponent<Light>();
            if (l) l.intensity = ClimbLight * strength;
        }

        // The gold glint: bigger and longer than the white one.
        private const float GoldGlintSize = 2.4f;
        private const float GoldGlintSeconds = 0.45f;
        private const float GoldGlintLight = 6f;
        private const float GoldGlintRange = 6f;
        private static readonly Color GoldLight = new Color(1f, 0.88f, 0.62f);
        private static readonly Color GoldGlintTint = new Color(1f, 0.88f, 0.62f, 0.65f);

        private static Material GoldGlintMaterial()
        {
            if (_goldGlintMaterial) return _goldGlintMaterial;
            Material src = GlintMaterial();
            if (!src) return null;
            _goldGlintMaterial = new Material(src) { name = "IaidoKatana_goldglint" };
            if (_goldGlintMaterial.HasProperty("_TintColor"))
                _goldGlintMaterial.SetColor("_TintColor", GoldGlintTint);
            return _goldGlintMaterial;
        }
        private static Material _goldGlintMaterial;

        // The slash: two layered swing sounds, and a lit streak along the swing.
        private const string SlashHigh = "sfx_sword_swing";
        private const string SlashEdge = "sfx_knife_swing";
        private const float MarkHold = 0.12f;
        private const float MarkFade = 0.6f;
        private const float MarkGrow = 0.04f;   // the mark grows to full length over this
        private const float MarkLength = 2.6f;
        private const float MarkWidth = 0.07f;
        private const float MarkLight = 1.2f;
        private const float MarkRange = 2f;
        private const float SteelMarkAlpha = 0.75f;   // a steel blade's mark is fainter
        private static readonly Color SteelMarkGlow = new Color(1f, 0.92f, 0.75f);
        private static readonly Color FlametalMarkGlow = new Color(0.75f, 0.88f, 1f);

        internal static void SlashSound(Vector3 point, bool flametal)
        {
            float vol = Plugin.SlashSoundVolume.Value;
            if (vol <= 0f) return;
            ImpactFrame.PlayLayer(point, SlashHigh, flametal ? 1.15f : 1.25f, vol, 0f, true);
            ImpactFrame.PlayLayer(point, SlashEdge, 0.9f, vol * 0.7f, 0f, true);
        }

        // The mark is a flat streak lying along the swing, in the trail's own colors,
        // lit briefly and fading where it was made, with a small camera shake.
        internal static void SlashMark(Vector3 point, Vector3 along, bool flametal)
        {
            if (!Plugin.SlashMarkOn.Value || !Plugin.Instance) return;
            Material mat = MarkMaterial();
            if (!mat || along == Vector3.zero) return;
            GameObject mark = new GameObject("IaidoKatana_slashmark",
                typeof(MeshFilter), typeof(MeshRenderer));
            mark.transform.position = point;
            Mesh mesh = new Mesh { name = "IaidoKatana_slashmark" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            mark.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = mark.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            Light l = mark.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = flametal ? FlametalMarkGlow : SteelMarkGlow;
            l.range = MarkRange;
            l.intensity = 0f;
            Color tint = flametal ? FlametalTrail[0] : SteelTrail[0];
            Plugin.Instance.StartCoroutine(PlayMark(mark, mesh, l, along.normalized, tint,
                MarkLight, flametal ? 1f : SteelMarkAlpha));
            GameCamera cam = GameCamera.instance;
            if (cam && Plugin.SlashShake.Value > 0f)
                cam.AddShake(cam.transform.position, 20f, Plugin.SlashShake.Value, false);
        }

        private static IEnumerator PlayMark(GameObject mark, Mesh mesh, Light light,
            Vector3 along, Color tint, float peakLight, float alpha)
        {
            float start = Time.time;
            Color[] colors = new Color[4];
            while (mark)
            {
                float t = Time.time - start;
                if (t >= MarkHold + MarkFade) break;
                Camera cam = Camera.main;
                if (cam)
                {
                    // Faces the camera, its long axis along the swing.
                    Vector3 up = cam.transform.position - mark.transform.position;
                    Vector3 across = up - along * Vector3.Dot(up, along);
                    if (across.sqrMagnitude > 1e-6f)
                        mark.transform.rotation = Quaternion.LookRotation(-across, along);
                }
                float grow = Mathf.Clamp01(t / MarkGrow);
                float fade = t < MarkHold ? 1f : 1f - (t - MarkHold) / MarkFade;
                fade *= fade;
                // The mark widens a little as it fades.
                mark.transform.localScale = new Vector3(
                    MarkWidth * (1f + 0.5f * (1f - fade)),
                    MarkLength * (0.4f + 0.6f * grow), 1f);
                Color c = Color.Lerp(Color.white, tint, Mathf.Clamp01(t / MarkHold));
                c.a = fade * alpha;
                for (int i = 0; i < 4; i++) colors[i] = c;
                mesh.colors = colors;
                if (light) light.intensity = peakLight * fade * (t < MarkHold ? 1f : 0.5f);
                yield return null;
            }
            if (mark) Object.Destroy(mark);
            Object.Destroy(mesh);
        }

        private static Material MarkMaterial()
        {
            if (_markMaterial) return _markMaterial;
            Material src = TrailMaterialOf("THSwordKrom");
            if (!src) { Plugin.Log.LogWarning("slash mark: the trail material was not found, no mark"); return null; }
            _markMaterial = new Material(src) { name = "IaidoKatana_slashmark" };
            _markMaterial.mainTexture = LineTexture();
            if (_markMaterial.HasProperty("_TintColor"))
                _markMaterial.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
            return _markMaterial;
        }
        private static Material _markMaterial;

        // A soft line, bright down its middle, falling off across it and toward both ends.
        private static Texture2D LineTexture()
        {
            Texture2D tex = new Texture2D(16, 128, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "IaidoKatana_line" };
            Color32[] px = new Color32[16 * 128];
            for (int z = 0; z < 128; z++)
            for (int x = 0; x < 16; x++)
            {
                float across = ((x + 0.5f) / 16f) * 2f - 1f;
                float end = ((z + 0.5f) / 128f) * 2f - 1f;
                float taper = Mathf.Clamp01(1f - Mathf.Abs(end));
                float core = Mathf.Abs(across) / Mathf.Max(0.05f, taper);
                float a = Mathf.Exp(-core * core * 6f);
                byte b = (byte)(255f * Mathf.Clamp01(a * Mathf.Sqrt(taper)));
                px[z * 16 + x] = new Color32(b, b, b, b);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        private static Material GlintMaterial()
        {
            if (_glintMaterial) return _glintMaterial;
            Material src = TrailMaterialOf("THSwordKrom");
            if (!src) { Plugin.Log.LogWarning("parry glint: the trail material was not found, no glint"); return null; }
            _glintMaterial = new Material(src) { name = "IaidoKatana_glint" };
            _glintMaterial.mainTexture = StarTexture();
            if (_glintMaterial.HasProperty("_TintColor"))
                _glintMaterial.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
            return _glintMaterial;
        }
        private static Material _glintMaterial;

        // A four-point star: a soft core, a thin cross, and a fade toward the edge.
        private static Texture2D StarTexture()
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "IaidoKatana_star"
            };
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = ((x + 0.5f) / size) * 2f - 1f;
                float v = ((y + 0.5f) / size) * 2f - 1f;
                float r2 = u * u + v * v;
                float core = Mathf.Exp(-r2 * 30f);
                float cross = Mathf.Exp(-Mathf.Abs(u) * 40f) * Mathf.Exp(-Mathf.Abs(v) * 2.5f)
                            + Mathf.Exp(-Mathf.Abs(v) * 40f) * Mathf.Exp(-Mathf.Abs(u) * 2.5f);
                float fade = Mathf.Clamp01((1f - Mathf.Sqrt(r2)) * 4f);
                float a = (core + cross * 0.9f) * fade;
                byte b = (byte)(255f * Mathf.Clamp01(a));
                px[y * size + x] = new Color32(b, b, b, b);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        // The afterimage: a thin crescent around the body, thickest in its middle,
        // drawn in the blade's colors, sweeping in, holding and fading.
        private const float ArcSweep = 0.06f;    // time for the sweep to reach its end
        private const float ArcHold = 0.25f;
        private const float ArcFade = 0.9f;
        private const float ArcHeight = 1.05f;
        private const float ArcThick = 0.38f;    // widest thickness, as a share of the range
        private const int ArcSegments = 48;
        private const float HeavyArcRange = 2.4f;
        private const float HeavyArcAngle = 120f;
        private const float HeavyArcHeight = 1.4f;
        private const float ArcLight = 6f;
        private const float ArcLightReach = 2.5f;
        private const float HeavyArcLight = 1.5f;
        private const float HeavyArcLightRange = 3f;

        private static Material ArcMaterial()
        {
            if (_arcMaterial) return _arcMaterial;
            Material src = TrailMaterialOf("THSwordKrom");
            if (!src) { Plugin.Log.LogWarning("parry afterimage: the trail material was not found, no afterimage"); return null; }
            _arcMaterial = new Material(src) { name = "IaidoKatana_afterimage" };
            _arcMaterial.mainTexture = Texture2D.whiteTexture;   // the colors carry it all
            if (_arcMaterial.HasProperty("_TintColor"))
                _arcMaterial.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
            return _arcMaterial;
        }

        // Flat in front of the body, or stood on its side for the upright (heavy) swing.
        internal static void SlashArc(Transform body, bool flametal, bool parry = true, bool upright = false)
        {
            if ((parry || upright) && !Plugin.AfterimageOn.Value || !Plugin.Instance || !body) return;
            Material mat = ArcMaterial();
            if (!mat) return;
            Vector3 forward = body.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) return;
            GameObject arc = new GameObject("IaidoKatana_afterimage", typeof(MeshFilter), typeof(MeshRenderer));
            arc.transform.position = body.position + Vector3.up * (upright ? HeavyArcHeight : ArcHeight);
            arc.transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up)
                * (upright ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.identity);
            Mesh mesh = new Mesh { name = "IaidoKatana_afterimage" };
            arc.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = arc.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            Light l = arc.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = flametal ? new Color(0.65f, 0.82f, 1f) : new Color(1f, 0.82f, 0.45f);
            float range = upright ? HeavyArcRange : Plugin.CounterAreaRange.Value;
            l.range = upright ? HeavyArcLightRange : range * ArcLightReach;
            l.intensity = 0f;
            Plugin.Instance.StartCoroutine(PlayArc(arc, mesh, l, range,
                upright ? HeavyArcAngle : Plugin.CounterAreaAngle.Value, flametal,
                upright ? HeavyArcLight : ArcLight));
        }

        private static IEnumerator PlayArc(GameObject arc, Mesh mesh, Light light, float range,
            float angle, bool flametal, float peakLight)
        {
            const int n = ArcSegments + 1;
            Vector3[] vertices = new Vector3[n * 2];
            Color[] colours = new Color[n * 2];
            int[] triangles = new int[ArcSegments * 12];
            for (int s = 0, tri = 0; s < ArcSegments; s++)
            {
                int v0 = s * 2;
                int v1 = v0 + 2;
                // both faces of each segment
                triangles[tri++] = v0;
                triangles[tri++] = v1;
                triangles[tri++] = v0 + 1;
                triangles[tri++] = v0 + 1;
                triangles[tri++] = v1;
                triangles[tri++] = v1 + 1;
                triangles[tri++] = v0;
                triangles[tri++] = v0 + 1;
                triangles[tri++] = v1;
                triangles[tri++] = v0 + 1;
                triangles[tri++] = v1 + 1;
                triangles[tri++] = v1;
            }
            Color colour = flametal ? FlametalTrail[0] : SteelTrail[0];
            Color deep = flametal ? FlametalTrail[1] : SteelTrail[1];
            float start = Time.time;
            bool first = true;
            while (arc)
            {
                float t = Time.time - start;
                if (t >= 1.21f) break;   // sweep + hold + fade
                float fade = t < 0.31f ? 1f : 1f - (t - ArcSweep - ArcHold) / ArcFade;
                fade *= fade;
                float sweep = Mathf.Clamp01(t / ArcSweep);
                float settle = Mathf.Clamp01(t / 0.31f);
                float grow = 1f + 0.06f * Mathf.Clamp01(t / 1.21f);
                for (int k = 0; k < n; k++)
                {
                    float u = k / (float)ArcSegments;
                    float a = (u - 0.5f) * angle * Mathf.Deg2Rad;
                    float bulge = Mathf.Sin(Mathf.PI * u);
                    float outer = range * grow;
                    if (flametal) outer += Random.Range(-0.05f, 0.05f) * range * bulge;
                    float inner = outer - range * ArcThick * bulge;
                    Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    vertices[k * 2] = dir * outer;
                    vertices[k * 2 + 1] = dir * inner;
                    float reveal = Mathf.Clamp01((sweep * 1.15f - u) / 0.15f);
                    float flicker = flametal ? Random.Range(0.75f, 1f) : 1f;
                    Color edge = Color.Lerp(Color.white, colour, settle);
                    Color back = Color.Lerp(colour, deep, settle);
                    edge.a = fade * reveal * Mathf.Sqrt(bulge) * flicker;
                    back.a = 0f;
                    colours[k * 2] = edge;
                    colours[k * 2 + 1] = back;
                }
                mesh.vertices = vertices;
                mesh.colors = colours;
                if (first)
                {
                    mesh.triangles = triangles;
                    first = false;
                }
                mesh.RecalculateBounds();
                light.intensity = peakLight * fade * (flametal ? Random.Range(0.7f, 1f) : 1f);
                yield return null;
            }
            if (arc) Object.Destroy(arc);
            Object.Destroy(mesh);
        }

        // The thunder path: a flickering blue ribbon along a dash, from where it began
        // to a little past where it ended, turned toward the camera.
        private const float PathHeight = 0.8f;
        private const float PathWidth = 2f;
        private const float PathPast = 1f;
        private const float PathFaint = 0.3f;
        private const float PathHold = 0.6f;
        private const float PathFade = 1.6f;
        private const float PathLight = 7f;
        private const int PathSegments = 40;
        private static readonly Color PathTint = new Color(0.6f, 0.62f, 0.66f, 0.85f);

        internal static void SlashPath(Vector3 from, Vector3 to)
        {
            if (!Plugin.Instance) return;
            Material mat = PathMaterial();
            Vector3 along = to - from;
            along.y = 0f;
            if (!mat || along.sqrMagnitude < 0.25f) return;
            float length = along.magnitude + PathPast;
            GameObject path = new GameObject("IaidoKatana_thunderpath", typeof(MeshFilter), typeof(MeshRenderer));
            path.transform.position = from + Vector3.up * PathHeight;
            path.transform.rotation = Quaternion.LookRotation(along.normalized, Vector3.up);
            Mesh mesh = new Mesh { name = "IaidoKatana_thunderpath" };
            path.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = path.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            Light l = new GameObject("IaidoKatana_thunderpath_light").AddComponent<Light>();
            l.transform.SetParent(path.transform, false);
            l.transform.localPosition = new Vector3(0f, 0f, length - PathPast);
            l.type = LightType.Point;
            l.color = new Color(0.65f, 0.82f, 1f);
            l.range = Mathf.Max(6f, length * 0.6f);
            l.intensity = 0f;
            Plugin.Instance.StartCoroutine(PlayPath(path, mesh, l, length, along.normalized));
        }

        private static IEnumerator PlayPath(GameObject path, Mesh mesh, Light light, float length, Vector3 along)
        {
            const int n = PathSegments + 1;
            Vector3[] vertices = new Vector3[n * 3];
            Color[] colours = new Color[n * 3];
            int[] triangles = new int[PathSegments * 24];
            for (int s = 0, tri = 0; s < PathSegments; s++)
            {
                int row = s * 3;
                int next = row + 3;
                for (int side = 0; side < 2; side++)
                {
                    int i = row + side;
                    int j = row + side + 1;
                    int k = next + side;
                    int m = next + side + 1;
                    // both faces of each half
                    triangles[tri++] = i;
                    triangles[tri++] = k;
                    triangles[tri++] = j;
                    triangles[tri++] = j;
                    triangles[tri++] = k;
                    triangles[tri++] = m;
                    triangles[tri++] = i;
                    triangles[tri++] = j;
                    triangles[tri++] = k;
                    triangles[tri++] = j;
                    triangles[tri++] = m;
                    triangles[tri++] = k;
                }
            }
            Color colour = FlametalTrail[0];
            Color deep = FlametalTrail[1];
            float start = Time.time;
            bool first = true;
            while (path)
            {
                float t = Time.time - start;
                if (t >= 2.26f) break;   // sweep + hold + fade
                float fade = t < 0.66f ? 1f : 1f - (t - 0.06f - PathHold) / PathFade;
                fade *= fade;
                float sweep = Mathf.Clamp01(t / 0.06f);
                float settle = Mathf.Clamp01(t / 0.66f);
                Camera cam = Camera.main;
                if (cam)
                {
                    Vector3 toCam = cam.transform.position - (path.transform.position + along * length * 0.5f);
                    Vector3 up = toCam - along * Vector3.Dot(toCam, along);
                    if (up.sqrMagnitude > 1e-6f)
                        path.transform.rotation = Quaternion.LookRotation(along, up.normalized);
                }
                float body = Mathf.Clamp01((length - PathPast) / length);
                for (int w = 0; w < n; w++)
                {
                    float x = w / (float)PathSegments;
                    float y = body > 0f ? Mathf.Clamp01(x / body) : 1f;
                    float width = x <= body
                        ? Mathf.Pow(y, 0.8f)
                        : Mathf.Sin(Mathf.PI * 0.5f * (1f - x) / Mathf.Max(0.001f, 1f - body));
                    float faint = 0.3f + 0.7f * y;
                    float half = PathWidth * 0.5f * width * (1f + Random.Range(-0.15f, 0.15f));
                    float z = x * length;
                    float jitter = Random.Range(-0.03f, 0.03f) * width;
                    vertices[w * 3] = new Vector3(-half, jitter, z);
                    vertices[w * 3 + 1] = new Vector3(0f, jitter, z);
                    vertices[w * 3 + 2] = new Vector3(half, jitter, z);
                    float reveal = Mathf.Clamp01((sweep * 1.15f - x) / 0.15f);
                    Color core = Color.Lerp(Color.white, colour, settle);
                    core.a = fade * reveal * faint * Mathf.Sqrt(width) * Random.Range(0.75f, 1f);
                    Color edge = Color.Lerp(colour, deep, settle);
                    edge.a = 0f;
                    colours[w * 3] = edge;
                    colours[w * 3 + 1] = core;
                    colours[w * 3 + 2] = edge;
                }
                mesh.vertices = vertices;
                mesh.colors = colours;
                if (first)
                {
                    mesh.triangles = triangles;
                    first = false;
                }
                mesh.RecalculateBounds();
                light.intensity = PathLight * fade * Random.Range(0.7f, 1f);
                yield return null;
            }
            if (path) Object.Destroy(path);
            Object.Destroy(mesh);
        }

        private static Material PathMaterial()
        {
            if (_pathMaterial) return _pathMaterial;
            Material src = ArcMaterial();
            if (!src) return null;
            _pathMaterial = new Material(src) { name = "IaidoKatana_thunderpath" };
            if (_pathMaterial.HasProperty("_TintColor"))
                _pathMaterial.SetColor("_TintColor", PathTint);
            return _pathMaterial;
        }

        private static Material _arcMaterial;
        private static Material _pathMaterial;
        private static Mesh _quad;
        private static Mesh Quad()
        {
            if (_quad) return _quad;
            _quad = new Mesh { name = "IaidoKatana_quad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.RecalculateBounds();
            return _quad;
        }

        // The charge's glowing ball: a bright core with a softer halo.
        private static Material _ballMaterial;
        private static Texture2D BallTexture()
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "IaidoKatana_ball" };
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = ((x + 0.5f) / size) * 2f - 1f, v = ((y + 0.5f) / size) * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float a = Mathf.Exp(-r * r * 14f) + GoldGlintSeconds * Mathf.Exp(-r * r * 3f);
                byte b = (byte)(255f * Mathf.Clamp01(a * Mathf.Clamp01((1f - r) * 5f)));
                px[y * size + x] = new Color32(b, b, b, b);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        // A copy of the slayer sword's lightning particles, mounted under parent at
        // the given local position, stopped, with short small arcs.
        private static ParticleSystem LightningCopy(Transform parent, string name,
            Vector3 local, string what)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab("THSwordSlayerLightning");
            Transform src = prefab ? prefab.transform.Find("attach/default/VFX/Lightning") : null;
            if (!src || !src.GetComponent<ParticleSystem>())
            {
                Plugin.Log.LogWarning(what + ": the slayer lightning particles were not found, none");
                return null;
            }
            GameObject g = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            g.name = name;
            g.layer = parent.gameObject.layer;
            g.transform.localPosition = local;
            g.transform.localRotation = Quaternion.identity;
            g.transform.localScale = Vector3.one;
            ParticleSystem ps = g.GetComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);   // silent until switched on
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);   // short-lived arcs
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.prewarm = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            return ps;
        }

        // The charge's arcs: a small sphere of lightning that stays behind in the world
        // as the blade moves, with no emission until raised.
        internal static ParticleSystem ChargeArcs(Transform parent)
        {
            ParticleSystem ps = LightningCopy(parent, "IaidoKatana_chargearcs", Vector3.zero, "thunderclap charge");
            if (!ps) return null;
            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;   // left behind as the blade moves
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 0f;
            ps.Play();
            return ps;
        }

        // One blue ball: a quad with a glowing core under parent, at zero scale until
        // the caller grows it.
        internal static Transform ChargeGlow(Transform parent)
        {
            if (!_ballMaterial)
            {
                Material src = TrailMaterialOf("THSwordKrom");
                if (!src) { Plugin.Log.LogWarning("thunderclap charge: the trail material was not found, no glow"); return null; }
                _ballMaterial = new Material(src) { name = "IaidoKatana_chargeball" };
                _ballMaterial.mainTexture = BallTexture();
                if (_ballMaterial.HasProperty("_TintColor"))
                    _ballMaterial.SetColor("_TintColor", new Color(0.5f, 0.75f, 1f, 1f));
            }
            GameObject g = new GameObject("IaidoKatana_chargeball", typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(parent, false);
            g.GetComponent<MeshFilter>().sharedMesh = Quad();
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _ballMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            g.transform.localScale = Vector3.zero;   // the caller grows it
            return g.transform;
        }

        // Sparks: a tiny sphere of lightning at a local point, with no emission until
        // SparkRate raises it.
        internal static ParticleSystem Sparks(Transform parent, Vector3 local)
        {
            ParticleSystem ps = LightningCopy(parent, "IaidoKatana_sparks", local, "flametal sparks");
            if (!ps) return null;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = MarkGrow;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 0f;   // raised by SparkRate
            ps.Play();
            return ps;
        }

        // Flametal blade lightning: the slayer sword's glow material on the given mesh,
        // and copies of its lightning effects, turned a little about a pivot, under the node.
        internal static void BladeLightning(Transform node, Mesh glowMesh)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab("THSwordSlayerLightning");
            Transform src = prefab ? prefab.transform.Find("attach/default/VFX") : null;
            if (!src)
            {
                Plugin.Log.LogWarning("flametal blade lightning: the slayer's lightning was not found, none");
                return;
            }
            int layer = node.gameObject.layer;
            GameObject holder = new GameObject(LightningName) { layer = layer };
            holder.transform.SetParent(node, false);
            Material glowMaterial = src.GetComponent<MeshRenderer>()
                ? src.GetComponent<MeshRenderer>().sharedMaterial : null;
            if (glowMesh && glowMaterial)
            {
                GameObject glow = new GameObject("glow", typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
                glow.transform.SetParent(holder.transform, false);
                glow.GetComponent<MeshFilter>().sharedMesh = glowMesh;
                MeshRenderer mr = glow.GetComponent<MeshRenderer>();
                mr.sharedMaterial = glowMaterial;
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            else Plugin.Log.LogWarning("flametal blade lightning: no glow shell");
            GameObject arcs = new GameObject("arcs") { layer = layer };
            arcs.transform.SetParent(holder.transform, false);
            Transform p = src.parent;
            Vector3 position = p.localPosition + p.localRotation * src.localPosition;
            Quaternion pose = p.localRotation * src.localRotation;
            Quaternion turn = Quaternion.Euler(0f, CurveTurn, 0f);
            Quaternion ground = Quaternion.Inverse(KatanaModel.NodeRotation);
            arcs.transform.localPosition = ground * (CurvePivot + turn * (position - CurvePivot) - KatanaModel.NodePosition);
            arcs.transform.localRotation = ground * turn * pose;
            foreach (Transform t in src)
            {
                GameObject piece = UnityEngine.Object.Instantiate(t.gameObject, arcs.transform, false);
                piece.name = t.name;
                foreach (Transform q in piece.GetComponentsInChildren<Transform>(true))
                    q.gameObject.layer = layer;
                foreach (ParticleSystem ps in piece.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    m.prewarm = m.loop;
                    if (t.name == "Clouds")
                        m.startColor = Faded(m.startColor, CloudAlpha);   // the clouds kept faint
                }
            }
        }

        private static readonly Vector3 CurvePivot = new Vector3(0f, 0f, 0.14f);
        private const float CurveTurn = -7.6f;
        private const float CloudAlpha = 0.2f;

        // The same particle colour with every alpha scaled by keep.
        private static ParticleSystem.MinMaxGradient Faded(ParticleSystem.MinMaxGradient g, float keep)
        {
            Color Scale(Color c) => new Color(c.r, c.g, c.b, c.a * keep);
            Gradient ScaleG(Gradient src)
            {
                if (src == null) return null;
                GradientAlphaKey[] keys = src.alphaKeys;
                for (int i = 0; i < keys.Length; i++) keys[i].alpha *= keep;
                Gradient gradient = new Gradient { mode = src.mode };
                gradient.SetKeys(src.colorKeys, keys);
                return gradient;
            }
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Scale(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Scale(g.colorMin), Scale(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(ScaleG(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(ScaleG(g.gradientMin), ScaleG(g.gradientMax));
                default:
                    return new ParticleSystem.MinMaxGradient(ScaleG(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
            }
        }

        // A copy of the object named LightningName inside the given prefab, under parent
        // and on its layer; null when the prefab has none.
        internal static GameObject CopyLightning(string prefab, Transform parent)
        {
            GameObject src = PrefabManager.Instance.GetPrefab(prefab);
            Transform found = null;
            if (src)
                foreach (Transform t in src.GetComponentsInChildren<Transform>(true))
                    if (t.name == LightningName) found = t;
            if (!found) return null;
            GameObject l = UnityEngine.Object.Instantiate(found.gameObject, parent, false);
            l.name = LightningName;
            foreach (Transform t in l.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = parent.gameObject.layer;
            return l;
        }

        internal static void Lightning(GameObject root, bool on)
        {
            if (root && root.activeSelf != on) root.SetActive(on);
        }

        // Emission follows strength, none at zero; a stopped system is started again.
        internal static void SparkRate(ParticleSystem ps, float strength)
        {
            if (!ps) return;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = strength <= 0f ? 0f : 30f * strength;
            if (strength > 0f && !ps.isPlaying) ps.Play();
        }
    }
}
