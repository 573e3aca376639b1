/*
 * Spawns and animates short-lived crescent waves, each a GameObject that carries its own dynamic
 * mesh. Spawn keeps a static list of live waves, evicts the oldest past the cap, then Begin builds
 * a fixed index buffer whose vertex positions and colours Draw rewrites every frame. Each
 * LateUpdate ends the wave after its fade, sweeps overlap boxes from last frame's volume to this
 * frame's on the client whose group is local, then redraws and moves the sparks. Every wave of one
 * swing shares a Group, whose Hit and Chopped sets let each creature or tree be struck once per
 * swing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Iaido_Katana
{
    // The Ranbu's wave.
    //
    // The unit is a strip of air that flies out along the swing's forward
    // axis, widening as it goes. It is drawn as a hand-built quad strip
    // rather than a set of cubes, so the edges stay true. Only the owning
    // client cuts through creatures and trees with it; drawing is purely
    // local to each client.
    //
    // The group on the arc is what makes an attack count once rather than
    // several times: every wave of one swing shares it, so a creature or a
    // tree is struck once per group.
    internal sealed class Crescent : MonoBehaviour
    {
        /// <summary>
        /// Shared by reference among all waves of one swing. Owner is the attacker whose current
        /// weapon is read at hit time, DamageShare scales damage and chop, and Wakizashi selects
        /// the frost split in Daisho.CrescentHit.
        /// </summary>
        internal sealed class Group
        {
            internal Player Owner;
            internal bool Wakizashi;
            internal float DamageShare;
            /// <summary>
            /// Only a wave whose group is Local runs CutThrough, and a non-local group gets a wave
            /// at all only when the afterimage setting is on.
            /// </summary>
            internal bool Local;
            /// <summary>
            /// Filled by CutThrough before the hit is applied, so a creature met again by another
            /// collider, sample or wave is skipped.
            /// </summary>
            internal readonly HashSet<Character> Hit = new HashSet<Character>();
            internal readonly HashSet<IDestructible> Chopped = new HashSet<IDestructible>();
        }

        /// <summary>
        /// Distance the front would reach at the end of FlySeconds; DistanceAt eases from 0 toward
        /// this.
        /// </summary>
        internal const float Range = 15f;
        /// <summary>
        /// A wave lives HoldSeconds + FadeSeconds + 0.05 = 1.05 s, so its front reaches
        /// DistanceAt(1.05) ≈ 14.26 rather than the full 15.
        /// </summary>
        internal const float FlySeconds = 1.35f;
        // The wave holds its opacity this long before the fade begins.
        internal const float HoldSeconds = 0.5f;
        /// <summary>
        /// Over this time AlphaAt's fade front sweeps the strip coordinate from 0 to FlySeconds.
        /// </summary>
        internal const float FadeSeconds = 0.5f;
        /// <summary>
        /// Width of AlphaAt's fade ramp in strip units; VolumeAt also uses it as the overlap box's
        /// half depth.
        /// </summary>
        internal const float Feather = .35f;
        internal const float StartLength = 4f;
        /// <summary>
        /// GrowthOver's factor at Range; the strip's half length is 2 * scale * growth.
        /// </summary>
        internal const float Growth = 2.8f;
        internal const float FinisherScale = 1.35f;
        /// <summary>
        /// Local height of the drawn strip, the spark line and the fallback eye.
        /// </summary>
        internal const float Height = 1.1f;
        internal const float BarWidth = .16f;
        // How far behind the leading edge the wake's rays reach.
        internal const float WakeLength = 4.5f;
        internal const float MinWidth = 3f;
        // y-extent for the overlap queries; never visible.
        internal const float ReachUp = 1.4f;
        /// <summary>
        /// Adds thickness toward the strip's middle: bellows is 0.08 * (0.3 + Depth * profile).
        /// </summary>
        internal const float Depth = .7f;
        /// <summary>
        /// Draw divides the point index by 12, so 13 points map exactly onto 0..1. Each point owns
        /// 3 ribbon vertices and 2 wake vertices, which gives 65 vertices, with the wake block
        /// starting at 39.
        /// </summary>
        internal const int Points = 13;
        /// <summary>
        /// Caps the live waves in Spawn, and also caps CutThrough's sweep steps per frame.
        /// </summary>
        internal const int MaxAlive = 24;
        // Arc brightness ceiling, scaling only this wave's own opacity.
        internal const float Brightness = .6f;

        /// <summary>
        /// Two colour stops: Draw blends the body from the first to the second over one second, and
        /// edges and wake rays always take the second.
        /// </summary>
        private static readonly Color[] RedWave =
        {
            new Color(1f, .45f, .3f, 1f),
            new Color(1f, .17f, 0f, .85f)
        };
        /// <summary>
        /// Used instead of RedWave when the look index is 3.
        /// </summary>
        private static readonly Color[] FrostWave =
        {
            new Color(.45f, .9f, 1f, 1f),
            new Color(.09f, .66f, .86f, .85f)
        };

        /// <summary>
        /// World pose at spawn, kept so VolumeAt can rebuild the hit box every frame from the same
        /// start.
        /// </summary>
        private Vector3 _origin;
        private Quaternion _rotation;
        private Vector3 _forward;
        /// <summary>
        /// Unit direction of the strip's span in the wave's local x-y plane, taken from the angle.
        /// </summary>
        private Vector3 _along;
        private float _angle;
        /// <summary>
        /// Strip half length before growth is 2 * scale; the drawn strip runs from -span to +span
        /// along _along.
        /// </summary>
        private float _scale;
        private Group _group;
        private int _look;
        private ParticleSystem _sparks;
        /// <summary>
        /// Time.time at Begin; every age in LateUpdate is measured from it.
        /// </summary>
        private float _born;
        private Mesh _mesh;
        private Vector3[] _vertices;
        private Color[] _colours;
        /// <summary>
        /// Set at the end of Begin; LateUpdate does nothing before that.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Oldest first; Spawn trims it from the front and OnDestroy removes each wave however it
        /// dies.
        /// </summary>
        private static readonly List<Crescent> Alive = new List<Crescent>();

        /// <summary>
        /// Takes the x-y direction from the first to the last path point as the strip's tilt in
        /// radians. It falls back to 45° with fewer than two points, or when that x-y vector is
        /// shorter than 0.2 (squared 0.04). Example: (0,0) to (1,1) gives atan2(1,1) = π/4, and
        /// (0,0) to (-1,0) gives π.
        /// </summary>
        internal static float AngleOf(Vector3[] path)
        {
            if (path == null || path.Length < 2) return 45f * Mathf.Deg2Rad;
            Vector3 v = path[path.Length - 1] - path[0];
            return v.x * v.x + v.y * v.y < .04f ? 45f * Mathf.Deg2Rad : Mathf.Atan2(v.y, v.x);
        }

        internal static void Spawn(Vector3[] path, Vector3 origin, Quaternion root,
                                   int look, Group group, float scale)
        {
            // && binds before ||, so this returns on a missing or short path, or when afterimages
            // are off and the group is not local.
            if (path == null || path.Length < 2 || !Plugin.AfterimageOn.Value && !group.Local) return;
            Material material = KatanaFx.ArcMaterial();
            if (!material) return;
            // Destroyed Unity objects compare false, so stale entries are dropped before counting.
            Alive.RemoveAll(c => !c);
            // Evicts until one slot is free, so the list holds at most MaxAlive after the Add
            // below.
            while (Alive.Count >= MaxAlive)
            {
                Crescent oldest = Alive[0];
                Alive.RemoveAt(0);
                if (oldest) Destroy(oldest.gameObject);
            }
            GameObject g = new GameObject("IaidoKatana_wave", typeof(MeshFilter), typeof(MeshRenderer));
            var w = g.AddComponent<Crescent>();
            w.Begin(AngleOf(path), origin, root, look, group, material, scale);
            Alive.Add(w);
        }

        /// <summary>
        /// Records the pose and start time, sets up an unshadowed renderer and sparks, and sizes
        /// the reused vertex and colour buffers. It builds the ribbon-plus-wake index buffer once
        /// and fills positions with an initial Draw.
        /// </summary>
        void Begin(float angle, Vector3 origin, Quaternion rotation,
                   int look, Group group, Material material, float scale)
        {
            _origin = origin;
            _rotation = rotation;
            _forward = rotation * Vector3.forward;
            _angle = angle;
            _along = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            _scale = scale;
            _look = look;
            _group = group;
            _born = Time.time;
            transform.position = origin;
            transform.rotation = rotation;

            _mesh = new Mesh { name = "IaidoKatana_wave" };
            // Vertices are rewritten every frame, so the mesh is flagged for frequent updates.
            _mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer r = GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _sparks = KatanaFx.WaveSparks(transform, look);
            _vertices = new Vector3[Points * 5];
            _colours = new Color[_vertices.Length];

            int[] ribbon = Triangles(Points);
            int[] wake = WakeTriangles(Points);
            int[] all = new int[ribbon.Length + wake.Length];
            ribbon.CopyTo(all, 0);
            wake.CopyTo(all, ribbon.Length);
            // Vertices are assigned before triangles, because Unity rejects triangle indices
            // beyond the current vertex count.
            _mesh.vertices = _vertices;
            _mesh.colors = _colours;
            _mesh.triangles = all;
            _built = true;
            // Fills real positions and colours before the first render.
            Draw(0f);
        }

        /// <summary>
        /// Ribbon indices. Each segment between one point and the next has two quads
        /// (corner-to-spine and spine-to-corner), and each quad is emitted in both windings, which
        /// makes 12 indices per quad. For 13 points that is 12 * 2 * 12 = 288 indices.
        /// </summary>
        internal static int[] Triangles(int points)
        {
            int[] t = new int[Mathf.Max(0, points - 1) * 2 * 12];
            int at = 0;
            // Three rows wide: corner, centre spine, corner. Both
            // faces of every quad, since the camera can swing around it.
            for (int ring = 0; ring < points - 1; ring++)
                for (int winding = 0; winding < 2; winding++)
                {
                    // A point owns 3 consecutive vertices, so b is the same row on the next point;
                    // winding 1 with ring 0 gives the quad 1, 4, 2, 5.
                    int a = ring * 3 + winding;
                    int b = a + 3;
                    t[at++] = a; t[at++] = b; t[at++] = a + 1;
                    t[at++] = a + 1; t[at++] = b; t[at++] = b + 1;
                    // These two triangles repeat the two above with reversed order, giving the
                    // back face.
                    t[at++] = a; t[at++] = a + 1; t[at++] = b;
                    t[at++] = a + 1; t[at++] = b + 1; t[at++] = b;
                }
            return t;
        }

        /// <summary>
        /// Wake indices start after the 3 * points ribbon vertices. Each point owns a head and a
        /// tail vertex, and neighbouring pairs form one two-sided quad, so 13 points give 144
        /// indices.
        /// </summary>
        internal static int[] WakeTriangles(int points)
        {
            int[] t = new int[Mathf.Max(0, points - 1) * 12];
            int at = 0;
            for (int ring = 0; ring < points - 1; ring++)
            {
                int start = points * 3 + ring * 2;
                int a = start, b = start + 1, c = start + 2, d = start + 3;
                t[at++] = a; t[at++] = b; t[at++] = c;
                t[at++] = c; t[at++] = b; t[at++] = d;
                t[at++] = a; t[at++] = c; t[at++] = b;
                t[at++] = c; t[at++] = d; t[at++] = b;
            }
            return t;
        }

        /// <summary>
        /// Quadratic ease-out: fast at first, then slowing to Range. With t = age / 1.35, age 0.5
        /// gives t ≈ 0.370 and a distance of 15 * (1 - 0.63²) ≈ 9.05; negative ages give 0.
        /// </summary>
        internal static float DistanceAt(float age)
        {
            float t = Mathf.Clamp01(age / FlySeconds);
            return Range * (1f - (1f - t) * (1f - t));
        }

        // How much wider the arc is at a given distance out along the
        // slash: 1 at the strike, 2.8 at the far end (see `Growth`).
        internal static float GrowthOver(float distance)
        {
            // Halfway out, at 7.5, this gives 1 + 1.8 * 0.5 = 1.9.
            return 1f + (Growth - 1f) * Mathf.Clamp01(distance / Range);
        }

        // The same growth as a function of flight age rather than of
        // distance already covered.
        internal static float GrowthAt(float age)
        {
            return GrowthOver(DistanceAt(age));
        }

        // Opacity at a point of the strip once the fade has begun: full
        // until the fade reaches it, gone a feather's width later.
        internal static float AlphaAt(float age, float u)
        {
            if (age < 0f) return 0f;
            // The fade front runs from 0 to FlySeconds between HoldSeconds and HoldSeconds +
            // FadeSeconds, and t is how far past u it has gone in feathers, smoothstepped. The
            // body at u = 1 is gone by age 1.0 and the wake at 0.55 by about 0.83. At age 0.9 the
            // body alpha is about 0.87.
            float t = Mathf.Clamp01(((Mathf.Clamp01((age - HoldSeconds) / FadeSeconds) * FlySeconds) - u) / Feather);
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Builds the oriented box for overlap queries at a given age. The frame is yaw only (pitch
        /// dropped), the centre sits ReachUp above the origin and DistanceAt * planar ahead, and
        /// the x half-extent is the strip's horizontal reach but at least 1.5 * growth. Example:
        /// scale 1 at 45° at age 0 gives max(1.414, 1.5) = 1.5.
        /// </summary>
        internal static void VolumeAt(Vector3 origin, Quaternion rotation, float angle,
                                      float scale, float age,
                                      out Vector3 middle, out Vector3 half, out Quaternion frame)
        {
            float grown = GrowthAt(age);
            Vector3 aim = rotation * Vector3.forward;
            float planar = Mathf.Sqrt(aim.x * aim.x + aim.z * aim.z);
            float yawHalf = Mathf.Atan2(aim.x, aim.z) * .5f;
            // (0, sin θ/2, 0, cos θ/2) is a rotation by the aim's yaw θ about the y axis.
            frame = new Quaternion(0f, Mathf.Sin(yawHalf), 0f, Mathf.Cos(yawHalf));
            middle = origin + frame * new Vector3(0f, ReachUp, DistanceAt(age) * planar);
            float span = 2f * scale * grown * Mathf.Abs(Mathf.Cos(angle));
            half = new Vector3(Mathf.Max(span, 1.5f * grown), ReachUp, Feather);
        }

        void LateUpdate()
        {
            if (!_built) return;
            float age = Time.time - _born;
            // Ends the wave 0.05 s after the fade completes, at age 1.05.
            if (age >= HoldSeconds + FadeSeconds + .05f)
            {
                Destroy(gameObject);
                return;
            }

            // Cutting comes before drawing, and only on the client that owns the group.
            if (_group != null && _group.Local)
                CutThrough(age);

            Draw(age);
            Sparkle(age);
        }

        /// <summary>
        /// Until the hold ends, moves the spark emitter along the strip's current front from -span
        /// to +span. After that it stops emitting once and lets the live particles finish.
        /// </summary>
        void Sparkle(float age)
        {
            if (!_sparks) return;
            if (age >= HoldSeconds)
            {
                if (_sparks.isEmitting)
                    _sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                return;
            }
            float distance = DistanceAt(age);
            float span = 2f * _scale * GrowthOver(distance);
            Vector3 dir = transform.rotation * _along;
            KatanaFx.WaveSparksAlong(_sparks,
                transform.TransformPoint(new Vector3(0f, Height, distance)) - dir * span,
                dir, span * 2f);
        }

        /// <summary>
        /// Removes the wave from the list even when eviction destroyed it, and frees the
        /// runtime-made mesh, which Unity does not destroy along with the GameObject.
        /// </summary>
        void OnDestroy()
        {
            Alive.Remove(this);
            if (_mesh) Destroy(_mesh);
        }

        void Draw(float age)
        {
            Color[] stops = _look == KatanaLook.Frost ? FrostWave : RedWave;
            Camera cam = Camera.main;
            // The camera is taken into the wave's local space; with no main camera a point 5 units
            // behind at strip height stands in.
            Vector3 eye = cam
                ? transform.InverseTransformPoint(cam.transform.position)
                : new Vector3(0f, Height, -5f);

            float distance = DistanceAt(age);
            // Wake rays trail back to 4.5 behind the front, but never behind the origin.
            float wakeFrom = Mathf.Max(0f, distance - WakeLength);
            float span = 2f * _scale * GrowthOver(distance);
            float wakeSpan = 2f * _scale * GrowthOver(wakeFrom);
            float delta = .08f;
            // Body colour blends across the first second of age.
            Color bodyColor = Color.Lerp(stops[0], stops[1],
                Mathf.Clamp01(age / 1f));
            // The wake samples the fade at 0.55, before the body at 1, so the trailing rays vanish
            // first.
            float bodyAlpha = AlphaAt(age, 1f) * Brightness;
            float wakeAlpha = AlphaAt(age, .55f) * Brightness;
            for (int n = 0; n < Points; n++)
            {
                float along = n / 12f;
                float offset = along * 2f - 1f;
                // Sine bump across the strip: about 0.19 at both ends and 1 at the middle, where
                // along = 0.5 maps to sin(π/2).
                float profile = Mathf.Sin(Mathf.PI * Mathf.Clamp01(.06f + .88f * along));
                Vector3 path = new Vector3(0f, Height, distance) + _along * (offset * span);
                // The ribbon's thickness direction is perpendicular to both the strip and the view
                // ray, so the thin ribbon turns its face toward the camera.
                Vector3 across = Vector3.Cross(_along, eye - path);
                // When the eye lies on the strip's line the cross product vanishes, and up is used
                // instead.
                across = across.sqrMagnitude < 1e-6f ? Vector3.up : across.normalized;
                // Example: 0.08 * (0.3 + 0.7 * 0.19) ≈ 0.035 at the ends and 0.08 at the middle.
                float bellows = delta * (.3f + Depth * profile);
                Color edge = stops[1]; edge.a = 0f;
                Color centre = bodyColor; centre.a = bodyAlpha;
                _vertices[n * 3] = path - across * bellows;
                _vertices[n * 3 + 1] = path;
                _vertices[n * 3 + 2] = path + across * bellows;
                _colours[n * 3] = edge;
                _colours[n * 3 + 1] = centre;
                _colours[n * 3 + 2] = edge;

                // Even points cast brighter rays (0.55) than odd ones (0.14), tapered by the
                // profile and wake fade.
                Color ray = stops[1]; ray.a = wakeAlpha * profile * (n % 2 == 0 ? .55f : .14f);
                Color tip = stops[1]; tip.a = 0f;
                // The wake block begins after 13 * 3 ribbon vertices, matching WakeTriangles'
                // start.
                int rayVertex = 39 + n * 2;
                _vertices[rayVertex] = path;
                _vertices[rayVertex + 1] = new Vector3(0f, Height, wakeFrom) + _along * (offset * wakeSpan);
                _colours[rayVertex] = ray;
                _colours[rayVertex + 1] = tip;
            }
            _mesh.vertices = _vertices;
            _mesh.colors = _colours;
            // Bounds follow the moving vertices so culling stays correct.
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Sweeps the hit box from last frame's volume to this one's in samples at most about 0.233
        /// apart, so fast flight skips nothing. A 1.0 gap gives ceil(4.29) = 5 samples, clamped to
        /// 1..24. It stops once the owner is missing or dead.
        /// </summary>
        void CutThrough(float age)
        {
            if (age > FlySeconds) return;
            Player owner = _group.Owner;
            if (!owner || owner.IsDead()) return;

            Vector3 center; Vector3 half; Quaternion rotation;
            VolumeAt(_origin, _rotation, _angle, _scale, age, out center, out half, out rotation);
            Vector3 from; Vector3 fromHalf; Quaternion fromRotation;
            VolumeAt(_origin, _rotation, _angle, _scale,
                     Mathf.Max(0f, age - Time.deltaTime), out from, out fromHalf, out fromRotation);

            ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
            // Read once per frame; trees are cut only while the owner's current weapon passes both
            // checks.
            bool chops = Chop.On(weapon) && Katana.IsThunderblood(weapon);
            const float step = .23333333f;
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, center) / step), 1, MaxAlive);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 position = Vector3.Lerp(from, center, i / (float)steps);
                foreach (Collider hit in Physics.OverlapBox(position, half, rotation, Daisho.Creatures))
                {
                    Character who = hit ? hit.GetComponentInParent<Character>() : null;
                    // Skips the owner, the dead, anything this group already struck, non-enemies,
                    // and targets with Thunderclap.Rock geometry between the two centre points.
                    if (who && who != owner && !who.IsDead() && !_group.Hit.Contains(who) &&
                        Thunderclap.Enemy(owner, who) &&
                        !Physics.Linecast(owner.GetCenterPoint(), who.GetCenterPoint(), Thunderclap.Rock))
                    {
                        _group.Hit.Add(who);
                        Daisho.CrescentHit(_group, who, _forward);
                    }
                }

                if (!chops) continue;
                foreach (Collider hit in Physics.OverlapBox(position, half, rotation, Chop.Mask))
                {
                    IDestructible tree = Chop.Tree(hit);
                    // HashSet.Add returns false for a tree already in the group, so each tree is
                    // chopped once per swing at the collider bounds point nearest the sample.
                    if (tree != null && _group.Chopped.Add(tree))
                        Daisho.WaveChop(_group, weapon, tree, hit.ClosestPointOnBounds(position), _forward);
                }
            }
        }
    }
}
