using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Iaido_Katana
{
    // A ribbon laid along the blade in world space. Each frame the blade's position and rotation are recorded,
    // and every point still alive is joined to the next one. A point's colour is its age read along the
    // trail's colour stops.
    internal sealed partial class BladeTrail
    {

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

    }
}
