/*
 * Builds short-lived effect objects at runtime from copied trail materials and textures drawn in
 * code, and copies particle children out of other weapon prefabs. Each timed effect (glint,
 * afterimage arc, thunder path, slash mark, delayed hit burst) is a fresh GameObject whose
 * coroutine runs on Plugin.Instance, rewrites scale, colour, vertices and light every frame, and
 * destroys the object and its own mesh when its time runs out. The materials, the star, line and
 * ball textures and the unit quad are made once on first use and cached in static fields for all
 * later effects. The climbing glint, charge ball and particle copies have no coroutine: the caller
 * drives them each frame through MoveGlint, SparkRate, WaveSparksAlong or Lightning and destroys
 * them itself.
 */
using System;
using System.Collections;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Iaido_Katana
{
    // The katana's effects: the parry glint, the gold climbing glint, the afterimage
    // arc of a slash, the path left by a Thunder Slash, the slash mark, the thunderclap
    // charge, the slash sounds, and the lightning, sparks and flames copied from other
    // weapon prefabs. The materials are copies of a prefab's trail material; the plugin
    // only wires them together and owns the lifetimes.
    internal static partial class KatanaFx
    {
        // The trail material field of MeleeWeaponTrail.
        private static readonly HarmonyLib.AccessTools.FieldRef<MeleeWeaponTrail, Material> TrailMaterial =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");

        // Each look's trail colours: start, middle and end.
        internal static readonly Color[] SteelTrail =
        {
            new Color(1f, 0.82f, 0.35f, 1f),
            new Color(1f, 0.6f, 0.15f, 0.6f),
            new Color(1f, 0.5f, 0.1f, 0f),
        };
        internal static readonly Color[] ThunderbloodTrail =
        {
            new Color(1f, 0.85f, 0.8f, 1f),
            new Color(1f, 0.16f, 0.08f, 0.85f),
            new Color(0.75f, 0.03f, 0.02f, 0f),
        };
        internal static readonly Color[] FrostTrail =
        {
            new Color(0.85f, 0.98f, 1f, 1f),
            new Color(0.12f, 0.66f, 1f, 0.85f),
            new Color(0.04f, 0.32f, 0.85f, 0f),
        };
        internal static readonly Color[] FlametalTrail =
        {
            new Color(0.85f, 0.95f, 1f, 1f),
            new Color(0.35f, 0.6f, 1f, 0.7f),
            new Color(0.2f, 0.35f, 1f, 0f),
        };
        /// <summary>
        /// GoldLight lights both gold stars, the short gold glint and the climbing glint;
        /// GoldGlintTint replaces the gold material's _TintColor, with an alpha of 0.65 against the
        /// 0.5 of the white glint material.
        /// </summary>
        private static readonly Color GoldLight = new Color(1f, 0.88f, 0.62f);
        private static readonly Color GoldGlintTint = new Color(1f, 0.88f, 0.62f, 0.65f);
        /// <summary>
        /// Written into _TintColor of the path material only, where the shader has that property;
        /// the path's vertex colours come from FlametalTrail regardless of look.
        /// </summary>
        private static readonly Color PathTint = new Color(0.6f, 0.62f, 0.66f, 0.85f);

        // The light colours of the slash mark per look.
        private static readonly Color SteelMarkGlow = new Color(1f, 0.92f, 0.75f);
        /// <summary>
        /// Used only as point-light colours in SlashMark; the mark's own quad takes its colour from
        /// TrailOf instead.
        /// </summary>
        private static readonly Color FrostMarkGlow = new Color(0.55f, 0.85f, 1f);
        private static readonly Color FlametalMarkGlow = new Color(0.75f, 0.88f, 1f);
        private static readonly Color ThunderbloodMarkGlow = new Color(1f, 0.55f, 0.4f);

        // The white parry glint.
        private const float GlintSeconds = 0.3f;
        /// <summary>
        /// World-space edge of the star quad at its peak; PlayGlint multiplies it by a curve that
        /// starts and ends at zero.
        /// </summary>
        private const float GlintSize = 1.4f;
        private const float GlintLightRange = 8f;
        private const float GlintLightIntensity = 8f;
        /// <summary>
        /// Built once by GlintMaterial and shared by every white glint; GoldGlintMaterial copies
        /// it, so both stars use the same star texture.
        /// </summary>
        private static Material _glintMaterial;
        /// <summary>
        /// The one unit quad under every glint, the climbing glint and the charge ball; the
        /// animations destroy only their GameObjects, never this shared mesh.
        /// </summary>
        private static Mesh _quad;

        // The gold glint: bigger and longer, with a dimmer light.
        private const float GoldGlintSize = 2.4f;
        private const float GoldGlintSeconds = 0.45f;
        private const float GoldGlintLight = 6f;
        private const float GoldGlintRange = 6f;
        /// <summary>
        /// Created once from _glintMaterial; the short gold glint and the climbing glint share it.
        /// </summary>
        private static Material _goldGlintMaterial;

        // The look's trail colours.
        internal static Color[] TrailOf(int look) =>
            look == KatanaLook.Frost ? FrostTrail :
            look == KatanaLook.Flametal ? FlametalTrail :
            look == KatanaLook.Thunderblood ? ThunderbloodTrail :
            SteelTrail;

        // The material of a prefab's MeleeWeaponTrail, or null when the prefab or its
        // trail is missing.
        internal static Material TrailMaterialOf(string prefab)
        {
            // Unity's bool conversion on the result turns a missing prefab into a null trail
            // instead of an exception.
            var template = PrefabManager.Instance.GetPrefab(prefab);
            // The true flag includes inactive children, so a trail on a disabled child is still
            // found; the first match in hierarchy order is taken.
            var trail = template ? template.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
            // The field ref reads the trail's private material directly. This is the prefab's own
            // material, so every caller wraps it in new Material before changing texture or tint;
            // the field itself may be null, which callers catch with their ! checks.
            return trail ? TrailMaterial(trail) : null;
        }

        // Plays the hit effects at a landed blow. With hiddenFor above zero, the particles
        // of the created effects are cleared at once, and after that delay a fresh copy of
        // each particle prefab bursts at the point with particles living twice as long.
        internal static void HitEffect(EffectList effects, Vector3 point, Quaternion rot, float hiddenFor)
        {
            // Plays every enabled effect in the list at once; the instances come back so their
            // particles can be cleared below.
            var created = effects.Create(point, rot);
            // With no delay, nothing created, or no plugin object to host the coroutine, the
            // effect plays normally and nothing is hidden.
            if (hiddenFor <= 0f || created == null || !Plugin.Instance)
            {
                return;
            }
            // One pass per prefab entry: sounds and other entries without particles play at once,
            // while each particle prefab is cleared now and burst again later.
            foreach (var data in effects.m_effectPrefabs)
            {
                var prefab = data.m_enabled ? data.m_prefab : null;
                // Entries with no ParticleSystem anywhere under them are left untouched.
                if (prefab == null || !prefab.GetComponentInChildren<ParticleSystem>(true))
                {
                    continue;
                }
                foreach (var instance in created)
                {
                    // Instances are matched to their prefab by name prefix, as clones are named
                    // after their prefab; an instance of another prefab whose name starts with
                    // this one's is cleared too.
                    if (instance == null || !instance.name.StartsWith(prefab.name))
                    {
                        continue;
                    }
                    foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // StopEmittingAndClear removes particles already spawned this frame; false
                        // touches only this system, which is enough because the loop already
                        // visits every child system.
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                // Each particle prefab gets its own delayed burst: with two such prefabs and
                // hiddenFor 0.2, two fresh copies burst at the point 0.2 s later.
                Plugin.Instance.StartCoroutine(SparksAfter(prefab, point, rot, hiddenFor));
            }
        }

        private static IEnumerator SparksAfter(GameObject prefab, Vector3 point, Quaternion rot, float delay)
        {
            // Realtime waiting, so the delay is not stretched or frozen when Time.timeScale is
            // lowered.
            yield return new WaitForSecondsRealtime(delay);
            // The static flag is raised only for this one instantiate and cleared in finally, so
            // an exception in Instantiate cannot leave it set for later spawns.
            ZNetView.m_forceDisableInit = true;
            GameObject burst;
            try
            {
                burst = UnityEngine.Object.Instantiate(prefab, point, rot);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            foreach (var ps in burst.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Cleared first so the copy restarts from nothing with the longer lifetime;
                // otherwise particles emitted on instantiate would keep the old one.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // Doubles each particle's lifetime: a start lifetime of 0.5 s becomes 1 s.
                main.startLifetimeMultiplier *= 2f;
                ps.Play(false);
            }
            // Destroyed after a fixed 6 s whatever the particle lifetimes are, so long-lived
            // particles are cut off at that point.
            UnityEngine.Object.Destroy(burst, 6f);
        }

        // A star at the point that swells and shrinks while its point light fades: the
        // white parry glint, or the gold one, which is bigger and lasts longer.
        internal static GameObject Glint(Vector3 point, bool gold = false, float seconds = 0f)
        {
            // Needs both the setting and the plugin object, which hosts the animation coroutine.
            if (!Plugin.GlintOn.Value || !Plugin.Instance)
            {
                return null;
            }
            // The gold material is derived from the white one, so when the trail prefab is missing
            // both are null and no glint is made.
            var material = gold ? GoldGlintMaterial() : GlintMaterial();
            if (!material)
            {
                return null;
            }
            var star = new GameObject("IaidoKatana_glint", typeof(MeshFilter), typeof(MeshRenderer));
            star.transform.position = point;
            star.GetComponent<MeshFilter>().sharedMesh = Quad();
            star.GetComponent<MeshRenderer>().sharedMaterial = material;
            var light = star.AddComponent<Light>();
            light.type = LightType.Point;
            // The white glint's light colour is written here rather than kept as a field like
            // GoldLight.
            light.color = gold ? GoldLight : new Color(1f, 0.95f, 0.85f);
            light.range = gold ? GoldGlintRange : GlintLightRange;
            // Starts dark; PlayGlint sets the intensity from the first frame on.
            light.intensity = 0f;
            // A seconds value of zero or less selects the default: 0.3 s for white and 0.45 s for
            // gold.
            var hold = seconds > 0f ? seconds : (gold ? GoldGlintSeconds : GlintSeconds);
            Plugin.Instance.StartCoroutine(PlayGlint(star, light, hold,
                gold ? GoldGlintSize : GlintSize, gold ? GoldGlintLight : GlintLightIntensity));
            // The star is returned, but PlayGlint owns its end; a caller that destroys it early
            // simply ends the coroutine's loop.
            return star;
        }

        private static IEnumerator PlayGlint(GameObject star, Light light, float seconds, float glintSize, float intensity)
        {
            // Timed in scaled game time, so the glint freezes while Time.timeScale is zero.
            var start = Time.time;
            while (star)
            {
                // t runs from 0 to 1 over the hold; for a 0.3 s white glint, t is 0.5 at 0.15 s.
                var t = (Time.time - start) / seconds;
                if (t >= 1f)
                {
                    break;
                }
                // Faces the camera, turning a little as it fades.
                var camera = Camera.main;
                if (camera)
                {
                    // Copying the camera's rotation keeps the quad parallel to the screen; the
                    // roll adds up to 45 degrees by the end.
                    star.transform.rotation = camera.transform.rotation
                        * Quaternion.Euler(0f, 0f, 45f * t);
                }
                // Grows fast and shrinks slowly over the whole glint.
                var size = Mathf.Sin(Mathf.PI * Mathf.Sqrt(t)) * glintSize;
                star.transform.localScale = new Vector3(size, size, size);
                // The light falls linearly from full at the start, so it is brightest before the
                // star reaches its full size.
                light.intensity = intensity * (1f - t);
                yield return null;
            }
            // The star may already have been destroyed by its caller or a scene change.
            if (star)
            {
                UnityEngine.Object.Destroy(star);
            }
        }

        // The climbing glint: a gold star with a point light that the caller moves with
        // MoveGlint and destroys itself.
        private const float ClimbSize = 0.55f;
        private const float ClimbLight = 2.5f;
        private const float ClimbLightRange = 3f;
        internal static Transform ClimbingGlint()
        {
            // Unlike Glint, no coroutine runs, so Plugin.Instance is not needed; the caller moves
            // the star with MoveGlint and destroys its GameObject.
            if (!Plugin.GlintOn.Value)
            {
                return null;
            }
            var material = GoldGlintMaterial();
            if (!material)
            {
                return null;
            }
            var star = new GameObject("IaidoKatana_climbingglint", typeof(MeshFilter), typeof(MeshRenderer));
            star.GetComponent<MeshFilter>().sharedMesh = Quad();
            star.GetComponent<MeshRenderer>().sharedMaterial = material;
            // The resting size, before MoveGlint applies strength and pulse; the light stays at
            // ClimbLight until the first MoveGlint call.
            star.transform.localScale = Vector3.one * ClimbSize;
            var light = star.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GoldLight;
            light.range = ClimbLightRange;
            light.intensity = ClimbLight;
            return star.transform;
        }

        // One step: the star to the point, spinning and flickering, scaled by strength.
        internal static void MoveGlint(Transform star, Vector3 point, float strength = 1f)
        {
            if (!star)
            {
                return;
            }
            // Position only, in world space; nothing here parents the star to anything.
            star.position = point;
            var camera = Camera.main;
            if (camera)
            {
                // Faces the camera and spins 90 degrees per second of game time.
                star.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, 90f * Time.time);
            }
            // The pulse ranges from 0.7 to 1.0 of the size at about 6.4 Hz (40 rad/s); with
            // strength 0.5 the star measures between 0.19 and 0.275.
            star.localScale = Vector3.one * ClimbSize * strength
                * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f));
            var light = star.GetComponent<Light>();
            if (light)
            {
                // Light follows strength linearly; at strength 0 the star shrinks to nothing and
                // goes dark but still exists.
                light.intensity = ClimbLight * strength;
            }
        }

        // The glint material tinted gold.
        private static Material GoldGlintMaterial()
        {
            // Unity's bool check also treats a destroyed material as missing, so it would be
            // rebuilt.
            if (_goldGlintMaterial)
            {
                return _goldGlintMaterial;
            }
            var shared = GlintMaterial();
            if (!shared)
            {
                return null;
            }
            // A copy of the white glint material, keeping its star texture; without a _TintColor
            // property the copy is left exactly like the white one.
            _goldGlintMaterial = new Material(shared) { name = "IaidoKatana_goldglint" };
            if (_goldGlintMaterial.HasProperty("_TintColor"))
            {
                _goldGlintMaterial.SetColor("_TintColor", GoldGlintTint);
            }
            return _goldGlintMaterial;
        }

        // The afterimage of a slash: an arc of the counter's reach and angle in front of
        // the body, white-hot during the sweep, then tinted in the look's trail colours
        // while its alpha fades. Upright, it stands across the heavy attack's path.
        private const float ArcSweep = 0.06f;   // the sweep
        private const float ArcHold = 0.25f;    // how long before the alpha drains
        private const float ArcFade = 0.9f;     // the drain
        private const float ArcHeight = 1.05f;  // roughly the blade's height over the ground
        private const float ArcThick = 0.38f;   // relative thickness at the middle of the arc
        /// <summary>
        /// 48 segments give 49 columns of vertices across the arc.
        /// </summary>
        private const int ArcSegments = 48;
        /// <summary>
        /// Built once by ArcMaterial and shared by every arc; PathMaterial copies it.
        /// </summary>
        private static Material _arcMaterial;
        /// <summary>
        /// Upright heavy arcs ignore the range and angle overrides and the counter settings and
        /// always use these three values.
        /// </summary>
        private const float HeavyArcRange = 2.4f;
        private const float HeavyArcAngle = 120f;
        private const float HeavyArcHeight = 1.4f;

        // The point light over the arc, peaking at the sweep and fading with it.
        private const float ArcLight = 6f;
        /// <summary>
        /// Example: with a 3 m reach the light reaches 7.5 m.
        /// </summary>
        private const float ArcLightReach = 2.5f;   // the light range per metre of reach
        private const float HeavyArcLight = 1.5f;
        private const float HeavyArcLightRange = 3f;

        internal static void SlashArc(Transform body, int look, bool parry = true, bool upright = false,
            float roll = 0f, float rangeOverride = 0f, float angleOverride = 0f)
        {
            // && binds tighter than ||, so the afterimage setting is checked only for parry or
            // upright arcs; a call with both false draws even when afterimages are switched off.
            if ((parry || upright) && !Plugin.AfterimageOn.Value || !Plugin.Instance || !body)
            {
                return;
            }
            var material = ArcMaterial();
            if (!material)
            {
                return;
            }
            // Only the horizontal facing matters; a body pointing straight up or down has no
            // usable direction and gets no arc.
            var forward = body.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                return;
            }
            var arc = new GameObject("IaidoKatana_afterimage", typeof(MeshFilter), typeof(MeshRenderer));
            // Upright arcs sit higher, 1.4 m above the body's position against 1.05 m.
            arc.transform.position = body.position + Vector3.up * (upright ? HeavyArcHeight : ArcHeight);
            // The arc is built in the local XZ plane. The -90 degree roll about the facing
            // direction stands it vertically for upright arcs, while roll tilts only the flat
            // ones.
            arc.transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up)
                * (upright ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.Euler(0f, 0f, roll));
            var mesh = new Mesh { name = "IaidoKatana_afterimage" };
            arc.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = arc.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var light = arc.AddComponent<Light>();
            light.type = LightType.Point;
            light.color =
                look == KatanaLook.Frost ? new Color(0.3f, 0.7f, 1f) :
                look == KatanaLook.Thunderblood ? new Color(1f, 0.32f, 0.2f) :
                look == KatanaLook.Flametal ? new Color(0.65f, 0.82f, 1f) :
                new Color(1f, 0.82f, 0.45f);
            // Reach order: upright always 2.4 m, else a positive rangeOverride, else the
            // CounterAreaRange setting.
            var reach = upright ? HeavyArcRange : rangeOverride > 0f ? rangeOverride : Plugin.CounterAreaRange.Value;
            // Example: a 2 m counter reach gives a light range of 5 m, while upright arcs use a
            // fixed 3 m.
            light.range = upright ? HeavyArcLightRange : reach * ArcLightReach;
            light.intensity = 0f;
            // Angle order matches reach: 120 degrees when upright, else a positive angleOverride,
            // else the CounterAreaAngle setting.
            var angle = upright ? HeavyArcAngle : angleOverride > 0f ? angleOverride : Plugin.CounterAreaAngle.Value;
            Plugin.Instance.StartCoroutine(PlayArc(arc, mesh, light, reach, angle, look,
                upright ? HeavyArcLight : ArcLight));
        }

        private static IEnumerator PlayArc(GameObject arc, Mesh mesh, Light light, float range, float angle, int look, float peakLight)
        {
            // Both are ArcSweep + ArcHold (0.06 + 0.25) and that plus ArcFade (0.9), written out,
            // so they must be changed along with those constants.
            const float lit = 0.31f;    // the sweep and the hold
            const float life = 1.21f;   // the sweep, the hold and the drain
            var count = ArcSegments + 1;
            // Two vertices per column: even indices are the outer edge and odd ones the inner
            // edge.
            var vertices = new Vector3[count * 2];
            var colours = new Color[count * 2];
            // Each segment takes 2 triangles on each of 2 faces, 3 indices apiece: 12 indices.
            var triangles = new int[ArcSegments * 12];
            var index = 0;
            for (var segment = 0; segment < ArcSegments; segment++)
            {
                var near = segment * 2;
                var next = near + 2;
                // Both faces, so the arc shows from either side.
                triangles[index++] = near;
                triangles[index++] = next;
                triangles[index++] = near + 1;
                triangles[index++] = near + 1;
                triangles[index++] = next;
                triangles[index++] = next + 1;
                triangles[index++] = near;
                triangles[index++] = near + 1;
                triangles[index++] = next;
                triangles[index++] = near + 1;
                triangles[index++] = next + 1;
                triangles[index++] = next;
            }
            // Look 0 draws a steady arc; every other look jitters radius, alpha and light each
            // frame.
            var flicker = look != KatanaLook.Steel;
            // Index 0 is the hot edge colour and index 1 the deep inner colour; look values not
            // matched by TrailOf get the steel colours.
            var colour = TrailOf(look)[0];
            var deep = TrailOf(look)[1];
            var start = Time.time;
            var first = true;
            while (arc)
            {
                var elapsed = Time.time - start;
                if (elapsed >= life)
                {
                    break;
                }
                // Full until 0.31 s, then linear to zero at 1.21 s and squared: at 0.76 s the
                // linear value 0.5 becomes 0.25.
                var fade = elapsed < lit ? 1f : 1f - (elapsed - ArcSweep - ArcHold) / ArcFade;
                fade *= fade;
                // sweep reaches 1 after 0.06 s, while tint takes the whole 0.31 s from white to
                // the look's colour.
                var sweep = Mathf.Clamp01(elapsed / ArcSweep);
                var tint = Mathf.Clamp01(elapsed / lit);
                // The arc swells by 6% of its radius over its whole life.
                var grow = 1f + 0.06f * Mathf.Clamp01(elapsed / life);
                for (var k = 0; k < count; k++)
                {
                    var along = k / (float)ArcSegments;
                    // The arc is centred on local forward: with a 120 degree angle the columns run
                    // from -60 to +60 degrees.
                    var radians = (along - 0.5f) * angle * Mathf.Deg2Rad;
                    // middle is 0 at both tips and 1 at the centre, driving thickness, flicker and
                    // alpha.
                    var middle = Mathf.Sin(Mathf.PI * along);
                    var outer = range * grow;
                    if (flicker)
                    {
                        // The flicker moves the outer edge by up to 5% of the range, only near the
                        // centre of the arc.
                        outer += UnityEngine.Random.Range(-0.05f, 0.05f) * range * middle;
                    }
                    // The band is 0.38 of the range thick at the centre and narrows to nothing at
                    // the tips: 0.76 m thick for a 2 m reach.
                    var inner = outer - range * ArcThick * middle;
                    // sin for x and cos for z, so along 0.5 points straight down local +Z, the
                    // body's facing.
                    var direction = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
                    vertices[k * 2] = direction * outer;
                    vertices[k * 2 + 1] = direction * inner;
                    // A column shows once sweep * 1.15 passes it, with a 0.15-wide soft front: at
                    // sweep 0.5 (0.575), the centre column is half visible, (0.575 - 0.5) / 0.15 =
                    // 0.5, and by sweep 1 (1.15) every column is full.
                    var reached = Mathf.Clamp01((sweep * 1.15f - along) / 0.15f);
                    var jitter = flicker ? UnityEngine.Random.Range(0.75f, 1f) : 1f;
                    var edge = Color.Lerp(Color.white, colour, tint);
                    // The inner edge has alpha zero, so each column fades from the lit outer rim
                    // inward.
                    var back = Color.Lerp(colour, deep, tint);
                    // sqrt(middle) keeps most of the arc bright and dims only close to the tips.
                    edge.a = fade * reached * Mathf.Sqrt(middle) * jitter;
                    back.a = 0f;
                    colours[k * 2] = edge;
                    colours[k * 2 + 1] = back;
                }
                mesh.vertices = vertices;
                mesh.colors = colours;
                // Triangles are set once, after the first vertices exist, since Unity rejects
                // indices beyond the vertex count of a still-empty mesh.
                if (first)
                {
                    mesh.triangles = triangles;
                    first = false;
                }
                // Vertices move every frame, so bounds are redone to keep culling in step with
                // them.
                mesh.RecalculateBounds();
                light.intensity = peakLight * fade * (flicker ? UnityEngine.Random.Range(0.7f, 1f) : 1f);
                yield return null;
            }
            if (arc)
            {
                UnityEngine.Object.Destroy(arc);
            }
            // A mesh made with new Mesh is not freed with its GameObject, so it is destroyed
            // separately.
            UnityEngine.Object.Destroy(mesh);
        }

        // The path of a Thunder Slash: a flat band from the start to past the end, turned
        // toward the camera, white-hot along its middle and fading from the edges, with a
        // flickering light at its end.
        private const float PathHeight = 0.8f;
        private const float PathWidth = 2f;
        private const float PathPast = 1f;      // past the end
        /// <summary>
        /// The centre alpha factor at the start of the path; it rises to 1 by the end of the body.
        /// </summary>
        private const float PathFaint = 0.3f;   // the alpha at the start of the path
        private const float PathHold = 0.6f;    // how long before it starts to fade
        private const float PathFade = 1.6f;    // the fade
        private const float PathLight = 7f;
        private const int PathSegments = 40;
        /// <summary>
        /// Built once by PathMaterial from the arc material, so it keeps the white texture.
        /// </summary>
        private static Material _pathMaterial;

        internal static void SlashPath(Vector3 from, Vector3 to)
        {
            if (!Plugin.Instance)
            {
                return;
            }
            var material = PathMaterial();
            var along = to - from;
            along.y = 0f;
            // Paths shorter than 0.5 m horizontally (0.25 squared) are skipped, as is a missing
            // material.
            if (!material || along.sqrMagnitude < 0.25f)
            {
                return;
            }
            // Example: a 6 m dash gives a 7 m band reaching 1 m past the end point.
            var length = along.magnitude + PathPast;
            var path = new GameObject("IaidoKatana_thunderpath", typeof(MeshFilter), typeof(MeshRenderer));
            // The mesh origin sits 0.8 m above the start, with local +Z along the flattened path.
            path.transform.position = from + Vector3.up * PathHeight;
            path.transform.rotation = Quaternion.LookRotation(along.normalized, Vector3.up);
            var mesh = new Mesh { name = "IaidoKatana_thunderpath" };
            path.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = path.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A child object carries the light, so it can sit at the end point rather than the
            // band's origin.
            var light = new GameObject("IaidoKatana_thunderpath_light").AddComponent<Light>();
            light.transform.SetParent(path.transform, false);
            light.transform.localPosition = new Vector3(0f, 0f, length - PathPast);
            light.type = LightType.Point;
            light.color = new Color(0.65f, 0.82f, 1f);
            // Example: a 7 m band gives a 6 m range (the minimum); a 20 m band gives 12 m.
            light.range = Mathf.Max(6f, length * 0.6f);
            light.intensity = 0f;
            Plugin.Instance.StartCoroutine(PlayPath(path, mesh, light, length, along.normalized));
        }

        private static IEnumerator PlayPath(GameObject path, Mesh mesh, Light light, float length, Vector3 along)
        {
            // 0.66 is ArcSweep + PathHold (0.06 + 0.6) and 2.26 adds PathFade (1.6); they must
            // follow those constants.
            const float lit = 0.66f;    // the sweep and the hold
            const float life = 2.26f;   // the sweep, the hold and the fade
            var count = PathSegments + 1;
            // Three vertices per row across the band: left edge, middle and right edge.
            var vertices = new Vector3[count * 3];
            var colours = new Color[count * 3];
            // 2 strips per segment, each 2 triangles on 2 faces at 3 indices: 24 indices.
            var triangles = new int[PathSegments * 24];
            var index = 0;
            for (var segment = 0; segment < PathSegments; segment++)
            {
                var near = segment * 3;
                var next = near + 3;
                // Side 0 joins the left edge to the middle, side 1 the middle to the right edge.
                foreach (var side in new[] { 0, 1 })
                {
                    var a = near + side;
                    var b = near + side + 1;
                    var c = next + side;
                    var d = next + side + 1;
                    // Both faces, so the band shows from either side.
                    triangles[index++] = a;
                    triangles[index++] = c;
                    triangles[index++] = b;
                    triangles[index++] = b;
                    triangles[index++] = c;
                    triangles[index++] = d;
                    triangles[index++] = a;
                    triangles[index++] = b;
                    triangles[index++] = c;
                    triangles[index++] = b;
                    triangles[index++] = d;
                    triangles[index++] = c;
                }
            }
            // The path always uses the flametal colours, whatever the look.
            var colour = FlametalTrail[0];
            var deep = FlametalTrail[1];
            var start = Time.time;
            var first = true;
            while (path)
            {
                var elapsed = Time.time - start;
                if (elapsed >= life)
                {
                    break;
                }
                // Full until 0.66 s, then linear to zero at 2.26 s and squared, as for the arc.
                var fade = elapsed < lit ? 1f : 1f - (elapsed - ArcSweep - PathHold) / PathFade;
                fade *= fade;
                var sweep = Mathf.Clamp01(elapsed / ArcSweep);
                var tint = Mathf.Clamp01(elapsed / lit);
                var camera = Camera.main;
                if (camera)
                {
                    // The camera is measured from the band's midpoint along its length.
                    var toCamera = camera.transform.position - (path.transform.position + along * length * 0.5f);
                    // Removing the part along the path leaves a vector square to it; making that
                    // the local up turns the band's face toward the camera while it keeps pointing
                    // along the path.
                    var up = toCamera - along * Vector3.Dot(toCamera, along);
                    // When the camera lies on the path's line no such vector exists and the last
                    // rotation is kept.
                    if (up.sqrMagnitude > 1e-06f)
                    {
                        path.transform.rotation = Quaternion.LookRotation(along, up.normalized);
                    }
                }
                // Fraction of the band before the end point: a 7 m band with 1 m past has a body
                // of 6/7, about 0.86.
                var body = Mathf.Clamp01((length - PathPast) / length);
                for (var k = 0; k < count; k++)
                {
                    var x = k / (float)PathSegments;
                    // ramp rises from 0 at the start to 1 at the end point.
                    var ramp = body > 0f ? Mathf.Clamp01(x / body) : 1f;
                    // Inside the body the width grows as ramp^0.8; past the end it falls along a
                    // quarter sine from 1 at the end point to 0 at the tip, so the two parts meet
                    // at full width.
                    var width = x <= body
                        ? Mathf.Pow(ramp, 0.8f)
                        : Mathf.Sin(Mathf.PI * 0.5f * (1f - x) / Mathf.Max(0.001f, 1f - body));
                    var faint = PathFaint + 0.7f * ramp;
                    // Half width is up to 1 m (half of PathWidth), varied by ±15% per row every
                    // frame.
                    var half = PathWidth * 0.5f * width * (1f + UnityEngine.Random.Range(-0.15f, 0.15f));
                    var z = x * length;
                    // Up to 3 cm of vertical jitter, scaled by width so the thin ends hold still.
                    var lift = UnityEngine.Random.Range(-0.03f, 0.03f) * width;
                    vertices[k * 3] = new Vector3(-half, lift, z);
                    vertices[k * 3 + 1] = new Vector3(0f, lift, z);
                    vertices[k * 3 + 2] = new Vector3(half, lift, z);
                    // Same soft sweep front as the arc: a row shows once sweep * 1.15 passes it.
                    var reached = Mathf.Clamp01((sweep * 1.15f - x) / 0.15f);
                    var hot = Color.Lerp(Color.white, colour, tint);
                    // Only the middle row is lit: alpha combines fade, sweep front, start
                    // faintness, width and a per-frame flicker.
                    hot.a = fade * reached * faint * Mathf.Sqrt(width) * UnityEngine.Random.Range(0.75f, 1f);
                    var edge = Color.Lerp(colour, deep, tint);
                    // Both edges are transparent, so the band fades outward from its hot middle.
                    edge.a = 0f;
                    colours[k * 3] = edge;
                    colours[k * 3 + 1] = hot;
                    colours[k * 3 + 2] = edge;
                }
                mesh.vertices = vertices;
                mesh.colors = colours;
                if (first)
                {
                    mesh.triangles = triangles;
                    first = false;
                }
                mesh.RecalculateBounds();
                // The light flickers between 70% and 100% of its faded peak every frame.
                light.intensity = PathLight * fade * UnityEngine.Random.Range(0.7f, 1f);
                yield return null;
            }
            if (path)
            {
                UnityEngine.Object.Destroy(path);
            }
            UnityEngine.Object.Destroy(mesh);
        }

        // The afterimage material tinted for the path.
        private static Material PathMaterial()
        {
            if (_pathMaterial)
            {
                return _pathMaterial;
            }
            // Copied from the arc material, so it keeps the white texture and differs only in its
            // tint.
            var shared = ArcMaterial();
            if (!shared)
            {
                return null;
            }
            _pathMaterial = new Material(shared) { name = "IaidoKatana_thunderpath" };
            if (_pathMaterial.HasProperty("_TintColor"))
            {
                _pathMaterial.SetColor("_TintColor", PathTint);
            }
            return _pathMaterial;
        }

        // The trail material of THSwordKrom with a plain white texture.
        internal static Material ArcMaterial()
        {
            // The cached material is returned once built; a destroyed one counts as missing.
            if (_arcMaterial)
            {
                return _arcMaterial;
            }
            var trail = TrailMaterialOf("THSwordKrom");
            if (!trail)
            {
                // Nothing is cached on failure, so every call looks the prefab up again and logs
                // this warning again.
                Plugin.Log.LogWarning("parry afterimage: the trail material was not found, no afterimage");
                return null;
            }
            _arcMaterial = new Material(trail) { name = "IaidoKatana_afterimage" };
            // The white texture leaves the vertex colours as the only source of shape and colour.
            _arcMaterial.mainTexture = Texture2D.whiteTexture;
            if (_arcMaterial.HasProperty("_TintColor"))
            {
                // The same neutral tint is set on the mark and glint materials.
                _arcMaterial.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
            }
            return _arcMaterial;
        }

        // The slash sounds: vanilla swing sounds layered, pitched and delayed.
        private const string SlashHigh = "sfx_sword_swing";
        private const string SlashEdge = "sfx_knife_swing";
        private const string RanbuDeep = "sfx_kromsword_swing";
        private const string RanbuHeavy = "sfx_battleaxe_swing_wosh";
        private const float RanbuDeepPitch = 0.8f;
        private const float RanbuHeavyPitch = 0.75f;
        private const float RanbuWakizashiPitch = 1.15f;
        private const float RanbuSoundSeconds = 0.5f;

        internal static void SlashSound(Vector3 point, int look)
        {
            var volume = Plugin.SlashSoundVolume.Value;
            // A volume of zero or less plays nothing at all.
            if (volume <= 0f)
            {
                return;
            }
            // Two layers: the sword swing at pitch 1.15 for any non-zero look and 1.25 for look 0,
            // and the knife swing at 0.9 pitch and 70% volume.
            ImpactFrame.PlayLayer(point, SlashHigh, look != KatanaLook.Steel ? 1.15f : 1.25f, volume, 0f, true, 0f);
            ImpactFrame.PlayLayer(point, SlashEdge, 0.9f, volume * 0.7f, 0f, true, 0f);
        }

        internal static void RanbuSound(Vector3 point, int look)
        {
            var volume = Plugin.SlashSoundVolume.Value;
            if (volume <= 0f)
            {
                return;
            }
            // Frost raises both deep layers by 1.15: 0.8 becomes 0.92 and 0.75 becomes about 0.86,
            // while the knife layer stays at 0.8.
            var pitch = look == KatanaLook.Frost ? RanbuWakizashiPitch : 1f;
            ImpactFrame.PlayLayer(point, RanbuDeep, RanbuDeepPitch * pitch, volume, RanbuSoundSeconds, true, 0f);
            ImpactFrame.PlayLayer(point, RanbuHeavy, RanbuHeavyPitch * pitch, volume * 0.8f, RanbuSoundSeconds, true, 0f);
            ImpactFrame.PlayLayer(point, SlashEdge, 0.8f, volume * 0.5f, 0f, true, 0f);
        }

        // The slash mark: a thin line along the cut, turned toward the camera, growing
        // fast, white at first and then the look's colour while it widens and fades,
        // with a small point light and a camera shake. The cut flash is a shorter,
        // quicker mark.
        private static Material _markMaterial;
        /// <summary>
        /// Built once by ChargeGlow and shared by every charge ball.
        /// </summary>
        private static Material _ballMaterial;
        private const float CutFlashHold = 0.03f;
        private const float CutFlashFade = 0.14f;
        /// <summary>
        /// In total the cut flash lives 0.17 s against the normal mark's 0.72 s, and is 2.2 m long
        /// against 2.6 m.
        /// </summary>
        private const float CutFlashLength = 2.2f;
        // The steel mark is dimmer than the other looks'.
        private const float SteelMarkAlpha = 0.75f;
        // The mark's own timings.
        private const float MarkHold = 0.12f;
        private const float MarkFade = 0.6f;
        private const float MarkGrow = 0.04f;
        private const float MarkLength = 2.6f;
        private const float MarkWidth = 0.07f;
        private const float MarkLight = 1.2f;
        private const float MarkRange = 2f;

        internal static void CutFlash(Vector3 point, Vector3 along, int look)
        {
            // Only the timing and length differ from a normal mark; the setting check, light,
            // colour and camera shake are the same.
            SlashMark(point, along, look, CutFlashHold, CutFlashFade, CutFlashLength);
        }

        internal static void SlashMark(Vector3 point, Vector3 along, int look,
            float hold = MarkHold, float fade = MarkFade, float length = MarkLength)
        {
            if (!Plugin.SlashMarkOn.Value || !Plugin.Instance)
            {
                return;
            }
            var material = MarkMaterial();
            // A zero direction cannot be normalized or used to turn the mark, so no mark is made.
            if (!material || along == Vector3.zero)
            {
                return;
            }
            var mark = new GameObject("IaidoKatana_slashmark", typeof(MeshFilter), typeof(MeshRenderer));
            mark.transform.position = point;
            var mesh = new Mesh { name = "IaidoKatana_slashmark" };
            // Each mark has its own quad rather than the shared one, because its vertex colours
            // change every frame.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // The same winding as the shared quad.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            mark.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = mark.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var light = mark.AddComponent<Light>();
            light.type = LightType.Point;
            light.color =
                look == KatanaLook.Frost ? FrostMarkGlow :
                look == KatanaLook.Thunderblood ? ThunderbloodMarkGlow :
                look == KatanaLook.Flametal ? FlametalMarkGlow :
                SteelMarkGlow;
            light.range = MarkRange;
            light.intensity = 0f;
            // The quad's colour target is the look's first trail colour, while the light uses the
            // separate mark glow colours.
            var colour = TrailOf(look)[0];
            Plugin.Instance.StartCoroutine(PlayMark(mark, mesh, light, along.normalized, colour, MarkLight,
                look != KatanaLook.Steel ? 1f : SteelMarkAlpha, hold, fade, length));
            var camera = GameCamera.instance;
            // Every mark, the cut flash included, shakes the camera when the SlashShake setting is
            // above zero.
            if (camera && Plugin.SlashShake.Value > 0f)
            {
                camera.AddShake(camera.transform.position, 20f, Plugin.SlashShake.Value, false);
            }
        }

        private static IEnumerator PlayMark(GameObject mark, Mesh mesh, Light light, Vector3 along, Color colour,
            float peakLight, float alpha, float hold, float fadeSeconds, float length)
        {
            // Timed in scaled game time; the mark ends after hold + fade, by default 0.12 + 0.6 =
            // 0.72 s.
            var start = Time.time;
            var colours = new Color[4];
            while (mark)
            {
                var elapsed = Time.time - start;
                if (elapsed >= hold + fadeSeconds)
                {
                    break;
                }
                var camera = Camera.main;
                if (camera)
                {
                    var toCamera = camera.transform.position - mark.transform.position;
                    // The part of the camera vector square to the cut gives the direction to face
                    // without tilting the cut.
                    var facing = toCamera - along * Vector3.Dot(toCamera, along);
                    if (facing.sqrMagnitude > 1e-06f)
                    {
                        // Local Y runs along the cut and local Z away from the camera, so the XY
                        // quad faces the viewer with its length along the cut.
                        mark.transform.rotation = Quaternion.LookRotation(-facing, along);
                    }
                }
                // The length grows from 40% to full in 0.04 s: 1.04 m to 2.6 m for a normal mark.
                var grow = Mathf.Clamp01(elapsed / MarkGrow);
                // Full during the hold, then linear to zero and squared.
                var fade = elapsed < hold ? 1f : 1f - (elapsed - hold) / fadeSeconds;
                fade *= fade;
                // The width grows by up to half as it fades: 0.07 m to 0.105 m at the end.
                mark.transform.localScale = new Vector3(MarkWidth * (1f + 0.5f * (1f - fade)),
                    length * (0.4f + 0.6f * grow), 1f);
                // White at the start, reaching the look's colour when the hold ends.
                var tint = Color.Lerp(Color.white, colour, Mathf.Clamp01(elapsed / hold));
                tint.a = fade * alpha;
                for (var i = 0; i < 4; i++)
                {
                    colours[i] = tint;
                }
                mesh.colors = colours;
                if (light)
                {
                    // The light drops to half as the hold ends and then follows the fade: 1.2
                    // during the hold, 0.6 just after it.
                    light.intensity = peakLight * fade * (elapsed < hold ? 1f : 0.5f);
                }
                yield return null;
            }
            if (mark)
            {
                UnityEngine.Object.Destroy(mark);
            }
            UnityEngine.Object.Destroy(mesh);
        }

        // The trail material of THSwordKrom with a soft line texture.
        private static Material MarkMaterial()
        {
            if (_markMaterial)
            {
                return _markMaterial;
            }
            // The same trail material as the arc and glint, copied so the mark can take its own
            // texture.
            var trail = TrailMaterialOf("THSwordKrom");
            if (!trail)
            {
                Plugin.Log.LogWarning("slash mark: the trail material was not found, no mark");
                return null;
            }
            _markMaterial = new Material(trail) { name = "IaidoKatana_slashmark" };
            // The line texture is made only here, once, together with the cached material.
            _markMaterial.mainTexture = LineTexture();
            if (_markMaterial.HasProperty("_TintColor"))
            {
                _markMaterial.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
            }
            return _markMaterial;
        }

        // A line thickest at its middle and tapering to both ends.
        private static Texture2D LineTexture()
        {
            // 16 pixels across by 128 along, clamped so the line does not wrap at its ends.
            var texture = new Texture2D(16, 128, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "IaidoKatana_line",
            };
            var pixels = new Color32[16 * 128];
            for (var y = 0; y < 128; y++)
            {
                for (var x = 0; x < 16; x++)
                {
                    // across and along both map pixel centres onto -1 to 1.
                    var across = (x + 0.5f) / 16f * 2f - 1f;
                    var along = (y + 0.5f) / 128f * 2f - 1f;
                    // taper is 1 at the centre of the length and 0 at both ends.
                    var taper = Mathf.Clamp01(1f - Mathf.Abs(along));
                    // Dividing by taper narrows the line toward its ends; the 0.05 floor keeps the
                    // division finite at the last rows.
                    var distance = Mathf.Abs(across) / Mathf.Max(0.05f, taper);
                    // A Gaussian profile across the line: a pixel at distance 0.5 gets exp(-1.5),
                    // about 0.22.
                    var glow = Mathf.Exp(-distance * distance * 6f);
                    // sqrt(taper) dims the ends as well as narrowing them.
                    var value = (byte)(255f * Mathf.Clamp01(glow * Mathf.Sqrt(taper)));
                    // The same value goes into colour and alpha, so dark pixels are also
                    // transparent.
                    pixels[y * 16 + x] = new Color32(value, value, value, value);
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy of the pixels is released after upload.
            texture.Apply(false, true);
            return texture;
        }

        // The trail material of THSwordKrom with a star texture.
        private static Material GlintMaterial()
        {
            if (_glintMaterial)
            {
                return _glintMaterial;
            }
            // The same trail prefab again; the glint material differs only in its star texture.
            var trail = TrailMaterialOf("THSwordKrom");
            if (!trail)
            {
                Plugin.Log.LogWarning("parry glint: the trail material was not found, no glint");
                return null;
            }
            _glintMaterial = new Material(trail) { name = "IaidoKatana_glint" };
            _glintMaterial.mainTexture = StarTexture();
            if (_glintMaterial.HasProperty("_TintColor"))
            {
                _glintMaterial.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
            }
            return _glintMaterial;
        }

        // A four-pointed star: a round core with two crossed rays.
        private static Texture2D StarTexture()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "IaidoKatana_star",
            };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    // u and v map pixel centres onto -1 to 1.
                    var u = (x + 0.5f) / 64f * 2f - 1f;
                    var v = (y + 0.5f) / 64f * 2f - 1f;
                    var squared = u * u + v * v;
                    // The round core is a tight Gaussian: at a radius of 0.2 it is already down to
                    // exp(-1.2), about 0.3.
                    var core = Mathf.Exp(-squared * 30f);
                    // Each ray is narrow in one axis (factor 40) and fades slowly along the other
                    // (factor 2.5), giving a vertical and a horizontal ray.
                    var rays = Mathf.Exp(-Mathf.Abs(u) * 40f) * Mathf.Exp(-Mathf.Abs(v) * 2.5f)
                        + Mathf.Exp(-Mathf.Abs(v) * 40f) * Mathf.Exp(-Mathf.Abs(u) * 2.5f);
                    // Full brightness inside a radius of 0.75, falling to zero at 1, so the
                    // texture corners and ray tips are transparent.
                    var edge = Mathf.Clamp01((1f - Mathf.Sqrt(squared)) * 4f);
                    var value = (byte)(255f * Mathf.Clamp01((core + rays * 0.9f) * edge));
                    pixels[y * 64 + x] = new Color32(value, value, value, value);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        // The shared unit quad, white vertex colours.
        private static Mesh Quad()
        {
            if (_quad)
            {
                return _quad;
            }
            // Built once and never recoloured; its white vertex colours stay fixed, unlike the
            // mark quads.
            _quad = new Mesh { name = "IaidoKatana_quad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // The same winding as the mark quad.
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.RecalculateBounds();
            return _quad;
        }

        // The thunderclap charge: a glowing ball under the parent, scaled to zero for the
        // caller to grow.
        internal static Transform ChargeGlow(Transform parent)
        {
            // Built and cached on the first success; while the trail prefab is missing, every call
            // logs and returns null.
            if (!_ballMaterial)
            {
                var trail = TrailMaterialOf("THSwordKrom");
                if (!trail)
                {
                    Plugin.Log.LogWarning("thunderclap charge: the trail material was not found, no glow");
                    return null;
                }
                _ballMaterial = new Material(trail) { name = "IaidoKatana_chargeball" };
                _ballMaterial.mainTexture = BallTexture();
                if (_ballMaterial.HasProperty("_TintColor"))
                {
                    _ballMaterial.SetColor("_TintColor", new Color(0.5f, 0.75f, 1f, 1f));
                }
            }
            var ball = new GameObject("IaidoKatana_chargeball", typeof(MeshFilter), typeof(MeshRenderer));
            // false keeps the local origin, so the ball sits at the parent's position.
            ball.transform.SetParent(parent, false);
            ball.GetComponent<MeshFilter>().sharedMesh = Quad();
            var renderer = ball.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _ballMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Zero scale hides the ball until the caller grows it; no coroutine animates it.
            ball.transform.localScale = Vector3.zero;
            return ball.transform;
        }

        // The arcs around the charge: the slayer lightning particles in world space, not
        // emitting until SparkRate turns them up.
        internal static ParticleSystem ChargeArcs(Transform parent)
        {
            // The copy comes back stopped, with local settings from LightningCopy.
            var ps = LightningCopy(parent, "IaidoKatana_chargearcs", Vector3.zero, "thunderclap charge");
            if (!ps)
            {
                return null;
            }
            var main = ps.main;
            // World space overrides LightningCopy's local setting, so arcs stay where they were
            // emitted as the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            var emission = ps.emission;
            // Playing with a zero rate keeps the system running without particles until SparkRate
            // raises the rate.
            emission.rateOverTime = 0f;
            ps.Play();
            return ps;
        }

        // A soft round glow with a bright centre.
        private static Texture2D BallTexture()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "IaidoKatana_ball",
            };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var u = (x + 0.5f) / 64f * 2f - 1f;
                    var v = (y + 0.5f) / 64f * 2f - 1f;
                    // radius is the distance from the texture centre, 1 at the edge midpoints.
                    var radius = Mathf.Sqrt(u * u + v * v);
                    // A tight bright core plus a wide halo at 45%: at radius 0.5 the core gives
                    // exp(-3.5), about 0.03, and the halo 0.45 * exp(-0.75), about 0.21.
                    var glow = Mathf.Exp(-radius * radius * 14f) + 0.45f * Mathf.Exp(-radius * radius * 3f);
                    // The edge factor is full inside radius 0.8 and reaches zero at 1, so the
                    // quad's corners stay clear.
                    var value = (byte)(255f * Mathf.Clamp01(glow * Mathf.Clamp01((1f - radius) * 5f)));
                    pixels[y * 64 + x] = new Color32(value, value, value, value);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        // Sparks at a local point of the parent, not emitting until SparkRate turns them up.
        private const float SparkLife = 2f;
        internal static ParticleSystem Sparks(Transform parent, Vector3 local)
        {
            // Unlike ChargeArcs, the sparks keep LightningCopy's local simulation space, so they
            // move with the parent.
            var ps = LightningCopy(parent, "IaidoKatana_sparks", local, "flametal sparks");
            if (!ps)
            {
                return null;
            }
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Plays with a zero rate, so nothing shows until SparkRate turns it up.
            ps.Play();
            return ps;
        }

        // The borrowed prefabs: THSwordSlayerLightning's lightning for the blade and the
        // sparks, THSwordGold_BloodLightning's lightning and red sparks, THSwordGold_FrostFire's
        // flames and blue sparks, and the settings of the sparks along a wave.
        private const string SlayerLightningPrefab = "THSwordSlayerLightning";
        /// <summary>
        /// LightningCopy appends "/Lightning" to this path to find the particle child.
        /// </summary>
        private const string SlayerLightningPath = "attach/default/VFX";
        internal const string ThunderbloodLightningPrefab = "THSwordGold_BloodLightning";
        internal const string ThunderbloodLightningPath = "attach/VFX";
        private const string FrostFirePrefab = "THSwordGold_FrostFire";
        private const string FrostFirePath = "attach/Krom/Burny vfx";
        /// <summary>
        /// The red sparks live under the blood lightning prefab, the blue ones under the frost fire
        /// prefab.
        /// </summary>
        private const string WaveSparksRed = "attach/VFX/Sparcs";
        private const string WaveSparksBlue = "attach/Krom/Burny vfx/flames";
        /// <summary>
        /// Multiplies the copied prefab's own emission rate.
        /// </summary>
        private const float WaveSparksRate = 3f;
        private const float WaveSparksThick = 0.12f;

        // The frost sparks' size factor along a wave.
        private const float WaveFlameSize = 0.6f;
        /// <summary>
        /// Given to every lightning copy made here and also searched for by CopyLightning, so the
        /// name must stay the same in both places.
        /// </summary>
        internal const string LightningName = "IaidoKatana_lightning";

        // The slayer lightning along the blade, with an optional glow shell in the
        // lightning's own material.
        internal static void BladeLightning(Transform node, Mesh glowMesh, BladeShape blade)
        {
            var prefab = PrefabManager.Instance.GetPrefab(SlayerLightningPrefab);
            var source = prefab ? prefab.transform.Find(SlayerLightningPath) : null;
            // Both the prefab child and the blade shape are needed; without either, no lightning
            // is added.
            if (!source || blade == null)
            {
                Plugin.Log.LogWarning("blade lightning: THSwordSlayerLightning or the blade's shape was not found, none");
                return;
            }
            var lightning = BladeFx.Lightning(node, blade, source, LightningName,
                BladeFx.StormHot, BladeFx.StormDeep, BladeFx.StormSize, BladeFx.StormBright);
            // The shell reuses the renderer material of the VFX node itself.
            var sourceRenderer = source.GetComponent<MeshRenderer>();
            var material = sourceRenderer ? sourceRenderer.sharedMaterial : null;
            if (glowMesh && material)
            {
                // The shell takes the lightning's layer and is parented under it, so it shows and
                // hides with the lightning object.
                var glow = new GameObject("glow", typeof(MeshFilter), typeof(MeshRenderer)) { layer = lightning.layer };
                glow.transform.SetParent(lightning.transform, false);
                glow.GetComponent<MeshFilter>().sharedMesh = glowMesh;
                var renderer = glow.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                // Returning here skips the warning below.
                return;
            }
            // The warning comes only when a shell mesh was given but the lightning material was
            // missing.
            if (glowMesh)
            {
                Plugin.Log.LogWarning("flametal blade lightning: no glow shell");
            }
        }

        // The blood lightning along the blade.
        internal static void ThunderbloodLightning(Transform node, BladeShape blade)
        {
            var prefab = PrefabManager.Instance.GetPrefab(ThunderbloodLightningPrefab);
            var source = prefab ? prefab.transform.Find(ThunderbloodLightningPath) : null;
            if (!source || blade == null)
            {
                Plugin.Log.LogWarning("thunderblood lightning: THSwordGold_BloodLightning or the blade's shape was not found, none");
                return;
            }
            // Unlike BladeLightning, no glow shell is added.
            BladeFx.Lightning(node, blade, source, LightningName, BladeFx.ArcHot, BladeFx.ArcDeep, 1f, 1f);
        }

        // Sparks along a wave: blue for frost, red otherwise, from a box stretched along
        // the wave by WaveSparksAlong.
        internal static ParticleSystem WaveSparks(Transform wave, int look)
        {
            // Frost takes the frost fire prefab's blue flames; every other look takes the blood
            // lightning prefab's red sparks.
            var prefab = PrefabManager.Instance.GetPrefab(look == KatanaLook.Frost ? FrostFirePrefab : ThunderbloodLightningPrefab);
            var source = prefab ? prefab.transform.Find(look == KatanaLook.Frost ? WaveSparksBlue : WaveSparksRed) : null;
            // The particle system must sit on the found object itself, not on a child.
            if (!(source ? source.GetComponent<ParticleSystem>() : null))
            {
                return null;
            }
            // false keeps the source's local transform under the wave.
            var copy = UnityEngine.Object.Instantiate(source.gameObject, wave, false);
            copy.name = "IaidoKatana_wave_sparks";
            foreach (var child in copy.GetComponentsInChildren<Transform>(true))
            {
                // All children move to the wave's layer, so they render with it.
                child.gameObject.layer = wave.gameObject.layer;
            }
            var ps = copy.GetComponent<ParticleSystem>();
            var main = ps.main;
            // World simulation leaves particles behind as the wave moves; Local scaling ignores
            // the wave's scale.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            if (look == KatanaLook.Frost)
            {
                main.startSizeMultiplier *= WaveFlameSize;
            }
            var emission = ps.emission;
            // Example: a prefab emitting 10 per second emits 30.
            emission.rateOverTimeMultiplier *= WaveSparksRate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.rotation = Vector3.zero;
            // A box stretched by WaveSparksAlong, with emission directions fully random.
            shape.randomDirectionAmount = 1f;
            // Activated in case the source child was inactive in its prefab.
            copy.SetActive(true);
            ps.Play();
            return ps;
        }

        internal static void WaveSparksAlong(ParticleSystem ps, Vector3 end, Vector3 along, float length)
        {
            // The caller repeats this whenever the wave moves or grows; the system starts at the
            // end point.
            ps.transform.position = end;
            ps.transform.rotation = Quaternion.LookRotation(along, Vector3.up);
            var shape = ps.shape;
            // The box is centred half its length ahead, so it spans from the end point forward: a
            // length of 4 gives a centre at 2 and covers 0 to 4 on local Z.
            shape.position = new Vector3(0f, 0f, length * 0.5f);
            shape.scale = new Vector3(WaveSparksThick, WaveSparksThick, length);
        }

        // The frost flames along the blade.
        internal static void FrostFlames(Transform blade, BladeShape shape)
        {
            var prefab = PrefabManager.Instance.GetPrefab(FrostFirePrefab);
            var source = prefab ? prefab.transform.Find(FrostFirePath) : null;
            if (!source || shape == null)
            {
                Plugin.Log.LogWarning("wakizashi flames: THSwordGold_FrostFire or the blade's shape was not found, none");
                return;
            }
            // BladeFx places the copied flames along the blade using the shape.
            BladeFx.Flames(blade, shape, source, "IaidoKatana_frostfire");
        }

        // A copy of the lightning child of a prefab under the parent, on the parent's layer.
        internal static GameObject CopyLightning(string prefab, Transform parent)
        {
            var template = PrefabManager.Instance.GetPrefab(prefab);
            Transform source = null;
            if (template)
            {
                // Every descendant, inactive ones included, is searched; the loop does not break,
                // so the last match in hierarchy order is used.
                foreach (var child in template.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name == LightningName)
                    {
                        source = child;
                    }
                }
            }
            if (!source)
            {
                return null;
            }
            var copy = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            // Renaming drops the "(Clone)" suffix, so later searches by LightningName still find
            // the copy.
            copy.name = LightningName;
            foreach (var child in copy.GetComponentsInChildren<Transform>(true))
            {
                // Every child is moved to the parent's layer so the copy renders with it.
                child.gameObject.layer = parent.gameObject.layer;
            }
            // Null when the prefab is missing or has no child of that name.
            return copy;
        }

        internal static void Lightning(GameObject root, bool on)
        {
            // A null root is ignored, and SetActive is called only when the state actually
            // changes.
            if (root && root.activeSelf != on)
            {
                root.SetActive(on);
            }
        }

        // A stopped copy of the slayer lightning particles under the parent, made small,
        // short-lived and local.
        private static ParticleSystem LightningCopy(Transform parent, string name, Vector3 local, string what)
        {
            var prefab = PrefabManager.Instance.GetPrefab(SlayerLightningPrefab);
            // The particle child is under the same VFX node BladeLightning copies from.
            var source = prefab ? prefab.transform.Find(SlayerLightningPath + "/Lightning") : null;
            if (!source || !source.GetComponent<ParticleSystem>())
            {
                Plugin.Log.LogWarning(what + ": the slayer lightning particles were not found, none");
                return null;
            }
            // The copy goes under the parent; its transform is then reset so it sits at the
            // requested local point.
            var copy = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            copy.name = name;
            // Only the copy's own object takes the parent's layer, unlike CopyLightning and
            // WaveSparks, which relayer every child.
            copy.layer = parent.gameObject.layer;
            copy.transform.localPosition = local;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            var ps = copy.GetComponent<ParticleSystem>();
            // true stops child systems too, and their existing particles are cleared.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Short, slow and small particles: 0.15 to 0.35 s of life, 0.3 to 1 m/s, 3 to 6 cm.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
            // Local by default; ChargeArcs switches its copy back to world space.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // No prewarm, so starting the system does not fill it with particles at once.
            main.prewarm = false;
            var shape = ps.shape;
            // The shape is re-centred on the copy's origin, and the callers then set its type and
            // radius.
            shape.enabled = true;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            return ps;
        }

        // The emission rate for a strength, starting the system when it turns on.
        internal static void SparkRate(ParticleSystem ps, float strength)
        {
            // A null or destroyed system is ignored, so callers may pass the null these helpers
            // return on failure.
            if (!ps)
            {
                return;
            }
            var emission = ps.emission;
            // 30 particles per second per unit of strength: 0.5 gives 15 per second; zero or less
            // stops emission, while the system keeps playing so live particles finish.
            emission.rateOverTime = strength <= 0f ? 0f : 30f * strength;
            // A system that was stopped resumes only when strength turns positive.
            if (strength > 0f && !ps.isPlaying)
            {
                ps.Play();
            }
        }
    }
}
