/*
 * Solves the stance's body from its settings: where the sword is held, the arms reaching it with
 * two-bone IK, the legs stepping onto their foot places, the hips sinking and turning, and the
 * spine and head turns. Every place is in world space, built from the stance origin (the feet
 * under the hips) and the body root's turn; the settings' places are in the root's frame.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal static class StanceSolver
    {
        /// <summary>
        /// Where the hips sit above the stance origin on a standing player, in the root's frame.
        /// </summary>
        internal static readonly Vector3 RestHips = new Vector3(0f, 0.91f, 0f);

        private static readonly Vector3 Forward = new Vector3(0, 0, 1);
        private static readonly Vector3 Up = new Vector3(0, 1, 0);

        /// <summary>
        /// Where each elbow bent last frame, in the root's frame, so a new bend turns toward the
        /// wanted one by at most MaxTurn degrees a frame. Has false takes the next bend as it is.
        /// </summary>
        internal sealed class ElbowMemory
        {
            internal bool Has;
            internal float MaxTurn;
            internal Vector3 Right;
            internal Vector3 Left;
        }

        /// <summary>
        /// The sword in the hand: the grip's place, the hand attach's turn (the blade along its
        /// forward, the edge along its right) and the blade's direction, tip-ward, which is also
        /// the way the scabbard's mouth faces. Attach, when set, is the turn in the root's frame;
        /// otherwise it is built from pitch, yaw and roll in degrees.
        /// </summary>
        internal static void Sword(Vector3 origin, Quaternion root, StanceSettings s,
            out Vector3 grip, out Quaternion attach, out Vector3 mouth)
        {
            Quaternion local = s.Attach ?? QMath.Euler(s.BladePitch, s.BladeYaw, s.EdgeRoll);
            grip = origin + QMath.Rotate(root, s.Grip);
            attach = QMath.Mul(root, local);
            mouth = QMath.Rotate(attach, Forward);
        }

        /// <summary>
        /// Both arms: the right hand so the attach holds the sword where Sword puts it, the left
        /// hand on the blade at LeftAlongBlade, or at LeftHand off it, blended by LeftOnBlade.
        /// The elbows bend toward their poles, mixed with where they already bent by the natural
        /// shares, and turn no faster than the memory allows. attachPos and attachRot are the
        /// attach's local place under the hand, handScale the hand's world scale.
        /// </summary>
        internal static void Solve(Vector3 origin, Quaternion root, StanceSettings s, ref Arm right, ref Arm left,
            Vector3 attachPos, Quaternion attachRot, float handScale, ElbowMemory elbows)
        {
            Sword(origin, root, s, out Vector3 grip, out Quaternion attach, out Vector3 axis);

            // The hand's turn follows from the attach's, and the wrist sits back from the grip by
            // the attach's offset in the hand.
            Quaternion hand = QMath.Normalize(QMath.Mul(attach, QMath.Conj(attachRot)));
            Vector3 offset = QMath.Rotate(hand, attachPos * handScale);
            Vector3 wrist = grip - offset;

            Vector3 line = Line(right, wrist);
            Vector3 bend = Bend(right, line, origin + QMath.Rotate(root, s.RightElbow), s.RightNatural);
            bend = WristLimit(right, wrist, line, bend, offset, s.RightWristLimit);
            bend = Remember(ref elbows.Right, elbows, root, bend, line);
            Reach(ref right, wrist, bend);
            right.Hand = hand;

            // The left hand goes where the blade really is, after a grip out of reach was clamped.
            Vector3 held = right.Wrist + offset;
            Vector3 onBlade = held + axis * s.LeftAlongBlade;
            Vector3 offBlade = origin + QMath.Rotate(root, s.LeftHand);
            Vector3 target = Vector3.Lerp(offBlade, onBlade, Mathf.Clamp01(s.LeftOnBlade));

            line = Line(left, target);
            bend = Bend(left, line, origin + QMath.Rotate(root, s.LeftElbow), s.LeftNatural);
            bend = Remember(ref elbows.Left, elbows, root, bend, line);
            Quaternion lower = left.Lower;
            Reach(ref left, target, bend);
            // The left wrist keeps its bend: the hand is carried by the forearm's turn.
            left.Hand = QMath.Normalize(QMath.Mul(QMath.Mul(left.Lower, QMath.Conj(lower)), left.Hand));
            elbows.Has = true;
        }

        /// <summary>
        /// One leg, after the hips moved. At weight 0 the foot stays where it was before (before)
        /// and the knee keeps its side; at 1 the foot stands at its place from the feet, lifted by
        /// foot.y, turned footTurn degrees from the root, and the knee bends toward its pole
        /// (knee, from the feet). The chain's Hand is the foot.
        /// </summary>
        internal static void Leg(ref Arm leg, Arm before, Vector3 feet, Quaternion root,
            Vector3 foot, float footTurn, Vector3 knee, float weight)
        {
            weight = Mathf.Clamp01(weight);
            // The ankle keeps its height above the ground.
            Vector3 up = QMath.Rotate(root, Up);
            float ankle = Mathf.Max(0f, QMath.Dot(before.Wrist - feet, up));
            Vector3 place = feet + QMath.Rotate(root, new Vector3(foot.x, ankle + foot.y, foot.z));
            Vector3 target = Vector3.Lerp(before.Wrist, place, weight);

            Vector3 line = Line(leg, target);
            Vector3 kept = Across(before.Elbow - before.Shoulder, line, leg.Elbow - leg.Shoulder);
            Vector3 pole = Across(feet + QMath.Rotate(root, knee) - leg.Shoulder, line, kept);
            Vector3 bend = Across(kept + (pole - kept) * weight, line, kept);
            Reach(ref leg, target, bend);

            float turn = Mathf.DeltaAngle(Yaw(root, before.Hand), footTurn);
            Quaternion turned = QMath.Mul(Turn(root, QMath.Euler(0, turn, 0)), before.Hand);
            leg.Hand = QMath.Nlerp(before.Hand, turned, weight);
        }

        /// <summary>
        /// The hips sunk by the crouch at a weight: dropped, moved back, then pitched and turned in
        /// the root's frame.
        /// </summary>
        internal static void Hips(Quaternion root, CrouchSettings legs, float weight, ref Vector3 pos, ref Quaternion rot)
        {
            pos += QMath.Rotate(root, new Vector3(0, -legs.HipDrop, -legs.HipBack) * weight);
            rot = QMath.Normalize(QMath.Mul(Turn(root, QMath.Euler(legs.HipPitch * weight, legs.HipTurn * weight, 0)), rot));
        }

        /// <summary>
        /// The upper body's world turn: the lean forward, then the twist about the root's up.
        /// </summary>
        internal static Quaternion Spine(Quaternion root, StanceSettings s)
        {
            return Turn(root, QMath.Euler(s.SpineLean, s.SpineTwist, 0));
        }

        /// <summary>
        /// The turn the head is given back so it keeps looking ahead: the spine's turn with the
        /// head tipped up by HeadDown, so undoing it leaves the head looking HeadDown degrees down.
        /// </summary>
        internal static Quaternion Head(Quaternion root, StanceSettings s)
        {
            return QMath.Mul(Spine(root, s), Turn(root, QMath.Euler(-s.HeadDown, 0, 0)));
        }

        /// <summary>
        /// A turn given in the root's frame (its x right, y up, z forward), as a world turn.
        /// </summary>
        internal static Quaternion Turn(Quaternion root, Quaternion local)
        {
            return QMath.Mul(QMath.Mul(root, local), QMath.Conj(root));
        }

        /// <summary>
        /// Half of a turn, about the same axis: twice it gives the turn back.
        /// </summary>
        internal static Quaternion Half(Quaternion q)
        {
            if (q.w < 0)
            {
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            }
            return QMath.Normalize(new Quaternion(q.x, q.y, q.z, q.w + 1f));
        }

        /// <summary>
        /// How far rot is turned about the root's up from the root, in degrees from -180 to 180,
        /// positive to the right: the twist part of the turn between them.
        /// </summary>
        internal static float Yaw(Quaternion root, Quaternion rot)
        {
            Quaternion local = QMath.Mul(QMath.Conj(root), rot);
            float yaw = 2f * Mathf.Atan2(local.y, local.w) * Mathf.Rad2Deg;
            return Mathf.DeltaAngle(0f, yaw);
        }

        /// <summary>
        /// How much of the chest's yaw the torso hold takes back.
        /// </summary>
        internal static float ChestBack(float yaw, float hold)
        {
            return Mathf.DeltaAngle(0f, yaw) * Mathf.Clamp01(hold);
        }

        // The way from the chain's root to its target, or its current reach when they meet.
        private static Vector3 Line(Arm arm, Vector3 target)
        {
            Vector3 to = target - arm.Shoulder;
            if (to.sqrMagnitude > 1e-10f)
            {
                return QMath.Norm(to);
            }
            to = arm.Wrist - arm.Shoulder;
            return to.sqrMagnitude > 1e-10f ? QMath.Norm(to) : Forward;
        }

        // The side the elbow bends to: toward the pole, mixed with where it bends now by natural.
        private static Vector3 Bend(Arm arm, Vector3 line, Vector3 pole, float natural)
        {
            Vector3 now = Across(arm.Elbow - arm.Shoulder, line, pole - arm.Shoulder);
            Vector3 toPole = Across(pole - arm.Shoulder, line, now);
            return Across(toPole + (now - toPole) * Mathf.Clamp01(natural), line, toPole);
        }

        // The unit part of v square to the line, from fallback when v lies along it.
        private static Vector3 Across(Vector3 v, Vector3 line, Vector3 fallback)
        {
            Vector3 p = v - line * QMath.Dot(v, line);
            if (p.sqrMagnitude < 1e-10f)
            {
                p = fallback - line * QMath.Dot(fallback, line);
            }
            if (p.sqrMagnitude < 1e-10f)
            {
                p = QMath.Cross(line, Mathf.Abs(line.y) < 0.9f ? Up : Forward);
            }
            return QMath.Norm(p);
        }

        /// <summary>
        /// Swings the elbow round the shoulder-to-wrist line, as little as it takes, until the
        /// forearm points within limit degrees of the hand (wrist to grip). Past what any swing
        /// gives, the elbow goes to the side that bends the wrist least.
        /// </summary>
        private static Vector3 WristLimit(Arm arm, Vector3 wrist, Vector3 line, Vector3 bend, Vector3 hand, float limit)
        {
            float a = (arm.Elbow - arm.Shoulder).magnitude;
            float b = (arm.Wrist - arm.Elbow).magnitude;
            if (limit >= 180f || a < 1e-5f || b < 1e-5f || hand.sqrMagnitude < 1e-10f)
            {
                return bend;
            }
            Place(a, b, (wrist - arm.Shoulder).magnitude, out float dist, out float along, out float height);
            Vector3 h = QMath.Norm(hand);
            Vector3 hp = h - line * QMath.Dot(h, line);
            float across = hp.magnitude;
            if (height < 1e-5f || across < 1e-5f)
            {
                return bend;
            }
            // The forearm is line * (dist - along) - bend * height, b long; its angle to the hand
            // is within the limit while bend's share along hp stays at or under most.
            float most = (QMath.Dot(h, line) * (dist - along) - b * Mathf.Cos(limit * Mathf.Deg2Rad)) / (height * across);
            Vector3 u = hp / across;
            Vector3 k = QMath.Cross(line, u);
            float cos = QMath.Dot(bend, u);
            if (cos <= most)
            {
                return bend;
            }
            float sin = QMath.Dot(bend, k);
            float angle = Mathf.Acos(Mathf.Clamp(most, -1f, 1f)) * (sin >= 0 ? 1f : -1f);
            return u * Mathf.Cos(angle) + k * Mathf.Sin(angle);
        }

        // Turns the remembered bend toward the wanted one by at most MaxTurn degrees, kept in the
        // root's frame so the body's own turning does not count.
        private static Vector3 Remember(ref Vector3 last, ElbowMemory elbows, Quaternion root, Vector3 bend, Vector3 line)
        {
            Vector3 want = QMath.Rotate(QMath.Conj(root), bend);
            if (!elbows.Has || last.sqrMagnitude < 1e-10f)
            {
                last = want;
                return bend;
            }
            float angle = Vector3.Angle(last, want);
            if (angle > elbows.MaxTurn && angle > 1e-3f)
            {
                want = Vector3.Slerp(last, want, Mathf.Max(0f, elbows.MaxTurn) / angle);
            }
            last = want;
            return Across(QMath.Rotate(root, want), line, bend);
        }

        // The reach along the line, clamped between the folded and the straight chain, and where
        // the middle joint sits: along the line and out from it.
        private static void Place(float a, float b, float want, out float dist, out float along, out float height)
        {
            dist = Mathf.Clamp(want, Mathf.Abs(a - b) + 1e-4f, a + b);
            along = (a * a + dist * dist - b * b) / (2f * dist);
            along = Mathf.Clamp(along, -a, a);
            height = Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
        }

        /// <summary>
        /// Two-bone IK: the chain's end goes to target, or as near as it reaches along the line to
        /// it, the middle joint bent out to the bend side. The two segments are turned so their
        /// bend plane follows: Upper and Lower are the new world turns, the joint places are moved.
        /// </summary>
        private static void Reach(ref Arm arm, Vector3 target, Vector3 bend)
        {
            Vector3 upper = arm.Elbow - arm.Shoulder;
            Vector3 lower = arm.Wrist - arm.Elbow;
            float a = upper.magnitude;
            float b = lower.magnitude;
            if (a < 1e-5f || b < 1e-5f)
            {
                return;
            }
            Vector3 line = Line(arm, target);
            Place(a, b, (target - arm.Shoulder).magnitude, out float dist, out float along, out float height);
            Vector3 side = Across(bend, line, upper);
            Vector3 elbow = arm.Shoulder + line * along + side * height;
            Vector3 wrist = arm.Shoulder + line * dist;

            // The bend plane's normal before and after; a straight chain before takes the one it
            // would have bent in toward the same side.
            Vector3 normal = QMath.Cross(side, line);
            Vector3 was = QMath.Cross(upper, lower);
            if (was.sqrMagnitude < 1e-10f * a * a * b * b)
            {
                Vector3 u = upper / a;
                was = QMath.Cross(Across(bend, u, side), u);
            }
            was = QMath.Norm(was);

            Quaternion upperTurn = QMath.Mul(QMath.Look(elbow - arm.Shoulder, normal), QMath.Conj(QMath.Look(upper, was)));
            Quaternion lowerTurn = QMath.Mul(QMath.Look(wrist - elbow, normal), QMath.Conj(QMath.Look(lower, was)));
            arm.Upper = QMath.Normalize(QMath.Mul(upperTurn, arm.Upper));
            arm.Lower = QMath.Normalize(QMath.Mul(lowerTurn, arm.Lower));
            arm.Elbow = elbow;
            arm.Wrist = wrist;
        }
    }
}
