/*
 * Holds the data of one two-sword move: its cuts, each tied to a blade with three timing values
 * and a shape path, plus its length, frame count, name and two rigs of float arrays and snap
 * flags.
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal sealed class DaishoMove
    {
        // One cut of a run, on the katana or the wakizashi.
        internal struct Cut
        {
            internal bool Wakizashi;
            internal float Hit;
            internal float From;
            internal float To;
            internal Vector3[] Shape;
        }

        internal sealed class Rig
        {
            internal bool[] Snap;
            internal float[] Bones;
            internal float[] Hips;
            internal float[] Waki;
            internal float[] Saya;
            internal float[] Kata;
            internal float[] Hold;
            internal float[] Tips;
        }

        internal DaishoMove.Cut[] Cuts;
        internal float Length;
        internal int Frames;
        /// <summary>
        /// Always two slots, both null until they are filled.
        /// </summary>
        internal readonly Rig[] Rigs = new Rig[2];
        internal string Name;
    }
}
