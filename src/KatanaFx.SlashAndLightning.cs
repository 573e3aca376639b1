/*
 * Builds the katana's slash effects: a layered slash sound, a streak mark at the hit point, an
 * afterimage arc in front of the body, and lightning attached to a flametal blade. SlashMark and
 * SlashArc each create a GameObject with a mesh built in code and a point light at zero intensity.
 * Each then starts a coroutine on Plugin.Instance that reshapes the mesh, sets vertex colours and
 * drives the light every frame, and finally destroys the object and the mesh. Plugin config
 * entries decide whether the sound, mark, shake and arc appear and how strong or wide they are.
 * BladeLightning instead copies a prefab's child effects once under a given node and leaves them
 * running, using Faded to dim one of them.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Iaido_Katana
{
    internal static partial class KatanaFx
    {

        /// <summary>
        /// Plays two overlapping clips at the hit point, the second at seven tenths of the volume
        /// setting; a volume of zero or below plays nothing. Flametal only changes the first
        /// layer's third argument, from 1.25 to 1.15.
        /// </summary>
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
            // A live plugin instance is needed because the animation runs as a coroutine on it.
            if (!Plugin.SlashMarkOn.Value || !Plugin.Instance) return;
            Material mat = MarkMaterial();
            // A zero swing direction gives no axis to lay the streak along, so no mark is made.
            if (!mat || along == Vector3.zero) return;
            GameObject mark = new GameObject("IaidoKatana_slashmark",
                typeof(MeshFilter), typeof(MeshRenderer));
            mark.transform.position = point;
            Mesh mesh = new Mesh { name = "IaidoKatana_slashmark" };
            // A unit quad centred on the object in its local XY plane; PlayMark scales X to the
            // width and Y to the length, so local Y is the streak's long axis.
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
            // The light starts dark; PlayMark raises it to MarkLight and fades it with the mark.
            l.intensity = 0f;
            // The mark starts white and shifts to this first trail colour; steel marks are drawn
            // at SteelMarkAlpha opacity, flametal ones at full.
            Color tint = flametal ? FlametalTrail[0] : SteelTrail[0];
            Plugin.Instance.StartCoroutine(PlayMark(mark, mesh, l, along.normalized, tint,
                MarkLight, flametal ? 1f : SteelMarkAlpha));
            GameCamera cam = GameCamera.instance;
            if (cam && Plugin.SlashShake.Value > 0f)
                cam.AddShake(cam.transform.position, 20f, Plugin.SlashShake.Value, false);
        }

        /// <summary>
        /// Animates one mark and frees both the object and its mesh; it stops early if the mark is
        /// destroyed elsewhere.
        /// </summary>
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
                    Vector3 toCamera = cam.transform.position - mark.transform.position;
                    // Removing the part of the camera direction that lies along the swing leaves a
                    // vector at right angles to it, so LookRotation can take the swing as up and
                    // put the quad's Y axis on the swing line; when the camera sits on that line
                    // the vector is near zero and the last rotation is kept.
                    Vector3 facing = toCamera - along * Vector3.Dot(toCamera, along);
                    if (facing.sqrMagnitude > 1e-6f)
                        mark.transform.rotation = Quaternion.LookRotation(-facing, along);
                }
                // The length starts at 40% and reaches full MarkLength after MarkGrow seconds; the
                // width goes from MarkWidth to 1.5 times it as fade reaches 0.
                float grow = Mathf.Clamp01(t / MarkGrow);
                // Fade stays 1 through MarkHold, then falls linearly to 0 over MarkFade and is
                // squared, so halfway through the fade 0.5 becomes 0.25.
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
                // After the hold the light runs at half of peak times fade, so it steps down when
                // fading begins.
                if (light) light.intensity = peakLight * fade * (t < MarkHold ? 1f : 0.5f);
                yield return null;
            }
            if (mark) Object.Destroy(mark);
            // A mesh made with new Mesh is not destroyed with the GameObject, so it is freed here
            // even if the mark is already gone.
            Object.Destroy(mesh);
        }

        // Flat in front of the body, or stood on its side for the upright (heavy) swing.
        internal static void SlashArc(Transform body, bool flametal, bool parry = true, bool upright = false)
        {
            // Because && binds tighter than ||, the afterimage toggle only gates parry or upright
            // calls; a call with both false is stopped only by a missing plugin instance or body.
            if ((parry || upright) && !Plugin.AfterimageOn.Value || !Plugin.Instance || !body) return;
            Material mat = ArcMaterial();
            if (!mat) return;
            Vector3 forward = body.forward;
            forward.y = 0f;
            // A body facing straight up or down has no horizontal heading and gets no arc.
            if (forward.sqrMagnitude < 0.0001f) return;
            GameObject arc = new GameObject("IaidoKatana_afterimage", typeof(MeshFilter), typeof(MeshRenderer));
            arc.transform.position = body.position + Vector3.up * (upright ? HeavyArcHeight : ArcHeight);
            // For the upright swing the fan is also rolled -90 degrees about its forward axis,
            // standing it on its side.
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
            // The parry arc's radius comes from the counter area range setting, its light reaching
            // ArcLightReach times that; the upright arc uses fixed heavy values for radius, light
            // range, angle and peak light.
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
            // n counts outer/inner vertex pairs, one more than the segments; with 8 segments there
            // would be 18 vertices and 96 triangle indices.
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
                // Fade holds at 1 until 0.31 seconds, then falls by ArcSweep, ArcHold and ArcFade
                // and is squared; the loop ends at 1.21 seconds.
                float fade = t < 0.31f ? 1f : 1f - (t - ArcSweep - ArcHold) / ArcFade;
                fade *= fade;
                float sweep = Mathf.Clamp01(t / ArcSweep);
                float settle = Mathf.Clamp01(t / 0.31f);
                // sweep reveals the fan over ArcSweep seconds, settle shifts colours over 0.31
                // seconds, and grow widens the radius by up to 6% over the whole life.
                float grow = 1f + 0.06f * Mathf.Clamp01(t / 1.21f);
                for (int k = 0; k < n; k++)
                {
                    // u runs 0 to 1 across the fan, giving angles from -angle/2 to +angle/2 about
                    // local forward: with an angle of 90, u = 0 is -45 degrees and u = 0.5
                    // straight ahead. bulge is 0 at both tips and 1 in the middle.
                    float u = k / (float)ArcSegments;
                    float a = (u - 0.5f) * angle * Mathf.Deg2Rad;
                    float bulge = Mathf.Sin(Mathf.PI * u);
                    float outer = range * grow;
                    // The jitter is scaled by bulge so the tips stay put.
                    if (flametal) outer += Random.Range(-0.05f, 0.05f) * range * bulge;
                    // Thickness is ArcThick times range at the middle and zero at the tips, giving
                    // a crescent.
                    float inner = outer - range * ArcThick * bulge;
                    Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    vertices[k * 2] = dir * outer;
                    vertices[k * 2 + 1] = dir * inner;
                    // A soft front crosses the fan: at sweep 0.5 the value is (0.575 - u) / 0.15,
                    // so points up to u = 0.425 show fully and none past 0.575; the 1.15 factor
                    // lets every point show fully once sweep reaches 1.
                    float reveal = Mathf.Clamp01((sweep * 1.15f - u) / 0.15f);
                    float flicker = flametal ? Random.Range(0.75f, 1f) : 1f;
                    Color edge = Color.Lerp(Color.white, colour, settle);
                    Color back = Color.Lerp(colour, deep, settle);
                    // Alpha thins toward the tips by the square root of bulge; inner points have
                    // zero alpha, so each quad fades inward.
                    edge.a = fade * reveal * Mathf.Sqrt(bulge) * flicker;
                    back.a = 0f;
                    colours[k * 2] = edge;
                    colours[k * 2 + 1] = back;
                }
                mesh.vertices = vertices;
                mesh.colors = colours;
                // Triangles are set once, after vertices exist for them to index; the topology
                // never changes.
                if (first)
                {
                    mesh.triangles = triangles;
                    first = false;
                }
                // Bounds must follow the moving, growing vertices each frame.
                mesh.RecalculateBounds();
                light.intensity = peakLight * fade * (flametal ? Random.Range(0.7f, 1f) : 1f);
                yield return null;
            }
            if (arc) Object.Destroy(arc);
            Object.Destroy(mesh);
        }

        // Flametal blade lightning: the slayer sword's glow material on the given mesh,
        // and copies of its lightning effects, turned a little about a pivot, under the node.
        internal static void BladeLightning(Transform node, Mesh glowMesh)
        {
            // If the prefab or its attach/default/VFX child is missing, it logs and adds nothing.
            GameObject prefab = PrefabManager.Instance.GetPrefab("THSwordSlayerLightning");
            Transform src = prefab ? prefab.transform.Find("attach/default/VFX") : null;
            if (!src)
            {
                Plugin.Log.LogWarning("flametal blade lightning: the slayer's lightning was not found, none");
                return;
            }
            // Every created object and copied child takes the node's layer.
            int layer = node.gameObject.layer;
            GameObject holder = new GameObject(LightningName) { layer = layer };
            holder.transform.SetParent(node, false);
            // The glow shell needs both the caller's mesh and a material on the VFX node; lacking
            // either, only the arcs are added.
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
            // The VFX node's pose relative to its grandparent, built from its own and its parent's
            // local position and rotation.
            Vector3 position = p.localPosition + p.localRotation * src.localPosition;
            Quaternion pose = p.localRotation * src.localRotation;
            Quaternion turn = Quaternion.Euler(0f, CurveTurn, 0f);
            Quaternion ground = Quaternion.Inverse(KatanaModel.NodeRotation);
            // The pose is turned CurveTurn degrees about the vertical through CurvePivot, then
            // moved into the node's frame by subtracting KatanaModel.NodePosition and applying the
            // inverse NodeRotation.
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
                    // Looping systems are prewarmed so they appear already running.
                    m.prewarm = m.loop;
                    // Only the child named Clouds is dimmed: with CloudAlpha an alpha of 0.8
                    // becomes 0.16.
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
            // Scale multiplies only alpha; ScaleG builds a new gradient with the same mode and
            // colour keys and scaled alpha keys, and passes null through.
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
                    // Any other mode, such as RandomColor, is rebuilt from the gradient with
                    // scaled alpha and its mode set to RandomColor.
                    return new ParticleSystem.MinMaxGradient(ScaleG(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
            }
        }
    }
}
