/*
 * The draw slash after a perfect parry: from the stance the blade is pulled along itself out of
 * the scabbard, which the left hand keeps at its mouth, then cuts across from left to right,
 * passing in front of the body at 0.11 s, and ends out to the right where the zanshin holds it.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal static class IaiSlash
    {
        // how far the grip pulls back along the blade in the draw, and when it has
        private const float DrawOut = 0.30f;
        private const float DrawTime = 0.04f;

        /// <summary>
        /// The cut's keys after the draw: the tip leaving the mouth out to the left, the blade
        /// level in front, then out to the right and held there.
        /// </summary>
        private static readonly Key[] CutKeys =
        {
            new Key { Time = 0.08f, Grip = new Vector3(0.30f, 1.10f, 0.45f), Yaw = 300f, Pitch = 0f, Roll = -110f, Twist = -15f, Lean = 10f, Hip = -10f },
            new Key { Time = 0.11f, Grip = new Vector3(0.45f, 1.20f, 0.35f), Yaw = 355f, Pitch = -3f, Roll = -90f, Twist = 0f, Lean = 12f, Hip = 5f },
            new Key { Time = 0.16f, Grip = new Vector3(0.60f, 1.30f, 0.05f), Yaw = 400f, Pitch = -5f, Roll = -82f, Twist = 15f, Lean = 12f, Hip = 15f },
            new Key { Time = 0.22f, Grip = new Vector3(0.55f, 1.35f, -0.20f), Yaw = 440f, Pitch = -5f, Roll = -78f, Twist = 22f, Lean = 10f, Hip = 20f },
            new Key { Time = 0.30f, Grip = new Vector3(0.50f, 1.35f, -0.25f), Yaw = 445f, Pitch = -4f, Roll = -78f, Twist = 22f, Lean = 10f, Hip = 20f },
        };

        /// <summary>
        /// The slash's pose at t seconds from its start, from the stance's pose, written into
        /// into. Before 0 it is the stance; past the last key it holds there.
        /// </summary>
        internal static void Sample(float t, StanceSettings stance, StanceSettings into)
        {
            StanceSettings sheathed = new StanceSettings
            {
                Grip = stance.Grip, BladeYaw = stance.BladeYaw, BladePitch = stance.BladePitch, EdgeRoll = stance.EdgeRoll
            };
            StanceSolver.Sword(Vector3.zero, Quaternion.identity, sheathed, out _, out _, out Vector3 axis);

            Key start = new Key
            {
                Time = 0f, Grip = stance.Grip, Yaw = stance.BladeYaw, Pitch = stance.BladePitch, Roll = stance.EdgeRoll,
                Twist = stance.SpineTwist, Lean = stance.SpineLean, Hip = 0f
            };
            // Drawn: the same turn, the grip pulled back along the blade by DrawOut.
            Key drawn = start;
            drawn.Time = DrawTime;
            drawn.Grip = stance.Grip - axis * DrawOut;
            drawn.Twist = stance.SpineTwist - 5f;
            drawn.Hip = -5f;

            Key[] run = new Key[CutKeys.Length + 2];
            run[0] = start;
            run[1] = drawn;
            for (int i = 0; i < CutKeys.Length; i++)
            {
                run[i + 2] = CutKeys[i];
            }
            Key k = Through(run, Mathf.Clamp(t, 0f, CutKeys[CutKeys.Length - 1].Time));

            into.Grip = k.Grip;
            into.BladeYaw = k.Yaw;
            into.BladePitch = k.Pitch;
            into.EdgeRoll = k.Roll;
            into.SpineTwist = k.Twist;
            into.SpineLean = k.Lean;
            into.HipTurn = k.Hip;
            into.HeadDown = 0f;
            into.Attach = null;

            // The left hand stays on the scabbard at its mouth, where it held it in the stance.
            into.LeftOnBlade = 0f;
            into.LeftAlongBlade = stance.LeftAlongBlade;
            into.LeftHand = stance.Grip + axis * stance.LeftAlongBlade;
            into.MouthAxis = axis;
            into.HeadForward = stance.HeadForward;
            into.RightElbow = stance.RightElbow;
            into.LeftElbow = stance.LeftElbow;
        }

        /// <summary>
        /// A Catmull-Rom through the keys, on the section that holds x.
        /// </summary>
        private static Key Through(Key[] run, float x)
        {
            int i = 0;
            while (i < run.Length - 2 && x > run[i + 1].Time) i++;
            Key b = run[i], c = run[i + 1];
            Key a = i > 0 ? run[i - 1] : b;
            Key d = i + 2 < run.Length ? run[i + 2] : c;
            float t0 = i > 0 ? a.Time : float.NaN, t1 = b.Time, t2 = c.Time,
                  t3 = i + 2 < run.Length ? d.Time : float.NaN;
            float At(float va, float vb, float vc, float vd)
            { return Spline.Through(t0, t1, t2, t3, va, vb, vc, vd, x); }
            return new Key
            {
                Time = x,
                Grip = new Vector3(At(a.Grip.x, b.Grip.x, c.Grip.x, d.Grip.x),
                                   At(a.Grip.y, b.Grip.y, c.Grip.y, d.Grip.y),
                                   At(a.Grip.z, b.Grip.z, c.Grip.z, d.Grip.z)),
                Yaw = At(a.Yaw, b.Yaw, c.Yaw, d.Yaw),
                Pitch = At(a.Pitch, b.Pitch, c.Pitch, d.Pitch),
                Roll = At(a.Roll, b.Roll, c.Roll, d.Roll),
                Twist = At(a.Twist, b.Twist, c.Twist, d.Twist),
                Lean = At(a.Lean, b.Lean, c.Lean, d.Lean),
                Hip = At(a.Hip, b.Hip, c.Hip, d.Hip)
            };
        }

        private struct Key
        {
            internal float Time, Yaw, Pitch, Roll, Twist, Lean, Hip;
            internal Vector3 Grip;
        }
    }
}
