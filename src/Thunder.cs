/*
 * Poses a sword cut over time. The motion runs as a crouch-in, the cut, a hold, the sheathe and a
 * rise back to the stance, and Sample picks the phase from t. Within a phase, Sample either
 * splines through fixed keys with Through or blends two keys. It then writes every pose field into
 * the caller's StanceSettings. The phase bounds are prep plus the constants below, and SheathedAt
 * and Length give the same sums to callers.
 */
using UnityEngine;

namespace Iaido_Katana
{
    /// <summary>
    /// The fast cut. From the crouch the blade comes off in one motion and finishes above the
    /// right shoulder, is held, sheathed, and the body rises back into the stance.
    /// </summary>
    internal static class Thunder
    {
        /// <summary>
        /// Phase durations, in the same time units as t and prep. Prep is the caller's start of the
        /// cut, so the crouch-in only fully lands when prep is at least CrouchIn.
        /// </summary>
        internal const float CrouchIn = 0.30f;
        internal const float Cut = 0.12f;
        internal const float Hold = 0.80f;
        internal const float Sheathe = 0.45f;
        internal const float Rise = 0.35f;

        /// <summary>
        /// Distance along the blade that the left hand sits at while crouched, blended in by the
        /// crouch weight.
        /// </summary>
        private const float CrouchLeftAlong = 0.4f;
        /// <summary>
        /// Fraction of the sheath mouth vector by which the grip is pulled back before the final
        /// slide home.
        /// </summary>
        private const float SheatheOut = 0.20f;

        /// <summary>The instant the blade is home.</summary>
        internal static float SheathedAt(float prep) { return prep + Cut + Hold + Sheathe; }

        /// <summary>
        /// For example, prep = 0.30 gives a sheathed time of 0.30 + 0.12 + 0.80 + 0.45 = 1.67 and a
        /// length of 2.02.
        /// </summary>
        internal static float Length(float prep) { return SheathedAt(prep) + Rise; }

        /// <summary>
        /// Read once from a default CrouchSettings when the type initialises and shared by the
        /// normal and crouched keys, so the hip does not move between them.
        /// </summary>
        private static readonly float GatherHip = new CrouchSettings().HipTurn;

        /// <summary>
        /// The keys of the cut, run after the crouched pose.
        /// </summary>
        private static readonly Key[] CutKeys =
        {
            new Key { Time = 0.03f, Grip = new Vector3(0.45f, 1.06f, 0.32f), Yaw = 310f, Pitch = -10f, Roll = -126f, Twist = -5f,  Lean = 41f,   Left = 0, Hip = -15f, Head = 15f },
            new Key { Time = 0.05f, Grip = new Vector3(0.71f, 1.33f, 0.006f), Yaw = 352.7f, Pitch = -4.4f, Roll = -88f, Twist = 10f,      Lean = 50.8f, Left = 0, Hip = 4.9f,  Head = 20f },
            new Key { Time = 0.07f, Grip = new Vector3(0.59f, 1.43f, -0.30f), Yaw = 391.5f, Pitch = -5f, Roll = -84f, Twist = 11f,      Lean = 53.5f, Left = 0, Hip = 20f,   Head = 25f },
            new Key { Time = 0.12f, Grip = new Vector3(0.19f, 1.51f, -0.53f), Yaw = 450f, Pitch = -5f, Roll = -75f, Twist = 27f,     Lean = 59.5f, Left = 0, Hip = 35f,   Head = 35f },
        };

        /// <summary>
        /// Small step back to prepare the sheathe.
        /// </summary>
        private static readonly Key SheatheBack = new Key
        {
            Grip = new Vector3(0.555f, 1.10f, -0.13f), Yaw = 374.8f, Pitch = -1f, Roll = -118f,
            Twist = 13.7f, Lean = 55f, Left = 0, Hip = 5f, Head = 30f,
        };

        /// <summary>
        /// Arm parked down by the left hip, the elbow only turned out slightly.
        /// </summary>
        private static readonly Vector3 CrouchLeftElbow = new Vector3(-0.6f, 1f, 0.4f);

        /// <summary>
        /// The middle of the way back to the sheath.
        /// </summary>
        private static readonly Key SheatheMid = new Key
        {
            Grip = new Vector3(0.59f, 1.0f, 0.52f), Yaw = 315f, Pitch = -15f, Roll = -125f,
            Twist = 5f, Lean = 39f, Left = 0, Hip = 3f, Head = 15f
        };

        /// <summary>
        /// Spline times for the four sheathe keys, as fractions of the sheathe phase; past 0.75 the
        /// blend toward the crouched pose takes over.
        /// </summary>
        private static readonly float[] SheatheTimes = { 0f, 0.2f, 0.45f, 0.75f };

        private static Key Crouched(StanceSettings stance)
        {
            // Head is not set, so it is zero here and in the normal key, and HeadDown eases toward
            // zero at the crouch and the rise.
            return new Key
            {
                Grip = stance.Grip + new Vector3(-0.1f, -0.17f, 0.26f),
                Yaw = stance.BladeYaw - 15f, Pitch = stance.BladePitch - 11f, Roll = stance.EdgeRoll - 5f,
                Twist = stance.SpineTwist + 3f, Lean = stance.SpineLean + 35f, Left = 1,
                Hip = GatherHip
            };
        }

        internal static void Sample(
            float t, float prep, StanceSettings stance, StanceSettings into, out float crouch)
        {
            Key crouched = Crouched(stance);
            Key normal = new Key
            {
                Grip = stance.Grip,
                Yaw = stance.BladeYaw, Pitch = stance.BladePitch, Roll = stance.EdgeRoll,
                Twist = stance.SpineTwist, Lean = stance.SpineLean, Left = 1,
                Hip = GatherHip
            };

            Key a; Key b; float u;
            // Absolute phase ends. Anything before prep is crouch-in and anything from sheathed on
            // is the rise.
            float cut = prep + Cut;
            float held = cut + Hold;
            float sheathed = held + Sheathe;
            // u is not clamped here; Smooth clamps it, so a prep longer than CrouchIn just holds
            // the crouch. The crouch weight is smoothed once here, and the pose is smoothed again
            // at the shared blend below.
            if (t < prep)                { a = normal; b = crouched; u = t / CrouchIn; crouch = Smooth(u); }
            else if (t < cut)
            {
                // The crouched pose followed by the cut keys, splined through.
                Key[] run = new Key[CutKeys.Length + 1];
                float[] times = new float[CutKeys.Length + 1];
                // The crouched pose becomes key zero at time zero (the default array value), so
                // the spline starts exactly where the crouch ended.
                run[0] = crouched;
                for (int i = 0; i < CutKeys.Length; i++) { run[i + 1] = CutKeys[i]; times[i + 1] = CutKeys[i].Time; }
                a = b = Through(run, times, t - prep); u = 0; crouch = 1;
            }
            else if (t < held)           { a = b = CutKeys[CutKeys.Length - 1]; u = 0; crouch = 1; }
            else if (t < sheathed)
            {
                // The blade back to the sheath, the left hand off it.
                float u0 = (t - held) / Sheathe;
                // toBack is the crouched pose with the blade drawn partly out of the sheath and
                // the left hand off, the point where the arc ends and the straight slide begins.
                Key toBack = crouched;
                StanceSettings hilt = new StanceSettings
                {
                    Grip = crouched.Grip, BladeYaw = crouched.Yaw,
                    BladePitch = crouched.Pitch, EdgeRoll = crouched.Roll
                };
                StanceSolver.Sword(Vector3.zero, Quaternion.identity, hilt, out _, out _, out Vector3 mouth);
                // The grip moves back along the solved mouth vector scaled by 0.20, so the last
                // stretch of the sheathe moves along that line.
                toBack.Grip -= mouth * SheatheOut;
                toBack.Left = 0;

                // For example, u0 = 0.875 is past the spline, giving u = (0.875 - 0.75) / 0.25 =
                // 0.5. That is halfway from toBack to crouched, and the left hand goes from 0 back
                // to 1.
                if (u0 < 0.75f)
                {
                    a = b = Through(
                        new[] { CutKeys[CutKeys.Length - 1], SheatheBack, SheatheMid, toBack },
                        SheatheTimes, u0);
                    u = 0;
                }
                else { a = toBack; b = crouched; u = (u0 - 0.75f) / 0.25f; }
                crouch = 1;
            }
            else                         { a = crouched; b = normal; u = (t - sheathed) / Rise; crouch = 1 - Smooth(u); }

            // Every branch sets u so one linear blend serves all phases; spline branches set a = b
            // with u = 0, so the blend returns the spline key unchanged. Yaw values above 360 are
            // not wrapped, so 450 blends as 450.
            u = Smooth(u);
            into.Grip = a.Grip + (b.Grip - a.Grip) * u;
            into.BladeYaw = a.Yaw + (b.Yaw - a.Yaw) * u;
            into.BladePitch = a.Pitch + (b.Pitch - a.Pitch) * u;
            into.EdgeRoll = a.Roll + (b.Roll - a.Roll) * u;
            into.SpineTwist = a.Twist + (b.Twist - a.Twist) * u;
            into.SpineLean = a.Lean + (b.Lean - a.Lean) * u;
            into.LeftOnBlade = a.Left + (b.Left - a.Left) * u;
            into.HipTurn = a.Hip + (b.Hip - a.Hip) * u;
            into.HeadDown = a.Head + (b.Head - a.Head) * u;

            // The crouch weight drives this, so the left hand slides toward 0.4 along the blade
            // during the crouch and back during the rise.
            into.LeftAlongBlade = stance.LeftAlongBlade + (CrouchLeftAlong - stance.LeftAlongBlade) * crouch;

            var heldSword = new StanceSettings
            {
                Grip = crouched.Grip, BladeYaw = crouched.Yaw, BladePitch = crouched.Pitch, EdgeRoll = crouched.Roll
            };
            // The left hand and mouth axis always come from the crouched hilt, whatever the phase,
            // so they stay fixed for the whole motion.
            StanceSolver.Sword(Vector3.zero, Quaternion.identity, heldSword, out Vector3 grip, out _, out Vector3 axis);
            into.LeftHand = grip + axis * CrouchLeftAlong;
            into.MouthAxis = axis;
            into.HeadForward = stance.HeadForward;

            into.RightElbow = stance.RightElbow;
            into.LeftElbow = CrouchLeftElbow;
            into.Attach = null;
        }

        private static float Smooth(float u)
        {
            // Clamping makes out-of-range phase fractions hold at an end. The cubic 3u² − 2u³ has
            // zero slope at both ends, for example 0.5 maps to 0.5 and 0.25 maps to 0.15625.
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// A Catmull-Rom through the keys of the run, on the section that holds x.
        /// </summary>
        private static Key Through(Key[] run, float[] times, float x)
        {
            // Steps to the section whose end time is at least x, capped at the last section. For
            // example, x = 0.06 on the cut times 0, 0.03, 0.05, 0.07, 0.12 stops at i = 2, the
            // 0.05 to 0.07 span.
            int i = 0;
            while (i < run.Length - 2 && x > times[i + 1]) i++;
            Key b = run[i], c = run[i + 1];
            // At the first and last sections the missing neighbour repeats the end key, and its
            // time is passed as NaN.
            Key a = i > 0 ? run[i - 1] : b;
            Key d = i + 2 < run.Length ? run[i + 2] : c;
            // A local function captures the four section times and x, so each field is splined the
            // same way.
            float t0 = i > 0 ? times[i - 1] : float.NaN, t1 = times[i], t2 = times[i + 1],
                  t3 = i + 2 < run.Length ? times[i + 2] : float.NaN;
            float At(float va, float vb, float vc, float vd)
            { return Spline.Through(t0, t1, t2, t3, va, vb, vc, vd, x); }
            return new Key
            {
                Grip = new Vector3(At(a.Grip.x, b.Grip.x, c.Grip.x, d.Grip.x),
                                   At(a.Grip.y, b.Grip.y, c.Grip.y, d.Grip.y),
                                   At(a.Grip.z, b.Grip.z, c.Grip.z, d.Grip.z)),
                Yaw  = At(a.Yaw,  b.Yaw,  c.Yaw,  d.Yaw),
                Pitch = At(a.Pitch, b.Pitch, c.Pitch, d.Pitch),
                Roll  = At(a.Roll,  b.Roll,  c.Roll,  d.Roll),
                Twist = At(a.Twist, b.Twist, c.Twist, d.Twist),
                Lean  = At(a.Lean,  b.Lean,  c.Lean,  d.Lean),
                Left  = Mathf.Clamp01(At(a.Left, b.Left, c.Left, d.Left)),
                Hip   = At(a.Hip, b.Hip, c.Hip, d.Hip),
                Head  = At(a.Head, b.Head, c.Head, d.Head)
            };
        }

        private struct Key
        {
            /// <summary>
            /// Time is read only from the cut keys; the sheathe keys get their times from
            /// SheatheTimes.
            /// </summary>
            internal float Time, Yaw, Pitch, Roll, Twist, Lean, Left, Hip, Head;
            internal Vector3 Grip;
        }
    }
}
