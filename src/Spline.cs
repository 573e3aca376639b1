/*
 * A Catmull-Rom through timed keys: each key's slope comes from its two neighbours, held back
 * so the curve never overshoots them, so holds stay still and turns do not swing past.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal static class Spline
    {
        // The value at t between keys (t1, v1) and (t2, v2), with (t0, v0) before and (t3, v3)
        // after. A NaN time means that neighbour is missing: the curve comes to rest there.
        internal static float Through(float t0, float t1, float t2, float t3, float v0, float v1, float v2, float v3, float t)
        {
            float m1 = float.IsNaN(t0) ? 0f : Slope(t0, t1, t2, v0, v1, v2);
            float m2 = float.IsNaN(t3) ? 0f : Slope(t1, t2, t3, v1, v2, v3);
            return Hermite(t1, t2, v1, v2, m1, m2, t);
        }

        // The slope at the middle key (tb, vb): from its neighbours on either side, zero where
        // the keys turn back or hold still, and never more than three times the gentler side.
        internal static float Slope(float ta, float tb, float tc, float va, float vb, float vc)
        {
            float d0 = (vb - va) / Mathf.Max(1e-5f, tb - ta);
            float d1 = (vc - vb) / Mathf.Max(1e-5f, tc - tb);
            if (d0 * d1 <= 0f)
            {
                return 0f;
            }
            float m = (vc - va) / Mathf.Max(1e-5f, tc - ta);
            float most = 3f * Mathf.Min(Mathf.Abs(d0), Mathf.Abs(d1));
            return Mathf.Clamp(m, -most, most);
        }

        // The cubic from (t1, v1) to (t2, v2) leaving with slope m1 and arriving with m2
        // (values per unit of time); t is held to the span.
        internal static float Hermite(float t1, float t2, float v1, float v2, float m1, float m2, float t)
        {
            float h = t2 - t1;
            if (h < 1e-5f)
            {
                return t < t2 ? v1 : v2;
            }
            float u = Mathf.Clamp01((t - t1) / h);
            float u2 = u * u, u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * v1
                + (u3 - 2f * u2 + u) * h * m1
                + (-2f * u3 + 3f * u2) * v2
                + (u3 - u2) * h * m2;
        }
    }
}
