/*
 * Turns sampled blade poses into a world-space ribbon mesh. Make creates one trail per parent
 * object, but only once the game sword's trail material has been found. Each frame, Sample can
 * append the blade's pose, then drops aged points and rebuilds the mesh. When _bold is off it
 * builds a two-vertex strip; when it is on, BoldRibbon builds a three-vertex one. Colours come
 * from KatanaFx.TrailOf for the given look and are blended by age in Stop. The material and the
 * failure flag are static, so one failed lookup disables trails for every later Make call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Iaido_Katana;

// An after image of the blade: a ribbon between the base and the tip of the blade that
// fades out with age. It stores world points, so a blade that changes mid cut just adds
// more points. One strip between base and tip, drawn with the trail material of the
// game's own sword.
internal sealed partial class BladeTrail
{
    // How long a slash reads, and how many points it keeps.
    private const float Life = 0.22f;
    // When one frame turns the blade further than this, points are sampled in between.
    private const float MaxTurn = 6f;
    /// <summary>
    /// The cap is applied after age pruning, and one sample can add up to 13 points, so very fast
    /// turns can reach it before points age out.
    /// </summary>
    private const int MaxPoints = 120;
    /// <summary>
    /// Scale stores only lossyScale.x and multiplies every local offset, so the ribbon follows the
    /// blade's x scale alone.
    /// </summary>
    private struct Point { internal Vector3 Pos; internal Quaternion Rot; internal float Scale; internal float Time; }

    /// <summary>
    /// These buffers are cleared and refilled on every Sample rather than reallocated.
    /// </summary>
    private readonly List<Point> _points = new List<Point>();
    private readonly List<Vector3> _vertices = new List<Vector3>();
    private readonly List<Color> _colours = new List<Color>();
    private readonly List<int> _triangles = new List<int>();

    private readonly GameObject _object;
    private readonly Mesh _mesh;
    private readonly MeshRenderer _renderer;
    // Where the ribbon starts along the blade's local up axis.
    private const float BaseAlong = 0.55f;
    // The bold ribbon: a longer life, a hold before it fades, a middle ring and a tip
    // a little past the blade's end.
    private const float BoldLife = 0.32f;
    private const float BoldHold = 0.3f;
    private const float BoldMid = 0.7f;
    private const float BoldTip = 1.06f;
    private const float BoldWhite = 0.65f;
    /// <summary>
    /// Sample and BoldRibbon read this flag to choose life, shape and colour timing.
    /// </summary>
    private bool _bold;
    // Switching off only takes effect once the current ribbon has faded.
    internal void Bold(bool on)
    {
        if (on)
        {
            _bold = true;
        }
        else if (_points.Count == 0)
        {
            // While points remain, a call with false changes nothing and is not remembered, so it
            // has to be repeated after the ribbon has emptied.
            _bold = false;
        }
    }

    private static Material _material;
    /// <summary>
    /// Latches after the first failed lookup, so Make never searches for the material again.
    /// </summary>
    private static bool _failed;

    private BladeTrail(Transform parent, int layer)
    {
        // The renderer stays disabled until Sample has at least two points to draw.
        _object = new GameObject("IaidoKatana_trail", typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
        _object.transform.SetParent(parent, false);
        _mesh = new Mesh { name = "IaidoKatana_trail" };
        // The mesh is rebuilt every frame, so it is flagged as dynamic.
        _mesh.MarkDynamic();
        _object.GetComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = _object.GetComponent<MeshRenderer>();
        _renderer.sharedMaterial = _material;
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        _renderer.enabled = false;
    }

    /// <summary>
    /// Returns null when the material is missing, so callers must handle a missing trail.
    /// </summary>
    internal static BladeTrail Make(Transform parent, int layer)
    {
        if (_failed)
        {
            return null;
        }
        if (!_material)
        {
            _material = KatanaFx.TrailMaterialOf("THSwordKrom");
        }
        if (!_material)
        {
            _failed = true;
            Plugin.Log.LogWarning("katana trail: the game's trail material was not found, no trail");
            return null;
        }
        return new BladeTrail(parent, layer);
    }

    // emit adds the blade's current position as a new point.
    internal void Sample(Transform blade, bool emit, int look)
    {
        // Unity's object test is false once the trail object has been destroyed along with its
        // parent, which ends sampling.
        if (!_object)
        {
            return;
        }
        float now = Time.time;
        if (emit)
        {
            Point point = new Point { Pos = blade.position, Rot = blade.rotation, Scale = blade.lossyScale.x, Time = now };
            if (_points.Count > 0)
            {
                // The frames between two samples, so a fast turn keeps its curve.
                Point last = _points[_points.Count - 1];
                // A 30 degree turn gives 30/6 = 5 extra points at t = 1/6 to 5/6. A 100 degree
                // turn gives 16, capped at 12. Turns under 6 degrees add none.
                int steps = Mathf.Min(12, (int)(Quaternion.Angle(last.Rot, point.Rot) / MaxTurn));
                for (int i = 1; i <= steps; i++)
                {
                    float t = i / (steps + 1f);
                    _points.Add(new Point { Pos = Vector3.Lerp(last.Pos, point.Pos, t), Rot = Quaternion.Slerp(last.Rot, point.Rot, t), Scale = point.Scale, Time = Mathf.Lerp(last.Time, now, t) });
                }
            }
            _points.Add(point);
        }
        // Old points drop off the back, by age and then by a cap.
        float life = _bold ? BoldLife : Life;
        int drop = 0;
        // Points are appended in time order, so the oldest are at the front. With 130 fresh
        // points, 10 are dropped to reach the cap.
        while (drop < _points.Count && (now - _points[drop].Time >= life || _points.Count - drop > MaxPoints))
        {
            drop++;
        }
        if (drop > 0)
        {
            _points.RemoveRange(0, drop);
        }
        // Two points are the minimum that form one quad.
        if (_points.Count < 2)
        {
            Hide();
            return;
        }

        MeshFilter filter = blade.GetComponent<MeshFilter>();
        Bounds bounds = filter && filter.sharedMesh ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        // The tip comes from the mesh's top corner when the mesh is taller than 1. Otherwise a
        // fixed tip is used. Depth is always zeroed.
        Vector3 tip = bounds.max.y > 1f ? new Vector3(bounds.max.x, bounds.max.y, 0f) : new Vector3(0.17f, 2.14f, 0f);
        Vector3 baseLocal = new Vector3(0f, BaseAlong, 0f);
        // Stop reads stops[i + 1], so this array needs at least two colours.
        Color[] stops = KatanaFx.TrailOf(look);

        _vertices.Clear();
        _colours.Clear();
        _triangles.Clear();
        if (_bold)
        {
            BoldRibbon(stops, baseLocal, tip, now);
        }
        else
        {
            for (int i = 0; i < _points.Count; i++)
            {
                Point p = _points[i];
                _vertices.Add(p.Pos + p.Rot * (baseLocal * p.Scale));
                _vertices.Add(p.Pos + p.Rot * (tip * p.Scale));
                Color colour = Stop(stops, (now - p.Time) / Life);
                _colours.Add(colour);
                _colours.Add(colour);
                if (i != 0)
                {
                    // Vertices 2i and 2i + 1 are a point's base and tip. For i = 1 the quad is
                    // triangles 0,1,2 and 2,1,3.
                    int j = (i - 1) * 2;
                    _triangles.Add(j);
                    _triangles.Add(j + 1);
                    _triangles.Add(j + 2);
                    _triangles.Add(j + 2);
                    _triangles.Add(j + 1);
                    _triangles.Add(j + 3);
                }
            }
        }

        // The points are world space, the renderer draws them where they are.
        _object.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        // The mesh is cleared first so old triangle indices never point past a shorter vertex
        // list.
        _mesh.Clear();
        _mesh.SetVertices(_vertices);
        _mesh.SetColors(_colours);
        _mesh.SetTriangles(_triangles, 0);
        // Bounds are recalculated so culling follows the world-space points.
        _mesh.RecalculateBounds();
        _renderer.enabled = true;
    }

    // Three vertices per point, base, mid and tip, joined into two strips.
    private void BoldRibbon(Color[] stops, Vector3 baseLocal, Vector3 tipLocal, float now)
    {
        // With base at height 0.55 and tip at 2.14, mid sits at 0.55 + 1.59 * 0.7 ≈ 1.66 and tip
        // at about 2.24.
        Vector3 mid = baseLocal + (tipLocal - baseLocal) * BoldMid;
        Vector3 tip = baseLocal + (tipLocal - baseLocal) * BoldTip;
        for (int i = 0; i < _points.Count; i++)
        {
            Point p = _points[i];
            _vertices.Add(p.Pos + p.Rot * (baseLocal * p.Scale));
            _vertices.Add(p.Pos + p.Rot * (mid * p.Scale));
            _vertices.Add(p.Pos + p.Rot * (tip * p.Scale));
            float age = (now - p.Time) / BoldLife;
            // Colour holds the first stop until age passes BoldHold, then reaches the last stop at
            // age 1.0. Age 0.65 gives u = 0.35 / 0.7 = 0.5.
            float u = Mathf.Clamp01((age - BoldHold) / BoldMid);
            Color stop = Stop(stops, u);
            // The base edge is transparent, the tip is lerped towards white.
            _colours.Add(new Color(stop.r, stop.g, stop.b, 0f));
            _colours.Add(stop);
            _colours.Add(Color.Lerp(stop, new Color(1f, 1f, 1f, stop.a), BoldWhite));
            if (i != 0)
            {
                // Edge 0 joins base and mid, edge 1 joins mid and tip. For i = 1 this gives 0,1,3
                // / 3,1,4 and 1,2,4 / 4,2,5.
                int j = (i - 1) * 3;
                for (int edge = 0; edge < 2; edge++)
                {
                    int k = j + edge;
                    _triangles.Add(k);
                    _triangles.Add(k + 1);
                    _triangles.Add(k + 3);
                    _triangles.Add(k + 3);
                    _triangles.Add(k + 1);
                    _triangles.Add(k + 4);
                }
            }
        }
    }

    private static Color Stop(Color[] stops, float u)
    {
        // With three stops and u = 0.75, scaled is 1.5, so it blends halfway from stops[1] to
        // stops[2]. At u = 1, i is held at 1 and the fraction is 1, so the result is the last
        // stop.
        float scaled = Mathf.Clamp01(u) * (stops.Length - 1);
        int i = Mathf.Min((int)scaled, stops.Length - 2);
        return Color.Lerp(stops[i], stops[i + 1], scaled - i);
    }

    private void Hide()
    {
        // Skips the work when the trail is already hidden, so an idle trail does not clear its
        // mesh every frame.
        if (!_renderer || !_renderer.enabled)
        {
            return;
        }
        _renderer.enabled = false;
        _mesh.Clear();
    }

    internal void Clear()
    {
        // Dropping every point also stops the next Sample from filling in a turn from a stale
        // pose.
        _points.Clear();
        Hide();
    }
}
