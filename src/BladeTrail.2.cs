using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Iaido_Katana
{
    // A ribbon laid along the blade in world space. Each frame the blade's position and rotation are recorded,
    // and every point still alive is joined to the next one. A point's colour is its age read along the
    // trail's colour stops.
    internal sealed class BladeTrail
    {
        private const float Life = 0.22f;

        // A turn of more than this many degrees since the last point is filled with in-between points.
        private const float MaxTurn = 6f;

        private const int MaxPoints = 120;

        // Where the ribbon starts, along the blade's own axis.
        private const float BaseAlong = 0.55f;

        // Bold trail: it lives longer, has a middle and an outer edge, and the outer edge is blended towards white.
        private const float BoldLife = 0.32f;
        private const float BoldHold = 0.3f;
        private const float BoldMid = 0.7f;
        private const float BoldTip = 1.06f;
        private const float BoldWhite = 0.65f;
        private bool _bold;

        internal void Bold(bool on)
        {
            if (on) { _bold = true; return; }

            // Stays bold until the ribbon has faded out.
            if (_points.Count == 0) _bold = false;
        }

        private readonly List<Point> _points = new List<Point>();
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Color> _colours = new List<Color>();
        private readonly List<int> _triangles = new List<int>();

        private static Material _material;
        private static bool _failed;

        private readonly GameObject _object;
        private readonly Mesh _mesh;
        private readonly MeshRenderer _renderer;

        private BladeTrail(Transform parent, int layer)
        {
            _object = new GameObject("IaidoKatana_trail", typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
            _object.transform.SetParent(parent, false);

            _mesh = new Mesh { name = "IaidoKatana_trail" };
            _mesh.MarkDynamic();
            _object.GetComponent<MeshFilter>().sharedMesh = _mesh;

            _renderer = _object.GetComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.enabled = false;
        }

        internal static BladeTrail Make(Transform parent, int layer)
        {
            if (_failed) return null;

            if (!_material) _material = KatanaFx.TrailMaterialOf("THSwordKrom");
            if (!_material)
            {
                _failed = true;
                Plugin.Log.LogWarning("katana trail: the game's trail material was not found, no trail");
                return null;
            }

            return new BladeTrail(parent, layer);
        }

        // Safe on every frame; the ribbon hides once fewer than two points are alive.
        internal void Sample(Transform blade, bool emit, bool flametal)
        {
            if (!_object) return;

            float now = Time.time;

            if (emit)
            {
                var point = new Point { Pos = blade.position, Rot = blade.rotation, Scale = blade.lossyScale.x, Time = now };

                // Fill large turns since the last point, so a fast swing is a curve, not corners.
                if (_points.Count > 0)
                {
                    Point last = _points[_points.Count - 1];
                    int steps = Mathf.Min(12, (int)(Quaternion.Angle(last.Rot, point.Rot) / MaxTurn));
                    for (int i = 1; i <= steps; i++)
                    {
                        float u = i / (steps + 1f);
                        _points.Add(new Point { Pos = Vector3.Lerp(last.Pos, point.Pos, u), Rot = Quaternion.Slerp(last.Rot, point.Rot, u), Scale = point.Scale, Time = Mathf.Lerp(last.Time, now, u) });
                    }
                }

                _points.Add(point);
            }

            // Drop expired points and anything beyond MaxPoints.
            float life = _bold ? BoldLife : Life;
            int drop = 0;
            while (drop < _points.Count && now - _points[drop].Time >= life || _points.Count - drop > MaxPoints) drop++;
            if (drop > 0) _points.RemoveRange(0, drop);

            if (_points.Count < 2) { Hide(); return; }

            // The ribbon's outer end comes from the blade mesh's bounds, with a fixed fallback for small meshes.
            MeshFilter filter = blade.GetComponent<MeshFilter>();
            Bounds bounds = filter && filter.sharedMesh ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

            Vector3 tipLocal = bounds.max.y > 1f
                ? new Vector3(bounds.max.x, bounds.max.y, 0f)
                : new Vector3(0.17f, 2.14f, 0f);
            Vector3 baseLocal = new Vector3(0f, BaseAlong, 0f);

            Color[] stops = flametal ? KatanaFx.FlametalTrail : KatanaFx.SteelTrail;

            _vertices.Clear();
            _colours.Clear();
            _triangles.Clear();

            if (_bold)
            {
                BoldRibbon(stops, baseLocal, tipLocal, now);
            }
            else for (int i = 0; i < _points.Count; i++)
            {
                Point p = _points[i];
                _vertices.Add(p.Pos + p.Rot * (baseLocal * p.Scale));
                _vertices.Add(p.Pos + p.Rot * (tipLocal * p.Scale));

                Color stop = Stop(stops, (now - p.Time) / Life);
                _colours.Add(stop); _colours.Add(stop);

                if (i == 0) continue;
                int v = (i - 1) * 2;
                _triangles.Add(v); _triangles.Add(v + 1); _triangles.Add(v + 2);
                _triangles.Add(v + 2); _triangles.Add(v + 1); _triangles.Add(v + 3);
            }

            // Built in world space.
            _object.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetColors(_colours);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
            _renderer.enabled = true;
        }

        // Three edges per point: base, middle and outer. The base edge is transparent, the middle carries the
        // colour stop and the outer edge is blended towards white.
        private void BoldRibbon(Color[] stops, Vector3 baseLocal, Vector3 tipLocal, float now)
        {
            Vector3 midLocal = baseLocal + (tipLocal - baseLocal) * BoldMid;
            Vector3 outerLocal = baseLocal + (tipLocal - baseLocal) * BoldTip;

            for (int i = 0; i < _points.Count; i++)
            {
                Point p = _points[i];
                _vertices.Add(p.Pos + p.Rot * (baseLocal * p.Scale));
                _vertices.Add(p.Pos + p.Rot * (midLocal * p.Scale));
                _vertices.Add(p.Pos + p.Rot * (outerLocal * p.Scale));

                float age = (now - p.Time) / BoldLife;

                Color hue = Stop(stops, Mathf.Clamp01((age - BoldHold) / BoldMid));
                _colours.Add(new Color(hue.r, hue.g, hue.b, 0f));

                _colours.Add(hue);
                _colours.Add(Color.Lerp(hue, new Color(1f, 1f, 1f, hue.a), BoldWhite));

                if (i == 0) continue;
                int v = (i - 1) * 3;
                for (int side = 0; side < 2; side++)
                {
                    // base - mid quad, mid - outer quad
                    int v0 = v + side;
                    _triangles.Add(v0); _triangles.Add(v0 + 1); _triangles.Add(v0 + 3);
                    _triangles.Add(v0 + 3); _triangles.Add(v0 + 1); _triangles.Add(v0 + 4);
                }
            }
        }

        // The colour stops read at u, 0 = newest point, 1 = oldest.
        private static Color Stop(Color[] stops, float u)
        {
            float scaled = Mathf.Clamp01(u) * (stops.Length - 1);
            int low = Mathf.Min((int)scaled, stops.Length - 2);
            return Color.Lerp(stops[low], stops[low + 1], scaled - low);
        }

        private void Hide()
        {
            if (!_renderer || !_renderer.enabled) return;
            _renderer.enabled = false;
            _mesh.Clear();
        }

        internal void Clear()
        {
            _points.Clear();
            Hide();
        }

        private struct Point
        {
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal float Scale;
            internal float Time;
        }
    }
}
