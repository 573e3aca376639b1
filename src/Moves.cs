/*
 * Drives a katana character's sword, spine and footing through keyframed combo cuts and through
 * the sheathing motion. Arm tables (Key) and whole-body tables (BodyKey) are chosen by step and by
 * the FullBody switch. Sample and SampleBody interpolate them with Spline.Through, using the pose
 * the move began from as the leading point, and Write copies the result into a StanceSettings
 * output. Footing does the same for hips and feet into CrouchSettings, and Sheathe and SlideOut
 * replay the Noto keys stretched over a caller-given length. Keys flagged Sheath are placed on the
 * scabbard and moved along a fixed arc by Slide instead of being blended as free positions.
 */
using System;
using UnityEngine;

namespace Iaido_Katana
{
    internal static class Moves
    {
        /// <summary>
        /// Span of key time the Noto table is laid out over; Sheathe and SlideOut scale real time
        /// by NotoBase / length, and SheathedAt inverts that mapping.
        /// </summary>
        internal const float NotoBase = 1.5f;
        /// <summary>
        /// Noto key time where Out returns to zero, so the blade is fully home; SheathedAt converts
        /// this moment to real time.
        /// </summary>
        internal const float NotoClick = 1.45f;
        /// <summary>
        /// Out value at the first sheathed Noto key, the distance along the scabbard arc the blade
        /// still sits out when it re-enters.
        /// </summary>
        internal const float NotoOut = 0.35f;
        /// <summary>
        /// Along value given to every two-handed key; Sheathe reads a negative Along as a sign that
        /// the move ended two-handed.
        /// </summary>
        private const float TwoHands = -0.2f;
        /// <summary>
        /// Radius of the arc that Slide moves a sheathed blade along; a larger value makes the draw
        /// path straighter.
        /// </summary>
        internal const float CurveRadius = 6f;
        /// <summary>
        /// Offset along the blade's local z of the arc centre used by Slide, so the curve pivots
        /// slightly ahead of the grip.
        /// </summary>
        private const float CurveFrom = 0.27f;
        /// <summary>
        /// Grip height threshold in Sheathe: a two-handed finish below 1.3 starts sheathing from
        /// one of the low Noto variants.
        /// </summary>
        private const float NotoLowGrip = 1.3f;
        /// <summary>
        /// Step number that resumes the heavy cut from its raised pose; its tables start at the
        /// heavy cut's 0.45 key moved to time 0.
        /// </summary>
        internal const int HeavyOutStep = 4;
        /// <summary>
        /// Hit time for step 4; it equals the 1.296 key in FullHeavyOut.
        /// </summary>
        internal const float HeavyOutHit = 1.296f;
        /// <summary>
        /// Step number of the heavy cut, used to choose tables, the lunge footing and the elbow-out
        /// ramp.
        /// </summary>
        internal const int HeavyStep = 3;
        /// <summary>
        /// Hit time of the heavy cut; it equals the 1.296 keys in FullHeavy and DrawUp.
        /// </summary>
        internal const float HeavyHit = 1.296f;
        /// <summary>
        /// HeavyStepWeight timing: the lunge ramps in from 1.15 to 1.30, holds until 1.45 and ramps
        /// out by 1.65.
        /// </summary>
        private const float StepFrom = 1.15f;
        private const float StepIn = 1.3f;
        private const float StepHold = 1.45f;
        private const float StepOut = 1.65f;
        /// <summary>
        /// One arm keyframe. Sheath keys ignore Grip and angles and use Out, how far the blade has
        /// slid from the scabbard, with Twist, Lean and Hip added onto the stance. Other keys take
        /// their orientation from Blade and Edge when Blade is non-zero, else from Yaw, Pitch and
        /// Roll. Key is a struct, so a table that reuses another table's entry holds its own copy.
        /// </summary>
        private struct Key
        {
            internal float Time;
            internal Vector3 Grip;
            internal float Yaw;
            internal float Pitch;
            internal float Roll;
            internal Vector3 Blade;
            internal Vector3 Edge;
            internal float Twist;
            internal float Lean;
            internal float Left;
            internal float Along;
            internal bool Sheath;
            internal float Out;
            internal float Hip;
        }

        /// <summary>
        /// One whole-body keyframe for hips, spine, head and feet; Values flattens it into
        /// BodyValues floats in a fixed order.
        /// </summary>
        private struct BodyKey
        {
            internal float Time;
            internal float Hip;
            internal float Twist;
            internal float Lean;
            internal float Head;
            internal float Drop;
            internal float Back;
            internal float Pitch;
            internal Vector3 Right;
            internal Vector3 Left;
            internal float RightTurn;
            internal float LeftTurn;
        }

        /// <summary>
        /// A resolved sample: grip position and blade rotation plus the spine, left-hand and hip
        /// values that Write copies out.
        /// </summary>
        internal struct Pose
        {
            internal Vector3 Grip;
            internal Quaternion Rot;
            internal float Twist;
            internal float Lean;
            internal float Left;
            internal float Along;
            internal float Hip;
        }

        /// <summary>
        /// Key time of the hit for steps 0 to 2; each matches a key in the step's tables: 0.604 in
        /// DrawCut and FullDraw, 0.492 in OverheadCut and FullOverhead, 0.639 in DiagonalCut and
        /// FullDiagonal.
        /// </summary>
        internal static readonly float[] HitTimes = {0.604f, 0.492f, 0.639f};
        internal static readonly string[] UpperClips = {"Attack Shovel 1 Upperbody", "Attack Shovel 2 Upperbody", "Attack Shovel 3"};
        /// <summary>
        /// Hit times in clip time, used as the divisor in KeyTime; index 2 also serves the heavy
        /// step.
        /// </summary>
        internal static readonly float[] UpperHitTimes = {0.301f, 0.314f, 0.34f};
        /// <summary>
        /// Opens with two sheath keys that slide the blade out 0.10 and then 0.45 while the hip
        /// turns back, then frees it at 0.5; entries 2 to 4 are copied into SideCut.
        /// </summary>
        private static readonly Key[] DrawCut = new[]
        {
            new Key { Time = 0.300f, Sheath = true, Out = 0.10f, Hip = -5 },
            new Key { Time = 0.420f, Sheath = true, Out = 0.45f, Hip = -10 },
            new Key { Time = 0.500f, Grip = new Vector3(0.45f, 1f, 0.388f), Yaw = -48.6f, Pitch = -12, Roll = -129.5f, Twist = -30, Lean = 14, Hip = -12 },
            new Key { Time = 0.604f, Grip = new Vector3(0.593f, 1.053f, 0f), Yaw = -25, Pitch = -6, Roll = -132.2f, Twist = 10, Lean = 15, Hip = 17.2f },
            new Key { Time = 0.720f, Grip = new Vector3(0.556f, 1.059f, -0.25f), Yaw = -7.2f, Pitch = 0, Roll = -132.2f, Twist = 15, Lean = 13, Hip = 17 }
        };
        /// <summary>
        /// Cut for step 0 when not starting from the scabbard: two swing-in keys, then DrawCut's
        /// last three. Static fields initialise in textual order, so this table must stay below
        /// DrawCut.
        /// </summary>
        private static readonly Key[] SideCut = new[]
        {
            new Key { Time = 0.150f, Grip = new Vector3(0.119f, 1.370f, 0.600f), Yaw = 225, Pitch = -15, Roll = -77.016f, Twist = -11.375f, Lean = 15f, Hip = -29f },
            new Key { Time = 0.350f, Grip = new Vector3(0.287f, 1.000f, 0.495f), Yaw = 270.8f, Pitch = -5, Roll = -136.1f, Twist = -35, Lean = 8, Hip = -14.6f },
            DrawCut[2],
            DrawCut[3],
            DrawCut[4]
        };
        /// <summary>
        /// Overhead cut: one-handed at first, then two-handed from 0.12 on, through the shared
        /// Raised pose to the hit at 0.492.
        /// </summary>
        private static readonly Key[] OverheadCut = new[]
        {
            new Key { Time = 0.060f, Grip = new Vector3(0.535f, 1.100f, 0.150f), Yaw = -10, Pitch = -50, Roll = -130.536f, Twist = 15, Lean = 14, Hip = 15 },
            new Key { Time = 0.120f, Grip = new Vector3(0.100f, 1.350f, 0.507f), Yaw = 45, Pitch = -75, Roll = -229, Twist = 20, Lean = 5.25f, Hip = 5.25f, Left = 1, Along = TwoHands },
            new Key { Time = 0.220f, Grip = new Vector3(0.159f, 1.785f, 0.263f), Yaw = 171.215f, Pitch = -15.771f, Roll = 9.646f, Twist = 14.625f, Lean = -6.501f, Hip = 9.191f, Left = 1, Along = TwoHands },
            Raised(0.320f),
            new Key { Time = 0.420f, Grip = new Vector3(0.055f, 1.620f, 0.568f), Yaw = -14.747f, Pitch = -105, Roll = 2.403f, Twist = 6.821f, Lean = 11.308f, Hip = 10, Left = 1, Along = TwoHands },
            new Key { Time = 0.492f, Grip = new Vector3(-0.150f, 1.200f, 0.393f), Yaw = 8, Pitch = -12, Roll = -240, Twist = -6.1f, Lean = 18.2f, Hip = -10f, Left = 1, Along = TwoHands },
            new Key { Time = 0.600f, Grip = new Vector3(-0.120f, 1.150f, 0.411f), Yaw = 8, Pitch = -12, Roll = -239, Twist = -6.229f, Lean = 25, Hip = -10, Left = 1, Along = TwoHands }
        };
        /// <summary>
        /// Two-handed diagonal cut whose hit key sits at 0.639, matching HitTimes[2].
        /// </summary>
        private static readonly Key[] DiagonalCut = new[]
        {
            new Key { Time = 0.400f, Grip = new Vector3(0.209f, 1.509f, 0.450f), Yaw = 129.2f, Pitch = -37.8f, Roll = 63.4f, Twist = 2.684f, Lean = -5f, Hip = 9.096f, Left = 1, Along = TwoHands },
            new Key { Time = 0.580f, Grip = new Vector3(0.000f, 1.350f, 0.407f), Yaw = 40.1f, Pitch = -32.8f, Roll = 122.7f, Twist = 15f, Lean = 11, Hip = -2, Left = 1, Along = TwoHands },
            new Key { Time = 0.610f, Grip = new Vector3(-0.150f, 1.250f, 0.394f), Yaw = 14.4f, Pitch = -14, Roll = 133.2f, Twist = 4.625f, Lean = 8.5f, Hip = -13.448f, Left = 1, Along = TwoHands },
            new Key { Time = 0.639f, Grip = new Vector3(-0.223f, 1.050f, 0.300f), Yaw = 0, Pitch = 0, Roll = 120.199f, Twist = -9.793f, Lean = 22f, Hip = -38f, Left = 1, Along = TwoHands },
            new Key { Time = 0.740f, Grip = new Vector3(-0.250f, 1.120f, 0.400f), Yaw = 5, Pitch = -10, Roll = 120.881f, Twist = 0f, Lean = 20, Hip = -34.25f, Left = 1, Along = TwoHands }
        };
        /// <summary>
        /// Right-elbow target blended in by ElbowOutWeight.
        /// </summary>
        private static readonly Vector3 ElbowOutPole = new Vector3(0.600f, 0.850f, 0.250f);
        /// <summary>
        /// Right-elbow target blended in by DrawElbowWeight during the draw of step 0.
        /// </summary>
        private static readonly Vector3 DrawPole = new Vector3(0.600f, 1.100f, 0.050f);
        /// <summary>
        /// Left-elbow target blended in by LeftLowWeight during the diagonal step.
        /// </summary>
        private static readonly Vector3 DiagonalLeftPole = new Vector3(-0.700f, 1.000f, 0.300f);
        /// <summary>
        /// Chooses the whole-body tables for steps 0 to 4; read by HasFullBody and so by Combo,
        /// Footing, InCut and Owns.
        /// </summary>
        internal static bool FullBody;
        /// <summary>
        /// Number of floats Values writes per BodyKey; the scratch arrays and the loop in
        /// SampleBody rely on it.
        /// </summary>
        private const int BodyValues = 15;
        /// <summary>
        /// Its first key equals FullDrawBody's last and its last key equals FullDiagonalBody's
        /// first, so chaining steps 0, 1 and 2 starts each body curve where the previous one ended.
        /// </summary>
        private static readonly BodyKey[] FullOverheadBody = new[]
        {
            new BodyKey { Time = 0.000f, Drop = 0.18f, Back = -0.12f, Pitch = 12, Hip = 34, Twist = 22, Lean = 33, Head = 15, Right = new Vector3(0.26f, 0, 0.58f), Left = new Vector3(-0.15f, 0, -0.20f), RightTurn = 22, LeftTurn = -38 },
            new BodyKey { Time = 0.100f, Drop = 0.08f, Back = 0.02f, Pitch = 0, Hip = 12, Twist = 6, Lean = -2, Head = -5, Right = new Vector3(0.17f, 0.05f, 0.36f), Left = new Vector3(-0.14f, 0, -0.22f), RightTurn = 8, LeftTurn = -28 },
            new BodyKey { Time = 0.160f, Drop = 0.07f, Back = 0, Pitch = 0, Hip = 4, Twist = 4, Lean = -8, Head = -4, Right = new Vector3(0.13f, 0.03f, 0.24f), Left = new Vector3(-0.13f, 0, -0.22f), RightTurn = 3, LeftTurn = -26 },
            new BodyKey { Time = 0.220f, Drop = 0.09f, Back = -0.07f, Pitch = 5, Hip = 0, Twist = 2, Lean = -10, Head = -2, Right = new Vector3(0.13f, 0.08f, 0.40f), Left = new Vector3(-0.13f, 0, -0.25f), RightTurn = 2, LeftTurn = -28 },
            new BodyKey { Time = 0.300f, Drop = 0.12f, Back = -0.11f, Pitch = 9, Hip = -3, Twist = 0, Lean = 4, Head = 0, Right = new Vector3(0.13f, 0.05f, 0.52f), Left = new Vector3(-0.13f, 0, -0.27f), RightTurn = 0, LeftTurn = -30 },
            new BodyKey { Time = 0.492f, Drop = 0.17f, Back = -0.16f, Pitch = 12, Hip = -6, Twist = -2, Lean = 24, Head = 5, Right = new Vector3(0.13f, 0, 0.60f), Left = new Vector3(-0.14f, 0, -0.28f), RightTurn = 0, LeftTurn = -30 },
            new BodyKey { Time = 0.580f, Drop = 0.22f, Back = -0.18f, Pitch = 14, Hip = -6, Twist = -2, Lean = 34, Head = 14, Right = new Vector3(0.13f, 0, 0.60f), Left = new Vector3(-0.14f, 0, -0.28f), RightTurn = 0, LeftTurn = -30 },
            new BodyKey { Time = 0.800f, Drop = 0.20f, Back = -0.17f, Pitch = 12, Hip = -6, Twist = -2, Lean = 30, Head = 12, Right = new Vector3(0.13f, 0, 0.60f), Left = new Vector3(-0.14f, 0, -0.16f), RightTurn = 0, LeftTurn = -28 },
            new BodyKey { Time = 0.950f, Drop = 0.13f, Back = -0.13f, Pitch = 8, Hip = -5, Twist = -2, Lean = 18, Head = 6, Right = new Vector3(0.13f, 0, 0.60f), Left = new Vector3(-0.14f, 0, -0.16f), RightTurn = 0, LeftTurn = -28 }
        };
        /// <summary>
        /// Arm keys only; Combo replaces Twist, Lean and Hip with the body sample, so these keys
        /// leave them unset.
        /// </summary>
        private static readonly Key[] FullOverhead = new[]
        {
            new Key { Time = 0.035f, Grip = new Vector3(0.550f, 1.050f, 0.022f), Yaw = 40, Pitch = -28.6f, Roll = -152.1f },
            Two(0.070f, new Vector3(0.240f, 1.300f, 0.32f), 54.8f, -45.2f, 107.5f),
            Two(0.140f, new Vector3(0.237f, 1.740f, 0.32f), 167.5f, -55.0f, -13.2f),
            Two(0.190f, new Vector3(-0.010f, 1.995f, 0.142f), 169.3f, -8.0f, -32.7f),
            Two(0.235f, new Vector3(-0.020f, 2.019f, 0.025f), 170.5f, 10.0f, -42.0f),
            Two(0.340f, new Vector3(-0.040f, 1.900f, 0.44f), 163.9f, -71.9f, -38.3f),
            Two(0.385f, new Vector3(0.040f, 1.510f, 0.52f), 24.0f, -82.0f, 116.1f),
            Two(0.430f, new Vector3(-0.080f, 1.360f, 0.43f), 18.0f, -42.0f, 85.8f),
            Two(0.492f, new Vector3(-0.065f, 1.077f, 0.50f), 18.0f, -2.0f, 132.7f),
            Two(0.570f, new Vector3(-0.060f, 1.000f, 0.48f), 16.0f, 14.0f, 136.0f),
            Two(0.660f, new Vector3(-0.080f, 1.040f, 0.44f), 18.0f, 11.0f, 119.5f),
            Two(0.950f, new Vector3(-0.080f, 1.080f, 0.44f), 18.0f, -2.0f, 129.5f)
        };
        /// <summary>
        /// Its first key carries the same hip and foot values as Kamae, so the heavy cut starts
        /// from the plain stance.
        /// </summary>
        private static readonly BodyKey[] FullHeavyBody = new[]
        {
            new BodyKey { Time = 0, Drop = 0.04f, Pitch = 3, Twist = -33, Lean = 8, Right = new Vector3(0.13f, 0, 0.14f), Left = new Vector3(-0.13f, 0, -0.22f), RightTurn = 5, LeftTurn = -25 },
            new BodyKey { Time = 0.20f, Drop = 0.06f, Pitch = 2, Hip = -8, Twist = -20, Lean = 4, Head = -4, Right = new Vector3(0.13f, 0, 0.14f), Left = new Vector3(-0.13f, 0, -0.24f), RightTurn = 5, LeftTurn = -26 },
            new BodyKey { Time = 0.45f, Drop = 0.08f, Back = 0.05f, Pitch = 0, Hip = 6, Twist = 4, Lean = -10, Head = -6, Right = new Vector3(0.13f, 0, 0.12f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 4, LeftTurn = -30 },
            new BodyKey { Time = 0.62f, Drop = 0.12f, Back = 0.06f, Pitch = 2, Hip = 4, Twist = 3, Lean = -12, Head = -4, Right = new Vector3(0.13f, 0.03f, 0.14f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 3, LeftTurn = -30 },
            new BodyKey { Time = 0.75f, Drop = 0.13f, Back = -0.04f, Pitch = 6, Hip = 0, Twist = 2, Lean = -10, Head = -2, Right = new Vector3(0.14f, 0.09f, 0.40f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 2, LeftTurn = -30 },
            new BodyKey { Time = 1.000f, Drop = 0.20f, Back = -0.18f, Pitch = 12, Hip = -4, Twist = 0, Lean = 10, Head = 2, Right = new Vector3(0.15f, 0.05f, 0.75f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -32 },
            new BodyKey { Time = 1.296f, Drop = 0.28f, Back = -0.28f, Pitch = 16, Hip = -6, Twist = -2, Lean = 14, Head = 14, Right = new Vector3(0.16f, 0, 0.85f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -34 },
            new BodyKey { Time = 1.400f, Drop = 0.32f, Back = -0.30f, Pitch = 18, Hip = -6, Twist = -2, Lean = 20, Head = 28, Right = new Vector3(0.16f, 0, 0.85f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -34 },
            new BodyKey { Time = 1.667f, Drop = 0.30f, Back = -0.28f, Pitch = 17, Hip = -6, Twist = -2, Lean = 18, Head = 25, Right = new Vector3(0.16f, 0, 0.85f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -34 },
        };
        /// <summary>
        /// Slides the blade out over three sheath keys, then raises it two-handed, holds overhead
        /// from 0.45 to 0.645 and cuts down to the 1.296 hit.
        /// </summary>
        private static readonly Key[] FullHeavy = new[]
        {
            new Key { Time = 0.080f, Sheath = true, Out = 0.00f },
            new Key { Time = 0.180f, Sheath = true, Out = 0.12f },
            new Key { Time = 0.240f, Sheath = true, Out = 0.35f },
            new Key { Time = 0.300f, Grip = new Vector3(0.370f, 1.213f, 0.441f), Yaw = -55.8f, Pitch = -55.9f, Roll = -88.7f },
            Two(0.380f, new Vector3(-0.100f, 1.745f, 0.308f), 187.2f, -45.8f, -63.8f),
            Two(0.450f, new Vector3(0.076f, 2.061f, 0.041f), 160.2f, -9.3f, -13.1f),
            Two(0.600f, new Vector3(0.089f, 2.066f, -0.088f), 156.7f, 7.0f, 1.9f),
            Two(0.645f, new Vector3(0.089f, 2.059f, -0.086f), 157.2f, 9.0f, 1.9f),
            Two(0.896f, new Vector3(-0.040f, 1.771f, 0.556f), 160.1f, -62.9f, -3.8f),
            Two(1.014f, new Vector3(-0.109f, 1.467f, 0.655f), 0f, -83.3f, 162f),
            Two(1.133f, new Vector3(-0.126f, 1.260f, 0.608f), -1f, -61.6f, 176f),
            Two(1.296f, new Vector3(-0.112f, 1.052f, 0.453f), 7.8f, -34.4f, 180f),
            Two(1.400f, new Vector3(-0.098f, 1.005f, 0.441f), 11.6f, -26.5f, 165f),
            Two(1.667f, new Vector3(-0.102f, 1.014f, 0.434f), 10.5f, -27.1f, 160f)
        };
        /// <summary>
        /// Starts at time 0 with FullHeavyBody's 0.45 key, repeats that table's later keys and
        /// stretches the final hold to 1.85.
        /// </summary>
        private static readonly BodyKey[] FullHeavyOutBody = new[]
        {
            new BodyKey { Time = 0, Drop = 0.08f, Back = 0.05f, Pitch = 0, Hip = 6, Twist = 4, Lean = -10, Head = -6, Right = new Vector3(0.13f, 0, 0.12f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 4, LeftTurn = -30 },
            new BodyKey { Time = 0.62f, Drop = 0.12f, Back = 0.06f, Pitch = 2, Hip = 4, Twist = 3, Lean = -12, Head = -4, Right = new Vector3(0.13f, 0.03f, 0.14f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 3, LeftTurn = -30 },
            new BodyKey { Time = 0.75f, Drop = 0.13f, Back = -0.04f, Pitch = 6, Hip = 0, Twist = 2, Lean = -10, Head = -2, Right = new Vector3(0.14f, 0.09f, 0.40f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 2, LeftTurn = -30 },
            new BodyKey { Time = 1.000f, Drop = 0.20f, Back = -0.18f, Pitch = 12, Hip = -4, Twist = 0, Lean = 10, Head = 2, Right = new Vector3(0.15f, 0.05f, 0.75f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -32 },
            new BodyKey { Time = 1.296f, Drop = 0.28f, Back = -0.28f, Pitch = 16, Hip = -6, Twist = -2, Lean = 14, Head = 14, Right = new Vector3(0.16f, 0, 0.85f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -34 },
            new BodyKey { Time = 1.400f, Drop = 0.32f, Back = -0.30f, Pitch = 18, Hip = -6, Twist = -2, Lean = 20, Head = 28, Right = new Vector3(0.16f, 0, 0.85f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -34 },
            new BodyKey { Time = 1.850f, Drop = 0.30f, Back = -0.28f, Pitch = 17, Hip = -6, Twist = -2, Lean = 18, Head = 25, Right = new Vector3(0.16f, 0, 0.85f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 0, LeftTurn = -34 },
        };
        /// <summary>
        /// FullHeavy from its 0.45 key onwards, moved to time 0, with the last key moved to 1.85 to
        /// match FullHeavyOutBody.
        /// </summary>
        private static readonly Key[] FullHeavyOut = new[]
        {
            Two(0.000f, new Vector3(0.076f, 2.061f, 0.041f), 160.2f, -9.3f, -13.1f),
            Two(0.600f, new Vector3(0.089f, 2.066f, -0.088f), 156.7f, 7.0f, 1.9f),
            Two(0.645f, new Vector3(0.089f, 2.059f, -0.086f), 157.2f, 9.0f, 1.9f),
            Two(0.896f, new Vector3(-0.040f, 1.771f, 0.556f), 160.1f, -62.9f, -3.8f),
            Two(1.014f, new Vector3(-0.109f, 1.467f, 0.655f), 0f, -83.3f, 162f),
            Two(1.133f, new Vector3(-0.126f, 1.260f, 0.608f), -1f, -61.6f, 176f),
            Two(1.296f, new Vector3(-0.112f, 1.052f, 0.453f), 7.8f, -34.4f, 180f),
            Two(1.400f, new Vector3(-0.098f, 1.005f, 0.441f), 11.6f, -26.5f, 165f),
            Two(1.850f, new Vector3(-0.102f, 1.014f, 0.434f), 10.5f, -27.1f, 160f)
        };
        /// <summary>
        /// Starts from the last FullOverheadBody key and swings the hips from +24 to -30 through
        /// the hit at 0.639.
        /// </summary>
        private static readonly BodyKey[] FullDiagonalBody = new[]
        {
            new BodyKey { Time = 0.000f, Drop = 0.13f, Back = -0.13f, Pitch = 8, Hip = -5, Twist = -2, Lean = 18, Head = 6, Right = new Vector3(0.13f, 0, 0.60f), Left = new Vector3(-0.14f, 0, -0.16f), RightTurn = 0, LeftTurn = -28 },
            new BodyKey { Time = 0.150f, Drop = 0.08f, Back = -0.06f, Pitch = 4, Hip = 12, Twist = 14, Lean = 4, Head = 2, Right = new Vector3(0.13f, 0.03f, 0.50f), Left = new Vector3(-0.14f, 0, -0.20f), RightTurn = 5, LeftTurn = -30 },
            new BodyKey { Time = 0.300f, Drop = 0.10f, Back = -0.04f, Pitch = 5, Hip = 24, Twist = 20, Lean = 2, Head = 0, Right = new Vector3(0.13f, 0.05f, 0.42f), Left = new Vector3(-0.14f, 0, -0.22f), RightTurn = 8, LeftTurn = -30 },
            new BodyKey { Time = 0.480f, Drop = 0.15f, Back = -0.12f, Pitch = 9, Hip = -8, Twist = 8, Lean = 12, Head = 4, Right = new Vector3(0.13f, 0, 0.62f), Left = new Vector3(-0.14f, 0, -0.24f), RightTurn = 0, LeftTurn = -30 },
            new BodyKey { Time = 0.639f, Drop = 0.18f, Back = -0.17f, Pitch = 12, Hip = -22, Twist = -10, Lean = 14, Head = 16, Right = new Vector3(0.14f, 0, 0.66f), Left = new Vector3(-0.15f, 0, -0.26f), RightTurn = -5, LeftTurn = -34 },
            new BodyKey { Time = 0.750f, Drop = 0.20f, Back = -0.18f, Pitch = 13, Hip = -28, Twist = -18, Lean = 18, Head = 22, Right = new Vector3(0.14f, 0, 0.66f), Left = new Vector3(-0.15f, 0, -0.26f), RightTurn = -5, LeftTurn = -34 },
            new BodyKey { Time = 0.833f, Drop = 0.20f, Back = -0.18f, Pitch = 13, Hip = -30, Twist = -20, Lean = 18, Head = 22, Right = new Vector3(0.14f, 0, 0.66f), Left = new Vector3(-0.15f, 0, -0.26f), RightTurn = -5, LeftTurn = -34 },
            new BodyKey { Time = 1.200f, Drop = 0.15f, Back = -0.14f, Pitch = 9, Hip = -14, Twist = -8, Lean = 11, Head = 12, Right = new Vector3(0.14f, 0, 0.66f), Left = new Vector3(-0.15f, 0, -0.22f), RightTurn = -3, LeftTurn = -32 },
            new BodyKey { Time = 1.450f, Drop = 0.13f, Back = -0.13f, Pitch = 8, Hip = -10, Twist = -5, Lean = 10, Head = 9, Right = new Vector3(0.14f, 0, 0.66f), Left = new Vector3(-0.15f, 0, -0.20f), RightTurn = -3, LeftTurn = -30 }
        };
        /// <summary>
        /// The 0.24 and 0.3195 keys are identical, so the blade pauses at the top before the
        /// diagonal swing.
        /// </summary>
        private static readonly Key[] FullDiagonal = new[]
        {
            Two(0.120f, new Vector3(0.205f, 1.364f, 0.483f), 81.5f, -64.5f, 103.6f),
            Two(0.180f, new Vector3(0.336f, 1.539f, 0.432f), 129.1f, -61.0f, 69.4f),
            Two(0.240f, new Vector3(0.296f, 1.648f, 0.351f), 150.1f, -49.7f, 72.4f),
            Two(0.3195f, new Vector3(0.296f, 1.648f, 0.351f), 150.1f, -49.7f, 72.4f),
            Two(0.380f, new Vector3(0.350f, 1.697f, 0.440f), 144.0f, -48.0f, 73.0f),
            Two(0.430f, new Vector3(0.026f, 1.551f, 0.546f), 86.3f, -51.0f, 96.5f),
            Two(0.530f, new Vector3(-0.120f, 1.155f, 0.512f), 31.5f, -40.0f, 135.7f),
            Two(0.639f, new Vector3(-0.194f, 1.024f, 0.420f), 18.0f, -10.0f, 151.6f),
            Two(0.750f, new Vector3(-0.250f, 1.042f, 0.420f), 12.0f, -9.0f, 167.0f),
            Two(0.833f, new Vector3(-0.130f, 1.053f, 0.420f), 4.0f, -11.0f, 171.3f),
            Two(1.200f, new Vector3(-0.149f, 1.069f, 0.420f), 12.0f, -24.0f, 158.5f),
            Two(1.450f, new Vector3(-0.092f, 1.077f, 0.430f), 14.0f, -25.0f, 156.4f)
        };
        /// <summary>
        /// Shared result buffer for SampleBody; each body sample overwrites it, so Combo and
        /// Footing read it right after sampling.
        /// </summary>
        private static readonly float[] BodyNow = new float[BodyValues];
        /// <summary>
        /// Scratch arrays for the four spline points of SampleBody, shared by all calls.
        /// </summary>
        private static readonly float[] BodyA = new float[BodyValues], BodyB = new float[BodyValues], BodyC = new float[BodyValues], BodyD = new float[BodyValues];
        /// <summary>
        /// Hips wind back to -18 while the blade is drawn, then drive round to +38 after the 0.604
        /// hit; the last key equals FullOverheadBody's first.
        /// </summary>
        private static readonly BodyKey[] FullDrawBody = new[]
        {
            new BodyKey { Time = 0.000f, Drop = 0.04f, Pitch = 3f, Twist = -33, Lean = 8, Right = new Vector3(0.13f, 0, 0.14f), Left = new Vector3(-0.13f, 0, -0.22f), RightTurn = 5, LeftTurn = -25 },
            new BodyKey { Time = 0.150f, Drop = 0.10f, Back = 0.02f, Pitch = 6, Hip = -12, Twist = -40, Lean = 16, Head = 4, Right = new Vector3(0.14f, 0, 0.16f), Left = new Vector3(-0.13f, 0, -0.22f), RightTurn = 5, LeftTurn = -28 },
            new BodyKey { Time = 0.280f, Drop = 0.14f, Back = 0, Pitch = 10, Hip = -18, Twist = -42, Lean = 22, Head = 8, Right = new Vector3(0.16f, 0.05f, 0.28f), Left = new Vector3(-0.13f, 0, -0.23f), RightTurn = 8, LeftTurn = -30 },
            new BodyKey { Time = 0.360f, Drop = 0.16f, Back = -0.06f, Pitch = 12, Hip = 0, Twist = -25, Lean = 25, Head = 10, Right = new Vector3(0.20f, 0.04f, 0.45f), Left = new Vector3(-0.14f, 0, -0.26f), RightTurn = 12, LeftTurn = -33 },
            new BodyKey { Time = 0.500f, Drop = 0.18f, Back = -0.12f, Pitch = 13, Hip = 25, Twist = 0, Lean = 30, Head = 14, Right = new Vector3(0.24f, 0, 0.55f), Left = new Vector3(-0.15f, 0, -0.30f), RightTurn = 18, LeftTurn = -38 },
            new BodyKey { Time = 0.604f, Drop = 0.20f, Back = -0.14f, Pitch = 14, Hip = 35, Twist = 22, Lean = 36, Head = 18, Right = new Vector3(0.26f, 0, 0.58f), Left = new Vector3(-0.16f, 0, -0.32f), RightTurn = 22, LeftTurn = -40 },
            new BodyKey { Time = 0.700f, Drop = 0.21f, Back = -0.15f, Pitch = 15, Hip = 38, Twist = 26, Lean = 38, Head = 20, Right = new Vector3(0.26f, 0, 0.58f), Left = new Vector3(-0.16f, 0, -0.32f), RightTurn = 22, LeftTurn = -40 },
            new BodyKey { Time = 0.783f, Drop = 0.20f, Back = -0.14f, Pitch = 14, Hip = 36, Twist = 24, Lean = 36, Head = 18, Right = new Vector3(0.26f, 0, 0.58f), Left = new Vector3(-0.16f, 0, -0.30f), RightTurn = 22, LeftTurn = -40 },
            new BodyKey { Time = 1.100f, Drop = 0.18f, Back = -0.12f, Pitch = 12, Hip = 34, Twist = 22, Lean = 33, Head = 15, Right = new Vector3(0.26f, 0, 0.58f), Left = new Vector3(-0.15f, 0, -0.20f), RightTurn = 22, LeftTurn = -38 },
        };
        /// <summary>
        /// Blade leaves the scabbard at 0.42 after three sheath keys, reaches the hit pose at 0.604
        /// and settles by 1.1.
        /// </summary>
        private static readonly Key[] FullDraw = new[]
        {
            new Key { Time = 0.100f, Sheath = true, Out = 0.00f },
            new Key { Time = 0.280f, Sheath = true, Out = 0.06f },
            new Key { Time = 0.360f, Sheath = true, Out = 0.45f },
            new Key { Time = 0.420f, Grip = new Vector3(0.450f, 1.000f, 0.388f), Yaw = -48.6f, Pitch = -12f, Roll = -129.5f },
            new Key { Time = 0.500f, Grip = new Vector3(0.617f, 1.121f, 0.047f), Yaw = -9.9f, Pitch = 4.6f, Roll = -101.4f },
            new Key { Time = 0.555f, Grip = new Vector3(0.576f, 1.258f, -0.300f), Yaw = 43.3f, Pitch = -10.5f, Roll = -81.8f },
            new Key { Time = 0.604f, Grip = new Vector3(0.697f, 1.320f, -0.330f), Yaw = 76f, Pitch = -4f, Roll = -120.3f },
            new Key { Time = 0.783f, Grip = new Vector3(0.465f, 1.096f, -0.365f), Yaw = 83f, Pitch = -2f, Roll = -119.4f },
            new Key { Time = 1.100f, Grip = new Vector3(0.470f, 1.086f, -0.350f), Yaw = 81f, Pitch = -1f, Roll = -122.1f }
        };

        /// <summary>
        /// Converts a time in an upper-body clip to key time by the ratio of the two hit times, so
        /// both hits fall together. For step 1, clip time 0.157 gives 0.157 * 0.492 / 0.314 =
        /// 0.246; for step 3, clip time 0.34 gives 1.296. The step must be 0 to 3.
        /// </summary>
        internal static float KeyTime(int step, float clipTime)
        {
            float from = step == HeavyStep ? HeavyHit : HitTimes[step];
            float to = UpperHitTimes[step == HeavyStep ? 2 : step];
            return clipTime * from / to;
        }

        /// <summary>
        /// The shared two-handed overhead pose, placed at whatever time the table needs.
        /// </summary>
        private static Key Raised(float time)
        {
            return new Key { Time = time, Grip = new Vector3(0.028f, 1.950f, 0.273f), Yaw = 160, Pitch = -15, Roll = 0.066f, Twist = 10, Lean = -4.347f, Hip = 2.198f, Left = 1, Along = TwoHands };
        }

        /// <summary>
        /// Builds a two-handed key whose blade turns by degrees in the plane of the normalised
        /// (1,1,0) and +z, with the edge a quarter turn ahead. At 0 degrees Blade is about (0.707,
        /// 0.707, 0) and Edge is +z; at 90 degrees Blade is +z and Edge is about (-0.707, -0.707,
        /// 0).
        /// </summary>
        private static Key Diagonal(float time, float degrees, Vector3 grip, float twist, float lean)
        {
            Vector3 a = QMath.Norm(new Vector3(1, 1, 0)), b = new Vector3(0, 0, 1);
            float rad = degrees * Mathf.Deg2Rad;
            return new Key { Time = time, Grip = grip, Twist = twist, Lean = lean, Left = 1, Along = TwoHands, Blade = a * Mathf.Cos(rad) + b * Mathf.Sin(rad), Edge = a * -Mathf.Sin(rad) + b * Mathf.Cos(rad) };
        }
        /// <summary>
        /// True when the blade's local +x points almost straight down (y below -0.9); Sheathe uses
        /// it to pick the Noto variant.
        /// </summary>
        private static bool EdgeDown(Pose pose)
        {
            return QMath.Rotate(pose.Rot, new Vector3(1, 0, 0)).y < -0.9f;
        }
        /// <summary>
        /// Sheathing path over NotoBase: free keys carry the blade round to the scabbard mouth, the
        /// 0.98 key re-enters it 0.35 out, the NotoClick key seats it, and the last key holds 0.05
        /// later.
        /// </summary>
        private static readonly Key[] Noto = new[]
        {
            new Key { Time = 0.120f, Grip = new Vector3(0.750f, 1.300f, 0), Yaw = -20, Pitch = -65, Roll = -79, Twist = 15, Lean = 12 },
            new Key { Time = 0.250f, Grip = new Vector3(0.640f, 1.050f, -0.1f), Yaw = -20, Pitch = 12, Roll = -136, Twist = 0, Lean = 14 },
            new Key { Time = 0.500f, Grip = new Vector3(0.640f, 1.050f, -0.1f), Yaw = -20, Pitch = 12, Roll = -136, Twist = 0, Lean = 14 },
            new Key { Time = 0.650f, Grip = new Vector3(0.500f, 1.050f, 0.37f), Yaw = -55, Pitch = -5, Roll = -124, Twist = -25, Lean = 14 },
            new Key { Time = 0.800f, Grip = new Vector3(0.250f, 1.400f, 0.61f), Yaw = 243, Pitch = 0, Roll = -92, Twist = -40, Lean = 10 },
            new Key { Time = 0.980f, Sheath = true, Out = NotoOut, Twist = -12, Lean = 12 },
            new Key { Time = NotoClick, Sheath = true, Lean = 3 },
            new Key { Time = NotoClick + 0.05f, Sheath = true }
        };
        /// <summary>
        /// Noto with a two-handed key prepended at 0.05, so Sample curves away from a low
        /// two-handed finish; it must stay below Noto, which it copies at initialisation.
        /// </summary>
        private static readonly Key[] NotoFromLow = WithFirst(Noto, new Key { Time = 0.050f, Grip = new Vector3(0.097f, 1.320f, 0.523f), Yaw = 55.4f, Pitch = -60, Roll = 108.3f, Left = 1, Along = TwoHands, Twist = 8, Lean = 18 });
        /// <summary>
        /// Same as NotoFromLow with a different opening rotation; Sheathe picks it when EdgeDown is
        /// true.
        /// </summary>
        private static readonly Key[] NotoFromHeavy = WithFirst(Noto, new Key { Time = 0.050f, Grip = new Vector3(0.120f, 1.300f, 0.510f), Yaw = 45f, Pitch = -73.5f, Roll = 184.9f, Left = 1, Along = TwoHands, Twist = 8, Lean = 18 });
        /// <summary>
        /// Returns a new array one longer than keys, with first at index 0 followed by copies of
        /// keys; the source array is left as it was.
        /// </summary>
        private static Key[] WithFirst(Key[] keys, Key first)
        {
            Key[] result = new Key[keys.Length + 1];
            result[0] = first;
            Array.Copy(keys, 0, result, 1, keys.Length);
            return result;
        }

        /// <summary>
        /// Fixed count of 3, which matches the length of HitTimes and UpperHitTimes.
        /// </summary>
        internal static int Steps
        {
            get { return 3; }
        }

        /// <summary>
        /// Maps a step to its index in the cut-window tables; each step value comes back as it went
        /// in.
        /// </summary>
        private static int Slot(int step)
        {
            return step == 3 ? 3 : step;
        }

        /// <summary>
        /// Hit time for a step: the two heavy steps have their own constants, and any other step is
        /// clamped into HitTimes, so step -1 gives 0.604 and step 1 gives 0.492.
        /// </summary>
        internal static float HitOf(int step)
        {
            switch (step)
            {
                case HeavyOutStep:
                    return HeavyOutHit;
                case HeavyStep:
                    return HeavyHit;
            }
            return HitTimes[Mathf.Clamp(step, 0, HitTimes.Length - 1)];
        }

        /// <summary>
        /// Half the hit time, e.g. 0.246 for step 1 and 0.648 for the heavy steps.
        /// </summary>
        internal static float FullStrikeAt(int step)
        {
            return HitOf(step) * 0.5f;
        }

        /// <summary>
        /// Clip-time windows in which a cut counts, used when no full-body table applies; index 3
        /// is the heavy step, and step 4 falls outside these four entries.
        /// </summary>
        private static readonly float[] CutFrom = {0.48f, 0.42f, 0.56f, 1.2f};
        private static readonly float[] CutTo = {0.74f, 0.62f, 0.76f, 1.38f};
        /// <summary>
        /// Cut windows for the full-body tables, with five entries so that step 4 has its own
        /// window.
        /// </summary>
        private static readonly float[] FullCutFrom = {0.29f, 0.236f, 0.3f, 0.62f, 0.62f};
        private static readonly float[] FullCutTo = {0.75f, 0.62f, 0.75f, 1.45f, 1.45f};
        /// <summary>
        /// Switch read by Owns; it is used together with FullBody.
        /// </summary>
        internal static bool OwnCuts;

        /// <summary>
        /// True when clipTime lies in the step's window, start included and end excluded. For step
        /// 1, 0.5 is inside and 0.62 is not; a negative step returns false.
        /// </summary>
        internal static bool InFullCut(int step, float clipTime)
        {
            int slot = Slot(step);
            return slot >= 0 && slot < FullCutFrom.Length && clipTime >= FullCutFrom[slot] && clipTime < FullCutTo[slot];
        }

        /// <summary>
        /// Uses the full-body windows when the step has full-body tables, else CutFrom and CutTo;
        /// without FullBody, step 4 finds no entry and returns false.
        /// </summary>
        internal static bool InCut(int step, float clipTime)
        {
            if (HasFullBody(step))
            {
                return InFullCut(step, clipTime);
            }
            int slot = step == 3 ? 3 : step;
            return slot >= 0 && slot < CutFrom.Length && clipTime >= CutFrom[slot] && clipTime < CutTo[slot];
        }

        /// <summary>
        /// Step 0 only: eases in over 0.62–0.68, holds to 0.82 and eases out by 0.90. At 0.65 the
        /// rise gives Smooth(0.5) = 0.5 and the fall factor is still 1, so the weight is 0.5.
        /// </summary>
        private static float DrawElbowWeight(int step, float clipTime)
        {
            return step == 0 ? Smooth((clipTime - DrawOutIn) / (DrawOutFrom - DrawOutIn)) * (1 - Smooth((clipTime - DrawOutTo) / (DrawOutOut - DrawOutTo))) : 0f;
        }

        /// <summary>
        /// Step 2 only: eases in over 0.26–0.30 and out over 0.39–0.43; Combo uses it to pull
        /// RightNatural toward StrikeHoldNatural.
        /// </summary>
        private static float StrikeHoldWeight(int step, float clipTime)
        {
            return step == 2 ? Smooth((clipTime - StrikeHoldIn) / (StrikeHoldFrom - StrikeHoldIn)) * (1 - Smooth((clipTime - StrikeHoldTo) / (StrikeHoldOut - StrikeHoldTo))) : 0f;
        }
        /// <summary>
        /// Ramp times of the heavy elbow-out blend; Combo also uses HeavyOutFrom as a grip-x
        /// threshold when choosing RaiseUpWide.
        /// </summary>
        private const float HeavyOutFrom = 0.30f;
        private const float HeavyOutTo = 0.38f;
        private const float DiagonalOutFrom = 0.00f;
        private const float DiagonalOutTo = 0.12f;
        /// <summary>
        /// Values the right arm is blended toward while ElbowOutWeight is above zero.
        /// </summary>
        private const float ElbowOutNatural = 0.30f;
        private const float ElbowOutWristLimit = 80f;
        /// <summary>
        /// DrawElbowWeight ramp times in clip time.
        /// </summary>
        private const float DrawOutIn = 0.62f;
        private const float DrawOutFrom = 0.68f;
        private const float DrawOutTo = 0.82f;
        private const float DrawOutOut = 0.90f;
        private const float DrawNatural = 0.00f;
        /// <summary>
        /// StrikeHoldWeight ramp times in clip time.
        /// </summary>
        private const float StrikeHoldIn = 0.26f;
        private const float StrikeHoldFrom = 0.30f;
        private const float StrikeHoldTo = 0.39f;
        private const float StrikeHoldOut = 0.43f;
        private const float StrikeHoldNatural = 0.00f;
        /// <summary>
        /// Left-arm natural value the diagonal blends toward with LeftLowWeight.
        /// </summary>
        private const float DiagonalLeftNatural = 0.30f;

        /// <summary>
        /// Step 4 is fully out from the start; step 3 ramps linearly from 0.30 to 0.38, so 0.34
        /// gives 0.5; step 2 ramps from 0 to 0.12; other steps give 0.
        /// </summary>
        private static float ElbowOutWeight(int step, float clipTime)
        {
            if (step == HeavyOutStep)
            {
                return 1f;
            }
            if (step == HeavyStep)
            {
                return Mathf.Clamp01((clipTime - HeavyOutFrom) / (HeavyOutTo - HeavyOutFrom));
            }
            return step == 2 ? Mathf.Clamp01((clipTime - DiagonalOutFrom) / DiagonalOutTo) : 0f;
        }

        /// <summary>
        /// Smoothstep: clamps to 0..1, then eases with zero slope at both ends, so 0.25 maps to
        /// 0.15625.
        /// </summary>
        private static float Smooth(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3 - 2 * u);
        }

        /// <summary>
        /// With full-body tables, samples the body keys and copies hips and feet. Otherwise it
        /// blends Kamae toward Lunge, and only the heavy step gets a non-zero weight, so other
        /// steps stay at Kamae.
        /// </summary>
        internal static void Footing(int step, float clipTime, CrouchSettings into)
        {
            if (HasFullBody(step))
            {
                SampleBody(FullBodyOf(step), clipTime, BodyNow);
                WriteFooting(BodyNow, into);
                return;
            }
            CrouchSettings.Lerp(Kamae, Lunge, step == HeavyStep ? HeavyStepWeight(clipTime) : 0f, into);
        }

        /// <summary>
        /// True when OwnCuts is set and, if FullBody is on, the step also has full-body tables.
        /// </summary>
        internal static bool Owns(int step)
        {
            return OwnCuts && (!FullBody || HasFullBody(step));
        }

        /// <summary>
        /// Steps 0 to 4 have full-body tables, and only while FullBody is set.
        /// </summary>
        internal static bool HasFullBody(int step)
        {
            return FullBody && step >= 0 && step <= HeavyOutStep;
        }

        /// <summary>
        /// Shorthand for a two-handed key with the left hand on the grip and Along set to TwoHands.
        /// </summary>
        private static Key Two(float time, Vector3 grip, float yaw, float pitch, float roll)
        {
            return new Key { Time = time, Grip = grip, Yaw = yaw, Pitch = pitch, Roll = roll, Left = 1, Along = TwoHands };
        }

        /// <summary>
        /// Same ramp as the diagonal part of ElbowOutWeight, used to lower the left elbow; zero for
        /// other steps.
        /// </summary>
        private static float LeftLowWeight(int step, float clipTime)
        {
            return step == 2 ? Mathf.Clamp01((clipTime - DiagonalOutFrom) / DiagonalOutTo) : 0f;
        }
        /// <summary>
        /// Step 1 and any unlisted step fall through to the overhead tables; the mapping must match
        /// FullArmsOf so body and arms come from the same move.
        /// </summary>
        private static BodyKey[] FullBodyOf(int step)
        {
            switch (step)
            {
                case HeavyOutStep:
                    return FullHeavyOutBody;
                case HeavyStep:
                    return FullHeavyBody;
                case 2:
                    return FullDiagonalBody;
                case 0:
                    return FullDrawBody;
            }
            return FullOverheadBody;
        }

        private static Key[] FullArmsOf(int step)
        {
            switch (step)
            {
                case HeavyOutStep:
                    return FullHeavyOut;
                case HeavyStep:
                    return FullHeavy;
                case 2:
                    return FullDiagonal;
                case 0:
                    return FullDraw;
            }
            return FullOverhead;
        }

        /// <summary>
        /// Flattening order: 0 hip, 1 twist, 2 lean, 3 head, 4 drop, 5 back, 6 pitch, 7–9 right
        /// foot, 10–12 left foot, 13–14 foot turns; WriteFooting and Combo read these indices
        /// directly.
        /// </summary>
        private static void Values(BodyKey k, float[] into)
        {
            into[0] = k.Hip;
            into[1] = k.Twist;
            into[2] = k.Lean;
            into[3] = k.Head;
            into[4] = k.Drop;
            into[5] = k.Back;
            into[6] = k.Pitch;
            into[7] = k.Right.x;
            into[8] = k.Right.y;
            into[9] = k.Right.z;
            into[10] = k.Left.x;
            into[11] = k.Left.y;
            into[12] = k.Left.z;
            into[13] = k.RightTurn;
            into[14] = k.LeftTurn;
        }

        /// <summary>
        /// j becomes the first key whose Time is at or after t. Before the first key or past the
        /// last, the end key's values are held unchanged; otherwise every value is splined between
        /// keys j-1 and j.
        /// </summary>
        private static void SampleBody(BodyKey[] keys, float t, float[] into)
        {
            int j = 0;
            while (j < keys.Length && t > keys[j].Time)
            {
                ++j;
            }
            if (j == 0 || j >= keys.Length)
            {
                Values(keys[j == 0 ? 0 : keys.Length - 1], into);
                return;
            }
            // Outer neighbours are used only when they exist; a missing one falls back to the
            // nearer inner key, and its time is passed as NaN.
            bool left = j >= 2, right = j + 1 < keys.Length;
            Values(keys[j - 1], BodyB);
            Values(keys[j], BodyC);
            Values(keys[left ? j - 2 : j - 1], BodyA);
            Values(keys[right ? j + 1 : j], BodyD);
            float t0 = left ? keys[j - 2].Time : float.NaN, t1 = keys[j - 1].Time, t2 = keys[j].Time, t3 = right ? keys[j + 1].Time : float.NaN;
            for (int i = 0; i < BodyValues; ++i)
            {
                into[i] = Spline.Through(t0, t1, t2, t3, BodyA[i], BodyB[i], BodyC[i], BodyD[i], t);
            }
        }

        /// <summary>
        /// Copies hips and feet only; spine and head values are used by Combo. Knees always come
        /// from Lunge.
        /// </summary>
        private static void WriteFooting(float[] b, CrouchSettings into)
        {
            into.HipTurn = b[0];
            into.HipDrop = b[4];
            into.HipBack = b[5];
            into.HipPitch = b[6];
            into.RightFoot = new Vector3(b[7], b[8], b[9]);
            into.LeftFoot = new Vector3(b[10], b[11], b[12]);
            into.RightFootTurn = b[13];
            into.LeftFootTurn = b[14];
            into.RightKnee = Lunge.RightKnee;
            into.LeftKnee = Lunge.LeftKnee;
        }

        /// <summary>
        /// Smoothstep rise over StepFrom–StepIn multiplied by one minus a smoothstep fall over
        /// StepHold–StepOut. At 1.2 the rise is Smooth(1/3) ≈ 0.26; at 1.5 the fall is Smooth(0.25)
        /// ≈ 0.16, giving ≈ 0.84.
        /// </summary>
        internal static float HeavyStepWeight(float clipTime)
        {
            float from = Mathf.Clamp01((clipTime - StepFrom) / (StepIn - StepFrom));
            float to = Mathf.Clamp01((clipTime - StepHold) / (StepOut - StepHold));
            from = from * from * (3 - 2 * from);
            to = to * to * (3 - 2 * to);
            return from * (1 - to);
        }

        /// <summary>
        /// Deep forward stance that Footing blends toward during the heavy step; its knee targets
        /// are also used by every full-body footing.
        /// </summary>
        internal static readonly CrouchSettings Lunge = new CrouchSettings
        {
            HipDrop = 0.18f,
            HipBack = -0.15f,
            HipPitch = 8f,
            HipTurn = 0,
            RightFoot = new Vector3(0.12f, 0, 0.55f),
            LeftFoot = new Vector3(-0.14f, 0, -0.35f),
            RightFootTurn = 0,
            LeftFootTurn = -30,
            RightKnee = new Vector3(0.2f, 0.6f, 1.2f),
            LeftKnee = new Vector3(-0.25f, 0.2f, 0.3f)
        };
        /// <summary>
        /// Neutral stance Footing uses when no lunge weight applies.
        /// </summary>
        internal static readonly CrouchSettings Kamae = new CrouchSettings
        {
            HipDrop = 0.04f,
            HipBack = 0f,
            HipPitch = 3f,
            HipTurn = 0,
            RightFoot = new Vector3(0.13f, 0, 0.14f),
            LeftFoot = new Vector3(-0.13f, 0, -0.22f),
            RightFootTurn = 5,
            LeftFootTurn = -25,
            RightKnee = new Vector3(0.15f, 0.5f, 1.0f),
            LeftKnee = new Vector3(-0.2f, 0.5f, 0.8f)
        };

        /// <summary>
        /// Total sheathing time: the hold before motion starts plus the stretched Noto length.
        /// </summary>
        internal static float SheatheLength(float hold, float length)
        {
            return hold + length;
        }

        /// <summary>
        /// Real time at which the Noto click key is reached, inverting the scaling in Sheathe: hold
        /// 0.2 and length 1.5 give 0.2 + 1.45 * 1.5 / 1.5 = 1.65. It matches Sheathe only while
        /// length is at least 0.1.
        /// </summary>
        internal static float SheathedAt(float hold, float length)
        {
            return hold + NotoClick * length / NotoBase;
        }

        /// <summary>
        /// Turns a key into a Pose: sheath keys start from the scabbard, others become absolute
        /// grip and rotation.
        /// </summary>
        private static Pose Resolve(Key k, StanceSettings stance)
        {
            Quaternion rot;
            if (k.Sheath)
            {
                // Sheath keys slide the scabbard pose out by Out, drop the left hand, and add
                // their Twist, Lean and Hip to the stance values instead of replacing them.
                Pose sheathed = Scabbard(stance);
                if (k.Out != 0f)
                {
                    Slide(ref sheathed.Grip, ref sheathed.Rot, k.Out);
                }
                sheathed.Left = 0f;
                sheathed.Twist += k.Twist;
                sheathed.Lean += k.Lean;
                sheathed.Hip += k.Hip;
                return sheathed;
            }
            if (k.Blade != Vector3.zero)
            {
                // Blade gives the forward direction and the cross product of Blade and Edge gives
                // the second axis for QMath.Look.
                rot = QMath.Look(k.Blade, QMath.Cross(k.Blade, k.Edge));
            }
            else
            {
                // Runs the solver at the origin with identity rotation so that only the rotation
                // from the three angles is kept.
                StanceSettings angles = new StanceSettings { BladeYaw = k.Yaw, BladePitch = k.Pitch, EdgeRoll = k.Roll };
                StanceSolver.Sword(Vector3.zero, Quaternion.identity, angles, out _, out rot, out _);
            }
            return new Pose
            {
                Grip = k.Grip,
                Rot = rot,
                Twist = k.Twist,
                Lean = k.Lean,
                Left = k.Left,
                Along = k.Along,
                Hip = k.Hip
            };
        }

        /// <summary>
        /// Stance pose with the left hand on the blade; when SheathAt is set, its grip and rotation
        /// replace those of the stance.
        /// </summary>
        private static Pose Scabbard(StanceSettings stance)
        {
            Pose pose = FromSettings(Stance(stance));
            if (!stance.SheathAt.HasValue)
            {
                return pose;
            }
            pose.Grip = stance.SheathGrip;
            pose.Rot = stance.SheathAt.Value;
            return pose;
        }

        /// <summary>
        /// Blends from a pose to the stance with smoothstep, so u = 0.5 lands halfway and 1 lands
        /// on the stance exactly.
        /// </summary>
        internal static void Settle(Pose from, float u, StanceSettings stance, StanceSettings into)
        {
            u = Mathf.Clamp01(u);
            Write(Blend(from, FromSettings(stance), u * u * (3 - 2 * u)), stance, into);
        }

        /// <summary>
        /// Copies only the blade, spine and left-hand fields and forces LeftOnBlade to 1; every
        /// other field keeps the StanceSettings default.
        /// </summary>
        private static StanceSettings Stance(StanceSettings stance)
        {
            return new StanceSettings
            {
                Grip = stance.Grip,
                BladeYaw = stance.BladeYaw,
                BladePitch = stance.BladePitch,
                EdgeRoll = stance.EdgeRoll,
                SpineTwist = stance.SpineTwist,
                SpineLean = stance.SpineLean,
                LeftAlongBlade = stance.LeftAlongBlade,
                LeftOnBlade = 1f
            };
        }

        /// <summary>
        /// Samples arm keys at t, treating the starting pose as a point at startTime before the
        /// first key; past the last key, that key is returned as it is.
        /// </summary>
        private static Pose Sample(Key[] keys, float t, float startTime, Pose from, StanceSettings stance)
        {
            int j = 0;
            while (j < keys.Length && t > keys[j].Time)
            {
                ++j;
            }
            if (j >= keys.Length)
            {
                return Resolve(keys[keys.Length - 1], stance);
            }
            // When a free key is followed by a sheath key, the next sheath key is dropped as the
            // outer neighbour, so the blade's approach curve is shaped by its free path only.
            bool left = j >= 1, right = j + 1 < keys.Length;
            if (j >= 1 && !keys[j - 1].Sheath && keys[j].Sheath)
            {
                right = false;
            }
            // For j = 0, b is the starting pose at startTime; for j = 1, the outer point a is that
            // pose.
            Pose b = PointAt(keys, j - 1, from, stance);
            Pose c = Resolve(keys[j], stance);
            Pose a = left ? PointAt(keys, j - 2, from, stance) : b;
            Pose d = right ? Resolve(keys[j + 1], stance) : c;
            float t0 = left ? TimeAt(keys, j - 2, startTime) : float.NaN, t1 = TimeAt(keys, j - 1, startTime), t2 = keys[j].Time, t3 = right ? keys[j + 1].Time : float.NaN;
            float At(float va, float vb, float vc, float vd)
            {
                return Spline.Through(t0, t1, t2, t3, va, vb, vc, vd, t);
            }
            Pose pose;
            // Between two sheath keys, only Out is splined and the blade is placed on the scabbard
            // arc, so it cannot leave the sheath line.
            if (j >= 1 && keys[j - 1].Sheath && keys[j].Sheath)
            {
                pose = Resolve(new Key { Sheath = true, Out = OutAt(keys, j, t, startTime) }, stance);
            }
            else
            {
                // Left is clamped because the spline can overshoot past 0 or 1 between keys.
                pose = new Pose
                {
                    Grip = new Vector3(At(a.Grip.x, b.Grip.x, c.Grip.x, d.Grip.x), At(a.Grip.y, b.Grip.y, c.Grip.y, d.Grip.y), At(a.Grip.z, b.Grip.z, c.Grip.z, d.Grip.z)),
                    Rot = Turn(a.Rot, b.Rot, c.Rot, d.Rot, t0, t1, t2, t3, t),
                    Left = Mathf.Clamp01(At(a.Left, b.Left, c.Left, d.Left)),
                    Along = At(a.Along, b.Along, c.Along, d.Along)
                };
            }
            // Spine and hip values are splined in every branch, overwriting what Resolve produced
            // for the sheath case.
            pose.Twist = At(a.Twist, b.Twist, c.Twist, d.Twist);
            pose.Lean = At(a.Lean, b.Lean, c.Lean, d.Lean);
            pose.Hip = At(a.Hip, b.Hip, c.Hip, d.Hip);
            return pose;
        }

        /// <summary>
        /// Index -1 means the starting point, so its time is startTime.
        /// </summary>
        private static float TimeAt(Key[] keys, int j, float startTime)
        {
            return j >= 0 ? keys[j].Time : startTime;
        }

        /// <summary>
        /// Index -1 resolves to the pose the move started from.
        /// </summary>
        private static Pose PointAt(Key[] keys, int j, Pose from, StanceSettings stance)
        {
            return j >= 0 ? Resolve(keys[j], stance) : from;
        }

        /// <summary>
        /// Rotations are splined as progress along the arc from q1 to q2: the four points become
        /// angles -before, 0, span and span + after, are passed to Spline.Through, and the result
        /// divided by span drives Nlerp. With before 0.2, span 0.5 and after 0.3, the values are
        /// -0.2, 0, 0.5 and 0.8.
        /// </summary>
        private static Quaternion Turn(Quaternion q0, Quaternion q1, Quaternion q2, Quaternion q3, float t0, float t1, float t2, float t3, float x)
        {
            float span = Angle(q1, q2);
            // Almost no turn between q1 and q2, so q2 is returned and the division by span below
            // is avoided.
            if (span < 0.0001f)
            {
                return q2;
            }
            float before = 0f, after = 0f;
            if (!float.IsNaN(t0))
            {
                // A neighbour is used only if it turns the same way as the current segment;
                // otherwise its time becomes NaN and the curve uses no outer point on that side.
                if (QMath.Dot(Way(q0, q1), Way(q1, q2)) > 0f)
                {
                    before = Angle(q0, q1);
                }
                else
                {
                    t0 = float.NaN;
                }
            }
            if (!float.IsNaN(t3))
            {
                if (QMath.Dot(Way(q1, q2), Way(q2, q3)) > 0f)
                {
                    after = Angle(q2, q3);
                }
                else
                {
                    t3 = float.NaN;
                }
            }
            float u = Spline.Through(t0, t1, t2, t3, -before, 0f, span, span + after, x) / span;
            // Progress is clamped to 0..1, so the rotation never passes either end key.
            return QMath.Nlerp(q1, q2, Mathf.Clamp01(u));
        }

        /// <summary>
        /// Angle in radians between two rotations; the absolute dot handles q and -q as the same
        /// rotation, and Min keeps rounding from pushing Acos past 1.
        /// </summary>
        private static float Angle(Quaternion a, Quaternion b)
        {
            return 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w)));
        }

        /// <summary>
        /// Vector part of the rotation from a to b, flipped when w is negative so it points along
        /// the shorter turn; Turn compares these only by sign of their dot product.
        /// </summary>
        private static Vector3 Way(Quaternion a, Quaternion b)
        {
            Quaternion delta = QMath.Mul(b, QMath.Conj(a));
            Vector3 axis = new Vector3(delta.x, delta.y, delta.z);
            return delta.w < 0f ? -axis : axis;
        }

        /// <summary>
        /// Straight blend of every field, with Nlerp for rotation; u = 0 returns a and u = 1
        /// returns b.
        /// </summary>
        internal static Pose Blend(Pose a, Pose b, float u)
        {
            return new Pose
            {
                Grip = a.Grip + (b.Grip - a.Grip) * u,
                Rot = QMath.Nlerp(a.Rot, b.Rot, u),
                Twist = a.Twist + (b.Twist - a.Twist) * u,
                Lean = a.Lean + (b.Lean - a.Lean) * u,
                Left = a.Left + (b.Left - a.Left) * u,
                Along = a.Along + (b.Along - a.Along) * u,
                Hip = a.Hip + (b.Hip - a.Hip) * u
            };
        }

        /// <summary>
        /// Rotation comes from the solver at the origin with identity rotation; the other fields
        /// are copied from the settings.
        /// </summary>
        internal static Pose FromSettings(StanceSettings s)
        {
            StanceSolver.Sword(Vector3.zero, Quaternion.identity, s, out _, out Quaternion rot, out _);
            return new Pose
            {
                Grip = s.Grip,
                Rot = rot,
                Twist = s.SpineTwist,
                Lean = s.SpineLean,
                Left = s.LeftOnBlade,
                Along = s.LeftAlongBlade,
                Hip = s.HipTurn
            };
        }

        /// <summary>
        /// Scabbard mouth: the sheathed grip moved along the scabbard's local +z by the stance's
        /// LeftAlongBlade distance.
        /// </summary>
        internal static Vector3 Mouth(StanceSettings stance)
        {
            Pose sheathed = Scabbard(stance);
            return sheathed.Grip + QMath.Rotate(sheathed.Rot, new Vector3(0, 0, 1)) * stance.LeftAlongBlade;
        }

        /// <summary>
        /// Scabbard's local +z in the stance's frame.
        /// </summary>
        internal static Vector3 MouthAxis(StanceSettings stance)
        {
            return QMath.Rotate(Scabbard(stance).Rot, new Vector3(0, 0, 1));
        }

        /// <summary>
        /// Rotation is normalised before being stored; the left hand is pinned to the scabbard
        /// mouth, HeadDown is reset to 0 and elbows come from the stance, so callers that change
        /// these must do it after Write.
        /// </summary>
        private static void Write(Pose p, StanceSettings stance, StanceSettings into)
        {
            into.Grip = p.Grip;
            into.Attach = QMath.Normalize(p.Rot);
            into.SpineTwist = p.Twist;
            into.SpineLean = p.Lean;
            into.LeftOnBlade = p.Left;
            into.LeftAlongBlade = p.Along;
            into.HipTurn = p.Hip;
            into.LeftHand = Mouth(stance);
            into.MouthAxis = MouthAxis(stance);
            into.HeadForward = stance.HeadForward;
            into.HeadDown = 0f;
            into.RightElbow = stance.RightElbow;
            into.LeftElbow = stance.LeftElbow;
        }

        /// <summary>
        /// Full-body steps sample arm and body tables and then layer the elbow and wrist blends;
        /// other steps sample only an arm table.
        /// </summary>
        internal static void Combo(int step, bool fromScabbard, float clipTime, float startClip, Pose from, StanceSettings stance, StanceSettings into)
        {
            if (HasFullBody(step))
            {
                Key[] arms = FullArmsOf(step);
                // The starting pose is placed at least 0.05 before the first key, so the first
                // segment always has a positive length.
                Pose pose = Sample(arms, clipTime, Mathf.Min(startClip, arms[0].Time - 0.05f), from, stance);
                SampleBody(FullBodyOf(step), clipTime, BodyNow);
                // Body values replace the arm keys' hip, twist and lean, using Values' indices 0
                // to 2.
                pose.Hip = BodyNow[0];
                pose.Twist = BodyNow[1];
                pose.Lean = BodyNow[2];
                Write(pose, stance, into);
                into.HeadDown = BodyNow[3];
                // The blends are chained: the draw blend starts from the elbow-out result, and the
                // strike hold starts from that, so changing their order changes the result.
                float outWeight = ElbowOutWeight(step, clipTime);
                into.RightNatural = Mathf.Lerp(stance.RightNatural, ElbowOutNatural, outWeight);
                into.RightElbow = stance.RightElbow + (ElbowOutPole - stance.RightElbow) * outWeight;
                into.RightWristLimit = Mathf.Lerp(stance.RightWristLimit, ElbowOutWristLimit, outWeight);
                float drawWeight = DrawElbowWeight(step, clipTime);
                into.RightNatural = Mathf.Lerp(into.RightNatural, DrawNatural, drawWeight);
                into.RightElbow = into.RightElbow + (DrawPole - into.RightElbow) * drawWeight;
                into.RightNatural = Mathf.Lerp(into.RightNatural, StrikeHoldNatural, StrikeHoldWeight(step, clipTime));
                // The left arm blends from the stance values rather than from Write's output, so
                // only this weight moves it.
                float lowWeight = LeftLowWeight(step, clipTime);
                into.LeftElbow = stance.LeftElbow + (DiagonalLeftPole - stance.LeftElbow) * lowWeight;
                into.LeftNatural = Mathf.Lerp(stance.LeftNatural, DiagonalLeftNatural, lowWeight);
                return;
            }
            // Heavy step: DrawUp from the scabbard, RaiseUpWide when the grip starts right of
            // 0.30, else RaiseUp. Step 1 takes OverheadCut, step 0 takes DrawCut or SideCut, and
            // any other step takes DiagonalCut.
            Key[] keys = step == HeavyStep ? (fromScabbard ? DrawUp : from.Grip.x > HeavyOutFrom ? RaiseUpWide : RaiseUp)
                : step == 1 ? OverheadCut : step == 0 ? (fromScabbard ? DrawCut : SideCut) : DiagonalCut;
            Write(Sample(keys, clipTime, Mathf.Min(startClip, keys[0].Time - 0.05f), from, stance), stance, into);
        }

        /// <summary>
        /// Plays the Noto keys with local time frozen at 0 until hold, then stretched so NotoBase
        /// key time spans length real seconds. For example, length 3 gives local 0.5 one second
        /// after hold.
        /// </summary>
        internal static void Sheathe(float t, float hold, float length, Pose from, StanceSettings stance, StanceSettings into)
        {
            // Max keeps a zero or tiny length from dividing by zero; such a length counts as 0.1.
            float local = t < hold ? 0f : (t - hold) * NotoBase / Mathf.Max(0.1f, length);
            // A two-handed, negative-Along finish with the grip below NotoLowGrip starts from a
            // prepended low key; of those, an edge-down finish uses NotoFromHeavy.
            Key[] keys = from.Left > 0.5f && from.Along < 0 && from.Grip.y < NotoLowGrip ? (EdgeDown(from) ? NotoFromHeavy : NotoFromLow) : Noto;
            Write(Sample(keys, local, 0, from, stance), stance, into);
        }

        /// <summary>
        /// Returns the blade's Out along the Noto scabbard arc at time t, or -1 while it is outside
        /// the sheathed part. With length 1.5 and hold 0, t = 1.2 falls between the 0.98 and
        /// NotoClick keys and returns a spline value; t = 0.5 returns -1; after the last key it
        /// returns that key's Out.
        /// </summary>
        internal static float SlideOut(float t, float hold, float length)
        {
            float local = t < hold ? 0f : (t - hold) * NotoBase / Mathf.Max(0.1f, length);
            int i = 0;
            while (i < Noto.Length && local > Noto[i].Time)
            {
                ++i;
            }
            if (i >= Noto.Length)
            {
                return Noto[Noto.Length - 1].Out;
            }
            // Before the first key, or wherever either side of the segment is a free key, the
            // blade is not on the scabbard arc.
            if (i == 0 || !Noto[i - 1].Sheath || !Noto[i].Sheath)
            {
                return -1f;
            }
            return OutAt(Noto, i, local, 0);
        }

        /// <summary>
        /// Hermite curve for Out between keys i-1 and i, with end slopes chosen from the
        /// neighbouring sheath keys.
        /// </summary>
        private static float OutAt(Key[] keys, int i, float t, float startTime)
        {
            float t1 = keys[i - 1].Time, t2 = keys[i].Time, v1 = keys[i - 1].Out, v2 = keys[i].Out;
            // Incoming slope: three-point from key i-2 if it is sheathed, zero if it is free, so
            // the blade enters the sheath with no Out speed; at i = 1 a zero Out at startTime
            // stands in for the missing key.
            float m1 = i >= 2 ? (keys[i - 2].Sheath ? Spline.Slope(keys[i - 2].Time, t1, t2, keys[i - 2].Out, v1, v2) : 0f) : Spline.Slope(startTime, t1, t2, 0f, v1, v2);
            // Outgoing slope: zero after the last key, three-point into a following sheath key,
            // else the secant, with 1e-5 guarding zero-length segments.
            float m2 = i + 1 >= keys.Length ? 0f : (keys[i + 1].Sheath ? Spline.Slope(t1, t2, keys[i + 1].Time, v1, v2, keys[i + 1].Out) : (v2 - v1) / Mathf.Max(1e-5f, t2 - t1));
            return Spline.Hermite(t1, t2, v1, v2, m1, m2, t);
        }
        /// <summary>
        /// Moves grip and rotation together along a circle around the blade's local y axis, centred
        /// CurveRadius to the blade's local -x, so the blade follows a curved sheath line.
        /// </summary>
        internal static void Slide(ref Vector3 grip, ref Quaternion rot, float amount)
        {
            Vector3 center = grip + QMath.Rotate(rot, new Vector3(-CurveRadius, 0, CurveFrom));
            // Half the turn, because a quaternion stores half angles; the full turn is amount /
            // CurveRadius radians, so the grip travels about amount along the arc. For amount 0.45
            // the turn is 0.075 rad.
            float angle = amount / CurveRadius * 0.5f;
            Vector3 axis = QMath.Rotate(rot, new Vector3(0, 1, 0));
            Quaternion turn = new Quaternion(axis.x * Mathf.Sin(angle), axis.y * Mathf.Sin(angle), axis.z * Mathf.Sin(angle), Mathf.Cos(angle));
            grip = center + QMath.Rotate(turn, grip - center);
            rot = QMath.Normalize(QMath.Mul(turn, rot));
        }

        /// <summary>
        /// Heavy step from the scabbard: two sheath keys slide the blade out, then it rises
        /// two-handed and holds the Raised pose from 0.62 to 1.10 before the 1.296 hit.
        /// </summary>
        private static readonly Key[] DrawUp = new[]
        {
            new Key { Time = 0.100f, Sheath = true, Out = 0.10f, Hip = -5 },
            new Key { Time = 0.250f, Sheath = true, Out = 0.45f, Hip = -10 },
            new Key { Time = 0.380f, Grip = new Vector3(0.300f, 1.150f, 0.628f), Yaw = -45f, Pitch = -35, Roll = -115.1f, Twist = -25, Lean = 6.5f, Hip = -10 },
            new Key { Time = 0.500f, Grip = new Vector3(-0.150f, 1.768f, 0.393f), Yaw = 190, Pitch = -43.397f, Roll = -35.418f, Twist = 10f, Lean = -3, Hip = 8, Left = 0.5f, Along = TwoHands },
            Raised(0.62f),
            Raised(1.10f),
            new Key { Time = 1.200f, Grip = new Vector3(0.055f, 1.620f, 0.568f), Yaw = -14.747f, Pitch = -105, Roll = 2.403f, Twist = 6.821f, Lean = 11.308f, Hip = 10, Left = 1, Along = TwoHands },
            new Key { Time = 1.296f, Grip = new Vector3(-0.150f, 1.2f, 0.400f), Yaw = 2.700f, Pitch = -16, Roll = 115.413f, Twist = 8.939f, Lean = 22, Hip = -8.556f, Left = 1, Along = TwoHands },
            new Key { Time = 1.360f, Grip = new Vector3(-0.120f, 1.150f, 0.411f), Yaw = 8, Pitch = -12, Roll = -239, Twist = -6.229f, Lean = 25f, Hip = -10f, Left = 1, Along = TwoHands }
        };
        /// <summary>
        /// Heavy step from a free two-handed pose: rises through two keys to Raised at 0.6, then
        /// shares DrawUp's last four keys. Static initialisation order requires it to stay below
        /// DrawUp.
        /// </summary>
        private static readonly Key[] RaiseUp = new[]
        {
            new Key { Time = 0.200f, Grip = new Vector3(0.100f, 1.350f, 0.507f), Yaw = 45, Pitch = -75, Roll = -229, Twist = 20, Lean = 5.25f, Hip = 5.25f, Left = 1, Along = TwoHands },
            new Key { Time = 0.400f, Grip = new Vector3(0.159f, 1.785f, 0.263f), Yaw = 171.215f, Pitch = -15.771f, Roll = 9.646f, Twist = 14.625f, Lean = -6.501f, Hip = 9.191f, Left = 1, Along = TwoHands },
            Raised(0.600f),
            DrawUp[5],
            DrawUp[6],
            DrawUp[7],
            DrawUp[8]
        };
        /// <summary>
        /// RaiseUp with an extra key at 0.1 that starts from a wide right-side pose; Combo chooses
        /// it when the starting grip x exceeds HeavyOutFrom.
        /// </summary>
        private static readonly Key[] RaiseUpWide = new[]
        {
            new Key { Time = 0.100f, Grip = new Vector3(0.535f, 1.100f, 0.150f), Yaw = -10, Pitch = -50, Roll = -130.536f, Twist = 15, Lean = 14, Hip = 15 },
            RaiseUp[0], RaiseUp[1], RaiseUp[2], RaiseUp[3], RaiseUp[4], RaiseUp[5], RaiseUp[6]
        };
    }
}
