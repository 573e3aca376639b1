/*
 * The legs under a pose: how far the hips drop, move back, pitch and turn, where each foot
 * stands and turns and where each knee points. Places are in the body root's frame from the
 * feet, angles in degrees. A fresh one holds the thunderclap's crouch.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal sealed class CrouchSettings
    {
        // The hips: down, back (negative is forward), pitched forward and turned (negative is
        // to the left).
        internal float HipDrop = 0.22f;
        internal float HipBack = 0.08f;
        internal float HipPitch = 10f;
        internal float HipTurn = -20f;

        // The feet, right one ahead and left one back, y lifting them.
        internal Vector3 RightFoot = new Vector3(0.14f, 0f, 0.30f);
        internal Vector3 LeftFoot = new Vector3(-0.14f, 0f, -0.30f);
        internal float RightFootTurn = 0f;
        internal float LeftFootTurn = -30f;

        // The knees' poles.
        internal Vector3 RightKnee = new Vector3(0.20f, 0.50f, 1.00f);
        internal Vector3 LeftKnee = new Vector3(-0.25f, 0.30f, 0.50f);

        // From a to b by u, into into (which may be a or b). At 0 it copies a.
        internal static void Lerp(CrouchSettings a, CrouchSettings b, float u, CrouchSettings into)
        {
            into.HipDrop = a.HipDrop + (b.HipDrop - a.HipDrop) * u;
            into.HipBack = a.HipBack + (b.HipBack - a.HipBack) * u;
            into.HipPitch = a.HipPitch + (b.HipPitch - a.HipPitch) * u;
            into.HipTurn = a.HipTurn + (b.HipTurn - a.HipTurn) * u;
            into.RightFoot = a.RightFoot + (b.RightFoot - a.RightFoot) * u;
            into.LeftFoot = a.LeftFoot + (b.LeftFoot - a.LeftFoot) * u;
            into.RightFootTurn = a.RightFootTurn + (b.RightFootTurn - a.RightFootTurn) * u;
            into.LeftFootTurn = a.LeftFootTurn + (b.LeftFootTurn - a.LeftFootTurn) * u;
            into.RightKnee = a.RightKnee + (b.RightKnee - a.RightKnee) * u;
            into.LeftKnee = a.LeftKnee + (b.LeftKnee - a.LeftKnee) * u;
        }
    }
}
