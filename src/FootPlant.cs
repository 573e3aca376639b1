using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // Keeps the feet planted on the ground under a pose. When a foot drifts too far from
    // where the pose and the body's motion want it, it takes a step there, one foot at a time.
    internal sealed class FootPlant
    {
        internal const float Drift = 0.10f;     // how far a foot may slide before it steps
        internal const float MaxDrift = 0.20f;  // never sits this far from the pose
        internal const float StepTime = 0.13f;  // seconds per step
        internal const float Lift = 0.07f;      // how high it crosses the gap
        private const float Lead = 0.6f;        // share of a step's time the feet aim ahead of the body

        internal bool Has;
        internal int Stepping = -1;
        internal int Steps;

        private Vector3 _left, _right;          // where the feet are planted (flat)
        private Vector3 _keyLeft, _keyRight;    // their foot keys in the last gesture
        private Vector3 _from;                  // where a step began
        private float _start;
        private Vector3 _lastRoot;              // the body last frame, to tell it is moving
        private Vector3 _velocity = Vector3.zero;  // its recent velocity, to know where its path is going
        private float _lastTime;                // when that was measured over

        internal void Reset()
        {
            Has = false;
            Stepping = -1;
            Steps = 0;
        }

        // The feet this frame, from where the body is now and where its motion is
        // taking it. Each foot stays where it was planted and follows only the pose's
        // own changes; once the spot the pose wants it at, a little ahead along the
        // body's motion, is more than Drift away, it steps there in a small arc.
        internal void Step(Vector3 rootPos, Quaternion rootRot, CrouchSettings legs, float time)
        {
            // Where they stand right now, from the pose they are holding.
            Vector3 wantLeft = rootPos + QMath.Rotate(rootRot, Flat(legs.LeftFoot));
            Vector3 wantRight = rootPos + QMath.Rotate(rootRot, Flat(legs.RightFoot));

            if (!Has)
            {
                _left = wantLeft;
                _right = wantRight;
                _keyLeft = legs.LeftFoot;
                _keyRight = legs.RightFoot;
                Has = true;
                Stepping = -1;
                Steps = 0;
                _lastRoot = rootPos;
                _lastTime = time;
                _velocity = Vector3.zero;
            }

            // How the body is moving right now: the distance it covered, averaged
            // into a speed that is never more than a fraction of a step behind.
            float dt = time - _lastTime;
            if (dt > 0.0001f)
            {
                _velocity = Vector3.Lerp(_velocity, Flat(rootPos - _lastRoot) / dt,
                    Mathf.Clamp01(dt / 0.08f));
                _lastRoot = rootPos;
                _lastTime = time;
            }

            // The pose's foot keys change too, so the planted feet move with them
            // or they would slide against the pose.
            _left += QMath.Rotate(rootRot, Flat(legs.LeftFoot - _keyLeft));
            _right += QMath.Rotate(rootRot, Flat(legs.RightFoot - _keyRight));
            _keyLeft = legs.LeftFoot;
            _keyRight = legs.RightFoot;

            // Where each one is headed: a little ahead along the way the body is going.
            Vector3 goLeft = wantLeft + _velocity * (Lead * StepTime);
            Vector3 goRight = wantRight + _velocity * (Lead * StepTime);

            // Keep within reach, so no planted foot is left further than MaxDrift
            // from where it should be.
            if (Stepping != 0) _left = Within(_left, goLeft, MaxDrift);
            if (Stepping != 1) _right = Within(_right, goRight, MaxDrift);

            // Decide when being out of place is worth a step.
            if (Stepping < 0)
            {
                float dl = Across(_left - goLeft);
                float dr = Across(_right - goRight);
                if (Mathf.Max(dl, dr) > Drift)
                {
                    Stepping = dr >= dl ? 1 : 0;  // step with whichever is out of place
                    _from = Stepping == 1 ? _right : _left;
                    _start = time;
                    Steps++;
                }
            }

            Vector3 l = _left, r = _right;
            float liftL = 0f, liftR = 0f;

            if (Stepping >= 0)
            {
                float u = Mathf.Clamp01((time - _start) / StepTime);
                float e = u * u * (3f - 2f * u);
                Vector3 target = Stepping == 1 ? goRight : goLeft;
                Vector3 pos = _from + (target - _from) * e;
                float rise = Lift * 4f * u * (1f - u);  // an arc, so it does not skid

                if (Stepping == 1) { r = pos; liftR = rise; }
                else { l = pos; liftL = rise; }

                if (u >= 1f)
                {
                    if (Stepping == 1) _right = target;
                    else _left = target;
                    Stepping = -1;
                }
            }

            legs.LeftFoot = Local(rootPos, rootRot, l, legs.LeftFoot.y + liftL);
            legs.RightFoot = Local(rootPos, rootRot, r, legs.RightFoot.y + liftR);
        }

        private static Vector3 Local(Vector3 rootPos, Quaternion rootRot, Vector3 world, float lift)
        {
            Vector3 v = QMath.Rotate(QMath.Conj(rootRot), Flat(world - rootPos));
            return new Vector3(v.x, lift, v.z);
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        private static float Across(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }

        private static Vector3 Within(Vector3 p, Vector3 want, float max)
        {
            float d = Across(p - want);
            return d <= max ? p : want + (p - want) * (max / d);
        }
    }
}
