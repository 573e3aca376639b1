/*
 * Lays the katana stance over each player's skeleton every frame, after the animator has already
 * posed it. Step binds the bones once per player. StepPose then reads the animator's rotations and
 * decides which move drives the shared StanceSettings: draw slash, thunderclap, combo, sheathe,
 * daisho or settle. FullPose solves spine, legs and arms from those settings, and the result is
 * blended over the animated pose by a per-player weight. Per-player data lives in a weak table
 * keyed by Player. The static settings objects and arrays are scratch space reused for every
 * player, one call at a time. The owner starts a move by bumping a counter in the player's ZDO,
 * and every other client polls those counters to replay it; scabbard, wakizashi, trail and
 * recording follow the pose in Step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    /// <summary>
    /// The blade close to the body in front, the off hand following it along, after idle, walk and block,
    /// with the draw, the thunderclap, the heavy and the daisho moves laid over the game's animation and the
    /// scabbard and wakizashi shown at the hip. The blade's own angle, grip and pull along it are the
    /// "Iaido Stance" settings. Runs right after the game's animation, both owner and remote.
    /// </summary>
    internal static class IaiStance
    {
        /// <summary>
        /// Field references into the game's non-public members, resolved by name once when the
        /// class is first used; each call reads or writes that field on the instance passed in.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisOf =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItem =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");

        private static readonly AccessTools.FieldRef<Character, ZNetView> NViewOf =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<VisEquipment, int> BackItem =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");

        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> BackInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");

        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HandInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEventOf =
            AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, bool> FemaleHack =
            AccessTools.FieldRefAccess<CharacterAnimEvent, bool>("m_femaleHack");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Transform> LeftShoulderOf =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Transform>("m_leftShoulder");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Transform> RightShoulderOf =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Transform>("m_rightShoulder");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> FemaleOffset =
            AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_femaleOffset");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> MaleOffset =
            AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_maleOffset");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, VisEquipment> AnimEventVis =
            AccessTools.FieldRefAccess<CharacterAnimEvent, VisEquipment>("m_visEquipment");

        /// <summary>
        /// ZDO keys for networked move counters. The owner adds one per move, and each remote
        /// client compares the value with the last one it saw to replay the move once.
        /// </summary>
        private static readonly int SlashCount = "IaidoKatana_slash".GetStableHashCode();

        private static readonly int ThunderCount = "IaidoKatana_thunder".GetStableHashCode();

        /// <summary>
        /// Holds the thunder count that was stopped; a remote ends its thunder when this equals the
        /// current count.
        /// </summary>
        private static readonly int ThunderStop = "IaidoKatana_thunder_stop".GetStableHashCode();

        /// <summary>
        /// The prep length of the latest thunderclap, written next to its count so remotes charge
        /// for the same time.
        /// </summary>
        private static readonly int ThunderPrepKey = "IaidoKatana_thunder_prep".GetStableHashCode();

        private static readonly int HeavyCount = "IaidoKatana_heavy".GetStableHashCode();

        /// <summary>
        /// Crouch settings for the thunderclap; only HipTurn is set, and FullPose uses it as the
        /// leg settings when Body is 0.
        /// </summary>
        private static readonly CrouchSettings Crouch = new CrouchSettings();

        /// <summary>
        /// Item hashes compared with VisEquipment's current hand and back item hashes to tell the
        /// three katanas apart from any other weapon.
        /// </summary>
        private static readonly int SteelHash = "IaidoKatanaSteel".GetStableHashCode();

        private static readonly int FlametalHash = "IaidoKatanaFlametal".GetStableHashCode();

        private static readonly int ThunderbloodHash = "IaidoKatanaThunderblood".GetStableHashCode();

        /// <summary>
        /// Counters and stop key for the daisho parry and ranbu, used the same way as the slash and
        /// thunder counters.
        /// </summary>
        private static readonly int DaishoParryCount = "IaidoKatana_dparry".GetStableHashCode();

        private static readonly int DaishoRanbuCount = "IaidoKatana_dranbu".GetStableHashCode();

        private static readonly int DaishoRanbuStop = "IaidoKatana_dranbu_stop".GetStableHashCode();

        // Trail start and end in seconds of the draw: the sweep of the blade
        private const float TrailFrom = 0.04f;
        private const float TrailTo = 0.2f;

        /// <summary>
        /// The look the slash's afterimage arc takes, 0 steel, 1 flametal, 2 thunderblood.
        /// </summary>
        internal static int LookIndex(int item)
        {
            // Any hash that is neither thunderblood nor flametal, including a non-katana item,
            // falls back to 0, the steel look.
            return item == ThunderbloodHash ? 2 : item == FlametalHash ? 1 : 0;
        }

        private static string LookName(int item)
        {
            // These names are the keys for the mesh, material and mouth lookups in KatanaModel,
            // and UpdateSaya compares them to choose the lightning copy.
            return item == ThunderbloodHash ? "thunderblood" : item == FlametalHash ? "flametal" : "steel";
        }

        /// <summary>
        /// The order sets every index constant below. Bind looks each name up under the animator,
        /// and Animated, Written and Pose are sized by this length. Hips and the six leg bones sit
        /// together at 9 to 15, so the loops over HipsBone..RFoot and LUp..RFoot cover exactly
        /// them.
        /// </summary>
        private static readonly string[] BoneNames =
        {
            "Spine1", "Spine2", "Neck", "RightArm", "RightForeArm", "RightHand",
            "LeftArm", "LeftForeArm", "LeftHand",
            "Hips", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot",
            "Spine", "RightShoulder", "LeftShoulder"
        };

        private const int Spine1 = 0;
        private const int Spine2 = 1;
        private const int Neck = 2;
        private const int RArm = 3;
        private const int RFore = 4;
        private const int RHand = 5;
        private const int LArm = 6;
        private const int LFore = 7;
        private const int LHand = 8;
        private const int HipsBone = 9;
        /// <summary>
        /// LUp..RFoot must stay contiguous and directly after HipsBone; RestLegs and KeptBody are
        /// indexed by offset from them.
        /// </summary>
        private const int LUp = 10, LLow = 11, LFoot = 12;
        private const int RUp = 13, RLow = 14, RFoot = 15;
        private const int SpineLow = 16;
        private const int RClavicle = 17;
        private const int LClavicle = 18;

        // The rest hips and legs turned by a crouch: the model's rest pose from its body transforms
        private static readonly Quaternion RestHipsRot = new Quaternion(0.7071068f, 0, 0, 0.7071068f);
        /// <summary>
        /// Written to the hips' local position when full-body footing takes over, so Sink starts
        /// from the rest height and not from the animated one.
        /// </summary>
        private static readonly Vector3 RestHipsLocal = new Vector3(0, 7.026316E-05f, 0.009579787f);

        /// <summary>
        /// Indexed by i - LUp: left thigh, shin and foot, then right thigh, shin and foot.
        /// </summary>
        private static readonly Quaternion[] RestLegs =
        {
            new Quaternion(0.00026014916f, -0.03361914f, 0.9994042f, 0.0078065796f),
            new Quaternion(-0.0042211507f, -2.2611024E-05f, 0.003433189f, 0.9999852f),
            new Quaternion(0.48492208f, -0.03238013f, 0.017970623f, 0.873773f),
            new Quaternion(-0.00026014916f, -0.03361914f, 0.9994042f, -0.0078065796f),
            new Quaternion(-0.0038573912f, 2.066251E-05f, -0.0031373324f, 0.99998766f),
            new Quaternion(0.48492208f, 0.03238013f, -0.017970623f, 0.873773f)
        };

        /// <summary>
        /// Scratch leg settings: Moves.Footing fills them for full-body combo steps, or they are
        /// copied back from State.LastFooting while Body fades out.
        /// </summary>
        private static readonly CrouchSettings Footing = new CrouchSettings();
        /// <summary>
        /// The animated hips and six leg rotations (HipsBone..RFoot), kept so that a Body weight
        /// below 1 can blend back toward them after the rest legs are set.
        /// </summary>
        private static readonly Quaternion[] KeptBody = new Quaternion[7];

        // The spine bones' rest and the neck the head turns through to look ahead, from the model's
        // asset so the torso reads the same where an animator asset is not at hand
        private static readonly Quaternion RestSpine = new Quaternion(-0.03922647f, 0, 0, 0.9992304f);
        private static readonly Quaternion RestSpine1 = new Quaternion(-0.010170685f, 0, 0, 0.9999483f);
        private static readonly Quaternion RestSpine2 = new Quaternion(0, 0, 0, 1);
        private static readonly Quaternion RestNeck = new Quaternion(0.34641975f, -0.008183268f, 0.026077881f, 0.9376814f);

        // The clavicles' rest, which the shoulder hold pulls them toward
        private static readonly Quaternion RestRClavicle = new Quaternion(-0.56428975f, -0.41886535f, 0.5860074f, -0.40339094f);
        private static readonly Quaternion RestLClavicle = new Quaternion(0.56428975f, -0.41886535f, 0.5860074f, 0.40339094f);
        /// <summary>
        /// Scratch for the scabbard when no sheath place has been captured yet; ReadSettings fills
        /// it and StanceSolver.Sword solves the hand place from it.
        /// </summary>
        private static readonly StanceSettings SayaSettings = new StanceSettings();

        /// <summary>
        /// Shared by every clip query. Each GetCurrent or GetNext call overwrites it, so it has to
        /// be read right after it is filled.
        /// </summary>
        private static readonly List<AnimatorClipInfo> ClipBuffer = new List<AnimatorClipInfo>();
        /// <summary>
        /// Weak keys drop a player's state with the Player object, so nothing here removes entries
        /// by hand.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, State> States = new ConditionalWeakTable<Player, State>();
        /// <summary>
        /// The frame's stance settings: ReadSettings loads the config, then the active move's
        /// sample is copied over it. One instance serves every player, which only works because
        /// players are stepped one after another.
        /// </summary>
        private static readonly StanceSettings Settings = new StanceSettings();
        /// <summary>
        /// The array FullPose returns; it is overwritten by the next call, so StepPose writes it to
        /// the bones before moving on.
        /// </summary>
        private static readonly Quaternion[] Pose = new Quaternion[BoneNames.Length];
        /// <summary>
        /// Output buffer for the move samplers (Thunder, IaiSlash, Moves), copied into Settings by
        /// CopyPose.
        /// </summary>
        private static readonly StanceSettings SlashSettings = new StanceSettings();
        /// <summary>
        /// A fresh StanceSettings whose constructor values serve as the defaults ReadSettings
        /// restores each frame.
        /// </summary>
        private static readonly StanceSettings Defaults = new StanceSettings();
        private static readonly Vector3 DefaultLeftHand = Defaults.LeftHand;

        // The daisho's bones in the order the move data holds them, and where each sits in the stance's own
        private static readonly Quaternion[] DaishoBones = new Quaternion[16];
        /// <summary>
        /// Entry i of the move data goes to stance bone DaishoMap[i]. For example, move bone 0 goes
        /// to 9 (Hips) and move bone 7 goes to 0 (Spine1). The first seven entries are hips and
        /// legs, which is what DaishoLegs counts in DaishoTail.
        /// </summary>
        private static readonly int[] DaishoMap = { HipsBone, LUp, LLow, LFoot, RUp, RLow, RFoot, Spine1, Spine2, Neck, RArm, RFore, RHand, LArm, LFore, LHand };

        /// <summary>
        /// Where the wakizashi sits, and how it is turned, relative to the left hand while the move
        /// data's hold value pulls it into that hand.
        /// </summary>
        private static readonly Vector3 DaishoHandOffset = new Vector3(0, 0.0998f, 0.0285f);
        private static readonly Quaternion DaishoHandTurn = new Quaternion(0.5f, 0.5f, 0.5f, 0.5f);
        /// <summary>
        /// Offset along the attach turn from the attach point to where Place sets the mesh, used
        /// for both the wakizashi and its scabbard.
        /// </summary>
        private static readonly Vector3 DaishoNodePosition = new Vector3(0, 0, -0.19f);
        /// <summary>
        /// Resting place of the wakizashi and its scabbard relative to the stance origin, used
        /// whenever no daisho is playing or tailing.
        /// </summary>
        private static readonly Vector3 DaishoHipPosition = new Vector3(0.1f, 1.075f, 0.4f);
        /// <summary>
        /// Added to every wakizashi and scabbard position, whether sampled or resting, and to the
        /// click position when the blade goes home.
        /// </summary>
        private static readonly Vector3 DaishoHipIn = new Vector3(-0.08f, 0, -0.08f);

        /// <summary>
        /// Everything the stance keeps per player between frames: bound bones, animated and written
        /// poses, move timers, effect objects and recording writers. Timers use -1 for "not
        /// running".
        /// </summary>
        private sealed class State
        {
            public Transform[] Bones;
            public Transform Hips;
            public Transform Attach;
            /// <summary>
            /// The animator's own rotations for this frame, kept apart from what the stance writes
            /// so the blend always starts from the game's pose.
            /// </summary>
            public readonly Quaternion[] Animated = new Quaternion[BoneNames.Length];
            /// <summary>
            /// What the stance wrote last frame. A bone still holding this value was not changed by
            /// the animator, so its stored animated value is kept.
            /// </summary>
            public readonly Quaternion[] Written = new Quaternion[BoneNames.Length];
            public bool HasWritten;
            public float Weight;
            public bool Broken;
            public float SlashStart = -1;
            /// <summary>
            /// Stays -1 until the first read, so a remote that joins late records the current count
            /// and does not replay an old slash.
            /// </summary>
            public int SeenSlashes = -1;
            /// <summary>
            /// Hit-stop freeze: until HoldUntil the draw reads HoldAt as its time.
            /// </summary>
            public float HoldUntil = -1, HoldAt;
            public float SettleStart = -1;
            public bool SayaFollows;
            public Vector3 FollowPos;
            public Quaternion FollowRot;
            public float FollowStart = -1;
            public GameObject PutAwayLightning;
            public Moves.Pose SettleFrom;
            /// <summary>
            /// 0 for no move, 1 for a combo step driven by Moves.Combo, 2 for the sheathe.
            /// </summary>
            public int Move;
            public int MoveStep;
            public bool MoveFromScabbard;
            public float MoveStart;
            public float MoveClipStart;
            public float MoveHold;
            public bool MoveClicked;
            public Moves.Pose MoveFrom;
            public Moves.Pose LastPose;
            public bool HasLast;
            public bool LastSheathed;
            public bool WasAttacking;
            public bool HidePending;
            public GameObject Saya;
            public int SayaItem;
            public Vector3 SayaMouth;
            public GameObject Lightning;
            public Vector3 SheathPos;
            public Quaternion SheathRot;
            public bool HasSheath;
            public Transform Blade;
            public Vector3 HipPos;
            public Quaternion HipRot;
            public bool HasHip;
            public GameObject Sheathed;
            public GameObject HiddenBack;
            public ParticleSystem Sparks;
            public bool InSlash;
            public bool TrailOn;
            public BladeTrail Trail;
            /// <summary>
            /// Weight of the full-body legs for combo steps, ramped by BodyIn and BodyOut; thunder
            /// and daisho force it to 0.
            /// </summary>
            public float Body;
            public float ThunderStart = -1, ThunderPrep;
            /// <summary>
            /// Thunderclap progress from 0 to 3: charging, dash struck, dash body in, sheathed
            /// click.
            /// </summary>
            public int ThunderStage;
            public int SeenThunder = -1;
            public ThunderCharge Charge;
            public bool ArcShown;
            public bool HeavySwell, HeavyClimb, HeavyShone, HeavySwung, HeavyArc;
            public float HeavySwellAt, HeavySwellPeak;
            public Transform HeavyGlint;
            public GameObject HeavyShine;
            public float HeavyLast = -1;
            /// <summary>
            /// Starts far in the past so the heavy window in AttackClip is closed until StartHeavy
            /// runs.
            /// </summary>
            public float HeavyAt = -9;
            public readonly StanceSolver.ElbowMemory Elbows = new StanceSolver.ElbowMemory();
            public float TakeOutAt = -1;
            public Vector3 ThunderFrom;
            public bool ThunderTrailShown;
            public Vector3 AnimatedHips, WrittenHips;
            public bool RollSheathed;
            public bool HadKatana;
            public GameObject HiddenHand;
            public float SpineLogAt;
            public readonly FootPlant Feet = new FootPlant();
            public bool HasLastFooting;
            public readonly CrouchSettings LastFooting = new CrouchSettings();
            public bool MoveBlend, SheatheBlend;
            public bool StrikeSounded;
            public bool FadeCut;
            public Moves.Pose FadePose;
            public float FadeHead;
            public float LastHead;
            public bool MarkPending;
            public bool OwnClip;
            public int OwnStep;
            public bool WasOwnClip;
            public float LastOwnTime;
            /// <summary>
            /// The hips yaw learned while standing and blocking; HoldTorso pulls the hips back
            /// toward it.
            /// </summary>
            public float BlockHipsYaw = BlockHipsYawDefault;
            public float BlockHipsWeight;
            /// <summary>
            /// Pose recording writers: the written pose, the animated pose, and a per-frame state
            /// line.
            /// </summary>
            public StreamWriter RecPose, RecGame, RecFrames;
            public float RecStart, RecNext;
            public int RecCount;
            public int SeenHeavy = -1;
            public bool RecBroken;
            public Transform Head;
            public bool OwnBlending;
            public bool HeldIntoClip;
            public readonly DaishoPlay Daisho = new DaishoPlay();
        }

        // How long each part takes to fade in and out, and how long settling back after a move takes
        private const float BodyIn = 0.12f;
        private const float BodyOut = 0.25f;
        private const float SettleSeconds = 0.2f;
        private const float FollowEase = 0.1f;
        private const float FullBlendIn = 0.08f;
        /// <summary>
        /// Caps on how far the elbows may turn per second; FullPose multiplies them by the frame
        /// time, and full-body combo steps get the faster cap.
        /// </summary>
        internal const float ElbowTurnSpeed = 900f;
        internal const float FullElbowTurnSpeed = 2500f;

        /// <summary>
        /// Shortest fade-out allowed when one of the mod's own clips takes over from the stance, so
        /// the stance never snaps off.
        /// </summary>
        private const float ClipHandover = 0.15f;
        /// <summary>
        /// Shortest fade-out allowed when the katana has left the hand.
        /// </summary>
        private const float PutAwayBlend = 0.25f;
        /// <summary>
        /// How long after the katana comes back into hand the stance is wanted, so the draw from
        /// the hip shows.
        /// </summary>
        private const float TakeOutMax = 0.8f;
        /// <summary>
        /// Fade-out used when a full-body cut hands over while the attack clip is still playing.
        /// </summary>
        private const float FullFadeOut = 0.1f;

        /// <summary>
        /// Block hips hold, worked in HoldTorso: an error of 20 degrees from the learned yaw gives
        /// 20 × 0.7 = 14, is clamped to ±40, then scaled by TorsoHold and the block weight.
        /// </summary>
        internal const float BlockHipsYawDefault = 51.8f;
        internal const float HipsHoldShare = 0.7f;
        internal const float HipsHoldMax = 40f;
        internal const float BlockHipsBlend = 0.15f;
        internal const float LeftShoulderLift = 7f;

        /// <summary>
        /// A third upper-layer clip counts as the heavy if StartHeavy was called no more than this
        /// long ago.
        /// </summary>
        private const float HeavyWindow = 0.6f;
        /// <summary>
        /// Extra wait on remote clients before the thunderclap afterimage is drawn, added on top of
        /// prep + 0.25 s.
        /// </summary>
        private const float RemoteTrailDelay = 0.2f;
        /// <summary>
        /// The heavy's swell may only begin while the clip time is still below this.
        /// </summary>
        private const float GlintFrom = 0.45f;
        /// <summary>
        /// Clip time at which the tip shine is removed.
        /// </summary>
        private const float FallAt = 0.896f;

        // The glint climbing along the blade from near the hilt toward the tip
        private const float ClimbFrom = 0.3f;
        private const float ClimbTo = 1.8f;

        /// <summary>
        /// Share of the time from swell to peak that the glint spends climbing, the brightness it
        /// starts at, and the clip speed from which the warped raise delays the swell.
        /// </summary>
        private const float ClimbShare = 0.85f;
        private const float ClimbFaint = 0.15f;
        private const float WarpedRaise = 0.95f;

        /// <summary>
        /// With time warp on at full speed, the swell waits for this clip time; the swell sound is
        /// played this high above the feet.
        /// </summary>
        private const float SwellWait = 0.1f;
        private const float SwellHeight = 1.2f;

        // How far ahead of the heavy's hit its swing sound and swell peak go, at the clip's speed
        private const float SwingLead = 0.186f;

        // How long the draw runs before the sheathing takes over
        private const float SlashSeconds = 0.3f;

        /// <summary>
        /// Animator tag hash, hashed lazily on first use.
        /// </summary>
        private static int _dodgeTag;
        /// <summary>
        /// Combo clip names must be this prefix plus exactly two more characters. The first of them
        /// is the 1-based step, so "Greatsword BaseAttack (2)" becomes step 1.
        /// </summary>
        private const string ComboClip = "Greatsword BaseAttack (";
        private const string HeavyClip = "Sledge-Attack1";
        /// <summary>
        /// Distance along the blade's forward axis from the hand attach at which the slash mark is
        /// placed.
        /// </summary>
        private const float HitAlong = 1.2f;
        /// <summary>
        /// At most 120 records per second, however high the frame rate is.
        /// </summary>
        private const float RecordStep = 1f / 120;
        private static bool _warnedShoulders;
        /// <summary>
        /// Nullable, so the first shoulder log fires for either body type; later logs fire only
        /// when the body type changes.
        /// </summary>
        private static bool? _loggedFemale;
        /// <summary>
        /// Animator parameter ids, hashed together the first time Standing runs.
        /// </summary>
        private static int _forwardSpeed;
        private static int _sidewaySpeed;

        /// <summary>
        /// How many leading DaishoMap entries are hips and legs; the tail fades these on their own
        /// clock.
        /// </summary>
        private const int DaishoLegs = 7;
        private const float DaishoEaseIn = 0.15f;
        /// <summary>
        /// Hysteresis for the wakizashi leaving its scabbard: it counts as out past 0.05 apart and
        /// as home again below 0.01, and one click plays when it comes home.
        /// </summary>
        private const float WakiOutAt = 0.05f;
        private const float WakiBackAt = 0.01f;
        private const float DaishoTailUpper = 0.6f;
        private const float DaishoTailLegs = 0.6f;
        /// <summary>
        /// Zanshin hold passed to the sheathe after a daisho move finishes.
        /// </summary>
        private const float DaishoHold = 0.2f;
        /// <summary>
        /// Roll in degrees given to the wakizashi's parry arc and wave.
        /// </summary>
        private const float ParryWakizashiRoll = 38f;

        /// <summary>
        /// Owner side. HeavyAt is stamped at once so AttackClip can tell the heavy apart this
        /// frame. The counter is then bumped for remotes, and SeenHeavy is kept equal to what this
        /// client wrote; without a ZDO only the local stamp happens.
        /// </summary>
        internal static void StartHeavy(Player player)
        {
            State s = StateOf(player);
            s.HeavyAt = Time.time;
            ZDO zdo = NViewOf(player)?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            int count = zdo.GetInt(HeavyCount, 0) + 1;
            zdo.Set(HeavyCount, count);
            s.SeenHeavy = count;
        }

        /// <summary>
        /// Remote side only. The first read just records the count. A later change restamps HeavyAt
        /// once, even if several heavies were counted between two frames.
        /// </summary>
        private static void WatchHeavy(Player player, State s)
        {
            ZNetView nview = NViewOf(player);
            if (!nview || !nview.IsValid() || nview.IsOwner())
            {
                return;
            }
            int count = nview.GetZDO().GetInt(HeavyCount, 0);
            if (s.SeenHeavy >= 0 && count != s.SeenHeavy)
            {
                s.HeavyAt = Time.time;
            }
            s.SeenHeavy = count;
        }

        /// <summary>
        /// Owner side. The thunder timer and charge effect start locally, and the prep is written
        /// to the ZDO next to the bumped count so a remote that sees the new count reads this
        /// thunderclap's prep.
        /// </summary>
        internal static void StartThunder(Player player, float prep)
        {
            State s = StateOf(player);
            s.ThunderStart = Time.time;
            s.ThunderPrep = prep;
            s.ThunderStage = 0;
            StartCharge(player, s);
            ZDO zdo = NViewOf(player)?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            int count = zdo.GetInt(ThunderCount, 0) + 1;
            zdo.Set(ThunderPrepKey, prep);
            zdo.Set(ThunderCount, count);
            s.SeenThunder = count;
        }

        /// <summary>
        /// Ends the local thunder if this player has state, then marks the current count as
        /// stopped. A remote's WatchThunder ends its copy when the stop value equals the count.
        /// </summary>
        internal static void StopThunder(Player player)
        {
            if (States.TryGetValue(player, out State s))
            {
                EndThunder(player, s);
            }
            ZDO zdo = NViewOf(player)?.GetZDO();
            if (zdo != null)
            {
                zdo.Set(ThunderStop, zdo.GetInt(ThunderCount, 0));
            }
        }

        /// <summary>
        /// ThunderStart -1 is what StepPose reads as no thunder; the charge effect is cancelled so
        /// it does not outlive the move.
        /// </summary>
        private static void EndThunder(Player player, State s)
        {
            s.ThunderStart = -1;
            if (s.Charge)
            {
                s.Charge.Cancel();
            }
            s.Charge = null;
        }

        /// <summary>
        /// Any running charge is cancelled first so two charges never overlap. Before Bind has run
        /// there are no bones, and the charge gets null hands.
        /// </summary>
        private static void StartCharge(Player player, State s)
        {
            if (s.Charge)
            {
                s.Charge.Cancel();
            }
            Transform[] bones = s.Bones;
            s.Charge = ThunderCharge.Begin(player, bones != null ? bones[RHand] : null, bones != null ? bones[LHand] : null, s.ThunderPrep);
        }

        /// <summary>
        /// Remote side only. A changed count restarts the thunder with the prep from the ZDO, or
        /// with the configured prep if none was written. The stop check runs every frame, so a stop
        /// that arrives together with its start ends the thunder at once.
        /// </summary>
        private static void WatchThunder(Player player, State s)
        {
            ZNetView nview = NViewOf(player);
            if (!nview || !nview.IsValid() || nview.IsOwner())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            int count = zdo.GetInt(ThunderCount, 0);
            if (s.SeenThunder >= 0 && count != s.SeenThunder)
            {
                s.ThunderStart = Time.time;
                s.ThunderPrep = zdo.GetFloat(ThunderPrepKey, Plugin.ThunderPrep.Value);
                s.ThunderStage = 0;
                StartCharge(player, s);
            }
            s.SeenThunder = count;
            if (s.ThunderStart >= 0 && zdo.GetInt(ThunderStop, 0) == count)
            {
                EndThunder(player, s);
            }
        }

        /// <summary>Seconds until the heavy clip reaches a moment, on its warped timing when that is on.</summary>
        private static float HeavyUntil(float clipTime, float speed, float target)
        {
            float at = Plugin.SwingTimeWarp.Value ? Mathf.Min(target, SwingWarp.HeavyRaiseEnd) : target;
            return Mathf.Max(0, at - clipTime) / speed;
        }

        /// <summary>
        /// The heavy's effects along the blade: a swell and a glint climbing from near the hilt to the tip,
        /// a shine held there until the fall, the swing sound and the upright afterimage at the hit.
        /// </summary>
        private static void HeavyEvents(Player player, State s, float clipTime)
        {
            // Clip time going backwards means the heavy clip started again, so the last run's
            // flags and effects are cleared before this run's events.
            if (clipTime < s.HeavyLast)
            {
                EndHeavy(s);
            }
            s.HeavyLast = clipTime;

            if (!s.Attach)
            {
                return;
            }
            Animator anim = AnimatorOf(player);
            // A stopped or near-stopped animator is read as speed 1, so the real-time waits below
            // do not blow up.
            float speed = anim && anim.speed > 0.05f ? anim.speed : 1f;
            Vector3 wield = s.Attach.rotation * Vector3.forward;
            // The clip time at which this own clip's hit lands; every event below is timed against
            // it.
            float hitAt = Moves.HitOf(s.OwnStep);

            // The swell starts once per heavy, and only early in the clip. With warp on and the
            // clip at full speed, it waits until clip time SwellWait.
            if (!s.HeavySwell && clipTime < GlintFrom)
            {
                if (!Plugin.SwingTimeWarp.Value || speed < WarpedRaise || clipTime >= SwellWait)
                {
                    s.HeavySwell = true;
                    s.HeavySwellAt = Time.time;
                    // The peak lands SwingLead × speed clip seconds before the hit. Example: hit
                    // 0.9, speed 1, clip at 0.1 gives a target of 0.714, so the peak comes in
                    // 0.614 s.
                    s.HeavySwellPeak = HeavyUntil(clipTime, speed, hitAt - SwingLead * speed);
                    HeavySound.Swell(player.transform.position + Vector3.up * SwellHeight, s.HeavySwellPeak);

                    if (Plugin.LogCounters.Value)
                    {
                        Plugin.Log.LogInfo(string.Format(
                            "steel heavy: swell from clip {0:0.00} s at speed {1:0.00}, peaking in {2:0.00} s",
                            clipTime, speed, s.HeavySwellPeak));
                    }
                }
            }
            // Climb runs from 0 to 1 over ClimbShare of the peak time, with a 0.05 s floor; a 0.6
            // s peak gives a 0.51 s climb. It stays 0 until the swell has begun.
            float climb = s.HeavySwell ? Mathf.Clamp01((Time.time - s.HeavySwellAt) / Mathf.Max(0.05f, s.HeavySwellPeak * ClimbShare)) : 0;
            if (!s.HeavyClimb && s.HeavySwell && climb < 1)
            {
                s.HeavyClimb = true;
                s.HeavyGlint = KatanaFx.ClimbingGlint();

                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "steel heavy: glint climbing for {0:0.00} s with the swell", s.HeavySwellPeak * ClimbShare));
                }
            }
            if (s.HeavyGlint && climb < 1)
            {
                // Squaring the climb makes the glint start slowly and speed up toward the tip.
                // Position goes from 0.3 to 1.8 along the blade, and brightness from 0.15 to 1.
                float climbEased = climb * climb;
                KatanaFx.MoveGlint(s.HeavyGlint, s.Attach.position + wield * Mathf.Lerp(ClimbFrom, ClimbTo, climbEased), Mathf.Lerp(ClimbFaint, 1f, climbEased));
            }

            // When the climb finishes, the glint is swapped for a shine at ClimbTo. It is given a
            // lifetime up to FallAt in real seconds, at least 0.05 s.
            if (!s.HeavyShone && s.HeavySwell && climb >= 1)
            {
                s.HeavyShone = true;
                if (s.HeavyGlint)
                {
                    UnityEngine.Object.Destroy(s.HeavyGlint.gameObject);
                }
                s.HeavyGlint = null;
                Vector3 blade = s.Attach.position + wield * ClimbTo;
                float stay = Mathf.Max(0.05f, HeavyUntil(clipTime, speed, FallAt));
                s.HeavyShine = KatanaFx.Glint(blade, true, stay);

                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "steel heavy: shine at the tip for {0:0.00} s, {1:0.00} m up, {2:0.00} m from the feet",
                        stay, blade.y - player.transform.position.y,
                        Vector3.Distance(blade, player.transform.position)));
                }
            }
            // The shine is also removed directly at FallAt, in case the clip speed changed after
            // its lifetime was set.
            if (s.HeavyShine && clipTime >= FallAt)
            {
                UnityEngine.Object.Destroy(s.HeavyShine);
                s.HeavyShine = null;
            }

            // The swing sound uses the same lead as the swell's peak, so the two meet.
            if (!s.HeavySwung && clipTime >= hitAt - SwingLead * speed)
            {
                s.HeavySwung = true;
                HeavySound.Swing(s.Attach.position);

                if (Plugin.LogCounters.Value && s.HeavySwell)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "steel heavy: swing sound {0:0.00} s after the swell began (its peak set for {1:0.00} s)",
                        Time.time - s.HeavySwellAt, s.HeavySwellPeak));
                }
            }
            // The upright afterimage appears at the hit itself, in the held katana's look.
            if (!s.HeavyArc && clipTime >= hitAt)
            {
                s.HeavyArc = true;
                KatanaFx.SlashArc(player.transform, LookIndex(RightItem(VisOf(player))), false, true, 0f, 0f, 0f);
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("steel heavy: struck, upright afterimage for " + player.GetPlayerName());
                }
            }
        }

        /// <summary>
        /// Clears both effect objects and all flags. HeavyLast -1 keeps the next clip time from
        /// being read as a restart. StepPose calls this on every frame that is not a heavy.
        /// </summary>
        private static void EndHeavy(State s)
        {
            if (s.HeavyGlint)
            {
                UnityEngine.Object.Destroy(s.HeavyGlint.gameObject);
            }
            s.HeavyGlint = null;

            if (s.HeavyShine)
            {
                UnityEngine.Object.Destroy(s.HeavyShine);
            }
            s.HeavyShine = null;
            s.HeavySwell = s.HeavyClimb = s.HeavyShone = s.HeavySwung = s.HeavyArc = false;
            s.HeavyLast = -1;
        }

        /// <summary>
        /// Walks the thunder stages by time since start. At prep: a glint at the scabbard mouth,
        /// and the start position saved for the path. Then the afterimage, then stage 2 after
        /// BodyIn, then a click at the sheathed time. Each stage fires once because ThunderStage
        /// only goes up.
        /// </summary>
        private static void ThunderEvents(Player player, State s, float t)
        {
            float prep = s.ThunderPrep;
            if (s.ThunderStage == 0 && t >= prep)
            {
                s.ThunderStage = 1;
                KatanaFx.Glint(Mouth(s), false, 0f);
                s.ThunderFrom = player.transform.position;
                s.ThunderTrailShown = false;
            }
            ZNetView nview = NViewOf(player);
            // Owner example: prep 0.4 gives the afterimage at 0.65 s; a remote adds
            // RemoteTrailDelay for 0.85 s.
            float trailAt = prep + 0.25f + (nview && nview.IsOwner() ? 0f : RemoteTrailDelay);
            if (s.ThunderStage >= 1 && !s.ThunderTrailShown && t >= trailAt)
            {
                s.ThunderTrailShown = true;
                string afterimage = Plugin.ThunderAfterimage.Value;
                // The config string is compared exactly: "Path", "Arc" or "Both" choose what is
                // drawn, and any other value draws nothing.
                if (afterimage == "Path" || afterimage == "Both")
                {
                    KatanaFx.SlashPath(s.ThunderFrom, player.transform.position);
                }
                if (afterimage == "Arc" || afterimage == "Both")
                {
                    KatanaFx.SlashArc(player.transform, KatanaLook.Flametal, false, false, 0f, 0f, 0f);
                }
                if (Plugin.LogCounters.Value && afterimage != "Off")
                {
                    Plugin.Log.LogInfo(string.Format("thunderclap afterimage ({0}) for {1}, {2:0.0} m",
                        afterimage, player.GetPlayerName(), Vector3.Distance(s.ThunderFrom, player.transform.position)));
                }
            }
            if (s.ThunderStage == 1 && t >= prep + BodyIn)
            {
                s.ThunderStage = 2;
            }
            if (s.ThunderStage == 2 && t >= Thunder.SheathedAt(prep))
            {
                s.ThunderStage = 3;
                ImpactFrame.Click(Mouth(s));
            }
        }

        /// <summary>
        /// Returns the back item's hash when it is one of the three katanas and 0 otherwise. Step
        /// treats nonzero as a holstered katana.
        /// </summary>
        private static int PutAway(Player player)
        {
            VisEquipment vis = VisOf(player);
            if (!vis)
            {
                return 0;
            }
            int back = BackItem(vis);
            if (back != SteelHash && back != FlametalHash && back != ThunderbloodHash)
            {
                return 0;
            }
            return back;
        }

        /// <summary>
        /// Hides the scabbard and brings back any back or hand weapon that was hidden for it.
        /// RollSheathed is cleared so the sheathed copy does not come back on its own.
        /// </summary>
        private static void HideSaya(State s)
        {
            if (s.Saya)
            {
                s.Saya.SetActive(false);
            }
            RestoreBack(s);
            if (s.HiddenHand)
            {
                s.HiddenHand.SetActive(true);
            }
            s.HiddenHand = null;
            s.RollSheathed = false;
        }

        /// <summary>
        /// With hide on, the live hand item is turned off and remembered. Otherwise, or when there
        /// is no hand item, whatever was hidden before is turned on again and forgotten.
        /// </summary>
        private static void HideHand(Player player, State s, bool hide)
        {
            GameObject hand = hide ? HandInstance(VisOf(player)) : null;
            if (hand)
            {
                if (hand.activeSelf)
                {
                    hand.SetActive(false);
                }
                s.HiddenHand = hand;
                return;
            }
            if (s.HiddenHand)
            {
                s.HiddenHand.SetActive(true);
            }
            s.HiddenHand = null;
        }

        private static int DodgeTag
        {
            get
            {
                if (_dodgeTag == 0)
                {
                    _dodgeTag = Animator.StringToHash("dodge");
                }
                return _dodgeTag;
            }
        }

        /// <summary>
        /// A roll counts from the frame the base layer starts blending toward a dodge-tagged state,
        /// not only once it is inside it.
        /// </summary>
        private static bool Rolling(Player player)
        {
            Animator anim = AnimatorOf(player);
            if (!anim)
            {
                return false;
            }
            if (anim.GetCurrentAnimatorStateInfo(0).tagHash == DodgeTag)
            {
                return true;
            }
            return anim.IsInTransition(0) && anim.GetNextAnimatorStateInfo(0).tagHash == DodgeTag;
        }

        /// <summary>
        /// Debug log, every two seconds, of each spine bone's animated turn relative to its rest,
        /// along with hips height, hips yaw and the playing clips.
        /// </summary>
        private static void LogSpine(Player player, State s)
        {
            string Turn(Quaternion rest, Quaternion animated)
            {
                Vector3 turn = (Quaternion.Inverse(rest) * animated).eulerAngles;
                return string.Format("({0:0}, {1:0}, {2:0})", W(turn.x), W(turn.y), W(turn.z));
            }

            // Maps 0..360 onto -180..180; 350 becomes -10.
            float W(float angle)
            {
                return angle > 180f ? angle - 360f : angle;
            }

            s.SpineLogAt = Time.time + 2f;
            AnimatorOf(player).GetCurrentAnimatorClipInfo(0, ClipBuffer);
            string clips = string.Join("+", ClipBuffer.Where(c => c.clip).Select(c => c.clip.name));
            Plugin.Log.LogInfo("spine: Spine " + Turn(RestSpine, s.Animated[SpineLow])
                + " Spine1 " + Turn(RestSpine1, s.Animated[Spine1])
                + " Spine2 " + Turn(RestSpine2, s.Animated[Spine2])
                + string.Format(" Neck {0} hips {1:0.00}", Turn(RestNeck, s.Animated[Neck]), s.AnimatedHips.y * 100f)
                + string.Format(" hips turn {0:0}", StanceSolver.Yaw(player.transform.rotation,
                    QMath.Mul(s.Bones[HipsBone].parent.rotation, s.Animated[HipsBone])))
                + " | " + clips);
        }

        private static void RestoreBack(State s)
        {
            if (s.HiddenBack)
            {
                s.HiddenBack.SetActive(true);
            }
            s.HiddenBack = null;
        }

        /// <summary>
        /// Keeps the cached blade while it is still under the hand attach. Otherwise it searches
        /// the attach's mesh filters for one named "katana", where the last match wins, and returns
        /// null if none is found.
        /// </summary>
        private static Transform BladeOf(State s)
        {
            if (s.Blade && s.Blade.IsChildOf(s.Attach))
            {
                return s.Blade;
            }
            s.Blade = null;
            foreach (MeshFilter filter in s.Attach.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.name == "katana")
                {
                    s.Blade = filter.transform;
                }
            }
            return s.Blade;
        }

        /// <summary>
        /// Shows the scabbard either for the katana in hand or for a holstered one, places it each
        /// frame, and drives the flametal sparks. The mesh is rebuilt only when the item changes.
        /// </summary>
        private static void UpdateSaya(Player player, State s, bool katana, int back)
        {
            // Holstered means the katana is on the back with the holster option on. Rolled means
            // it is in hand but shown sheathed during a roll, which needs a learned hip place.
            bool holstered = !katana && back != 0 && Plugin.HolsterOn.Value;
            bool rolled = katana && s.RollSheathed && s.HasHip;
            if (!(katana || holstered) || !Plugin.StanceEnabled.Value || !Plugin.ScabbardOn.Value || player.IsDead())
            {
                HideSaya(s);
                return;
            }
            Transform visual = AnimatorOf(player).transform;
            int item = katana ? RightItem(VisOf(player)) : back;
            // The saya and its sheathed blade are created together on first use. On an item
            // change, meshes, material, lightning copy and mouth point are swapped. If the look's
            // mesh or material is missing, the scabbard is left as it was this frame.
            if (!s.Saya || s.SayaItem != item)
            {
                string look = LookName(item);
                Mesh mesh = KatanaModel.SayaMeshFor(look);
                Material material = KatanaModel.MaterialFor(look);
                if (!mesh || !material)
                {
                    return;
                }
                if (!s.Saya)
                {
                    s.Saya = new GameObject("IaidoKatana_saya", typeof(MeshFilter), typeof(MeshRenderer));
                    s.Saya.transform.SetParent(visual, false);
                    s.Saya.layer = visual.gameObject.layer;
                    s.Sheathed = new GameObject("IaidoKatana_sheathed", typeof(MeshFilter), typeof(MeshRenderer));
                    s.Sheathed.transform.SetParent(s.Saya.transform, false);
                    s.Sheathed.layer = s.Saya.layer;
                }
                s.Sheathed.GetComponent<MeshFilter>().sharedMesh = KatanaModel.KatanaMeshFor(look);
                if (s.PutAwayLightning)
                {
                    UnityEngine.Object.Destroy(s.PutAwayLightning);
                }
                s.PutAwayLightning = look == "flametal"
                    ? KatanaFx.CopyLightning("IaidoKatanaFlametal", s.Sheathed.transform)
                    : look == "thunderblood"
                        ? KatanaFx.CopyLightning("IaidoKatanaThunderblood", s.Sheathed.transform)
                        : null;
                s.SayaMouth = KatanaModel.SayaMouthFor(look);
                s.Saya.GetComponent<MeshFilter>().sharedMesh = mesh;
                s.Saya.GetComponent<MeshRenderer>().sharedMaterial = material;
                s.Sheathed.GetComponent<MeshRenderer>().sharedMaterial = material;
                if (item == FlametalHash && !s.Sparks && Plugin.SparksOn.Value)
                {
                    s.Sparks = KatanaFx.Sparks(s.Saya.transform, s.SayaMouth);
                }
                s.SayaItem = item;
            }
            s.Saya.SetActive(true);
            // The blade inside the scabbard only shows when no katana is in hand to show it:
            // holstered or rolled.
            s.Sheathed.SetActive(holstered || rolled);

            // The game's back weapon is hidden while the scabbard shows its own sheathed copy, and
            // restored otherwise.
            GameObject backBlade = holstered ? BackInstance(VisOf(player)) : null;
            if (backBlade)
            {
                if (backBlade.activeSelf)
                {
                    backBlade.SetActive(false);
                }
                s.HiddenBack = backBlade;
            }
            else
            {
                RestoreBack(s);
            }

            // Flametal in hand only. During a thunder charge the rate climbs from 1 to 6 over the
            // prep (halfway gives 3.5) and drops to 0 after it. At rest in full stance it is 1.
            float sparks = 0;
            if (Plugin.SparksOn.Value && item == FlametalHash && katana)
            {
                float charge = s.ThunderStart >= 0 ? (Time.time - s.ThunderStart) / Mathf.Max(0.1f, s.ThunderPrep) : -1;
                if (charge >= 0)
                {
                    sparks = charge < 1 ? 1 + 5 * charge : 0;
                }
                else if (s.Weight >= 0.9f && !s.InSlash && s.Move == 0)
                {
                    sparks = 1;
                }
            }
            KatanaFx.SparkRate(s.Sparks, sparks);

            // The origin is the body root placed so that StanceSolver.RestHips lands on the live
            // hips; sheath places are stored relative to it and the root turn.
            Quaternion root = player.transform.rotation;
            Vector3 origin = s.Hips.position - QMath.Rotate(root, StanceSolver.RestHips);
            Vector3 grip;
            Quaternion attach;
            // Placement order: the learned hip place when sheathed at the hip; else the captured
            // sheath place, or the sliding follow place during the sheathe; else a place solved
            // from the config.
            if ((holstered || rolled) && s.HasHip)
            {
                grip = s.Hips.position + QMath.Rotate(s.Hips.rotation, s.HipPos);
                attach = QMath.Mul(s.Hips.rotation, s.HipRot);
            }
            else if (s.HasSheath)
            {
                grip = origin + QMath.Rotate(root, s.SayaFollows ? s.FollowPos : s.SheathPos);
                attach = QMath.Mul(root, s.SayaFollows ? s.FollowRot : s.SheathRot);
            }
            else
            {
                ReadSettings(SayaSettings);
                StanceSolver.Sword(origin, root, SayaSettings, out grip, out attach, out Vector3 _);
            }
            // The hip place is learned once from a holstered scabbard, and only while standing
            // upright, so later draws from the hip have somewhere to start.
            if (holstered && !s.HasHip && Upright(player))
            {
                LearnHip(s, grip, attach);
            }

            // When the blade mesh is found, its offset and turn from the hand attach are measured
            // live, so the scabbard lines up with the real blade and matches its scale.
            Vector3 nodePos = KatanaModel.NodePosition;
            Quaternion nodeRot = KatanaModel.NodeRotation;
            float scale = 1;
            Transform blade = BladeOf(s);
            if (blade)
            {
                Quaternion inverse = QMath.Conj(s.Attach.rotation);
                nodePos = QMath.Rotate(inverse, blade.position - s.Attach.position);
                nodeRot = QMath.Mul(inverse, blade.rotation);
                scale = blade.lossyScale.x;
            }
            s.Saya.transform.position = grip + QMath.Rotate(attach, nodePos);
            s.Saya.transform.rotation = QMath.Mul(attach, nodeRot);
            // The scabbard is a child of the visual, so the wanted world scale is divided by the
            // visual's own scale, with a floor against zero.
            s.Saya.transform.localScale = Vector3.one * (scale / Mathf.Max(0.0001f, visual.lossyScale.x));
        }

        private static bool Upright(Player player)
        {
            return player.IsOnGround() && !player.IsSwimming() && !player.IsAttached() && !player.InBed() && !player.IsSitting();
        }

        /// <summary>
        /// Stores the hand place in the hips' own frame so it moves with the hips when it is used
        /// later.
        /// </summary>
        private static void LearnHip(State s, Vector3 grip, Quaternion attach)
        {
            Quaternion inverse = QMath.Conj(s.Hips.rotation);
            s.HipPos = QMath.Rotate(inverse, grip - s.Hips.position);
            s.HipRot = QMath.Mul(inverse, attach);
            s.HasHip = true;
        }

        /// <summary>
        /// The scabbard mouth in world space, or the hand attach when the scabbard is hidden.
        /// </summary>
        private static Vector3 Mouth(State s)
        {
            if (!s.Saya || !s.Saya.activeInHierarchy)
            {
                return s.Attach.position;
            }
            return s.Saya.transform.TransformPoint(s.SayaMouth);
        }

        private static void SlashBegins(State s)
        {
            KatanaFx.Glint(Mouth(s), false, 0f);
        }

        /// <summary>
        /// Finds the attack playing and its clip time, using the state being blended into when a
        /// layer is in transition. The upper layer is checked first against Moves.UpperClips, then
        /// the base layer for combo, heavy and own clips. Returns true for any attack. other is
        /// true for own clips and for other attack clips, which the stance's combo must not drive.
        /// </summary>
        private static bool AttackClip(Animator animator, State s, out int step, out float clipTime, out bool other)
        {
            step = -1;
            clipTime = 0;
            other = false;
            s.OwnClip = false;
            s.OwnBlending = false;
            if (!animator)
            {
                return false;
            }
            if (animator.layerCount > 1)
            {
                bool upperBlending = animator.IsInTransition(1);
                AnimatorStateInfo upper = upperBlending ? animator.GetNextAnimatorStateInfo(1) : animator.GetCurrentAnimatorStateInfo(1);
                if (upperBlending)
                {
                    animator.GetNextAnimatorClipInfo(1, ClipBuffer);
                }
                else
                {
                    animator.GetCurrentAnimatorClipInfo(1, ClipBuffer);
                }
                foreach (AnimatorClipInfo info in ClipBuffer)
                {
                    if (!info.clip)
                    {
                        continue;
                    }
                    int index = Array.IndexOf(Moves.UpperClips, info.clip.name);
                    if (index >= 0)
                    {
                        // Upper clip 2 is read as the heavy (step 3) while combo step 3 is running
                        // or within HeavyWindow of StartHeavy.
                        bool heavy = index == 2 && (s.Move == 1 && s.MoveStep == Moves.HeavyStep || Time.time - s.HeavyAt < HeavyWindow);
                        step = heavy ? Moves.HeavyStep : index;
                        clipTime = Moves.KeyTime(step, upper.normalizedTime * info.clip.length);
                        return true;
                    }
                }
            }
            bool blending = animator.IsInTransition(0);
            AnimatorStateInfo state = blending ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            if (blending)
            {
                animator.GetNextAnimatorClipInfo(0, ClipBuffer);
            }
            else
            {
                animator.GetCurrentAnimatorClipInfo(0, ClipBuffer);
            }
            foreach (AnimatorClipInfo info in ClipBuffer)
            {
                if (!info.clip)
                {
                    continue;
                }
                string name = info.clip.name;
                // Example: "Greatsword BaseAttack (3)" gives step 2. A step outside 0..Steps-1
                // returns false at once, without looking at the other clips.
                if (name.StartsWith(ComboClip) && name.Length == ComboClip.Length + 2)
                {
                    step = name[ComboClip.Length] - '1';
                    clipTime = state.normalizedTime * info.clip.length;
                    return step >= 0 && step < Moves.Steps;
                }
                if (name == HeavyClip)
                {
                    step = Moves.HeavyStep;
                    clipTime = state.normalizedTime * info.clip.length;
                    return true;
                }
                // The mod's own clip: OwnClip and OwnStep drive trail, strike sound and heavy
                // events, and other keeps StartCombo from running.
                if (ClipSwap.IsOwn(name))
                {
                    s.OwnClip = true;
                    s.OwnBlending = blending;
                    s.OwnStep = ClipSwap.StepOf(name);
                    clipTime = state.normalizedTime * info.clip.length;
                    other = true;
                    return true;
                }
                // Any other attack clip still counts as attacking through the final return, but
                // the loop goes on in case a known clip shares the buffer.
                if (name.Contains("Attack"))
                {
                    other = true;
                }
            }
            return other;
        }

        /// <summary>
        /// The move starts from last frame's stance pose if it was shown at full weight, else from
        /// where the hand is now. Only steps 0 and 3 draw from the scabbard, and only when last
        /// frame was sheathed. With no last pose the weight ramps in over FullBlendIn.
        /// StrikeSounded is preset when starting past the strike, so no late sound plays.
        /// </summary>
        private static void StartCombo(Player player, State s, int step, float clipTime)
        {
            s.MoveFrom = s.HasLast ? s.LastPose : Shown(player, s);
            s.MoveFromScabbard = (step == 0 || step == Moves.HeavyStep) && s.HasLast && s.LastSheathed;
            s.MoveBlend = !s.HasLast;
            s.StrikeSounded = clipTime >= Moves.FullStrikeAt(step);
            s.Feet.Reset();
            if (!Moves.HasFullBody(step))
            {
                s.HasLastFooting = false;
            }
            s.Move = 1;
            s.MoveStep = step;
            s.MoveClipStart = clipTime;
            s.MoveStart = Time.time;
        }

        /// <summary>
        /// The game's own weapon trails go off during the sheathe. If the stance was not at full
        /// weight, it ramps in over 0.15 s instead of jumping to full.
        /// </summary>
        private static void StartSheathe(Player player, State s, float hold)
        {
            VisOf(player)?.SetWeaponTrails(false);
            s.MoveFrom = s.HasLast ? s.LastPose : Shown(player, s);
            s.Move = 2;
            s.MoveStart = Time.time;
            s.MoveHold = hold;
            s.MoveClicked = false;
            s.SheatheBlend = s.Weight < 0.99f;
        }

        /// <summary>
        /// When goOn is false the sheathe is dropped, and the settle starts from the last pose if
        /// there is one. Otherwise the click plays once at the sheathed moment. At the end the
        /// settle begins, and a hand-item hide that DelayHide deferred is done now for the local
        /// player.
        /// </summary>
        private static void StepSheathe(Player player, State s, bool goOn)
        {
            if (!goOn)
            {
                s.Move = 0;
                s.HidePending = false;
                if (s.HasLast)
                {
                    s.SettleStart = Time.time;
                    s.SettleFrom = s.LastPose;
                }
                return;
            }
            float t = Time.time - s.MoveStart;
            float noto = Plugin.StanceNoto.Value;
            if (!s.MoveClicked && t >= Moves.SheathedAt(s.MoveHold, noto))
            {
                s.MoveClicked = true;
                ImpactFrame.Click(Mouth(s));
            }
            if (t < Moves.SheatheLength(s.MoveHold, noto))
            {
                return;
            }
            s.Move = 0;
            s.SettleStart = Time.time;
            s.SettleFrom = s.LastPose;
            if (s.HidePending && player == Player.m_localPlayer)
            {
                s.HidePending = false;
                player.HideHandItems(false, true);
            }
        }

        /// <summary>
        /// The hand attach as the stance sees it: position and turn relative to the origin and the
        /// body root. This is the fallback start pose for moves.
        /// </summary>
        private static Moves.Pose Shown(Player player, State s)
        {
            Quaternion root = player.transform.rotation;
            Vector3 origin = s.Hips.position - QMath.Rotate(root, StanceSolver.RestHips);
            return new Moves.Pose
            {
                Grip = QMath.Rotate(QMath.Conj(root), s.Attach.position - origin),
                Rot = QMath.Mul(QMath.Conj(root), s.Attach.rotation),
                Along = Plugin.StanceLeftHand.Value
            };
        }

        /// <summary>
        /// True defers hiding the hand items. It applies only with a katana in hand, on the ground,
        /// and while a move, draw or attack is running; StepSheathe then does the hide when the
        /// sheathe ends.
        /// </summary>
        internal static bool DelayHide(Player player)
        {
            if (!States.TryGetValue(player, out State s) || !HoldsKatana(player))
            {
                return false;
            }
            if (player.IsSwimming() || player.InBed() || player.IsAttached() || !player.IsOnGround())
            {
                return false;
            }
            if (s.Move == 0 && !s.InSlash && !s.WasAttacking)
            {
                return false;
            }
            s.HidePending = true;
            return true;
        }

        private static void Trail(Player player, State s, bool on)
        {
            s.TrailOn = on && Plugin.SlashTrailOn.Value;
        }

        /// <summary>
        /// The trail is created the first time it turns on, and cleared whenever there is no blade.
        /// Once it exists, it is sampled every frame with the on flag and the katana's look.
        /// </summary>
        private static void DrawTrail(Player player, State s, bool katana)
        {
            Transform blade = katana ? BladeOf(s) : null;
            if (!blade)
            {
                s.Trail?.Clear();
                return;
            }
            if (s.Trail == null)
            {
                if (!s.TrailOn)
                {
                    return;
                }
                s.Trail = BladeTrail.Make(player.transform, blade.gameObject.layer);
                if (s.Trail == null)
                {
                    return;
                }
            }
            s.Trail.Sample(blade, s.TrailOn, LookIndex(RightItem(VisOf(player))));
        }

        /// <summary>
        /// True for idle, walk, crouch, strafe and block clips, where the stance replaces the
        /// game's pose. Jog, run and jump clips count only when running is allowed.
        /// </summary>
        internal static bool IsReadyClip(string name, bool running)
        {
            if (name == "Greatsword Idle" || name == "Walk New Greatsword" || name == "Greatsword Crouch Idle"
                || name == "Greatsword Sneak Walk" || name == "IdleTweaked" || name == "Walk New Sword Right"
                || name == "Crouch Idle" || name == "Sneak walk")
            {
                return true;
            }
            if (running && (name.StartsWith("Jog New Sword Right") || name == "Run New Sword Right"
                            || name.StartsWith("Jog Strafe Left") || name == "Jog backward"))
            {
                return true;
            }
            if (name.StartsWith("Greatsword Strafe") || name.StartsWith("Great sword walk") || name.StartsWith("Block"))
            {
                return true;
            }
            return running && (name.StartsWith("Jog New Greatsword") || name == "Greatsword Jog"
                               || name == "Run New Greatsword" || name.StartsWith("Greatsword Jump"));
        }

        /// <summary>
        /// Ready when ready clips make up at least 60% of the base layer's weight. Example: 0.5
        /// ready against 0.3 other gives 0.5 ≥ 0.48, so true. An empty buffer is never ready.
        /// </summary>
        private static bool ReadyPose(Animator animator)
        {
            animator.GetCurrentAnimatorClipInfo(0, ClipBuffer);
            float ready = 0;
            float total = 0;
            foreach (AnimatorClipInfo info in ClipBuffer)
            {
                total += info.weight;
                if (info.clip && IsReadyClip(info.clip.name, Plugin.StanceReadyRunning.Value))
                {
                    ready += info.weight;
                }
            }
            return total > 0 && ready >= total * 0.6f;
        }

        /// <summary>
        /// Freezes the draw at its current time for the given seconds, then moves the start later
        /// by the same amount. The draw then resumes where it stopped, with no jump. Example:
        /// frozen at 0.1 s for 0.05 s, it reads 0.1 until the hold ends.
        /// </summary>
        internal static void HoldSlash(Player player, float seconds)
        {
            if (seconds <= 0 || !States.TryGetValue(player, out State s) || s.SlashStart < 0)
            {
                return;
            }
            s.HoldAt = Time.time - s.SlashStart;
            s.HoldUntil = Time.time + seconds;
            s.SlashStart += seconds;
        }

        /// <summary>
        /// Only full-body combo steps and own clips get a slash mark. The mark is drawn in the next
        /// Step, after the pose is solved, so it uses this frame's blade place.
        /// </summary>
        internal static void HitStop(Player player)
        {
            if (!States.TryGetValue(player, out State s) || (s.Move != 1 || !Moves.HasFullBody(s.MoveStep)) && !s.WasOwnClip)
            {
                return;
            }
            s.MarkPending = true;
        }

        private static void SlashMark(Player player, State s)
        {
            s.MarkPending = false;
            if (!s.Attach)
            {
                return;
            }
            // The mark is laid HitAlong out along the blade, across the blade's right axis, in the
            // held katana's look.
            Quaternion turn = s.Attach.rotation;
            Vector3 along = turn * Vector3.forward;
            Vector3 right = turn * Vector3.right;
            KatanaFx.SlashMark(s.Attach.position + along * HitAlong, right, LookIndex(RightItem(VisOf(player))), 0.12f, 0.6f, 2.6f);
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo(s.WasOwnClip
                    ? "own clip cut landed, slash mark shown"
                    : string.Format("full-body cut {0} landed, slash mark shown", s.MoveStep));
            }
        }

        internal static bool HoldsKatana(Player player)
        {
            VisEquipment vis = VisOf(player);
            if (!vis)
            {
                return false;
            }
            int item = RightItem(vis);
            return item == SteelHash || item == FlametalHash || item == ThunderbloodHash;
        }

        /// <summary>
        /// No state and no last pose both count as the blade being out. Otherwise it is out unless
        /// last frame was sheathed or a sheathe has already clicked home.
        /// </summary>
        internal static bool BladeOut(Player player)
        {
            return !States.TryGetValue(player, out State s) || !s.HasLast || !s.LastSheathed && (s.Move != 2 || !s.MoveClicked);
        }

        internal static bool SlashOn
        {
            get { return Plugin.StanceEnabled.Value && Plugin.StanceSlash.Value; }
        }

        /// <summary>
        /// Owner side. The draw timer starts locally, any hit-stop is dropped, and the counter is
        /// bumped for remotes.
        /// </summary>
        internal static void StartSlash(Player player)
        {
            State s = StateOf(player);
            s.SlashStart = Time.time;
            s.HoldUntil = -1;
            ZDO zdo = NViewOf(player)?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            int count = zdo.GetInt(SlashCount, 0) + 1;
            zdo.Set(SlashCount, count);
            s.SeenSlashes = count;
        }

        private static State StateOf(Player player)
        {
            if (!States.TryGetValue(player, out State s))
            {
                s = new State();
                States.Add(player, s);
            }
            return s;
        }

        /// <summary>
        /// Remote side only. The first read records the count, and a later change restarts the draw
        /// from zero.
        /// </summary>
        private static void WatchSlashes(Player player, State s)
        {
            ZNetView nview = NViewOf(player);
            if (!nview || !nview.IsValid() || nview.IsOwner())
            {
                return;
            }
            int count = nview.GetZDO().GetInt(SlashCount, 0);
            if (s.SeenSlashes >= 0 && count != s.SeenSlashes)
            {
                s.SlashStart = Time.time;
                s.HoldUntil = -1;
            }
            s.SeenSlashes = count;
        }

        /// <summary>
        /// Entry point per player per frame. With the stance off, scabbard and wakizashi are hidden
        /// and a pose recording is closed, but the state is kept. No state is made for players
        /// without a katana in hand or on the back. A missing bone stops everything for that player for good. The pose runs first so
        /// bone and attach places are final before the scabbard, wakizashi and trail are placed
        /// from them.
        /// </summary>
        internal static void Step(Player player)
        {
            if (!player)
            {
                return;
            }
            if (!Plugin.StanceEnabled.Value)
            {
                if (States.TryGetValue(player, out State off))
                {
                    HideSaya(off);
                    HideWaki(off.Daisho);
                    StopRecording(off);
                }
                return;
            }
            bool katana = HoldsKatana(player);
            int back = katana ? 0 : PutAway(player);
            if (!States.TryGetValue(player, out State s))
            {
                if (!katana && back == 0)
                {
                    return;
                }
                s = StateOf(player);
            }
            if (s.Broken || !Bind(player, s))
            {
                return;
            }
            StepPose(player, s, katana);
            if (s.MarkPending)
            {
                SlashMark(player, s);
            }
            // During a rolled sheathe the scabbard shows the sheathed copy, so the real hand item
            // is hidden.
            HideHand(player, s, katana && s.RollSheathed);
            UpdateSaya(player, s, katana, back);
            UpdateWaki(player, s, katana, back);
            UpdateCrackle(s, katana);
            DrawTrail(player, s, katana);
            RecordPose(player, s, katana);
        }

        /// <summary>
        /// Records only for the local, living player holding a katana with recording on; anything
        /// else closes open files. Files open on the first frame and each line is tagged with
        /// seconds since start.
        /// </summary>
        private static void RecordPose(Player player, State s, bool katana)
        {
            if (!katana || s.RecBroken || !Plugin.RecordPoses.Value || player != Player.m_localPlayer || player.IsDead())
            {
                StopRecording(s);
                return;
            }
            try
            {
                if (s.RecPose == null)
                {
                    StartRecording(player, s);
                }
                if (Time.time < s.RecNext)
                {
                    return;
                }
                // The next slot moves by one step but never falls behind now, so a slow frame
                // writes one record, not a burst.
                s.RecNext = Mathf.Max(s.RecNext + RecordStep, Time.time);
                string frame = "# rec " + N(Time.time - s.RecStart);
                s.RecPose.WriteLine(frame);
                s.RecGame.WriteLine(frame);
                // The two pose files share a layout: one has the rotations written to the bones,
                // the other the animator's own, with the hips position on the hips line.
                for (int i = 0; i < s.Bones.Length; i++)
                {
                    s.RecPose.WriteLine(BoneLine(BoneNames[i], s.Bones[i].localRotation, i == HipsBone ? s.Hips.localPosition : (Vector3?)null));
                    s.RecGame.WriteLine(BoneLine(BoneNames[i], s.Animated[i], i == HipsBone ? s.AnimatedHips : (Vector3?)null));
                }
                if (s.Head)
                {
                    s.RecPose.WriteLine(BoneLine("Head", s.Head.localRotation, null));
                    s.RecGame.WriteLine(BoneLine("Head", s.Head.localRotation, null));
                }
                if (s.HasSheath)
                {
                    Vector3 p = s.SayaFollows ? s.FollowPos : s.SheathPos;
                    Quaternion q = s.SayaFollows ? s.FollowRot : s.SheathRot;
                    s.RecPose.WriteLine(string.Join(" ", new[] { "SAYA", N(p.x), N(p.y), N(p.z), N(q.x), N(q.y), N(q.z), N(q.w) }));
                }
                Animator anim = AnimatorOf(player);
                string clip = "-";
                float clipAt = 0;
                bool transition = false;
                if (anim)
                {
                    transition = anim.IsInTransition(0);
                    anim.GetCurrentAnimatorClipInfo(0, ClipBuffer);
                    AnimatorClipInfo best = ClipBuffer.Where(c => c.clip).OrderByDescending(c => c.weight).FirstOrDefault();
                    if (best.clip)
                    {
                        clip = best.clip.name.Replace(' ', '_');
                        clipAt = anim.GetCurrentAnimatorStateInfo(0).normalizedTime * best.clip.length;
                    }
                }
                Vector3 feet = player.transform.position;
                // One line per record, in the column order of the header StartRecording writes.
                s.RecFrames.WriteLine(string.Join(" ", new object[]
                {
                    N(Time.time - s.RecStart), clip, N(clipAt), N(s.Weight),
                    s.Move, s.OwnClip ? s.OwnStep : -1, transition ? 1 : 0,
                    player.IsBlocking() ? 1 : 0, N(Standing(player)),
                    N(feet.x), N(feet.y), N(feet.z), N(player.transform.eulerAngles.y)
                }));
                // Flushed every 120 records, so a crash loses at most that much.
                if (++s.RecCount % 120 == 0)
                {
                    s.RecPose.Flush();
                    s.RecGame.Flush();
                    s.RecFrames.Flush();
                }
            }
            catch (Exception e)
            {
                // Any write error stops recording for this player, and RecBroken keeps it stopped
                // for as long as this state lives.
                Plugin.Log.LogWarning("pose recording stopped: " + e.Message);
                s.RecBroken = true;
                StopRecording(s);
            }
        }

        /// <summary>
        /// Opens four files in a folder under the BepInEx root, sharing one base name stamped with
        /// the local time. The info file holds the stance config at the start. The head is found
        /// under the neck so it can be recorded too.
        /// </summary>
        private static void StartRecording(Player player, State s)
        {
            string dir = Path.Combine(Paths.BepInExRootPath, "IaidoPoses");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "pose_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            s.RecPose = new StreamWriter(path + ".txt");
            s.RecGame = new StreamWriter(path + "_game.txt");
            s.RecFrames = new StreamWriter(path + "_frames.txt");
            s.RecFrames.WriteLine("time state clip weight move ownstep blending blocking standing x y z yaw");
            File.WriteAllText(path + "_info.txt", string.Join("\n", new[]
            {
                Plugin.ModName + " " + Plugin.ModVersion,
                "SpineHold " + Plugin.StanceSpineHold.Value,
                "ShoulderHold " + Plugin.StanceShoulderHold.Value,
                "TorsoHold " + Plugin.StanceTorsoHold.Value,
                "BladeYaw " + Plugin.StanceBladeYaw.Value,
                "BladePitch " + Plugin.StanceBladePitch.Value,
                "Grip " + Plugin.StanceGripSide.Value + " " + Plugin.StanceGripHeight.Value + " " + Plugin.StanceGripForward.Value,
                "Twist " + Plugin.StanceTwist.Value,
                "Lean " + Plugin.StanceLean.Value,
                "CustomAnimations " + Plugin.CustomAnimations.Value
            }) + "\n");
            s.Head = s.Bones[Neck].Find("Head");
            s.RecStart = s.RecNext = Time.time;
            s.RecCount = 0;
            Plugin.Log.LogInfo("recording poses to " + path + ".txt");
        }

        /// <summary>
        /// Closes the player's recording files when the player leaves the world.
        /// </summary>
        internal static void StopRecording(Player player)
        {
            if (States.TryGetValue(player, out State s))
            {
                StopRecording(s);
            }
        }

        private static void StopRecording(State s)
        {
            if (s.RecPose == null)
            {
                return;
            }
            s.RecPose.Dispose();
            s.RecGame.Dispose();
            s.RecFrames.Dispose();
            s.RecPose = s.RecGame = s.RecFrames = null;
            Plugin.Log.LogInfo("pose recording ended, " + s.RecCount + " poses");
        }

        /// <summary>
        /// Writes "name x y z w", with the position appended when one is given.
        /// </summary>
        private static string BoneLine(string name, Quaternion q, Vector3? place)
        {
            return string.Join(" ", new[] { name, N(q.x), N(q.y), N(q.z), N(q.w) })
                   + (place.HasValue ? " " + string.Join(" ", new[] { N(place.Value.x), N(place.Value.y), N(place.Value.z) }) : "");
        }

        private static string N(float v)
        {
            // Invariant culture keeps the decimal point the same on any locale; up to seven
            // decimals, with trailing zeros dropped.
            return v.ToString("0.#######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Finds the lightning child under the current blade again whenever the blade changes, and
        /// keeps it crackling; a blade without one does nothing.
        /// </summary>
        private static void UpdateCrackle(State s, bool katana)
        {
            Transform blade = katana ? BladeOf(s) : null;
            if (!blade)
            {
                return;
            }
            if (!s.Lightning || !s.Lightning.transform.IsChildOf(blade))
            {
                s.Lightning = blade.Find("IaidoKatana_lightning")?.gameObject;
            }
            if (!s.Lightning)
            {
                return;
            }
            KatanaFx.Lightning(s.Lightning, true);
        }

        /// <summary>
        /// The per-frame core. It runs the timers and network watches, chooses a pose source, sets
        /// the blend weight, captures the animated pose, solves the stance and writes the blend.
        /// The order of steps matters: daisho first, then draw, thunder, attacks and sheathe,
        /// because each later step reads the flags the earlier ones set.
        /// </summary>
        private static void StepPose(Player player, State s, bool katana)
        {
            if (SlashOn)
            {
                WatchSlashes(player, s);
            }
            bool alive = katana && !player.IsDead();
            // The daisho is stepped before everything else; while it plays, combos do not start
            // and the body weight is held at 0.
            bool daisho = DaishoFrame(player, s, alive);
            // The katana just came back into hand with a known hip place, so the stance is wanted
            // for a while, and the sheathed copy shows until the stance reaches full weight.
            if (alive && !s.HadKatana && s.HasHip && Plugin.ScabbardOn.Value)
            {
                s.TakeOutAt = Time.time;
                s.RollSheathed = true;
            }
            s.HadKatana = katana;
            bool takingOut = alive && s.TakeOutAt >= 0 && Time.time - s.TakeOutAt < TakeOutMax;
            if (!takingOut)
            {
                s.TakeOutAt = -1;
            }

            // -1 when no draw is running. During a hit-stop it is frozen at HoldAt.
            float slashTime = s.SlashStart < 0 ? -1 : Time.time < s.HoldUntil ? s.HoldAt : Time.time - s.SlashStart;
            bool slashing = SlashOn && slashTime >= 0 && slashTime < SlashSeconds && alive;
            if (!slashing)
            {
                // A draw that ran its full SlashSeconds hands over to the sheathe with the zanshin
                // hold. A draw cut short by death just ends.
                if (s.SlashStart >= 0 && slashTime >= SlashSeconds && alive)
                {
                    StartSheathe(player, s, Plugin.StanceZanshin.Value);
                }
                s.SlashStart = -1;
            }
            else if (!s.InSlash)
            {
                SlashBegins(s);
                s.ArcShown = false;
            }
            s.InSlash = slashing;
            // The parry afterimage appears once per draw, 0.11 s in.
            if (slashing && !s.ArcShown && slashTime >= 0.11f)
            {
                s.ArcShown = true;
                KatanaFx.SlashArc(player.transform, LookIndex(RightItem(VisOf(player))), true, false, 0f, 0f, 0f);
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format("parry afterimage for {0} ({1:0} degrees, {2:0.#} m)",
                        player.GetPlayerName(), Plugin.CounterAreaAngle.Value, Plugin.CounterAreaRange.Value));
                }
            }

            WatchThunder(player, s);
            WatchHeavy(player, s);
            float thunderTime = s.ThunderStart < 0 ? -1 : Time.time - s.ThunderStart;
            // The thunder lasts Thunder.Length(prep) and ends early if the katana leaves the hand
            // or the player dies.
            bool thunder = thunderTime >= 0 && thunderTime < Thunder.Length(s.ThunderPrep) && katana && !player.IsDead();
            if (s.ThunderStart >= 0 && !thunder)
            {
                EndThunder(player, s);
            }
            if (thunder)
            {
                ThunderEvents(player, s, thunderTime);
            }

            float clipTime = 0;
            int step = -1;
            bool other = false;
            bool attacking = alive && AttackClip(AnimatorOf(player), s, out step, out clipTime, out other);
            // A combo step is driven only for clips Moves owns, and only when no thunder, draw,
            // daisho or other attack overrides it. It restarts only when the step changes.
            if (attacking && !other && Moves.Owns(step) && !thunder && !slashing && !daisho)
            {
                if (s.Move != 1 || s.MoveStep != step)
                {
                    StartCombo(player, s, step, clipTime);
                }
            }
            else if (s.Move == 1)
            {
                // A full-body cut that ends while an attack is still playing keeps its last pose
                // as FadeCut, so the weight fades out from that pose instead of from a jump.
                if (Moves.HasFullBody(s.MoveStep) && attacking)
                {
                    s.FadeCut = true;
                    s.FadePose = s.LastPose;
                    s.FadeHead = s.LastHead;
                }
                s.Move = 0;
            }
            if (attacking)
            {
                s.WasAttacking = true;
            }
            else if (s.WasAttacking)
            {
                // The attack just ended, so a sheathe with no hold follows, unless a roll,
                // thunder, draw or other move has taken over.
                s.WasAttacking = false;
                if (alive && !Rolling(player) && !thunder && !slashing && s.Move == 0)
                {
                    StartSheathe(player, s, 0);
                }
            }
            bool rolling = alive && Rolling(player);
            if (s.Move == 2)
            {
                // A sheathe goes on only while nothing else claims the body; blocking, rolling or
                // a new attack drops it.
                StepSheathe(player, s, alive && !player.IsBlocking() && !rolling && !thunder && !slashing && !attacking);
            }
            bool moving = s.Move != 0;
            if (moving || slashing || thunder || !attacking)
            {
                s.FadeCut = false;
            }
            // Full forces the weight straight to 1 for draw, moves, daisho and the thunder dash
            // window between prep and the sheathed moment, unless a blend-in flag asks for a ramp.
            bool full = slashing || moving || daisho
                        || thunder && thunderTime >= s.ThunderPrep && thunderTime < Thunder.SheathedAt(s.ThunderPrep);

            bool ownClip = attacking && s.OwnClip && !thunder && !slashing;
            // The strike-sound flag is reset when an own clip starts or loops, shown by its time
            // going backwards, and preset if the clip is already past the strike.
            if (ownClip && (!s.WasOwnClip || clipTime < s.LastOwnTime))
            {
                s.StrikeSounded = clipTime >= Moves.FullStrikeAt(s.OwnStep);
            }
            s.WasOwnClip = ownClip;
            s.LastOwnTime = clipTime;

            // The trail is on during the draw's sweep, the thunder dash, a katana daisho cut, a
            // combo cut window or an own clip's full cut.
            bool trail = slashing && slashTime >= TrailFrom && slashTime < TrailTo
                         || thunder && thunderTime >= s.ThunderPrep && thunderTime < s.ThunderPrep + BodyIn
                         || daisho && DaishoCut(s.Daisho, false)
                         || s.Move == 1 && Moves.InCut(s.MoveStep, clipTime)
                         || ownClip && Moves.InFullCut(s.OwnStep, clipTime);
            Trail(player, s, trail);
            bool fullBody = s.Move == 1 && Moves.HasFullBody(s.MoveStep);
            s.Trail?.Bold(fullBody || ownClip);
            // Own steps 3 and 4 are heavies: they get swell, glint and swing sound through
            // HeavyEvents instead of the plain strike sound.
            bool heavy = ownClip && (s.OwnStep == Moves.HeavyStep || s.OwnStep == Moves.HeavyOutStep);
            if ((fullBody || ownClip) && !heavy && !s.StrikeSounded
                && clipTime >= Moves.FullStrikeAt(fullBody ? s.MoveStep : s.OwnStep))
            {
                s.StrikeSounded = true;
                KatanaFx.SlashSound(s.Attach.position, LookIndex(RightItem(VisOf(player))));
            }
            if (heavy)
            {
                HeavyEvents(player, s, clipTime);
            }
            else
            {
                EndHeavy(s);
            }

            // Body only rises for combo steps. With UpperBodySwings it is scaled by Standing, so
            // walking keeps the game's legs. It ramps up over BodyIn (0 to 1 in 0.12 s) and down
            // over BodyOut.
            float bodyTarget = s.Move == 1 ? (Plugin.UpperBodySwings.Value ? Standing(player) : 1f) : 0f;
            s.Body = thunder || daisho ? 0 : Mathf.MoveTowards(s.Body, bodyTarget, Time.deltaTime / (bodyTarget > s.Body ? BodyIn : BodyOut));

            bool ready = alive && !player.InAttack() && !rolling;
            // The stance is wanted during any move, or when ready and thunder, blocking, taking
            // out, or in a ready clip with the ready option on.
            bool want = moving || ready && (thunder || player.IsBlocking() || takingOut
                                            || Plugin.StanceReady.Value && ReadyPose(AnimatorOf(player)));
            float blendIn = moving || ready && (player.IsBlocking() || thunder) ? Plugin.StanceBlendIn.Value : Plugin.StanceSheathe.Value;
            float blend = want ? blendIn : s.FadeCut ? FullFadeOut : Plugin.StanceBlendOut.Value;
            bool moveBlend = fullBody && s.MoveBlend;
            bool sheatheBlend = s.Move == 2 && s.SheatheBlend;
            if (ownClip && !want)
            {
                blend = Mathf.Max(blend, ClipHandover);
            }
            if (!katana && !want)
            {
                blend = Mathf.Max(blend, PutAwayBlend);
            }
            // While the animator blends into own clip 0 or 3 and the stance is no longer wanted,
            // the weight is frozen so the stance does not fade halfway into the clip.
            bool holdInto = ownClip && s.OwnBlending && !want && s.Weight > 0 && (s.OwnStep == 0 || s.OwnStep == Moves.HeavyStep);
            if (holdInto && !s.HeldIntoClip && Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo(string.Format("stance held through the blend into own clip {0}", s.OwnStep));
            }
            if (holdInto)
            {
                s.HeldIntoClip = true;
            }
            else if (!ownClip)
            {
                s.HeldIntoClip = false;
            }
            // Example: a 0.25 s blend at 60 fps moves the weight about 0.067 per frame, reaching
            // the target in 15 frames. A blend of 0 jumps straight there.
            s.Weight = holdInto
                ? s.Weight
                : full && !moveBlend && !sheatheBlend
                    ? 1f
                    : Mathf.MoveTowards(s.Weight, want ? 1f : 0f,
                        moveBlend ? Time.deltaTime / FullBlendIn
                        : sheatheBlend ? Time.deltaTime / 0.15f
                        : blend > 0 ? Time.deltaTime / blend : 1f);
            if (moveBlend && s.Weight >= 1)
            {
                s.MoveBlend = false;
            }
            if (sheatheBlend && s.Weight >= 1)
            {
                s.SheatheBlend = false;
            }
            // A roll with a known hip place sheathes the blade at the hip. It is unsheathed again
            // on death, a move, an attack, when the stance is no longer wanted, or once the weight
            // is back near full.
            if (rolling && s.HasHip && Plugin.ScabbardOn.Value)
            {
                s.RollSheathed = true;
            }
            else if (s.RollSheathed && (!alive || full || attacking || !want || s.Weight >= 0.99f))
            {
                s.RollSheathed = false;
            }

            // A bone that differs from last frame's write was set by the animator this frame, so
            // that value is taken. An unchanged bone keeps its stored animated rotation. The
            // comparison is exact.
            for (int i = 0; i < s.Bones.Length; i++)
            {
                Quaternion now = s.Bones[i].localRotation;
                if (!s.HasWritten || !Same(now, s.Written[i]))
                {
                    s.Animated[i] = now;
                }
            }
            Vector3 hips = s.Hips.localPosition;
            if (!s.HasWritten || hips != s.WrittenHips)
            {
                s.AnimatedHips = hips;
            }
            if (Plugin.DumpAnimationClips.Value && player == Player.m_localPlayer && Time.time >= s.SpineLogAt)
            {
                LogSpine(player, s);
            }

            // At zero weight the animated pose is restored once and the carry-over state is
            // cleared, so the next blend starts fresh.
            if (s.Weight <= 0)
            {
                if (s.HasWritten)
                {
                    for (int i = 0; i < s.Bones.Length; i++)
                    {
                        s.Bones[i].localRotation = s.Animated[i];
                    }
                    s.Hips.localPosition = s.AnimatedHips;
                }
                s.HasWritten = false;
                s.HasLast = false;
                s.Body = 0;
                s.Elbows.Has = false;
                s.FadeCut = false;
                s.HasLastFooting = false;
                return;
            }

            // Bones are reset to the animated pose before solving, so every solver starts from the
            // game's pose this frame and not from last frame's stance.
            for (int i = 0; i < s.Bones.Length; i++)
            {
                s.Bones[i].localRotation = s.Animated[i];
            }
            s.Hips.localPosition = s.AnimatedHips;
            ShoulderPlaces(player);
            ReadSettings(Settings);
            // The captured sheath place is handed to the samplers through Settings.
            if (s.HasSheath)
            {
                Settings.SheathAt = s.SheathRot;
                Settings.SheathGrip = s.SheathPos;
            }
            float crouch = 0;
            SlashSettings.HeadDown = 0;
            // Only one source drives the pose, in this order: thunder, draw, combo, sheathe, fade
            // of a cut, settle. With none of them, the config pose from ReadSettings stands.
            if (thunder)
            {
                Thunder.Sample(thunderTime, s.ThunderPrep, Settings, SlashSettings, out crouch);
                CopyPose(SlashSettings, Settings);
                // The thunder's hip turn is kept for FullPose's crouch legs.
                Crouch.HipTurn = Settings.HipTurn;
            }
            else if (slashing)
            {
                IaiSlash.Sample(slashTime, Settings, SlashSettings);
                CopyPose(SlashSettings, Settings);
            }
            else if (s.Move == 1)
            {
                Moves.Combo(s.MoveStep, s.MoveFromScabbard, clipTime, s.MoveClipStart, s.MoveFrom, Settings, SlashSettings);
                CopyPose(SlashSettings, Settings);
            }
            else if (s.Move == 2)
            {
                Moves.Sheathe(Time.time - s.MoveStart, s.MoveHold, Plugin.StanceNoto.Value, s.MoveFrom, Settings, SlashSettings);
                CopyPose(SlashSettings, Settings);
            }
            else if (s.FadeCut)
            {
                Moves.Settle(s.FadePose, 0, Settings, SlashSettings);
                SlashSettings.HeadDown = s.FadeHead;
                CopyPose(SlashSettings, Settings);
            }
            else if (s.SettleStart >= 0 && Time.time - s.SettleStart < SettleSeconds)
            {
                Moves.Settle(s.SettleFrom, (Time.time - s.SettleStart) / SettleSeconds, Settings, SlashSettings);
                CopyPose(SlashSettings, Settings);
            }
            else
            {
                s.SettleStart = -1;
            }
            // A pose counts as last only at near full weight, so the next move starts from a pose
            // that was really shown.
            s.HasLast = s.Weight >= 0.999f;
            s.LastPose = Moves.FromSettings(Settings);
            s.LastHead = Settings.HeadDown;
            // Last frame counts as sheathed when no full move, thunder or cut fade drove it;
            // StartCombo and BladeOut read this.
            s.LastSheathed = !full && !thunder && !s.FadeCut;

            // Full-body combo footing is sampled, the feet are stepped, and the result is copied
            // into LastFooting (a Lerp at 0 copies its first argument). While Body fades after the
            // combo, that copy is reused so the legs do not jump.
            if (s.Body > 0 && fullBody)
            {
                Moves.Footing(s.MoveStep, clipTime, Footing);
                Footing.HipTurn = Settings.HipTurn;
                s.Feet.Step(player.transform.position, player.transform.rotation, Footing, Time.time);
                CrouchSettings.Lerp(Footing, Footing, 0, s.LastFooting);
                s.HasLastFooting = true;
            }
            else if (s.Body > 0 && s.Move != 1 && s.HasLastFooting)
            {
                CrouchSettings.Lerp(s.LastFooting, s.LastFooting, 0, Footing);
            }
            else
            {
                if (s.Body > 0)
                {
                    Moves.Footing(s.MoveStep, s.Move == 1 ? clipTime : 0, Footing);
                }
                Footing.HipTurn = Settings.HipTurn;
                if (s.Body <= 0)
                {
                    s.HasLastFooting = false;
                }
            }

            // The spine is reset to rest for combos and cut fades. Legs use the combo footing
            // while Body is above 0, and the thunder crouch otherwise.
            Quaternion[] pose = FullPose(player, s, crouch, s.Move == 1 || s.FadeCut, s.Body > 0 ? Footing : Crouch, s.Body);
            // A playing daisho overrides the mapped bones. Otherwise the daisho tail fades from
            // its last frame, and does nothing when no tail is running.
            if (daisho)
            {
                DaishoPose(player, s, pose);
            }
            else
            {
                DaishoTail(s, pose);
            }
            // Taken after the daisho and Sink have moved the hips, so the blend targets where they
            // ended up.
            Vector3 hipsTo = s.Hips.localPosition;
            FollowBlade(player, s);
            // Smoothstep of the weight: 0.5 stays 0.5, and 0.25 becomes 0.156.
            float eased = s.Weight * s.Weight * (3 - 2 * s.Weight);
            // Outside moves, the hand's place becomes the sheath place the scabbard sits at. At
            // full weight, standing upright and out of thunder, it is also learned as the hip
            // place for later draws.
            if (!full && !s.FadeCut)
            {
                Quaternion root = player.transform.rotation;
                Vector3 origin = s.Hips.position - QMath.Rotate(root, StanceSolver.RestHips);
                s.SheathPos = QMath.Rotate(QMath.Conj(root), s.Attach.position - origin);
                s.SheathRot = QMath.Mul(QMath.Conj(root), s.Attach.rotation);
                s.HasSheath = true;
                if (s.Weight >= 1 && !thunder && Upright(player))
                {
                    LearnHip(s, s.Attach.position, s.Attach.rotation);
                }
            }
            // The written rotations are kept, so that next frame's comparison can tell the
            // animator's changes apart from these.
            for (int i = 0; i < s.Bones.Length; i++)
            {
                s.Bones[i].localRotation = s.Weight >= 1 ? pose[i] : QMath.Nlerp(s.Animated[i], pose[i], eased);
                s.Written[i] = s.Bones[i].localRotation;
            }
            s.Hips.localPosition = s.Weight >= 1 ? hipsTo : Vector3.Lerp(s.AnimatedHips, hipsTo, eased);
            s.WrittenHips = s.Hips.localPosition;
            s.HasWritten = true;
        }

        /// <summary>
        /// When the game's shoulder placing is on, the shoulder transforms are moved to the
        /// mirrored x offset for the current model before the arms are solved, with model index 1
        /// read as female. A read failure is logged once and the stance goes on.
        /// </summary>
        private static void ShoulderPlaces(Player player)
        {
            try
            {
                CharacterAnimEvent animEvent = AnimEventOf(player);
                if (!animEvent || !FemaleHack(animEvent))
                {
                    return;
                }
                VisEquipment vis = AnimEventVis(animEvent);
                bool female = vis && vis.GetModelIndex() == 1;
                float offset = female ? FemaleOffset(animEvent) : MaleOffset(animEvent);
                if (Plugin.LogCounters.Value && player == Player.m_localPlayer && _loggedFemale != female)
                {
                    _loggedFemale = female;
                    Plugin.Log.LogInfo(string.Format(
                        "iai stance: {0} body, collarbones placed at the game's x {1} before the arms are solved",
                        female ? "female" : "male", offset));
                }
                Transform left = LeftShoulderOf(animEvent);
                Transform right = RightShoulderOf(animEvent);
                if (left)
                {
                    Vector3 place = left.localPosition;
                    place.x = -offset;
                    left.localPosition = place;
                }
                if (right)
                {
                    Vector3 place = right.localPosition;
                    place.x = offset;
                    right.localPosition = place;
                }
            }
            catch (Exception e)
            {
                if (_warnedShoulders)
                {
                    return;
                }
                _warnedShoulders = true;
                Plugin.Log.LogWarning("iai stance: the game's shoulder places could not be read, the female stance may shake: " + e.Message);
            }
        }

        /// <summary>
        /// During the sheathe's slide-out, the scabbard follows the blade, slid back along itself
        /// by the slide amount. It eases in from the sheath place over FollowEase; at 0.05 s that
        /// is halfway, and the smoothstep keeps it at 0.5.
        /// </summary>
        private static void FollowBlade(Player player, State s)
        {
            float slide = s.Move == 2 ? Moves.SlideOut(Time.time - s.MoveStart, s.MoveHold, Plugin.StanceNoto.Value) : -1;
            if (slide < 0 || !s.HasSheath)
            {
                s.SayaFollows = false;
                s.FollowStart = -1;
                return;
            }
            Quaternion root = player.transform.rotation;
            Vector3 origin = s.Hips.position - QMath.Rotate(root, StanceSolver.RestHips);
            Vector3 pos = QMath.Rotate(QMath.Conj(root), s.Attach.position - origin);
            Quaternion rot = QMath.Mul(QMath.Conj(root), s.Attach.rotation);
            Moves.Slide(ref pos, ref rot, -slide);
            if (s.FollowStart < 0)
            {
                s.FollowStart = Time.time;
            }
            float t = Mathf.Clamp01((Time.time - s.FollowStart) / FollowEase);
            t = t * t * (3 - 2 * t);
            s.FollowPos = Vector3.Lerp(s.SheathPos, pos, t);
            s.FollowRot = QMath.Nlerp(s.SheathRot, rot, t);
            s.SayaFollows = true;
        }

        /// <summary>
        /// Builds the stance pose. It holds or resets the spine, sets full-body or crouch legs,
        /// turns the hips, splits the spine turn over two bones, keeps the head forward, then
        /// solves both arms for the grip. It returns the local rotations in the shared Pose array.
        /// </summary>
        private static Quaternion[] FullPose(Player player, State s, float crouch, bool restSpine, CrouchSettings legs, float body)
        {
            Quaternion root = player.transform.rotation;
            Transform[] b = s.Bones;
            Quaternion hipsTurn = Quaternion.identity;
            if (restSpine)
            {
                b[SpineLow].localRotation = RestSpine;
                b[Spine1].localRotation = RestSpine1;
                b[Spine2].localRotation = RestSpine2;
                b[Neck].localRotation = RestNeck;
            }
            else
            {
                float hold = Mathf.Clamp01(Plugin.StanceSpineHold.Value);
                Quaternion chest = b[Spine2].rotation;
                b[SpineLow].localRotation = QMath.Nlerp(b[SpineLow].localRotation, RestSpine, hold);
                b[Spine1].localRotation = QMath.Nlerp(b[Spine1].localRotation, RestSpine1, hold);
                b[Spine2].localRotation = QMath.Nlerp(b[Spine2].localRotation, RestSpine2, hold);
                // How far the spine hold turned the chest. The neck is turned back by the same
                // amount so the head keeps its world turn.
                Quaternion moved = QMath.Mul(b[Spine2].rotation, QMath.Conj(chest));
                b[Neck].rotation = QMath.Mul(QMath.Conj(moved), b[Neck].rotation);
                // The torso hold only runs when neither full-body legs nor a crouch are posing the
                // body.
                if (body <= 0 && crouch <= 0)
                {
                    HoldTorso(player, s, root);
                }
            }

            if (body > 0)
            {
                for (int i = HipsBone; i <= RFoot; i++)
                {
                    // The animated hips and legs are saved, then reset to rest and sunk at full
                    // weight. A body weight below 1 blends back toward the saved pose afterwards.
                    KeptBody[i - HipsBone] = b[i].localRotation;
                }
                Vector3 keptHips = s.Hips.localPosition;
                b[HipsBone].localRotation = RestHipsRot;
                s.Hips.localPosition = RestHipsLocal;
                for (int i = LUp; i <= RFoot; i++)
                {
                    b[i].localRotation = RestLegs[i - LUp];
                }
                Sink(player, s, 1f, legs);
                if (body < 1)
                {
                    for (int i = HipsBone; i <= RFoot; i++)
                    {
                        b[i].localRotation = QMath.Nlerp(KeptBody[i - HipsBone], b[i].localRotation, body);
                    }
                    s.Hips.localPosition = Vector3.Lerp(keptHips, s.Hips.localPosition, body);
                }
                hipsTurn = StanceSolver.Turn(root, QMath.Euler(legs.HipPitch * body, legs.HipTurn * body, 0));
            }
            else if (crouch > 0)
            {
                Sink(player, s, crouch, legs);
                hipsTurn = StanceSolver.Turn(root, QMath.Euler(legs.HipPitch * crouch, legs.HipTurn * crouch, 0));
            }

            // Only with a reset spine is the hip turn driven through the legs, scaled down as Body
            // rises. HipTurn 30 at Body 0.25 gives 22.5 degrees.
            float drive = restSpine ? Settings.HipTurn * (1 - body) : 0;
            if (drive != 0)
            {
                Drive(player, s, drive);
                hipsTurn = QMath.Mul(StanceSolver.Turn(root, QMath.Euler(0, drive, 0)), hipsTurn);
            }

            // Half the spine turn goes on Spine1 and half on Spine2, which adds up to the full
            // turn.
            Quaternion half = StanceSolver.Half(StanceSolver.Spine(root, Settings));
            b[Spine1].rotation = QMath.Mul(half, b[Spine1].rotation);
            b[Spine2].rotation = QMath.Mul(half, b[Spine2].rotation);
            if (Settings.HeadForward)
            {
                b[Neck].rotation = QMath.Mul(QMath.Conj(QMath.Mul(StanceSolver.Head(root, Settings), hipsTurn)), b[Neck].rotation);
            }

            Arm right = ArmOf(b[RArm], b[RFore], b[RHand]);
            Arm left = ArmOf(b[LArm], b[LFore], b[LHand]);
            Vector3 origin = s.Hips.position - QMath.Rotate(root, StanceSolver.RestHips);
            // Full-body combo steps let the elbows turn faster, to keep up with the swing.
            s.Elbows.MaxTurn = (s.Move == 1 && Moves.HasFullBody(s.MoveStep) ? FullElbowTurnSpeed : ElbowTurnSpeed) * Time.deltaTime;
            StanceSolver.Solve(origin, root, Settings, ref right, ref left, s.Attach.localPosition, s.Attach.localRotation, b[RHand].lossyScale.x, s.Elbows);
            b[RArm].rotation = right.Upper;
            b[RFore].rotation = right.Lower;
            b[RHand].rotation = right.Hand;
            b[LArm].rotation = left.Upper;
            b[LFore].rotation = left.Lower;
            b[LHand].rotation = left.Hand;
            for (int i = 0; i < b.Length; i++)
            {
                Pose[i] = b[i].localRotation;
            }
            return Pose;
        }

        /// <summary>
        /// Block hips: the block weight ramps over BlockHipsBlend. While standing and blocking, the
        /// yaw is relearned each frame, so the error is 0. The pull only acts when moving while
        /// blocking; a learned 51.8 against 71.8 gives 14 degrees back. The chest turn is then
        /// taken back in thirds over the three spine bones, and the clavicles pulled toward rest.
        /// </summary>
        private static void HoldTorso(Player player, State s, Quaternion root)
        {
            Transform[] b = s.Bones;
            bool blocking = player.IsBlocking();
            float hold = Mathf.Clamp01(Plugin.StanceTorsoHold.Value);
            s.BlockHipsWeight = Mathf.MoveTowards(s.BlockHipsWeight, blocking ? 1f : 0f, Time.deltaTime / BlockHipsBlend);
            if (s.BlockHipsWeight > 0 && hold > 0)
            {
                float yaw = StanceSolver.Yaw(root, b[HipsBone].rotation);
                if (blocking && Standing(player) > 0.95f)
                {
                    s.BlockHipsYaw = yaw;
                }
                float back = Mathf.Clamp(Mathf.DeltaAngle(s.BlockHipsYaw, yaw) * HipsHoldShare, -HipsHoldMax, HipsHoldMax) * hold * s.BlockHipsWeight;
                if (back != 0)
                {
                    // Drive moves the hips and so everything above them; the neck's world turn is
                    // saved and restored so the head does not swing.
                    Quaternion neck = b[Neck].rotation;
                    Drive(player, s, -back);
                    b[Neck].rotation = neck;
                }
            }
            float chestBack = StanceSolver.ChestBack(StanceSolver.Yaw(root, b[Spine2].rotation), hold);
            if (chestBack != 0)
            {
                Quaternion neck = b[Neck].rotation;
                Quaternion share = StanceSolver.Turn(root, QMath.Euler(0, -chestBack / 3f, 0));
                b[SpineLow].rotation = QMath.Mul(share, b[SpineLow].rotation);
                b[Spine1].rotation = QMath.Mul(share, b[Spine1].rotation);
                b[Spine2].rotation = QMath.Mul(share, b[Spine2].rotation);
                b[Neck].rotation = neck;
            }
            float shoulders = Mathf.Clamp01(Plugin.StanceShoulderHold.Value);
            b[RClavicle].localRotation = QMath.Nlerp(b[RClavicle].localRotation, RestRClavicle, shoulders);
            b[LClavicle].localRotation = QMath.Nlerp(b[LClavicle].localRotation, RestLClavicle, shoulders);
            // The left clavicle is raised a little more after the pull toward rest.
            b[LClavicle].rotation = QMath.Mul(StanceSolver.Turn(root, QMath.Euler(0, 0, -LeftShoulderLift)), b[LClavicle].rotation);
        }

        /// <summary>
        /// Turns the hips about the body root's up by the given degrees, then solves each leg again
        /// from its pose before the turn with zero foot offsets.
        /// </summary>
        private static void Drive(Player player, State s, float degrees)
        {
            Quaternion root = player.transform.rotation;
            Vector3 feet = player.transform.position;
            Transform[] b = s.Bones;
            Arm leftBefore = ArmOf(b[LUp], b[LLow], b[LFoot]);
            Arm rightBefore = ArmOf(b[RUp], b[RLow], b[RFoot]);
            b[HipsBone].rotation = QMath.Mul(StanceSolver.Turn(root, QMath.Euler(0, degrees, 0)), b[HipsBone].rotation);
            Arm left = ArmOf(b[LUp], b[LLow], b[LFoot]);
            StanceSolver.Leg(ref left, leftBefore, feet, root, Vector3.zero, 0, Vector3.zero, 0);
            b[LUp].rotation = left.Upper;
            b[LLow].rotation = left.Lower;
            b[LFoot].rotation = left.Hand;
            Arm right = ArmOf(b[RUp], b[RLow], b[RFoot]);
            StanceSolver.Leg(ref right, rightBefore, feet, root, Vector3.zero, 0, Vector3.zero, 0);
            b[RUp].rotation = right.Upper;
            b[RLow].rotation = right.Lower;
            b[RFoot].rotation = right.Hand;
        }

        /// <summary>
        /// 1 when standing, 0 when moving. Speed up to 0.2 gives 1, 0.8 or more gives 0, linear
        /// between, so 0.5 gives 0.5. Without an animator it counts as standing.
        /// </summary>
        private static float Standing(Player player)
        {
            Animator anim = AnimatorOf(player);
            if (!anim)
            {
                return 1f;
            }
            if (_forwardSpeed == 0)
            {
                _forwardSpeed = Animator.StringToHash("forward_speed");
                _sidewaySpeed = Animator.StringToHash("sideway_speed");
            }
            float forward = anim.GetFloat(_forwardSpeed);
            float sideway = anim.GetFloat(_sidewaySpeed);
            return 1f - Mathf.Clamp01((Mathf.Sqrt(forward * forward + sideway * sideway) - 0.2f) / 0.6f);
        }

        /// <summary>
        /// Moves the hips by the crouch settings at the given weight, then solves each leg toward
        /// its foot and knee targets from its pose before the move.
        /// </summary>
        private static void Sink(Player player, State s, float weight, CrouchSettings legs)
        {
            Quaternion root = player.transform.rotation;
            Vector3 feet = player.transform.position;
            Transform[] b = s.Bones;
            Arm leftBefore = ArmOf(b[LUp], b[LLow], b[LFoot]);
            Arm rightBefore = ArmOf(b[RUp], b[RLow], b[RFoot]);
            Vector3 hipsPos = s.Hips.position;
            Quaternion hipsRot = s.Hips.rotation;
            StanceSolver.Hips(root, legs, weight, ref hipsPos, ref hipsRot);
            s.Hips.SetPositionAndRotation(hipsPos, hipsRot);
            Arm left = ArmOf(b[LUp], b[LLow], b[LFoot]);
            StanceSolver.Leg(ref left, leftBefore, feet, root, legs.LeftFoot, legs.LeftFootTurn, legs.LeftKnee, weight);
            b[LUp].rotation = left.Upper;
            b[LLow].rotation = left.Lower;
            b[LFoot].rotation = left.Hand;
            Arm right = ArmOf(b[RUp], b[RLow], b[RFoot]);
            StanceSolver.Leg(ref right, rightBefore, feet, root, legs.RightFoot, legs.RightFootTurn, legs.RightKnee, weight);
            b[RUp].rotation = right.Upper;
            b[RLow].rotation = right.Lower;
            b[RFoot].rotation = right.Hand;
        }

        /// <summary>
        /// A snapshot of a three-bone chain; it serves for the legs too, where Hand holds the foot.
        /// </summary>
        private static Arm ArmOf(Transform upper, Transform lower, Transform hand)
        {
            return new Arm
            {
                Shoulder = upper.position,
                Elbow = lower.position,
                Wrist = hand.position,
                Upper = upper.rotation,
                Lower = lower.rotation,
                Hand = hand.rotation
            };
        }

        /// <summary>
        /// Copies the fields the samplers write. SheathAt and SheathGrip stay as Settings already
        /// has them.
        /// </summary>
        private static void CopyPose(StanceSettings from, StanceSettings to)
        {
            to.Grip = from.Grip;
            to.BladeYaw = from.BladeYaw;
            to.BladePitch = from.BladePitch;
            to.EdgeRoll = from.EdgeRoll;
            to.SpineTwist = from.SpineTwist;
            to.SpineLean = from.SpineLean;
            to.LeftOnBlade = from.LeftOnBlade;
            to.LeftAlongBlade = from.LeftAlongBlade;
            to.LeftHand = from.LeftHand;
            to.MouthAxis = from.MouthAxis;
            to.RightElbow = from.RightElbow;
            to.LeftElbow = from.LeftElbow;
            to.HipTurn = from.HipTurn;
            to.HeadDown = from.HeadDown;
            to.Attach = from.Attach;
        }

        /// <summary>
        /// Every field a sampler may write is reset each call, so one move's output never carries
        /// into the next frame. Grip, blade angles, twist, lean and left hand come from the config.
        /// </summary>
        private static void ReadSettings(StanceSettings into)
        {
            into.Attach = null;
            into.SheathAt = null;
            into.LeftHand = DefaultLeftHand;
            into.MouthAxis = Vector3.zero;
            into.HipTurn = 0;
            into.HeadDown = 0;
            into.RightElbow = Defaults.RightElbow;
            into.LeftElbow = Defaults.LeftElbow;
            into.EdgeRoll = Defaults.EdgeRoll;
            into.LeftOnBlade = 1;
            into.Grip = new Vector3(Plugin.StanceGripSide.Value, Plugin.StanceGripHeight.Value, Plugin.StanceGripForward.Value);
            into.BladeYaw = Plugin.StanceBladeYaw.Value;
            into.BladePitch = Plugin.StanceBladePitch.Value;
            into.SpineTwist = Plugin.StanceTwist.Value;
            into.SpineLean = Plugin.StanceLean.Value;
            into.LeftAlongBlade = Plugin.StanceLeftHand.Value;
        }

        /// <summary>
        /// Binds once and rebinds if the first bone has been destroyed, as when the model is
        /// rebuilt. Any missing bone marks the state Broken, which keeps the stance off for that
        /// player.
        /// </summary>
        private static bool Bind(Player player, State s)
        {
            if (s.Bones != null && s.Bones[0])
            {
                return true;
            }
            Animator anim = AnimatorOf(player);
            if (!anim)
            {
                return false;
            }
            Transform root = anim.transform;
            s.Bones = new Transform[BoneNames.Length];
            for (int i = 0; i < BoneNames.Length; i++)
            {
                s.Bones[i] = Find(root, BoneNames[i]);
                if (!s.Bones[i])
                {
                    return Fail(s, BoneNames[i]);
                }
            }
            s.Hips = Find(root, "Hips");
            s.Attach = Find(root, "RightHand_Attach");
            if (!s.Hips)
            {
                return Fail(s, "Hips");
            }
            if (!s.Attach)
            {
                return Fail(s, "RightHand_Attach");
            }
            s.HasWritten = false;
            return true;
        }

        private static bool Fail(State s, string bone)
        {
            s.Broken = true;
            Plugin.Log.LogWarning("iai stance: player bone '" + bone + "' not found, the stance is off for this player");
            return false;
        }

        /// <summary>
        /// Depth-first by exact name; the first match in child order wins.
        /// </summary>
        private static Transform Find(Transform parent, string name)
        {
            if (parent.name == name)
            {
                return parent;
            }
            foreach (Transform child in parent)
            {
                Transform found = Find(child, name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Exact float comparison, so any change at all by the animator counts.
        /// </summary>
        private static bool Same(Quaternion a, Quaternion b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        private static int RigOf(Player player)
        {
            VisEquipment vis = VisOf(player);
            return vis && vis.GetModelIndex() == 1 ? 1 : 0;
        }

        internal static void StartDaishoParry(Player player)
        {
            BeginDaisho(player, DaishoData.Parry, true);
        }

        internal static void StartRanbu(Player player)
        {
            BeginDaisho(player, DaishoData.Ranbu, false);
        }

        /// <summary>
        /// Without move data the call does nothing. Otherwise the move plays locally at once, and
        /// the matching counter is bumped for remotes.
        /// </summary>
        private static void BeginDaisho(Player player, DaishoMove move, bool parry)
        {
            if (move == null)
            {
                return;
            }
            State s = StateOf(player);
            PlayDaisho(player, s, move, parry);
            ZDO zdo = NViewOf(player)?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            int key = parry ? DaishoParryCount : DaishoRanbuCount;
            int count = zdo.GetInt(key, 0) + 1;
            zdo.Set(key, count);
            if (parry)
            {
                s.Daisho.SeenParry = count;
                return;
            }
            s.Daisho.SeenRanbu = count;
        }

        /// <summary>
        /// Ends a playing ranbu locally, leaving a parry alone, and marks the current ranbu count
        /// as stopped for remotes.
        /// </summary>
        internal static void StopRanbu(Player player)
        {
            if (States.TryGetValue(player, out State s) && s.Daisho.Move != null && !s.Daisho.IsParry)
            {
                CallOffDaisho(s.Daisho);
            }
            ZDO zdo = NViewOf(player)?.GetZDO();
            if (zdo != null)
            {
                zdo.Set(DaishoRanbuStop, zdo.GetInt(DaishoRanbuCount, 0));
            }
        }

        /// <summary>
        /// Clearing the move starts the tail, which fades out from the last daisho frame.
        /// </summary>
        private static void CallOffDaisho(DaishoPlay d)
        {
            d.Move = null;
            d.TailStart = Time.time;
        }

        /// <summary>
        /// Starts a daisho from zero on the current skeleton's data and cancels any draw slash so
        /// the two never overlap.
        /// </summary>
        private static void PlayDaisho(Player player, State s, DaishoMove move, bool parry)
        {
            DaishoPlay d = s.Daisho;
            d.Move = move;
            d.IsParry = parry;
            d.Start = Time.time;
            d.Began = Time.time;
            d.WakiOut = false;
            d.HoldUntil = -1;
            d.NextCut = 0;
            d.Rig = RigOf(player);
            d.TailStart = -1;
            d.HasWaki = false;
            d.Failed = false;
            s.SlashStart = -1;
            s.InSlash = false;
            if (Plugin.LogCounters.Value && player == Player.m_localPlayer)
            {
                Plugin.Log.LogInfo("daisho " + move.Name + " began on the " + (d.Rig == 1 ? "female" : "male") + " skeleton");
            }
        }

        /// <summary>
        /// Remote side only. A changed count replays the parry or ranbu. A ranbu stops when the
        /// stop key matches a nonzero count, so the initial zeros stop nothing.
        /// </summary>
        private static void WatchDaisho(Player player, State s)
        {
            ZNetView nview = NViewOf(player);
            if (!nview || !nview.IsValid() || nview.IsOwner())
            {
                return;
            }
            DaishoPlay d = s.Daisho;
            ZDO zdo = nview.GetZDO();
            int parries = zdo.GetInt(DaishoParryCount, 0);
            int ranbus = zdo.GetInt(DaishoRanbuCount, 0);
            if (d.SeenParry >= 0 && parries != d.SeenParry && DaishoData.Parry != null)
            {
                PlayDaisho(player, s, DaishoData.Parry, true);
            }
            if (d.SeenRanbu >= 0 && ranbus != d.SeenRanbu && DaishoData.Ranbu != null)
            {
                PlayDaisho(player, s, DaishoData.Ranbu, false);
            }
            d.SeenParry = parries;
            d.SeenRanbu = ranbus;
            if (d.Move != null && !d.IsParry && zdo.GetInt(DaishoRanbuStop, 0) == ranbus && ranbus > 0)
            {
                CallOffDaisho(d);
            }
        }

        /// <summary>
        /// The move time, frozen during a hit-stop. A ranbu shorter than RanbuSeconds is slowed
        /// between its first cut and its last hit by Tempo.
        /// </summary>
        private static float DaishoTime(DaishoPlay d)
        {
            float t = Time.time < d.HoldUntil ? d.HoldAt : Time.time - d.Start;
            if (!d.IsParry && d.Move != null && d.Move.Cuts.Length >= 2 && d.Move.Length < RanbuSeconds - 0.05f)
            {
                return Tempo(t, d.Move.Cuts[0].From, d.Move.Cuts[d.Move.Cuts.Length - 1].Hit,
                    Plugin.RanbuTempo.Value, RanbuSeconds, d.Move.Length);
            }
            return t;
        }

        /// <summary>
        /// Never shorter than the ranbu data itself; 0 when there is no data.
        /// </summary>
        internal static float RanbuSeconds
        {
            get
            {
                if (DaishoData.Ranbu != null)
                {
                    return Mathf.Max(Plugin.RanbuSeconds.Value, DaishoData.Ranbu.Length);
                }
                return 0;
            }
        }

        /// <summary>
        /// Stretches the stretch between two moments of a move so the whole takes the given total, starting
        /// at the given share of its speed and quickening toward the end.
        /// </summary>
        internal static float Tempo(float t, float from, float to, float first, float total, float length)
        {
            // Example: from 1, to 2, length 3, total 5 gives span 1 and stretched 3. At t 2.5, x
            // is 0.5, and with first 0.5 the result is 1 + 0.25 + 0.0625 = 1.3125. From t 4 on, it
            // runs at normal speed from to. At x = 1 both parts meet, so there is no jump.
            float span = to - from;
            float stretched = total - (length - span);
            if (t <= from || span < 0.0001f || stretched < 0.0001f)
            {
                return t;
            }
            if (t >= from + stretched)
            {
                return to + (t - from - stretched);
            }
            float x = (t - from) / stretched;
            return from + span * (first * x + (1 - first) * x * x * x);
        }

        /// <summary>
        /// Freezes the daisho clock like HoldSlash does, then moves the start later so the move
        /// resumes where it stopped.
        /// </summary>
        internal static void HoldDaisho(Player player, float seconds)
        {
            if (seconds <= 0 || !States.TryGetValue(player, out State s) || s.Daisho.Move == null)
            {
                return;
            }
            DaishoPlay d = s.Daisho;
            d.HoldAt = Time.time - d.Start;
            d.HoldUntil = Time.time + seconds;
            d.Start += seconds;
        }

        internal static bool DaishoPlaying(Player player, bool parry)
        {
            return States.TryGetValue(player, out State s) && s.Daisho.Move != null && s.Daisho.IsParry == parry;
        }

        /// <summary>
        /// Steps a playing daisho. It ends on death or when its time runs out; only a finished
        /// move, not a death, leads into the sheathe. A failing effect is logged once and the pose
        /// still plays.
        /// </summary>
        private static bool DaishoFrame(Player player, State s, bool alive)
        {
            DaishoPlay d = s.Daisho;
            WatchDaisho(player, s);
            if (d.Move == null)
            {
                return false;
            }
            float t = DaishoTime(d);
            bool done = t >= d.Move.Length;
            if (!alive || done)
            {
                EndDaisho(player, s, alive && done);
                return false;
            }
            d.T = t;
            try
            {
                DaishoEvents(player, s, d);
            }
            catch (Exception e)
            {
                if (!d.Failed)
                {
                    Plugin.Log.LogWarning("daisho effect failed, the move goes on: " + e);
                }
                d.Failed = true;
            }
            return true;
        }

        /// <summary>
        /// A finished move leaves the katana where the data ends it, at full weight, and the
        /// sheathe starts from there with a short hold. A move cut short just stops.
        /// </summary>
        private static void EndDaisho(Player player, State s, bool completed)
        {
            DaishoPlay d = s.Daisho;
            DaishoMove move = d.Move;
            d.Move = null;
            if (d.TrailOn)
            {
                d.TrailOn = false;
            }
            if (!completed || move == null)
            {
                return;
            }
            DaishoData.KatanaEnd(move, d.Rig, out Vector3 grip, out Quaternion rot);
            s.LastPose = new Moves.Pose
            {
                Grip = grip,
                Rot = rot,
                Twist = 0,
                Lean = 10f,
                Left = 0,
                Along = Plugin.StanceLeftHand.Value,
                Hip = 0
            };
            s.HasLast = true;
            s.Weight = 1;
            d.TailStart = Time.time;
            StartSheathe(player, s, DaishoHold);
            if (Plugin.LogCounters.Value && player == Player.m_localPlayer)
            {
                Plugin.Log.LogInfo("daisho " + move.Name + " ended, the sheathing follows");
            }
        }

        /// <summary>
        /// The parry fires two beats: the katana arc at 0.11 s and the wakizashi arc at 0.21 s,
        /// with the counter beat local only. The ranbu fires every cut whose hit has passed,
        /// several in one frame if needed. The last two cuts spawn larger crescents.
        /// </summary>
        private static void DaishoEvents(Player player, State s, DaishoPlay d)
        {
            DaishoMove move = d.Move;
            bool local = player == Player.m_localPlayer;
            Transform visual = AnimatorOf(player).transform;
            if (d.IsParry)
            {
                if (d.NextCut == 0 && d.T >= Daisho.ParryKatanaAt)
                {
                    d.NextCut = 1;
                    KatanaFx.SlashArc(player.transform, KatanaLook.Thunderblood, true, false, 0f, 0f, 0f);
                    ParryWave(player, visual, local, false);
                    if (Plugin.LogCounters.Value && local)
                    {
                        Plugin.Log.LogInfo("daisho parry: the katana's arc");
                    }
                }
                else if (d.NextCut == 1 && d.T >= Daisho.ParryWakizashiAt)
                {
                    d.NextCut = 2;
                    KatanaFx.SlashArc(player.transform, KatanaLook.Frost, true, false, ParryWakizashiRoll, 2.4f, 150f);
                    ParryWave(player, visual, local, true);
                    if (local)
                    {
                        Counter.WakizashiBeat(player);
                    }
                    if (Plugin.LogCounters.Value && local)
                    {
                        Plugin.Log.LogInfo("daisho parry: the wakizashi's arc");
                    }
                }
                return;
            }
            while (d.NextCut < move.Cuts.Length && d.T >= move.Cuts[d.NextCut].Hit)
            {
                DaishoMove.Cut cut = move.Cuts[d.NextCut++];
                int look = cut.Wakizashi ? KatanaLook.Frost : KatanaLook.Thunderblood;
                Quaternion root = player.transform.rotation;
                KatanaFx.RanbuSound(visual.position + root * Vector3.up, look);
                if (local && cut.Shape != null && cut.Shape.Length > 1)
                {
                    Vector3 first = cut.Shape[0];
                    Vector3 last = cut.Shape[cut.Shape.Length - 1];
                    KatanaFx.CutFlash(visual.position + root * ((first + last) * 0.5f), root * (last - first), look);
                }
                if (Plugin.LogCounters.Value && local)
                {
                    Plugin.Log.LogInfo(string.Format("ranbu cut {0} of {1}: {2}, {3:0} degrees",
                        d.NextCut, move.Cuts.Length, cut.Wakizashi ? "wakizashi" : "katana",
                        Crescent.AngleOf(cut.Shape) * Mathf.Rad2Deg));
                }
                Crescent.Group group = new Crescent.Group
                {
                    Owner = local ? player : null,
                    Local = local,
                    Wakizashi = cut.Wakizashi,
                    DamageShare = cut.Wakizashi ? Plugin.CrescentWakizashiShare.Value : Plugin.CrescentKatanaShare.Value
                };
                Crescent.Spawn(cut.Shape, visual.position, root, look, group, d.NextCut > move.Cuts.Length - 2 ? Crescent.FinisherScale : 1f);
            }
        }

        /// <summary>
        /// The wave is a two-point crescent across the body, rolled for the wakizashi. Its damage
        /// is the blade's share scaled by the parry wave share.
        /// </summary>
        private static void ParryWave(Player player, Transform visual, bool local, bool wakizashi)
        {
            float roll = (wakizashi ? ParryWakizashiRoll : 0f) * Mathf.Deg2Rad;
            Vector3 side = new Vector3(Mathf.Cos(roll), Mathf.Sin(roll), 0);
            Crescent.Group group = new Crescent.Group
            {
                Owner = local ? player : null,
                Local = local,
                Wakizashi = wakizashi,
                DamageShare = (wakizashi ? Plugin.CrescentWakizashiShare.Value : Plugin.CrescentKatanaShare.Value) * Plugin.ParryWaveShare.Value
            };
            Crescent.Spawn(new[] { -side, side }, visual.position, player.transform.rotation, wakizashi ? KatanaLook.Frost : KatanaLook.Thunderblood, group, 1f);
        }

        /// <summary>
        /// True while the move time is inside a cut window for the given blade.
        /// </summary>
        private static bool DaishoCut(DaishoPlay d, bool wakizashi)
        {
            if (d.Move == null)
            {
                return false;
            }
            foreach (DaishoMove.Cut cut in d.Move.Cuts)
            {
                if (cut.Wakizashi == wakizashi && d.T >= cut.From && d.T <= cut.To)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the sampled daisho bones over the mapped stance bones. A ranbu eases in over
        /// DaishoEaseIn, a parry takes over at once. The frame is kept for the tail, and the click
        /// plays when the wakizashi comes home.
        /// </summary>
        private static void DaishoPose(Player player, State s, Quaternion[] full)
        {
            DaishoPlay d = s.Daisho;
            DaishoData.Sample(d.Move, d.Rig, d.T, DaishoBones, out Vector3 hips, out Vector3 waki, out Quaternion wakiRot,
                out float hold, out Vector3 saya, out Quaternion sayaRot);
            float blend = d.IsParry ? 1f : Smooth((Time.time - d.Began) / DaishoEaseIn);
            for (int i = 0; i < DaishoMap.Length; i++)
            {
                Quaternion bone = blend >= 1 ? DaishoBones[i] : QMath.Nlerp(full[DaishoMap[i]], DaishoBones[i], blend);
                full[DaishoMap[i]] = bone;
                d.Last[i] = bone;
            }
            if (blend < 1)
            {
                hips = Vector3.Lerp(s.Hips.localPosition, hips, blend);
            }
            s.Hips.localPosition = hips;
            d.LastHips = hips;
            d.WakiPos = waki;
            d.WakiRot = wakiRot;
            d.SayaPos = saya;
            d.SayaRot = sayaRot;
            d.Hold = hold * blend;
            d.HasWaki = true;
            float apart = (waki - saya).magnitude;
            if (apart > WakiOutAt)
            {
                d.WakiOut = true;
                return;
            }
            if (d.WakiOut && apart < WakiBackAt)
            {
                d.WakiOut = false;
                ImpactFrame.Click(AnimatorOf(player).transform.position + QMath.Rotate(player.transform.rotation, saya + DaishoHipIn));
            }
        }

        /// <summary>
        /// Fades the mapped bones and hips from the last daisho frame back to the stance, legs and
        /// upper body each over 0.6 s. The tail ends when the legs reach 0.
        /// </summary>
        private static void DaishoTail(State s, Quaternion[] full)
        {
            DaishoPlay d = s.Daisho;
            if (d.TailStart < 0)
            {
                return;
            }
            float t = Time.time - d.TailStart;
            float upper = 1 - Smooth(t / DaishoTailUpper);
            float legs = 1 - Smooth(t / DaishoTailLegs);
            if (legs <= 0)
            {
                d.TailStart = -1;
                d.HasWaki = false;
                return;
            }
            for (int i = 0; i < DaishoMap.Length; i++)
            {
                float weight = i < DaishoLegs ? legs : upper;
                if (weight > 0)
                {
                    full[DaishoMap[i]] = QMath.Nlerp(full[DaishoMap[i]], d.Last[i], weight);
                }
            }
            s.Hips.localPosition = Vector3.Lerp(s.Hips.localPosition, d.LastHips, legs);
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3 - 2 * x);
        }

        /// <summary>
        /// The wakizashi and its scabbard show only with a thunderblood katana in hand or
        /// holstered. During a daisho or its tail they follow the sampled places, pulled into the
        /// left hand by the hold value; otherwise they rest at the hip. The trail is on only during
        /// wakizashi cuts.
        /// </summary>
        private static void UpdateWaki(Player player, State s, bool katana, int back)
        {
            DaishoPlay d = s.Daisho;
            bool thunderblood = katana
                ? RightItem(VisOf(player)) == ThunderbloodHash
                : back == ThunderbloodHash && Plugin.HolsterOn.Value;
            if (!thunderblood || !Plugin.StanceEnabled.Value || player.IsDead() || !Plugin.DaishoOn.Value)
            {
                HideWaki(d);
                return;
            }
            Transform visual = AnimatorOf(player).transform;
            if (!d.Saya || !d.Blade)
            {
                Mesh blade = KatanaModel.WakizashiMesh();
                Mesh sayaMesh = KatanaModel.WakizashiSayaMesh();
                Material material = KatanaModel.WakizashiMaterial();
                if (!blade || !sayaMesh || !material)
                {
                    return;
                }
                // Both parts are made once, as children of the visual, sharing one material.
                d.Saya = new GameObject("IaidoKatana_wakizashi_saya", typeof(MeshFilter), typeof(MeshRenderer)) { layer = visual.gameObject.layer };
                d.Blade = new GameObject("IaidoKatana_wakizashi", typeof(MeshFilter), typeof(MeshRenderer)) { layer = visual.gameObject.layer };
                foreach (GameObject part in new[] { d.Saya, d.Blade })
                {
                    part.transform.SetParent(visual, false);
                    part.GetComponent<MeshRenderer>().sharedMaterial = material;
                }
                d.Saya.GetComponent<MeshFilter>().sharedMesh = sayaMesh;
                d.Blade.GetComponent<MeshFilter>().sharedMesh = blade;
                KatanaFx.FrostFlames(d.Blade.transform, KatanaModel.WakizashiShape());
            }
            d.Saya.SetActive(true);
            d.Blade.SetActive(true);

            Quaternion root = player.transform.rotation;
            Quaternion node = KatanaModel.NodeRotation;
            Vector3 sayaAt, wakiAt;
            Quaternion sayaTurn, wakiTurn;
            if (d.HasWaki && (d.Move != null || d.TailStart >= 0))
            {
                sayaAt = visual.position + QMath.Rotate(root, d.SayaPos + DaishoHipIn);
                sayaTurn = QMath.Mul(root, d.SayaRot);
                wakiAt = visual.position + QMath.Rotate(root, d.WakiPos + DaishoHipIn);
                wakiTurn = QMath.Mul(root, d.WakiRot);
                float hold = Mathf.Clamp01(d.Hold);
                if (hold > 0.001f && s.Bones != null && s.Bones[LHand])
                {
                    Transform hand = s.Bones[LHand];
                    wakiAt = Vector3.Lerp(wakiAt, hand.position + hand.rotation * DaishoHandOffset, hold);
                    wakiTurn = QMath.Nlerp(wakiTurn, QMath.Mul(hand.rotation, DaishoHandTurn), hold);
                }
            }
            else
            {
                d.Rig = RigOf(player);
                Quaternion rest = DaishoData.Parry != null ? RestSayaTurn(d.Rig) : Quaternion.identity;
                sayaAt = wakiAt = s.Hips.position - QMath.Rotate(root, StanceSolver.RestHips) + QMath.Rotate(root, DaishoHipPosition + DaishoHipIn);
                sayaTurn = wakiTurn = QMath.Mul(root, rest);
            }
            // The parts are children of the visual, so unit world scale needs its inverse.
            float scale = 1f / Mathf.Max(0.0001f, visual.lossyScale.x);
            Place(d.Saya.transform, sayaAt, sayaTurn, node, scale);
            Place(d.Blade.transform, wakiAt, wakiTurn, node, scale);
            d.Trail = d.Trail ?? BladeTrail.Make(player.transform, d.Blade.layer);
            d.TrailOn = d.Move != null && DaishoCut(d, true) && Plugin.SlashTrailOn.Value;
            d.Trail?.Sample(d.Blade.transform, d.TrailOn, KatanaLook.Frost);
        }

        private static Quaternion RestSayaTurn(int rig)
        {
            // Reads elements 3 to 6 of the parry data's scabbard entry as quaternion x, y, z, w.
            DaishoMove.Rig data = DaishoData.Parry.Rigs[rig];
            return new Quaternion(data.Saya[3], data.Saya[4], data.Saya[5], data.Saya[6]);
        }

        private static void Place(Transform t, Vector3 attachAt, Quaternion attachTurn, Quaternion node, float scale)
        {
            t.position = attachAt + QMath.Rotate(attachTurn, DaishoNodePosition);
            t.rotation = QMath.Mul(attachTurn, node);
            t.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Turns both parts off, only when they are on, and clears the trail.
        /// </summary>
        private static void HideWaki(DaishoPlay d)
        {
            if (d.Saya && d.Saya.activeSelf)
            {
                d.Saya.SetActive(false);
            }
            if (d.Blade && d.Blade.activeSelf)
            {
                d.Blade.SetActive(false);
            }
            d.Trail?.Clear();
        }
    }
}
