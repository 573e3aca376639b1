/*
 * Quaternion and vector helpers for the stance math: Unity's conventions (Mul(a, b) turns
 * by b then by a, Euler angles in degrees applied Z, then X, then Y), written out plainly.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal static class QMath
    {
        // The Hamilton product a * b: turn by b, then by a.
        internal static Quaternion Mul(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        // The conjugate: the inverse of a unit quaternion.
        internal static Quaternion Conj(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        // v turned by the unit quaternion q.
        internal static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2 u x (u x v), u the vector part
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        // Scaled back to unit length; identity if it has none.
        internal static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-6f)
            {
                return Quaternion.identity;
            }
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // From a to b by u, along the shorter way, kept at unit length.
        internal static Quaternion Nlerp(Quaternion a, Quaternion b, float u)
        {
            if (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            return Normalize(new Quaternion(
                a.x + (b.x - a.x) * u,
                a.y + (b.y - a.y) * u,
                a.z + (b.z - a.z) * u,
                a.w + (b.w - a.w) * u));
        }

        // Degrees about x, y and z, turned about z first, then x, then y.
        internal static Quaternion Euler(float x, float y, float z)
        {
            return Mul(Axis(y, new Vector3(0, 1, 0)), Mul(Axis(x, new Vector3(1, 0, 0)), Axis(z, new Vector3(0, 0, 1))));
        }

        // Turns +z onto forward and +y as near up as it can go.
        internal static Quaternion Look(Vector3 forward, Vector3 up)
        {
            Vector3 f = Norm(forward);
            if (f == Vector3.zero)
            {
                return Quaternion.identity;
            }
            Vector3 r = Cross(up, f);
            if (Dot(r, r) < 1e-10f)
            {
                // up runs along forward: any side will do.
                r = Cross(Mathf.Abs(f.y) < 0.9f ? new Vector3(0, 1, 0) : new Vector3(1, 0, 0), f);
            }
            r = Norm(r);
            Vector3 u = Cross(f, r);

            // The rotation matrix with columns r, u, f as a quaternion.
            float trace = r.x + u.y + f.z;
            Quaternion q;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return Normalize(q);
        }

        internal static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        // Scaled to unit length; zero if it has none.
        internal static Vector3 Norm(Vector3 v)
        {
            float m = Mathf.Sqrt(Dot(v, v));
            return m < 1e-6f ? Vector3.zero : v / m;
        }

        // degrees about a unit axis.
        private static Quaternion Axis(float degrees, Vector3 axis)
        {
            float h = degrees * Mathf.Deg2Rad * 0.5f;
            float s = Mathf.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(h));
        }
    }
}
