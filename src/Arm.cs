/*
 * Holds an arm's three joint positions and its three segment rotations.
 */
using UnityEngine;

namespace Iaido_Katana;

internal struct Arm
{
    internal Vector3 Shoulder;
    internal Vector3 Elbow;
    internal Vector3 Wrist;
    internal Quaternion Upper;
    internal Quaternion Lower;
    internal Quaternion Hand;
}
