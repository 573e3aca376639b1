/*
 * A player's run of a daisho move: which move plays on which rig, its clock and hit-stop, the next
 * cut to fire, the last sampled frame kept for the tail, and the wakizashi's and its scabbard's
 * places and objects. IaiStance steps it every frame; timers use -1 for "not running".
 */
using UnityEngine;

namespace Iaido_Katana
{
    internal sealed class DaishoPlay
    {
        // the move playing, null when none; a parry or a ranbu
        internal DaishoMove Move;
        internal bool IsParry;
        // the rig the move data is read for: 0 male, 1 female
        internal int Rig;

        // when the clock started (moved later by a hit-stop) and when the move really began,
        // which the ranbu's ease-in counts from
        internal float Start;
        internal float Began;
        // the move time this frame
        internal float T;
        // hit-stop: until HoldUntil the clock reads HoldAt
        internal float HoldUntil = -1;
        internal float HoldAt;

        // the next cut (or parry beat) whose effects have not fired yet
        internal int NextCut;
        // the counters last seen in the player's ZDO; -1 until the first read
        internal int SeenParry = -1;
        internal int SeenRanbu = -1;
        // an effect threw once, so it is not logged again
        internal bool Failed;

        // the last written frame of the mapped bones and hips, which the tail fades out from
        internal readonly Quaternion[] Last = new Quaternion[DaishoData.BoneCount];
        internal Vector3 LastHips;
        internal float TailStart = -1;

        // the wakizashi and its scabbard as sampled, relative to the body, and how far the
        // left hand holds the blade
        internal bool HasWaki;
        internal Vector3 WakiPos;
        internal Quaternion WakiRot;
        internal Vector3 SayaPos;
        internal Quaternion SayaRot;
        internal float Hold;
        // the wakizashi is out of its scabbard, so a click plays when it comes home
        internal bool WakiOut;

        // the shown parts and the wakizashi's trail
        internal GameObject Saya;
        internal GameObject Blade;
        internal BladeTrail Trail;
        internal bool TrailOn;
    }
}
