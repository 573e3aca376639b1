/*
 * Loads the baked daisho moves from the dll's embedded data once, on first access to either move,
 * and keeps the parry and ranbu as per-frame arrays for two rigs. Sample, Tips and KatanaEnd turn
 * a time in seconds into a frame index and a blend weight, then read the flat arrays through the Q
 * and V helpers. Bones are blended with a shortest-path normalized lerp, and positions with a
 * plain lerp. A snap frame stops blending so the pose jumps. If loading fails, both moves stay
 * null, and callers must handle that.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Iaido_Katana
{
    // The daisho moves, baked into the dll (daisho_moves.bin): the body pose
    // and the weapons' positions for both rigs, 180 poses a second, plus every
    // move's cut blades. The pose is sampled and blended per frame. A file
    // that is missing or does not read removes the animations, never the mod.
    internal static class DaishoData
    {
        // the skeleton, as the baked pose records it: the hips first, then the
        // rest of the humanoid rig
        internal const int BoneCount = 16;
        /// <summary>
        /// The order here is the order of each frame's 16 bone slots in Rig.Bones, so a name's
        /// index is its slot.
        /// </summary>
        internal static readonly string[] BoneNames =
        {
            "Hips",
            "LeftUpLeg", "LeftLeg", "LeftFoot",
            "RightUpLeg", "RightLeg", "RightFoot",
            "Spine1", "Spine2",
            "Neck",
            "RightArm", "RightForeArm", "RightHand",
            "LeftArm", "LeftForeArm", "LeftHand",
        };

        // every pose was recorded 180 times a second
        internal const float Rate = 180f;

        /// <summary>
        /// The manifest resource name, which is the default namespace plus the file name.
        /// </summary>
        private const string Resource = "Iaido_Katana.daisho_moves.bin";

        private static DaishoMove _parry;
        private static DaishoMove _ranbu;
        /// <summary>
        /// This is set before reading starts, so a missing or broken file is tried once per session
        /// and not on every access.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Every access runs Load first, and afterwards it may return null when the data was
        /// missing, unreadable or had no move of that name.
        /// </summary>
        internal static DaishoMove Parry { get { Load(); return _parry; } }
        internal static DaishoMove Ranbu { get { Load(); return _ranbu; } }

        internal static void Load()
        {
            if (_loaded) return;
            // Set before the try, so even a throw leaves the load marked as done.
            _loaded = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
                {
                    if (stream == null)
                    {
                        Plugin.Log?.LogWarning("daisho moves: the pose data is not in the dll");
                        return;
                    }
                    Read(stream);
                }
            }
            catch (Exception e)
            {
                // A read can fail after one move was already stored, so both are cleared and a
                // half-loaded set is never used.
                _ranbu = null;
                _parry = null;
                Plugin.Log?.LogWarning("daisho moves: the pose data could not be read: " + e.Message);
            }
        }

        // the poses: a "DSH1" tag, the move count, then per move its name,
        // length, frame count, cuts and the two rigs' frames
        internal static void Read(Stream stream)
        {
            using (BinaryReader r = new BinaryReader(stream))
            {
                // The default UTF-8 reader decodes the four tag bytes, so any other tag stops the
                // read before the count is trusted.
                if (new string(r.ReadChars(4)) != "DSH1")
                    throw new InvalidDataException("not a daisho pose file");
                int count = r.ReadInt32();
                for (int m = 0; m < count; m++)
                {
                    // The name has a one-byte length prefix, so it is at most 255 characters.
                    // Frames sizes every array below and must be at least 1 for Sample to index.
                    DaishoMove move = new DaishoMove
                    {
                        Name = new string(r.ReadChars(r.ReadByte())),
                        Length = r.ReadSingle(),
                        Frames = r.ReadInt32(),
                    };

                    int cuts = r.ReadInt32();
                    move.Cuts = new DaishoMove.Cut[cuts];
                    for (int c = 0; c < cuts; c++)
                    {
                        DaishoMove.Cut cut = new DaishoMove.Cut
                        {
                            Wakizashi = r.ReadByte() == 1,
                            Hit = r.ReadSingle(),
                            From = r.ReadSingle(),
                            To = r.ReadSingle(),
                        };
                        // A point count, then that many x, y, z float triples.
                        cut.Shape = new Vector3[r.ReadInt32()];
                        for (int p = 0; p < cut.Shape.Length; p++)
                            cut.Shape[p] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        move.Cuts[c] = cut;
                    }

                    // Rig 0 and rig 1 are stored back to back. The rigIndex argument of the
                    // samplers picks one.
                    for (int w = 0; w < 2; w++)
                    {
                        int frames = move.Frames;
                        DaishoMove.Rig rig = new DaishoMove.Rig
                        {
                            Snap = new bool[frames],
                            Bones = new float[frames * BoneCount * 4],
                            Hips = new float[frames * 3],
                            Waki = new float[frames * 7],
                            Kata = new float[frames * 7],
                            Saya = new float[frames * 7],
                            Hold = new float[frames],
                            Tips = new float[frames * 6],
                        };
                        // Each frame is 1 snap byte plus 95 floats (64 bone, 3 hips, 3 × 7 grips,
                        // 1 hold, 6 tips), so it is 381 bytes. Each 7-float grip is a position
                        // followed by an x, y, z, w rotation.
                        for (int f = 0; f < frames; f++)
                        {
                            rig.Snap[f] = r.ReadByte() == 1;
                            for (int i = 0; i < BoneCount * 4; i++) rig.Bones[f * BoneCount * 4 + i] = r.ReadSingle();
                            for (int i = 0; i < 3; i++) rig.Hips[f * 3 + i] = r.ReadSingle();
                            for (int i = 0; i < 7; i++) rig.Waki[f * 7 + i] = r.ReadSingle();
                            for (int i = 0; i < 7; i++) rig.Kata[f * 7 + i] = r.ReadSingle();
                            for (int i = 0; i < 7; i++) rig.Saya[f * 7 + i] = r.ReadSingle();
                            rig.Hold[f] = r.ReadSingle();
                            for (int i = 0; i < 6; i++) rig.Tips[f * 6 + i] = r.ReadSingle();
                        }
                        move.Rigs[w] = rig;
                    }

                    // Moves with other names are still read, to move the stream on, but they are
                    // dropped. A repeated name keeps the later move.
                    if (move.Name == "parry") _parry = move;
                    else if (move.Name == "ranbu") _ranbu = move;
                }
            }
        }

        // the pose of a time: the bones in `bones`, the hips, and the
        // wakizashi. A snap frame is not blended towards: the frame before it
        // is held until the snap happens.
        internal static void Sample(DaishoMove move, int rigIndex, float t, Quaternion[] bones,
            out Vector3 hips, out Vector3 wakiPos, out Quaternion wakiRot, out float hold)
        {
            Sample(move, rigIndex, t, bones, out hips, out wakiPos, out wakiRot, out hold,
                out _, out _);
        }

        // and the sheath's pose with it
        internal static void Sample(DaishoMove move, int rigIndex, float t, Quaternion[] bones,
            out Vector3 hips, out Vector3 wakiPos, out Quaternion wakiRot, out float hold,
            out Vector3 sayaPos, out Quaternion sayaRot)
        {
            DaishoMove.Rig rig = move.Rigs[rigIndex];
            // At t = 0.1025 s, time is 18.45, so frame is 18, next is 19 and blend is 0.45. A
            // negative t clamps to frame 0. A t past the end gives frame = next = last and blend
            // 0.
            float time = Mathf.Clamp(t * Rate, 0, move.Frames - 1);
            int frame = Mathf.Min((int)time, move.Frames - 1);
            int next = Mathf.Min(frame + 1, move.Frames - 1);
            float blend = time - frame;
            // When the next frame is a snap, blend stays 0. The current pose is held until time
            // reaches that frame, and then it jumps.
            if (rig.Snap[next] && next != frame) blend = 0;

            // Bone slots are counted in quaternions. Q multiplies the slot by 4 to get the float
            // offset.
            for (int bone = 0; bone < BoneCount; bone++)
                bones[bone] = Blend(Q(rig.Bones, frame * BoneCount + bone),
                    Q(rig.Bones, next * BoneCount + bone), blend);

            hips = Vector3.Lerp(V(rig.Hips, frame * 3), V(rig.Hips, next * 3), blend);
            wakiPos = Vector3.Lerp(V(rig.Waki, frame * 7), V(rig.Waki, next * 7), blend);
            // The grip rotation starts 3 floats into the 7-float record. raw passes that float
            // offset through unchanged.
            wakiRot = Blend(Q(rig.Waki, frame * 7 + 3, true), Q(rig.Waki, next * 7 + 3, true), blend);
            // hold is lerped like a position, with no snapping of its own beyond the shared blend.
            hold = Mathf.Lerp(rig.Hold[frame], rig.Hold[next], blend);
            sayaPos = Vector3.Lerp(V(rig.Saya, frame * 7), V(rig.Saya, next * 7), blend);
            sayaRot = Blend(Q(rig.Saya, frame * 7 + 3, true), Q(rig.Saya, next * 7 + 3, true), blend);
        }

        // where the katana's grip finishes a move: its last frame
        internal static void KatanaEnd(DaishoMove move, int rigIndex, out Vector3 grip, out Quaternion rot)
        {
            // Only the last frame is read, with no time or blend, so the result is the exact end
            // pose of the chosen rig.
            DaishoMove.Rig rig = move.Rigs[rigIndex];
            int f = move.Frames - 1;
            grip = V(rig.Kata, f * 7);
            rot = Q(rig.Kata, f * 7 + 3, true);
        }

        // where the blades' tips are at a time of the move
        internal static void Tips(DaishoMove move, int rigIndex, float t, out Vector3 katana, out Vector3 wakizashi)
        {
            DaishoMove.Rig rig = move.Rigs[rigIndex];
            float time = Mathf.Clamp(t * Rate, 0, move.Frames - 1);
            int frame = Mathf.Min((int)time, move.Frames - 1);
            int next = Mathf.Min(frame + 1, move.Frames - 1);
            // This is the same frame and snap rule as Sample. Tips are 6 floats per frame: katana
            // x, y, z and then wakizashi x, y, z.
            float blend = rig.Snap[next] && next != frame ? 0f : time - frame;
            katana = Vector3.Lerp(V(rig.Tips, frame * 6), V(rig.Tips, next * 6), blend);
            wakizashi = Vector3.Lerp(V(rig.Tips, frame * 6 + 3), V(rig.Tips, next * 6 + 3), blend);
        }

        private static Quaternion Q(float[] data, int index, bool raw = false)
        {
            // Without raw, index counts quaternions (4 floats each). With raw, it is already a
            // float offset.
            int i = raw ? index : index * 4;
            return new Quaternion(data[i], data[i + 1], data[i + 2], data[i + 3]);
        }

        private static Vector3 V(float[] data, int offset)
        {
            return new Vector3(data[offset], data[offset + 1], data[offset + 2]);
        }

        // the short way between the two: q and -q are the same rotation, and
        // blending towards the far one would spin the long way round
        private static Quaternion Blend(Quaternion a, Quaternion b, float k)
        {
            // The end weights return an input unchanged, so a snap or a clamped end yields the
            // stored quaternion exactly.
            if (k <= 0) return a;
            if (k >= 1) return b;
            // A negative dot means b lies in the far hemisphere. Negating it gives the same
            // rotation on the near side.
            if (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0)
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            Quaternion q = new Quaternion(
                a.x + (b.x - a.x) * k, a.y + (b.y - a.y) * k, a.z + (b.z - a.z) * k, a.w + (b.w - a.w) * k);
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // This is a normalized lerp, not a slerp. The near-zero length guard falls back to a
            // and avoids a division by zero.
            return len < 1e-6f ? a : new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }
    }
}
