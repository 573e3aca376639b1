/*
 * The stance's pose: where the right hand holds the grip and how the blade lies, the upper
 * body's turn and lean, where the left hand holds the scabbard, and the elbows' poles. Places
 * are in the body root's frame (x right, y up, z forward) from the feet, angles in degrees.
 * A fresh one holds the defaults: Plugin binds the config's stance entries to them and
 * IaiStance restores the rest from them each frame. The move samplers write into one.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal sealed class StanceSettings
    {
        // The right hand on the grip, in front of the left hip.
        internal Vector3 Grip = new Vector3(-0.05f, 1.00f, 0.20f);

        // The blade's turn, applied roll, then pitch, then yaw: yaw 180 points it straight
        // back and more turns it out to the left, pitch slopes it down, roll turns the edge
        // (-90 keeps it up in the scabbard).
        internal float BladeYaw = 205f;
        internal float BladePitch = 15f;
        internal float EdgeRoll = -90f;

        // When set, the blade's turn in the root's frame, used over yaw, pitch and roll.
        internal Quaternion? Attach;

        // The upper body: turned left (negative) and leaning forward.
        internal float SpineTwist = -25f;
        internal float SpineLean = 8f;

        // The hips' turn and how far the head looks down.
        internal float HipTurn;
        internal float HeadDown;

        // Whether the head is turned back to keep looking ahead.
        internal bool HeadForward = true;

        // The left hand: how much it is on the blade (1) or at LeftHand (0), and how far
        // along the blade from the right hand it holds the scabbard.
        internal float LeftOnBlade = 1f;
        internal float LeftAlongBlade = 0.15f;
        internal Vector3 LeftHand = new Vector3(-0.12f, 0.95f, 0.10f);

        // The way the scabbard's mouth faces, when a sampler sets it.
        internal Vector3 MouthAxis = Vector3.zero;

        // The elbows' poles, and the share of their bend kept from the pose they already
        // had. The right forearm may point up to RightWristLimit degrees from the hand (180
        // leaves it free).
        internal Vector3 RightElbow = new Vector3(0.40f, 1.10f, 0.10f);
        internal Vector3 LeftElbow = new Vector3(-0.50f, 1.00f, 0f);
        internal float RightNatural;
        internal float LeftNatural;
        internal float RightWristLimit = 180f;

        // The captured sheath place, when there is one: the scabbard's turn and the grip there.
        internal Quaternion? SheathAt;
        internal Vector3 SheathGrip = Vector3.zero;
    }
}
