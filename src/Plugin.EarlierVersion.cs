/*
 * Registers the Iaido katana mod with BepInEx and Jotunn. Awake reads which mod version last wrote
 * the main config file, binds each setting either to that main file or to a separate .fixed file
 * that this code never saves, moves outdated defaults forward through Renew, drops main-file
 * entries that nothing reads, and hooks item creation and Harmony patches. When Jotunn reports
 * vanilla prefabs, AddKatana clones two vanilla greatswords into the steel and flametal katanas,
 * records each clone's shared data and original moves, and builds its recipe, icon and item.
 * ApplyMoveSettings and ApplyAttackSettings then rewrite animations, stamina and hit shapes of
 * every recorded katana, and run again whenever a setting they read changes. BaseMoves and KromHit
 * hold the clones' own values, so each rewrite starts from those rather than from the previous
 * rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Iaido_Katana
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the BepInEx plugin id, the Harmony instance id in Awake and the base name of the
        /// .fixed settings file in the BepInEx config folder, so changing it points all three
        /// somewhere new.
        /// </summary>
        public const string ModGuid = "eldero.Iaido_Katana";
        /// <summary>
        /// Also builds the folder path named in the OwnParrySounds description, which reads
        /// BepInEx/config/Iaido_Katana/ParrySounds with this value.
        /// </summary>
        public const string ModName = "Iaido_Katana";
        /// <summary>
        /// Given to the BepInPlugin attribute and the load log line; Renew compares the version
        /// found in the config file's header against the version strings passed to it, not against
        /// this constant.
        /// </summary>
        public const string ModVersion = "0.3.2";

        /// <summary>
        /// Set at the top of Awake; static so the static helpers below (Renew, AddKatana,
        /// BorrowHeavyAnimation and others) can log.
        /// </summary>
        internal static ManualLogSource Log;

        // counter
        internal static ConfigEntry<bool> CounterEnabled;
        internal static ConfigEntry<float> CounterMultiplier;   // of the katana's damage, before Block skill
        internal static ConfigEntry<bool> CounterArea;
        internal static ConfigEntry<float> CounterAreaMultiplier;
        internal static ConfigEntry<float> CounterAreaAngle;
        internal static ConfigEntry<float> CounterAreaRange;
        internal static ConfigEntry<bool> AfterimageOn;
        internal static ConfigEntry<string> ThunderAfterimage; // Path, Arc, Both, Off
        internal static ConfigEntry<float> ChargeSoundVolume;
        internal static ConfigEntry<bool> ChargeBallOn;
        internal static ConfigEntry<bool> ChopOn;                     // trees and logs, like an axe
        internal static ConfigEntry<float> SteelChop;                 // Crystal Battleaxe's 50
        internal static ConfigEntry<int> SteelChopTier;               // Crystal Battleaxe's 3
        internal static ConfigEntry<float> FlametalChop;              // Black Metal Axe's 60
        internal static ConfigEntry<int> FlametalChopTier;            // Black Metal Axe's 4
        internal static ConfigEntry<float> BlockBonusMax;
        internal static ConfigEntry<float> ReflectMultiplier;   // of the counter, for arrows, spears and spells
        internal static ConfigEntry<float> CounterDelay;
        internal static ConfigEntry<bool> CounterInPvP;
        internal static ConfigEntry<int> ParryWindowMs;        // precise mode
        internal static ConfigEntry<int> ParryNormalMs;        // out of precise mode
        internal static ConfigEntry<bool> ParryPrecise;        // the player's own choice
        internal static ConfigEntry<float> ParryPreciseBonus;  // damage of counters and reflects over normal
        internal static ConfigEntry<bool> ParryNoStagger;      // a perfect parry leaves the stagger bar alone

        // attacks
        internal static ConfigEntry<bool> SwingTimeWarp;     // exact timing, set from the learned animations
        internal static ConfigEntry<float> WindupShare;      // of the animation before the hit, with Swing.UpperBody off
        internal static ConfigEntry<float> WindupSpeed;      // speed of that windup, with Swing.UpperBody off
        internal static ConfigEntry<float> HeavySpeed;        // arm speed of a borrowed heavy attack
        internal static ConfigEntry<float> NormalStrikeBoost;     // strike speed of a normal swing, with Swing.UpperBody off
        internal static ConfigEntry<float> HeavyStrikeBoost;      // strike speed of a borrowed heavy attack
        internal static ConfigEntry<float> HeavyDuration;         // the heavy attack's whole length, seconds; 0 is off
        internal static ConfigEntry<float> HeavyDamageMultiplier;
        internal static ConfigEntry<float> HeavyStamina;
        internal static ConfigEntry<float> SwingStamina;
        internal static ConfigEntry<float> FlametalSwingStamina;
        internal static ConfigEntry<float> FlametalHeavyStamina;
        internal static ConfigEntry<float> NormalRange;
        internal static ConfigEntry<float> NormalAngle;
        internal static ConfigEntry<float> NormalRayWidth;
        internal static ConfigEntry<float> HeavyRange;
        internal static ConfigEntry<float> HeavyAngle;
        internal static ConfigEntry<float> HeavyRayWidth;

        // debug
        internal static ConfigEntry<string> HeavyAnimationFrom;
        internal static ConfigEntry<string> HeavyAnimationSlot;   // which of the borrowed weapon's attacks
        internal static ConfigEntry<bool> UpperBodySwings;   // experimental: swings on the upper body layer
        internal static ConfigEntry<bool> CustomAnimations;  // the katana's own bundle animations
        internal static ConfigEntry<float> FullBodyStrikeBoost;
        internal static ConfigEntry<float> SlashSoundVolume;
        internal static ConfigEntry<bool> SlashMarkOn;
        internal static ConfigEntry<float> SlashShake;
        internal static ConfigEntry<bool> OneHandedMoves;
        /// <summary>
        /// Animation name given to all three normal cuts while Swing.UpperBody is on;
        /// ApplyMoveSettings pairs it with 3 chain levels and no random variants.
        /// </summary>
        internal const string UpperSwing = "shovel";
        internal static ConfigEntry<bool> DumpAnimationClips;
        internal static ConfigEntry<bool> CounterAnimation;
        internal static ConfigEntry<float> CounterAnimationSpeed;
        internal static ConfigEntry<bool> LogCounters;
        internal static ConfigEntry<bool> RecordPoses;       // player pose -> file, for tuning the animations

        // feel
        internal static ConfigEntry<bool> ImpactEnabled;
        internal static ConfigEntry<float> ImpactFlashSeconds;
        internal static ConfigEntry<float> ImpactContrast;
        internal static ConfigEntry<float> ImpactShake;
        internal static ConfigEntry<string> ImpactSound;
        internal static ConfigEntry<float> ImpactVolume;
        internal static ConfigEntry<float> ImpactWhite;   // white full-screen overlay, 0 is off
        internal static ConfigEntry<bool> ImpactInk;      // the moment of the cut drawn stark black and white
        internal static ConfigEntry<float> ImpactInkSeconds;
        internal static ConfigEntry<bool> ImpactInkInvert;
        internal static ConfigEntry<bool> ImpactInkCut;   // a sharp streak through the enemy
        internal static ConfigEntry<float> ImpactFreeze;  // both fighters hold still, seconds
        internal static ConfigEntry<string> ImpactCrash;  // a second sound under the first
        internal static ConfigEntry<float> ImpactCrashPitch;
        internal static ConfigEntry<float> ImpactCrashSeconds;
        internal static ConfigEntry<float> ImpactCrashVolume;
        internal static ConfigEntry<string> ImpactExtraSounds;  // more sounds while the frame lasts
        internal static ConfigEntry<float> ParryClankVolume;  // the katana's block clank, ours to lower
        internal static ConfigEntry<bool> OwnParrySoundsOn;   // the player's own wavs, ParrySounds folder
        internal static ConfigEntry<float> OwnParrySoundVolume;
        internal static ConfigEntry<float> ParrySoundVolume;  // the mod's own parry sound, on a perfect parry
        internal static ConfigEntry<bool> ThunderOn;           // off gives the flametal katana the steel katana's heavy attack
        internal static ConfigEntry<float> ThunderDamage;      // multiple of the katana's damage, to each creature it cuts
        internal static ConfigEntry<float> ThunderPrep;        // seconds holding still before the dash
        internal static ConfigEntry<float> ThunderDistance;    // how far the dash goes, meters
        internal static ConfigEntry<float> ThunderWidth;       // how far from the path a creature can be and still be cut, meters
        internal static ConfigEntry<float> ThunderStamina;
        internal static ConfigEntry<bool> ThunderTrailOn;
        internal static ConfigEntry<string> ImpactClick;       // played when the blade is back in the scabbard
        internal static ConfigEntry<float> ImpactClickPitch;
        internal static ConfigEntry<float> ImpactClickVolume;
        internal static ConfigEntry<bool> KatanaModelOn;       // off gives the old placeholder look
        internal static ConfigEntry<bool> ScabbardOn;         // a scabbard at the left hip while the katana is out
        internal static ConfigEntry<bool> HolsterOn;          // stay in the scabbard when put away
        internal static ConfigEntry<bool> SlashTrailOn;        // the cut's light at the blade on a parry
        internal static ConfigEntry<bool> GlintOn;             // a bright flash at the scabbard mouth on a parry
        internal static ConfigEntry<bool> SparksOn;            // lightning crackling at the scabbard mouth
        internal static ConfigEntry<bool> StanceEnabled;  // iai stance while blocking, shown to everyone
        internal static ConfigEntry<bool> StanceReady;    // rest in it whenever a katana is out
        internal static ConfigEntry<bool> StanceReadyRunning;  // ... including while running
        internal static ConfigEntry<float> StanceSheathe; // seconds to move back into the stance when coming to rest
        internal static ConfigEntry<float> StanceZanshin; // seconds the blade stays out after fighting
        internal static ConfigEntry<float> StanceNoto;    // how long the flick and the slow sheathing take
        internal static ConfigEntry<bool> StanceSlash;    // a perfect parry's cut drawn over the stance instead of the fast swing
        internal static ConfigEntry<float> StanceBlendIn;
        internal static ConfigEntry<float> StanceBlendOut;
        internal static ConfigEntry<float> StanceGripSide;
        internal static ConfigEntry<float> StanceGripHeight;
        internal static ConfigEntry<float> StanceGripForward;
        internal static ConfigEntry<float> StanceBladeYaw;
        internal static ConfigEntry<float> StanceBladePitch;
        internal static ConfigEntry<float> StanceTwist;
        internal static ConfigEntry<float> StanceLean;
        internal static ConfigEntry<float> StanceLeftHand;
        internal static ConfigEntry<float> StanceSpineHold;
        internal static ConfigEntry<float> StanceTorsoHold;   // chest facing ahead over the game's hip clips
        internal static ConfigEntry<float> StanceShoulderHold; // collarbones still over the game's walk and run
        /// <summary>
        /// Set in Awake to the running plugin object.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// The .fixed file is created with saveOnInit off and SaveOnConfigSet off, and nothing here
        /// calls its Save, so its entries take their values from that file when one exists and from
        /// the defaults otherwise.
        /// </summary>
        private static ConfigFile _fixed;
        /// <summary>
        /// Null when the main config file did not exist at start, and 0.0 when it could not be read
        /// or its first line carried no version; Renew checks it through ConfigMoves.
        /// </summary>
        private static Version _configFrom;   // the version that last wrote the config file
        /// <summary>
        /// Goes by the item's name token and tolerates a null item or shared data;
        /// ApplyAttackSettings uses the FlametalShared set instead of this.
        /// </summary>
        internal static bool IsFlametal(ItemDrop.ItemData item) => item?.m_shared?.m_name == "$item_iaidokatana_flametal";
        /// <summary>
        /// Shared item data of every katana AddKatana created, steel first, then flametal.
        /// ApplyAttackSettings walks this list, so before vanilla prefabs load it is empty and
        /// setting changes do nothing.
        /// </summary>
        private static readonly List<ItemDrop.ItemData.SharedData> KatanaShared = new List<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// The part of KatanaShared that gets the flametal stamina costs; AddKatana fills it by
        /// matching the prefab name.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> FlametalShared = new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Multiplied into material colours by Tint when the katana model is off or fails to apply;
        /// a pure white material becomes (0.62, 0.64, 0.72).
        /// </summary>
        private static readonly Color SteelTint = new Color(0.62f, 0.64f, 0.72f);
        /// <summary>
        /// Keeps blue at full and lowers red the most, so tinted materials turn bluish; its alpha
        /// of 1 leaves material alpha as it was.
        /// </summary>
        private static readonly Color FlametalTint = new Color(0.70f, 0.78f, 1.00f);

        /// <summary>
        /// Snapshot of one clone's animation state and of its normal and heavy attack animations
        /// with their chain and random counts, taken before ApplyMoveSettings first changes any of
        /// them.
        /// </summary>
        private struct BaseMoveset
        {
            internal ItemDrop.ItemData.AnimationState State;
            internal string Attack, Heavy;
            internal int AttackChain, AttackRandom, HeavyChain, HeavyRandom;
        }

        // the clones' own moves, which every ApplyMoveSettings starts from
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, BaseMoveset> BaseMoves =
            new Dictionary<ItemDrop.ItemData.SharedData, BaseMoveset>();

        /// <summary>
        /// Per Attack object, the hit-shape fields it had when Krom first looked it up; keyed by
        /// reference, so each katana's normal and heavy attack have their own entry.
        /// </summary>
        private static readonly Dictionary<Attack, (bool hitThroughWalls, float heightChar1, float heightChar2,
            float rayWidthCharExtra, Attack.AttackType attackType)> KromHit =
                new Dictionary<Attack, (bool, float, float, float, Attack.AttackType)>();

        /// <summary>
        /// Order matters here: _configFrom is read before the first Renew, _fixed exists before its
        /// first Bind, and the catch-all DropOldSettings runs only after the last Config.Bind,
        /// since a main-file entry that is still unbound at that point counts as orphaned and would
        /// be removed. The katanas are not built here; AddItems waits for Jotunn's vanilla-prefab
        /// event.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;
            // One shared attributes object marks entries admin-only for Jotunn. Entries bound
            // without it, such as Parry.PreciseMode and the Impact and Visual settings, stay each
            // player's own.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // the version that last wrote the config file, so a default that
            // a later version renewed can be renewed for everyone who is still
            // on the old default
            _configFrom = ConfigVersion(Config.ConfigFilePath);
            // A null version, which means a new file, makes every Renew below return at once,
            // since a new file already holds the new defaults.
            Logger.LogInfo("config file last written by " +
                           (_configFrom == null ? "no version (new file)" : $"version {_configFrom}"));
            // settings kept in a file of their own, which is never saved back
            _fixed = new ConfigFile(Path.Combine(Paths.ConfigPath, $"{ModGuid}.fixed"), false)
            { SaveOnConfigSet = false };

            // Config entries live in the mod's main .cfg; entries bound on _fixed live in the
            // .fixed file instead.
            CounterEnabled = Config.Bind("Counter", "Enabled", true, new ConfigDescription(
                "A perfect parry with a katana strikes the attacker back on its own.",
                null, admin));
            CounterMultiplier = Config.Bind("Counter", "DamageMultiplier", 3f, new ConfigDescription(
                "Counter damage on the parried attacker as a multiple of the katana's damage, before Block skill. 2.5 hits like a Black Metal sword.",
                new AcceptableValueRange<float>(0.5f, 10f), admin));
            // A file last written before 0.2.1 that still holds 2.5 moves to the new default 3.
            // For example, a file from 0.2.0 holding 2.5 becomes 3, while one from 0.2.0 holding 4
            // keeps 4.
            Renew(CounterMultiplier, 2.5f, "0.2.1");
            CounterArea = Config.Bind("Counter", "AreaHit", true, new ConfigDescription(
                "The counter also cuts every other enemy within a wide swing toward the parried attacker (Counter.AreaRange and AreaAngle), each in full. Melee parries only.",
                null, admin));
            // The range starts at 0, so the area cut on the other enemies can be set to deal no
            // damage.
            CounterAreaMultiplier = Config.Bind("Counter", "AreaDamageMultiplier", 2f, new ConfigDescription(
                "Damage of that cut on the other enemies, as a multiple of the katana's damage (1 is a normal swing's hit). Each enemy takes it at most once, also when several are parried at the same moment.",
                new AcceptableValueRange<float>(0f, 10f), admin));
            // Same rule: a file from before 0.2.1 that still holds 1 moves to the default 2.
            Renew(CounterAreaMultiplier, 1f, "0.2.1");
            CounterAreaAngle = Config.Bind("Counter", "AreaAngle", 170f, new ConfigDescription(
                "Width of the counter's cut around the player, in degrees, centered on the parried attacker (170 reaches 85 degrees to each side).",
                new AcceptableValueRange<float>(30f, 360f), admin));
            // The 1 to 8 m range bounds the reach; the 3 m height limit in the description is not
            // a setting here.
            CounterAreaRange = Config.Bind("Counter", "AreaRange", 4f, new ConfigDescription(
                "How far the counter's cut reaches from the player, meters (up and down it reaches 3 m). Trees, logs and stumps in it are chopped too.",
                new AcceptableValueRange<float>(1f, 8f), admin));
            // Master switch for the chopping of the counter cut and the dash. The chop damage and
            // tiers below are in the .fixed file, not in the main config.
            ChopOn = Config.Bind("Chop", "Enabled", true, new ConfigDescription(
                "The counter's cut and the Thunderclap's dash also chop trees, logs and stumps in their reach, like an axe.",
                null, admin));
            SteelChop = _fixed.Bind("Chop", "SteelChop", 50f, new ConfigDescription(
                "Chop damage of the Steel Katana's counter cut (the Crystal Battleaxe has 50).",
                new AcceptableValueRange<float>(0f, 200f), admin));
            // Integer range 0 to 10. By the description, trees that need a higher tier than this
            // take no chop damage.
            SteelChopTier = _fixed.Bind("Chop", "SteelToolTier", 3, new ConfigDescription(
                "Tool tier of that chop: trees that need a higher tier take nothing (the Crystal Battleaxe has 3).",
                new AcceptableValueRange<int>(0, 10), admin));
            FlametalChop = _fixed.Bind("Chop", "FlametalChop", 60f, new ConfigDescription(
                "Chop damage of the Flametal Katana's counter cut and Thunderclap dash (the Black Metal Axe has 60).",
                new AcceptableValueRange<float>(0f, 200f), admin));
            // Flametal defaults to one tier above steel (4 against 3) and more chop damage (60
            // against 50).
            FlametalChopTier = _fixed.Bind("Chop", "FlametalToolTier", 4, new ConfigDescription(
                "Tool tier of that chop (the Black Metal Axe has 4).",
                new AcceptableValueRange<int>(0, 10), admin));
            BlockBonusMax = Config.Bind("Counter", "BlockSkillBonus", 1.5f, new ConfigDescription(
                "Extra counter damage from Block skill: 1x at skill 0, rising to this at skill 100.",
                new AcceptableValueRange<float>(1f, 3f), admin));
            // Limited to 0 to 1 because it is a share of the counter; 0.5 sends half the counter's
            // damage to the shooter.
            ReflectMultiplier = Config.Bind("Counter", "ReflectMultiplier", 0.5f, new ConfigDescription(
                "Share of the counter that a parried arrow, spear or spell sends to the shooter.",
                new AcceptableValueRange<float>(0f, 1f), admin));
            // Kept in _fixed and limited to 0 to 0.5 s.
            CounterDelay = _fixed.Bind("Counter", "Delay", 0.1f, new ConfigDescription(
                "Seconds between the parry and the counter hit. The game only doubles damage on a staggered target once its stagger has started, so keep it at 0.1 or more.",
                new AcceptableValueRange<float>(0f, 0.5f), admin));
            CounterInPvP = Config.Bind("Counter", "PvP", false, new ConfigDescription(
                "Counters also hit other players.", null, admin));
            // Bound with a plain description and no admin attribute, so each player chooses it,
            // also in multiplayer.
            ParryPrecise = Config.Bind("Parry", "PreciseMode", false,
                "Off: katanas parry with the normal window (NormalWindowMs). " +
                "On: a tighter window (WindowMs), and every counter hits harder " +
                "(PreciseCounterMultiplier). Your own choice, also in multiplayer.");
            // The 250 upper bound equals the game window that the description names, and BepInEx
            // clamps to the range, so a katana's normal window is never wider than that.
            ParryNormalMs = Config.Bind("Parry", "NormalWindowMs", 200, new ConfigDescription(
                "Parry window of katanas in milliseconds, out of precise mode. Every other weapon keeps the game's 250.",
                new AcceptableValueRange<int>(50, 250), admin));
            // Same 50 to 250 ms range. With the defaults, precise mode narrows the window from 200
            // to 150 ms.
            ParryWindowMs = Config.Bind("Parry", "WindowMs", 150, new ConfigDescription(
                "Parry window of katanas in precise mode, in milliseconds.",
                new AcceptableValueRange<int>(50, 250), admin));
            // The range starts at 1, so precise mode can only strengthen counters; the default
            // 1.15 adds 15 percent.
            ParryPreciseBonus = Config.Bind("Parry", "PreciseCounterMultiplier", 1.15f, new ConfigDescription(
                "Counters and reflected hits in precise mode are this much stronger. Swings, the heavy attack and the thunderclap do not change.",
                new AcceptableValueRange<float>(1f, 2f), admin));
            ParryNoStagger = Config.Bind("Parry", "NoStagger", true, new ConfigDescription(
                "A katana parry never staggers you. The parried hit adds nothing to your stagger bar, and the bar empties. Running out of stamina still breaks the parry. Turned off, the game's stagger applies as before.",
                null, admin));
            // Bound in _fixed with a plain string description, so it has no range and no admin
            // attribute.
            SwingTimeWarp = _fixed.Bind("Swing", "TimeWarp", true,
                "Times katana swings so their hit lands when the greatsword's did. " +
                "With Swing.UpperBody an even pace up to the hit, without it a slow windup and a fast strike. Only changes how your own swings look.");
            // The defaults 0.5 and 0.6 keep this below WindupSpeed, as the description requires.
            WindupShare = _fixed.Bind("Swing", "WindupShare", 0.5f, new ConfigDescription(
                "Only with Swing.UpperBody off. Share of the animation before the hit that plays as the slow windup. Must stay below WindupSpeed.",
                new AcceptableValueRange<float>(0.1f, 0.9f)));
            WindupSpeed = _fixed.Bind("Swing", "WindupSpeed", 0.6f, new ConfigDescription(
                "Only with Swing.UpperBody off. Animation speed during the windup. The strike speeds up to make up the time (3x with the defaults).",
                new AcceptableValueRange<float>(0.3f, 1f)));
            NormalStrikeBoost = _fixed.Bind("Swing", "NormalStrikeBoost", 1.875f, new ConfigDescription(
                "Only with Swing.UpperBody off. Makes the strike of normal swings this much faster. The windup slows down so the hit lands at the same moment as vanilla.",
                new AcceptableValueRange<float>(1f, 3f)));
            HeavyStrikeBoost = _fixed.Bind("Swing", "HeavyStrikeBoost", 1.3f, new ConfigDescription(
                "Only for a borrowed heavy motion (HeavyAnimationFrom other than UpperBody" +
                "). Makes the slash of the heavy attack this much faster. Its raise slows down so the hit lands at the same moment.",
                new AcceptableValueRange<float>(1f, 3f)));
            // 0 lies inside the 0 to 4 s range and means off by the description, so the range
            // starts at 0 rather than at a shortest length.
            HeavyDuration = _fixed.Bind("Swing", "HeavyDuration", 2f, new ConfigDescription(
                "Total length of the heavy attack in seconds, recovery included. " +
                "Only the raise changes to fit, the slash keeps its speed. 0 turns this off.",
                new AcceptableValueRange<float>(0f, 4f)));
            // ApplyAttackSettings writes this straight into each katana's secondary attack damage
            // multiplier; steel and flametal share it.
            HeavyDamageMultiplier = Config.Bind("Counter", "HeavyDamageMultiplier", 6f, new ConfigDescription(
                "Damage of the heavy attack as a multiple of the katana's damage (Krom's thrust is 3).",
                new AcceptableValueRange<float>(1f, 10f), admin));
            // Reapplies to every katana created so far. Before AddItems has run, KatanaShared is
            // empty and this does nothing.
            HeavyDamageMultiplier.SettingChanged += (s, e) => ApplyAttackSettings();
            HeavyStamina = Config.Bind("Counter", "HeavyStamina", 40f, new ConfigDescription(
                "Stamina cost of the Steel Katana's heavy attack (Krom's thrust is 40), so it cannot be spammed.",
                new AcceptableValueRange<float>(0f, 100f), admin));
            HeavyStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            // The default before 0.2.2 was 50; a file from then that still holds 50 drops to 40.
            Renew(HeavyStamina, 50f, "0.2.2");
            SwingStamina = Config.Bind("Counter", "SwingStamina", 16f, new ConfigDescription(
                "Stamina cost of the Steel Katana's normal swings (Krom's are 20).",
                new AcceptableValueRange<float>(0f, 100f), admin));
            SwingStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            FlametalSwingStamina = Config.Bind("Counter", "FlametalSwingStamina", 20f, new ConfigDescription(
                "Stamina cost of the Flametal Katana's normal swings (SwingStamina is the Steel Katana's).",
                new AcceptableValueRange<float>(0f, 100f), admin));
            FlametalSwingStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            // A file from before 0.2.2 that still holds 24 moves to the default 20.
            Renew(FlametalSwingStamina, 24f, "0.2.2");
            FlametalHeavyStamina = Config.Bind("Counter", "FlametalHeavyStamina", 60f, new ConfigDescription(
                "Stamina cost of the Flametal Katana's heavy attack (HeavyStamina is the Steel Katana's).",
                new AcceptableValueRange<float>(0f, 100f), admin));
            FlametalHeavyStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            // With this on, ApplyMoveSettings gives the normal cuts UpperSwing, Moves.FullBody is
            // false whatever CustomAnimations says, and HeavyAnimationFrom can select the
            // upper-body overhead cut.
            UpperBodySwings = _fixed.Bind("Swing", "UpperBody", false, new ConfigDescription(
                "Experimental, work in progress. Katana swings play on the game's upper body animation " +
                "layer, so the legs keep walking during a swing, and the katana's own cuts show over it. " +
                "Off: the greatsword swings. Set by the server in multiplayer.",
                null, admin));
            // Unlike most Swing settings it is in the main file. On, with UpperBody off, it sets
            // Moves.FullBody, and ApplyAttackSettings then replaces the heavy attack's hit shape
            // with fixed values.
            CustomAnimations = Config.Bind("Swing", "CustomAnimations", true, new ConfigDescription(
                "The katana's own full-body animations for the three cuts and the heavy attack. " +
                "Off: the older animations borrowed from Krom (the swings) and Stagbreaker (the heavy). " +
                "Set by the server in multiplayer.",
                null, admin));
            // Bound without the admin attribute, so each player's value is used.
            FullBodyStrikeBoost = _fixed.Bind("Swing", "FullBodyStrikeBoost", 1f, new ConfigDescription(
                "Only for the katana's own animations (Swing.CustomAnimations). Like NormalStrikeBoost: " +
                "1 strikes in about 80 ms after a slow windup, higher strikes faster.",
                new AcceptableValueRange<float>(1f, 3f)));
            // ApplyMoveSettings ends by running ApplyAttackSettings, so the hit shapes follow the
            // new Moves.FullBody as well.
            CustomAnimations.SettingChanged += (s, e) => ApplyMoveSettings();
            // On, ApplyMoveSettings sets the animation state to OneHanded; it leaves the attack
            // animations alone.
            OneHandedMoves = _fixed.Bind("Swing", "OneHandedMoves", false, new ConfigDescription(
                "Experimental, work in progress. The katana uses the one-handed sword's idle, walk, run and " +
                "block animations (it stays a two-handed weapon). Set by the server in multiplayer.",
                null, admin));
            // Free text with no list of allowed values. A name whose prefab is missing, or whose
            // chosen attack has no animation, makes BorrowHeavyAnimation fail, ApplyMoveSettings
            // tries SledgeIron next, and if that fails too the clone's own heavy stays.
            HeavyAnimationFrom = _fixed.Bind("Swing", "HeavyAnimationFrom", "SledgeStagbreaker", new ConfigDescription(
                "Weapon whose heavy motion the heavy attack borrows, by prefab name (for example " +
                "SledgeStagbreaker, SledgeIron), with its own legs. The hit stays the katana's own slash. " +
                "UpperBody (experimental, with Swing.UpperBody on): the katana's own overhead cut. " +
                "Set by the server in multiplayer.",
                null, admin));
            // Only Secondary and Primary are accepted; BorrowHeavyAnimation still takes the
            // primary when the borrowed secondary has no animation name.
            HeavyAnimationSlot = _fixed.Bind("Swing", "HeavyAnimationSlot", "Secondary", new ConfigDescription(
                "Only for a borrowed heavy motion. Which of that weapon's attacks to borrow. On the " +
                "two-handed hammers the secondary is the overhead ground slam. Set by the server in multiplayer.",
                new AcceptableValueList<string>("Secondary", "Primary"), admin));
            // Each of the four move settings rebuilds the animations of every katana from
            // BaseMoves.
            UpperBodySwings.SettingChanged += (s, e) => ApplyMoveSettings();
            OneHandedMoves.SettingChanged += (s, e) => ApplyMoveSettings();
            HeavyAnimationFrom.SettingChanged += (s, e) => ApplyMoveSettings();
            HeavyAnimationSlot.SettingChanged += (s, e) => ApplyMoveSettings();
            // No admin attribute and kept in _fixed; it has a 1 to 3 range like the strike boosts.
            HeavySpeed = _fixed.Bind("Swing", "HeavySpeed", 1.7f, new ConfigDescription(
                "Only for a borrowed heavy motion. Speeds up the heavy (secondary) attack up to its hit. The recovery after the hit plays at normal speed.",
                new AcceptableValueRange<float>(1f, 3f)));
            CounterAnimation = _fixed.Bind("Swing", "CounterAnimation", true,
                "Play a fast swing on a parry, and land the counter on its hit moment. A placeholder until the iai animation exists.");
            // Range 1 to 8, kept in _fixed; by its description it applies to the fast counter
            // swing only.
            CounterAnimationSpeed = _fixed.Bind("Swing", "CounterAnimationSpeed", 5.5f, new ConfigDescription(
                "Speed of that counter swing.", new AcceptableValueRange<float>(1f, 8f)));
            // The six Hitbox settings are read by ApplyAttackSettings and hooked up in the loop
            // below.
            NormalRange = _fixed.Bind("Hitbox", "NormalRange", 3f, new ConfigDescription(
                "Reach of normal swings in meters (Krom 2.6).",
                new AcceptableValueRange<float>(1.5f, 6f), admin));
            NormalAngle = _fixed.Bind("Hitbox", "NormalAngle", 110f, new ConfigDescription(
                "Width of normal swings in degrees (Krom 90).",
                new AcceptableValueRange<float>(10f, 180f), admin));
            NormalRayWidth = _fixed.Bind("Hitbox", "NormalRayWidth", 0.7f, new ConfigDescription(
                "Thickness of normal swings in meters (Krom 0.5).",
                new AcceptableValueRange<float>(0.1f, 2f), admin));
            HeavyRange = _fixed.Bind("Hitbox", "HeavyRange", 4f, new ConfigDescription(
                "Reach of the heavy attack in meters (Krom's thrust 3).",
                new AcceptableValueRange<float>(1.5f, 8f), admin));
            // Used only while Moves.FullBody is off; with the katana's own full-body heavy,
            // ApplyAttackSettings writes a fixed 120 degree cone instead.
            HeavyAngle = _fixed.Bind("Hitbox", "HeavyAngle", 45f,
                new ConfigDescription("Width of the heavy attack in degrees with the older borrowed animations " +
                "(Krom's thrust 30). The katana's own heavy (Swing.CustomAnimations) cuts " +
                "from high to low, a bit wider than the torso. Its chop takes this width.",
                new AcceptableValueRange<float>(5f, 180f), admin));
            // Likewise replaced under Moves.FullBody by a fixed 0.45 m ray width with 0.15 m of
            // character extra.
            HeavyRayWidth = _fixed.Bind("Hitbox", "HeavyRayWidth", 0.9f,
                new ConfigDescription("Thickness of the heavy attack in meters with the older borrowed " +
                "animations (Krom's thrust 0.5). The katana's own heavy (" +
                "Swing.CustomAnimations) is torso wide.",
                new AcceptableValueRange<float>(0.1f, 2f), admin));
            // One handler per entry: a change to any of the six reapplies every attack setting,
            // since ApplyAttackSettings writes all the fields together.
            foreach (var entry in new[] { NormalRange, NormalAngle, NormalRayWidth,
                                          HeavyRange, HeavyAngle, HeavyRayWidth })
            {
                entry.SettingChanged += (s, e) => ApplyAttackSettings();
            }

            // The Impact group mixes main-file switches (Enabled, InkFrame, Shake and the parry
            // sound settings) with tuning kept in _fixed; none carries the admin attribute, so all
            // are the local player's own.
            ImpactEnabled = Config.Bind("Impact", "Enabled", true,
                "Impact frame when a counter lands: a short black and white flash, a camera jolt and a sharp sound. Only on your own screen.");
            ImpactFlashSeconds = _fixed.Bind("Impact", "FlashSeconds", 0.07f, new ConfigDescription(
                "How long the screen stays black and white and white-flashed, in real seconds (0.07 is about 4 frames at 60 fps). 0 turns the flash off.",
                new AcceptableValueRange<float>(0f, 0.3f)));
            // Capped at 1.65 times the game's contrast.
            ImpactContrast = _fixed.Bind("Impact", "FlashContrast", 1.5f, new ConfigDescription(
                "Contrast during the flash, as a multiple of the game's own.",
                new AcceptableValueRange<float>(1f, 1.65f)));
            ImpactWhite = _fixed.Bind("Impact", "WhiteFlash", 0.45f, new ConfigDescription(
                "Strength of a white flash over the whole screen, held for FlashSeconds and then faded out. " +
                "With the ink frame it comes right after it. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 1f)));
            ImpactInk = Config.Bind("Impact", "InkFrame", true,
                "Ink frame: the moment of the cut freezes as a stark black and white picture, like an anime impact frame. Only on your own screen.");
            // Range 0 to 0.5 s.
            ImpactInkSeconds = _fixed.Bind("Impact", "InkSeconds", 0.075f, new ConfigDescription(
                "How long the ink frame stays, in real seconds.",
                new AcceptableValueRange<float>(0f, 0.5f)));
            ImpactInkInvert = _fixed.Bind("Impact", "InkInvert", false,
                "Swap black and white in the ink frame (bright things turn black).");
            ImpactInkCut = _fixed.Bind("Impact", "InkCut", true,
                "Draw the cut as a sharp streak through the enemy in the ink frame.");
            // Range 0 to 0.4 s.
            ImpactFreeze = _fixed.Bind("Impact", "FreezeSeconds", 0.15f, new ConfigDescription(
                "How long both fighters freeze when a counter lands, the game's own hit stop (a normal hit is much shorter).",
                new AcceptableValueRange<float>(0f, 0.4f)));
            // Range 0 to 3, on the game's own shake scale.
            ImpactShake = Config.Bind("Impact", "Shake", 1.7f, new ConfigDescription(
                "Strength of the camera jolt, on the game's own scale (a normal hit is 1.2, taking damage 1.6). Follows the game's camera shake setting. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 3f)));
            ImpactSound = _fixed.Bind("Impact", "Sound", "sfx_metal_blocked_overlay",
                "Game sound played when a counter lands, only for you. " +
                "Empty turns it off. Other sharp ones: sfx_sword_hit, sfx_metal_blocked, sfx_HiveQueen_slash.");
            ImpactVolume = _fixed.Bind("Impact", "SoundVolume", 0.42f, new ConfigDescription(
                "Volume of that sound, before the game's sound effect volume.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Empty by default, so the crash layer stays off unless the .fixed file sets it.
            ImpactCrash = _fixed.Bind("Impact", "CrashSound", "",
                "Second sound under the first: a crash played slower and deeper (for example " +
                "sfx_metalbars_break, the game's metal bars breaking). Empty turns it off.");
            // Range 0.3 to 1.5.
            ImpactCrashPitch = _fixed.Bind("Impact", "CrashPitch", 0.65f, new ConfigDescription(
                "Speed of the crash: below 1 is slower and deeper.",
                new AcceptableValueRange<float>(0.3f, 1.5f)));
            ImpactCrashSeconds = _fixed.Bind("Impact", "CrashSeconds", 0.85f, new ConfigDescription(
                "The crash stops after this many seconds, fading out over the end, so it stays a hit. 0 plays it whole (over 3 s when slowed).",
                new AcceptableValueRange<float>(0f, 4f)));
            // Range up to 2; by the description, values above 1 come from playing the sound more
            // than once at the same moment.
            ImpactCrashVolume = _fixed.Bind("Impact", "CrashVolume", 1.3f, new ConfigDescription(
                "Volume of the crash, before the game's sound effect volume. Above 1 it is played more than once at the same moment to get louder.",
                new AcceptableValueRange<float>(0f, 2f)));
            // A long default string. Like every _fixed value it is read from the .fixed file when
            // that file sets it, and otherwise this default applies.
            ImpactExtraSounds = _fixed.Bind("Impact", "ExtraSounds", "" +
                "sfx_sword_hit:0.975-1.235:1:0:0, sfx_pickaxe_hit_vibration_only:1.3:0.14:0:0, " +
                "sfx_metalbars_break:0.65-0.78:0.796:2.2:0.3, sfx_metalbars_break:0.715-0.845:0.802:2.2:0.3 | " +
                "sfx_sword_hit:1.024-1.297:1:0:0, sfx_pickaxe_hit_vibration_only:1.404:0.145:0:0, " +
                "sfx_metalbars_break:0.702-0.842:0.802:2.2:0.3, sfx_metalbars_break:0.772-0.913:0.808:2.2:0.3 | " +
                "sfx_sword_hit:0.926-1.173:1:0:0, sfx_pickaxe_hit_vibration_only:1.196:0.134:0:0, " +
                "sfx_metalbars_break:0.598-0.718:0.867:2.2:0.3, sfx_metalbars_break:0.658-0.777:0.876:2.2:0.3 | " +
                "sfx_sword_hit:0.975-1.235:1:0:0, sfx_pickaxe_hit_vibration_only:1.3:0.14:0:0, " +
                "sfx_metalbars_break:0.575-0.69:0.787:2.2:0.3, sfx_build_hammer_metal:0.575-0.69:0.581:2.2:0, " +
                "fx_turret_newtarget:0.575-0.632:1.245:2.2:0 | " +
                "sfx_sword_hit:1.024-1.297:1:0:0, sfx_pickaxe_hit_vibration_only:1.404:0.145:0:0, " +
                "sfx_metalbars_break:0.621-0.745:0.794:2.2:0.3, sfx_build_hammer_metal:0.621-0.745:0.597:2.2:0, " +
                "fx_turret_newtarget:0.621-0.683:1.132:2.2:0 | " +
                "sfx_sword_hit:0.926-1.173:1:0:0, sfx_pickaxe_hit_vibration_only:1.196:0.134:0:0, " +
                "sfx_metalbars_break:0.529-0.635:0.849:2.2:0.3, sfx_build_hammer_metal:0.529-0.635:0.456:2.2:0, " +
                "fx_turret_newtarget:0.529-0.581:1.569:2.2:0",
                "More game sounds played when a counter lands, only for you, as " +
                "Name:pitch:volume:seconds separated by commas. Pitch 0 keeps the sound's own pitch, a range " +
                "like 2.8-3 picks one each time, seconds 0 plays it whole. Empty turns them off.");
            // The folder path in the description is built from ModName.
            OwnParrySoundsOn = Config.Bind("Impact", "OwnParrySounds", true,
                "Play your own sounds when a counter lands: .wav files (16 bit) in " +
                "BepInEx/config/" + ModName + "/ParrySounds, one picked at random each time. " +
                "With no files there, the mod's own parry sound plays. Only for you.");
            OwnParrySoundVolume = Config.Bind("Impact", "OwnParrySoundVolume", 1f, new ConfigDescription(
                "Volume of your own parry sounds, before the game's sound effect volume.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Its range reaches 2, above OwnParrySoundVolume's 1.
            ParrySoundVolume = Config.Bind("Impact", "ParrySoundVolume", 1f, new ConfigDescription(
                "Volume of the mod's own parry sound when a counter lands (and of the thunderclap's " +
                "first hit), before the game's sound effect volume. 0 turns it off. Your own parry sounds have " +
                "OwnParrySoundVolume.",
                new AcceptableValueRange<float>(0f, 2f)));
            // A change is applied at once through ParryClank.ApplyVolume; AddKatana also hands
            // each katana's shared data and token to ParryClank.Prepare.
            ParryClankVolume = _fixed.Bind("Impact", "ParryClankVolume", 0.42f, new ConfigDescription(
                "Volume of a katana's block clank when it parries, against the game's own (1). Yours, for every katana parry you hear.",
                new AcceptableValueRange<float>(0f, 1f)));
            ParryClankVolume.SettingChanged += (s, e) => ParryClank.ApplyVolume();
            // Read only in AddKatana while the prefabs are built, and no handler listens for
            // changes, hence the restart. Off skips KatanaModel.Apply and tints the clone instead.
            KatanaModelOn = _fixed.Bind("Visual", "KatanaModel", true,
                "Show the katana model. Off shows the old placeholder look (a recolored Krom or Slayer). " +
                "Needs a restart.");
            ScabbardOn = Config.Bind("Visual", "Scabbard", true,
                "A scabbard at the left hip while a katana is in the hand. In the stance the blade sits " +
                "in it, and a parry draws it out. Needs the katana model and the stance.");
            // Main file, no admin attribute, so each player chooses it.
            HolsterOn = Config.Bind("Visual", "SheathedWhenPutAway", true,
                "When you put your weapons away, the katana stays in its scabbard at the left hip instead " +
                "of going on the back, and the hands are free. Needs the scabbard.");
            SlashTrailOn = Config.Bind("Visual", "SlashTrail", true,
                "The parry's cut and the thunderclap leave a bright trail, gold for the steel katana, blue lightning for the flametal one.");
            // Range 0 to 3, so the whoosh can be raised above its own volume.
            SlashSoundVolume = Config.Bind("Visual", "SlashSoundVolume", 1f, new ConfigDescription(
                "Volume of the katana's own whoosh as each cut's strike begins (Swing.CustomAnimations). 0 turns it off.",
                new AcceptableValueRange<float>(0f, 3f)));
            SlashMarkOn = Config.Bind("Visual", "SlashMark", true,
                "When a full-body cut lands, a thin line of light along the cut stays a moment and fades. Only on your own screen.");
            // Range 0 to 3, on the same scale as Impact.Shake.
            SlashShake = Config.Bind("Visual", "SlashShake", 0.6f, new ConfigDescription(
                "Camera jolt when a full-body cut lands, on your own screen. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 3f)));
            GlintOn = Config.Bind("Visual", "ParryGlint", true,
                "A white glint at the scabbard mouth the moment a perfect parry lands, before the cut.");
            // Main file, not admin-only; by the description, the arc's width and reach follow the
            // admin-only Counter.AreaAngle and AreaRange.
            AfterimageOn = Config.Bind("Visual", "ParryAfterimage", true,
                "The parry's cut leaves a wide arc of light around the player for a moment, gold for the steel " +
                "katana, blue white lightning for the flametal one, as wide and far as the cut reaches " +
                "(Counter.AreaAngle, AreaRange). Yours, for every player you see.");
            SparksOn = Config.Bind("Visual", "FlametalSparks", true,
                "Lightning crackles at the flametal katana's scabbard mouth while it is sheathed in the stance.");
            // Admin-only switch; off gives the flametal katana the steel katana's heavy attack,
            // per the description.
            ThunderOn = Config.Bind("Thunderclap", "Enabled", true, new ConfigDescription(
                "The Flametal Katana's heavy attack is the thunderclap: a low crouch with the blade " +
                "sheathed while it gathers, then a draw and cut while dashing forward through every " +
                "creature on the way. Off gives it the steel katana's heavy attack.",
                null, admin));
            // Range 1 to 20, twice the 10 that the counter and heavy multipliers allow.
            ThunderDamage = Config.Bind("Thunderclap", "DamageMultiplier", 10f, new ConfigDescription(
                "Damage to each creature on the way, as a multiple of the katana's damage. Each takes it " +
                "in full, it is not split between them.",
                new AcceptableValueRange<float>(1f, 20f), admin));
            ThunderPrep = Config.Bind("Thunderclap", "GatherSeconds", 2.25f, new ConfigDescription(
                "How long the crouch gathers before the cut. A stagger or a dodge in that time cancels it, and the stamina is gone.",
                new AcceptableValueRange<float>(0.5f, 4f), admin));
            // Range 0 to 20 m.
            ThunderDistance = Config.Bind("Thunderclap", "Distance", 13f, new ConfigDescription(
                "How far the dash goes, meters. It stops short of walls, rocks and buildings.",
                new AcceptableValueRange<float>(0f, 20f), admin));
            ThunderWidth = Config.Bind("Thunderclap", "Width", 2f, new ConfigDescription(
                "How far to each side of the path a creature can be and still be cut, meters (the blade sweeps from 1.6 m left to 2 m right of the body).",
                new AcceptableValueRange<float>(0.3f, 3f), admin));
            // A file from before 0.3.0 that still holds 1 m widens to the new default of 2 m.
            Renew(ThunderWidth, 1f, "0.3.0");
            // Range 0 to 200, twice the 100 that the other stamina costs allow.
            ThunderStamina = Config.Bind("Thunderclap", "Stamina", 100f, new ConfigDescription(
                "Stamina the thunderclap costs, before gear and the Swords skill lower it like any attack's.",
                new AcceptableValueRange<float>(0f, 200f), admin));
            ThunderTrailOn = Config.Bind("Thunderclap", "LightningTrail", true,
                "Eikthyr's lightning from where the dash ends back along its path. Everyone near sees it.");
            ChargeSoundVolume = Config.Bind("Thunderclap", "ChargeSoundVolume", 1f, new ConfigDescription(
                "Volume of the gathering's sound (a rising electric hum, crackles, a charge and a scream, " +
                "a thunder crack on the cut), before the game's sound effect volume. 0 turns it off. Yours.",
                new AcceptableValueRange<float>(0f, 2f)));
            // Limited to a list, so BepInEx takes only Path, Arc, Both or Off; it carries no admin
            // attribute.
            ThunderAfterimage = Config.Bind("Thunderclap", "Afterimage", "Path", new ConfigDescription(
                "What the cut leaves behind when the dash ends: Path, a long streak of blue white light " +
                "along the whole dash. Arc, an arc of light like the parry's in front of where the dash " +
                "ended, where the cut also reaches. Both, or Off. Yours, for every player you see.",
                new AcceptableValueList<string>("Path", "Arc", "Both", "Off")));
            ChargeBallOn = Config.Bind("Thunderclap", "ChargeBall", true,
                "A ball of lightning grows at the hands while the crouch gathers and bursts on the cut. " +
                "Yours, for every player you see.");
            ImpactClick = _fixed.Bind("Impact", "ClickSound", "sfx_metal_blocked",
                "The click when the blade is back in its scabbard after the parry's cut, heard by everyone near. " +
                "Played high and cut very short. Empty turns it off.");
            // Range 0.5 to 3.
            ImpactClickPitch = _fixed.Bind("Impact", "ClickPitch", 2.2f, new ConfigDescription(
                "Speed of the click: above 1 is faster and higher.",
                new AcceptableValueRange<float>(0.5f, 3f)));
            ImpactClickVolume = _fixed.Bind("Impact", "ClickVolume", 0.35f, new ConfigDescription(
                "Volume of the click, before the game's sound effect volume.",
                new AcceptableValueRange<float>(0f, 1f)));
            // A fresh StanceSettings supplies the defaults of the grip, blade, twist, lean and
            // left-hand settings below, so they match that type's own starting values.
            var defaultStance = new StanceSettings();
            StanceEnabled = Config.Bind("Stance", "Enabled", true,
                "Iai stance with a katana: the upper body turns left, the right hand rests on the grip and " +
                "the left hand holds the scabbard at the left hip. Shown on every player you see.");
            // ReadyIdle and ReadyWhileRunning are kept in _fixed; Stance.Enabled is the only
            // Stance setting in the main file.
            StanceReady = _fixed.Bind("Stance", "ReadyIdle", true,
                "Rest in the stance whenever a katana is in the hand and you stand or walk (and run, with " +
                "ReadyWhileRunning), so it sits in its scabbard. Swings, dodges and emotes leave it on their " +
                "own. Off: only while blocking.");
            StanceReadyRunning = _fixed.Bind("Stance", "ReadyWhileRunning", true,
                "The ready stance also holds while jogging, sprinting and jumping, so the katana stays " +
                "sheathed until you swing or parry. Off: only standing and walking.");
            StanceSheathe = _fixed.Bind("Stance", "SheatheSeconds", 0.35f, new ConfigDescription(
                "Seconds to move back into the stance when coming to rest, with a gentle start and end. Blocks use BlendIn instead.",
                new AcceptableValueRange<float>(0f, 1.5f)));
            // Range 0 to 5 s.
            StanceZanshin = _fixed.Bind("Stance", "Zanshin", 0.6f, new ConfigDescription(
                "Seconds the blade stays out after a counter, before the flick and the sheathing.",
                new AcceptableValueRange<float>(0f, 5f)));
            // Range 0.5 to 3 s.
            StanceNoto = _fixed.Bind("Stance", "SheathingSeconds", 1.5f, new ConfigDescription(
                "How long the flick and the slow sheathing after fighting take. Put away waits for it.",
                new AcceptableValueRange<float>(0.5f, 3f)));
            // By its description it needs Stance.Enabled, and off it falls back to
            // Swing.CounterAnimation.
            StanceSlash = _fixed.Bind("Stance", "IaiSlash", true,
                "On a perfect parry the katana is drawn from the stance and cuts across from left to right, " +
                "and the counter lands as the blade passes. Off plays the old fast swing (Swing.CounterAnimation). " +
                "Needs Stance.Enabled.");
            StanceBlendIn = _fixed.Bind("Stance", "BlendIn", 0.04f, new ConfigDescription(
                "Seconds to move into the stance when the block starts.",
                new AcceptableValueRange<float>(0f, 0.5f)));
            // Both blend times are capped at half a second.
            StanceBlendOut = _fixed.Bind("Stance", "BlendOut", 0.12f, new ConfigDescription(
                "Seconds to leave it when the block ends, a roll or a swing starts.",
                new AcceptableValueRange<float>(0f, 0.5f)));
            // The grip position is split over three settings, taken from defaultStance.Grip's x, y
            // and z.
            StanceGripSide = _fixed.Bind("Stance", "GripSide", defaultStance.Grip.x, new ConfigDescription(
                "Where the right hand holds the grip, meters to the right of the body's middle (negative is left).",
                new AcceptableValueRange<float>(-0.4f, 0.4f)));
            StanceGripHeight = _fixed.Bind("Stance", "GripHeight", defaultStance.Grip.y, new ConfigDescription(
                "Height of that hand, meters above the feet of a standing player (the hips are at 0.91).",
                new AcceptableValueRange<float>(0.6f, 1.6f)));
            StanceGripForward = _fixed.Bind("Stance", "GripForward", defaultStance.Grip.z, new ConfigDescription(
                "How far in front of the body that hand is, meters.",
                new AcceptableValueRange<float>(-0.2f, 0.6f)));
            // The 90 to 270 degree range is centred on 180, straight back.
            StanceBladeYaw = _fixed.Bind("Stance", "BladeYaw", defaultStance.BladeYaw, new ConfigDescription(
                "Where the blade points, degrees: 180 straight back, more turns it out to the left.",
                new AcceptableValueRange<float>(90f, 270f)));
            StanceBladePitch = _fixed.Bind("Stance", "BladePitch", defaultStance.BladePitch, new ConfigDescription(
                "How much the blade slopes down, degrees.",
                new AcceptableValueRange<float>(-30f, 80f)));
            // Range -60 to 30 degrees, so the upper body can turn further left than right.
            StanceTwist = _fixed.Bind("Stance", "Twist", defaultStance.SpineTwist, new ConfigDescription(
                "Turn of the upper body, degrees (negative is to the left). The head keeps looking ahead.",
                new AcceptableValueRange<float>(-60f, 30f)));
            StanceLean = _fixed.Bind("Stance", "Lean", defaultStance.SpineLean, new ConfigDescription(
                "Forward lean of the upper body, degrees.",
                new AcceptableValueRange<float>(-20f, 40f)));
            StanceLeftHand = _fixed.Bind("Stance", "LeftHandOnBlade", defaultStance.LeftAlongBlade, new ConfigDescription(
                "Where the left hand holds the scabbard, meters along it from the right hand (the mouth is at about 0.12).",
                new AcceptableValueRange<float>(0.08f, 0.5f)));
            // SpineHold, TorsoHold and ShoulderHold share a 0 to 1 range with a default of 1,
            // fully held.
            StanceSpineHold = _fixed.Bind("Stance", "SpineHold", 1f, new ConfigDescription(
                "How much the stance holds the upper body upright over the game's idle, walk and run, " +
                "which hunch it forward. 1 holds it fully, so the hands sit exactly where the stance puts " +
                "them. 0 leaves the game's.",
                new AcceptableValueRange<float>(0f, 1f)));
            StanceTorsoHold = _fixed.Bind("Stance", "TorsoHold", 1f, new ConfigDescription(
                "How much the stance keeps the chest facing ahead while the game's clips turn the hips: " +
                "blocking while moving side to side, and the sway of each running stride. The legs keep " +
                "their steps. 0 leaves the game's.",
                new AcceptableValueRange<float>(0f, 1f)));
            StanceShoulderHold = _fixed.Bind("Stance", "ShoulderHold", 1f, new ConfigDescription(
                "How much the stance holds the collarbones still over the game's walk and run, which rock " +
                "the shoulders under the hands on the grip. 0 leaves the game's.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Removes two named keys from the main file's unread entries now; the catch-all call
            // after the Debug bindings removes whatever else stays unread.
            DropOldSettings(("Swing", "FullBodyCuts"), ("Swing", "ClipTest"));
            // Kept in the .fixed file, not in the main config.
            DumpAnimationClips = _fixed.Bind("Debug", "DumpAnimationClips", false,
                "Write the names of all player animation clips and the playing states to the log once, for making replacement animations.");
            // Also turns on LogHammerAnimations in AddItems and the heavy-borrow log line in
            // BorrowHeavyAnimation.
            LogCounters = Config.Bind("Debug", "LogCounters", false,
                "Write every counter's damage and the learned swing timings to the log. For tuning.");
            // Kept in the .fixed file; by its description, it writes 120 poses a second.
            RecordPoses = _fixed.Bind("Debug", "RecordPoses", false,
                "While a katana is in your hand, write your pose 120 times a second to BepInEx\\IaidoPoses " +
                "(a new file each time it is taken out). For tuning the animations.");
            // every setting in the main file that nothing reads any more
            DropOldSettings();

            // Translations are registered before the items exist; the item tokens refer to these
            // keys with a leading $.
            AddLocalization();
            // Runs in Awake, before any katana prefab exists.
            ClipSwap.Load();
            // Item creation waits for this event, since the greatsword prefabs to clone are not
            // available yet at this point.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // Applies every Harmony patch in this assembly under the mod's GUID.
            new Harmony(ModGuid).PatchAll(Assembly.GetExecutingAssembly());

            Logger.LogInfo($"{ModName} {ModVersion} loaded");
        }

        // a setting whose default moved in version "since": a file written
        // before that version still holds its old default, and moves on with
        // the new one. A value chosen in between is kept.
        private static void Renew(ConfigEntry<float> entry, float oldDefault, string since)
        {
            // Returns early when the file is new (null version), was written at or after 'since',
            // or holds a value more than 0.0001 from the old default; the tolerance absorbs float
            // noise from the text round trip. For example, a file from 0.2.1 with since 0.2.2 and
            // HeavyStamina at 50 moves to 40.
            if (!ConfigMoves(_configFrom, since) ||
                Mathf.Abs(entry.Value - oldDefault) >= 0.0001f)
            {
                return;
            }
            // DefaultValue is typed object, hence the cast. After the move the value no longer
            // equals the old default, so later starts leave it alone even before the version
            // check.
            entry.Value = (float)entry.DefaultValue;
            Log.LogInfo($"config: {entry.Definition} moved from the old default {oldDefault} to {entry.Value}");
        }

        // whether the config file's default changed for a write from that
        // version, and there is one to compare to
        internal static bool ConfigMoves(Version from, string since) =>
            from != null && from < new Version(since);

        // the version out of the first line of the mod's config file, which
        // every save writes as "## Settings file was created by ... v0.2.1"
        internal static Version ConfigVersion(string path)
        {
            // Null means there is no file yet. A read error gives 0.0, which is below every
            // 'since' version, so Renew then moves every entry that still holds an old default.
            try
            {
                // Reads only the first line; FirstOrDefault gives null for an empty file, and
                // ConfigVersionOf turns that into 0.0.
                return File.Exists(path)
                    ? ConfigVersionOf(File.ReadLines(path).FirstOrDefault())
                    : null;
            }
            catch (Exception)
            {
                return new Version(0, 0); // too old to compare with anything
            }
        }

        /// <summary>
        /// Takes the version from the end of the header line: a space, 'v', then two to four
        /// dot-separated numbers, with optional trailing whitespace. A line ending in ' v0.3.2'
        /// gives 0.3.2. A line ending in ' v3', a line with no version at all, or a null line gives
        /// 0.0.
        /// </summary>
        internal static Version ConfigVersionOf(string firstLine)
        {
            var match = Regex.Match(firstLine ?? "", @" v(\d+(\.\d+){1,3})\s*$");
            // The two to four parts that the pattern allows are the forms Version's string
            // constructor accepts; a number too large for an int would throw, and ConfigVersion
            // catches that.
            return match.Success ? new Version(match.Groups[1].Value) : new Version(0, 0);
        }

        // drops the settings that went away from the main config file: the
        // named ones (Section.Key), all that nothing reads when none are named
        private void DropOldSettings(params (string section, string key)[] old)
        {
            try
            {
                // OrphanedEntries is not public, so it is fetched by reflection. It holds entries
                // read from the file that no Bind has claimed, keyed by section and key.
                var orphaned = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
                // Null when the property is missing or is not this dictionary type; the file is
                // then left as it is.
                if (orphaned is null)
                {
                    return;
                }
                // Named pairs become ConfigDefinitions. With none named, a copy of all orphaned
                // keys is taken, so removing entries in the loop does not change the collection
                // being walked.
                var defs = old.Length > 0
                    ? old.Select(o => new ConfigDefinition(o.section, o.key)).ToList()
                    : orphaned.Keys.ToList();
                int dropped = 0;
                foreach (var def in defs)
                {
                    // Remove returns false for a name that is not orphaned, such as one never in
                    // the file or one that is bound, so only real removals are counted.
                    if (orphaned.Remove(def))
                    {
                        dropped++;
                    }
                }
                // No save when nothing was dropped, so an unchanged file is not rewritten on every
                // start.
                if (dropped == 0)
                {
                    return;
                }
                // Saving rewrites the file from the entries that remain, so the dropped ones
                // disappear from it.
                Config.Save();
                Log.LogInfo($"config: {dropped} old settings removed from the file");
            }
            catch (Exception e)
            {
                // Any failure, reflection included, only logs a warning; loading goes on with the
                // file as it was.
                Log.LogWarning("old settings stay in the config file: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on Jotunn's vanilla-prefab event and unsubscribes first, so a later raise of that
        /// event does not clone and register the katanas a second time. Steel is built before
        /// flametal, so KatanaShared and BaseMoves get the steel entry first.
        /// </summary>
        private void AddItems()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            if (LogCounters.Value)
            {
                LogHammerAnimations();
            }

            // Clones of the greatswords, so the hit, animation, sounds and VFX come with them.
            AddKatana("IaidoKatanaSteel", "THSwordKrom", "$item_iaidokatana_steel",
                Katana.ApplySteelStats, "steel", SteelTint, "forge", 4,
                Katana.SteelRecipe, "Upgrader4Weapon");
            // Flametal clones the Slayer, needs the black forge at level 3 and the Upgrader6Weapon
            // idol; AddKatana matches this prefab name to put it in FlametalShared.
            AddKatana("IaidoKatanaFlametal", "THSwordSlayer", "$item_iaidokatana_flametal",
                Katana.ApplyFlametalStats, "flametal", FlametalTint, "blackforge", 3,
                Katana.FlametalRecipe, "Upgrader6Weapon");
        }

        /// <summary>
        /// Builds one katana from start to finish: clone, stats, the records the settings methods
        /// read, look, recipe, icon and registration. A failed clone is logged and returns before
        /// anything is recorded, so the settings methods never see that katana.
        /// </summary>
        private static void AddKatana(string prefabName, string basePrefab, string token,
            Action<ItemDrop.ItemData.SharedData> applyStats, string look, Color tint,
            string station, int stationLevel, (string item, int amount, int perLevel)[] recipe,
            string idol)
        {
            var katana = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (!katana)
            {
                Log.LogError($"{basePrefab} not found, {prefabName} is not added");
                return;
            }
            // All later steps edit this SharedData object in place.
            var shared = katana.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Read before applyStats, which may set a new block power, so BaseBlockPower keeps the
            // greatsword's own value under the token.
            float aspBase = shared.m_blockPower;  // the clone's own block power
            applyStats(shared);
            ParryClank.Prepare(shared, token);
            Katana.BaseBlockPower[token] = aspBase;
            // Registered before ApplyAttackSettings, so the call below already covers this katana.
            KatanaShared.Add(shared);
            // Goes by prefab name here; IsFlametal goes by the name token instead.
            if (prefabName == "IaidoKatanaFlametal")
            {
                FlametalShared.Add(shared);
            }
            // The first attack pass for this katana: its Krom lookups record the attacks' hit
            // shapes before anything writes over them. It also reruns the katana built earlier,
            // which gives the same result again.
            ApplyAttackSettings();
            // Taken after applyStats and after ApplyAttackSettings, which leaves animations alone,
            // but before ApplyMoveSettings changes them; every later ApplyMoveSettings resets from
            // this snapshot.
            BaseMoves[shared] = new BaseMoveset
            {
                State = shared.m_animationState,
                Attack = shared.m_attack.m_attackAnimation,
                AttackChain = shared.m_attack.m_attackChainLevels,
                AttackRandom = shared.m_attack.m_attackRandomAnimations,
                Heavy = shared.m_secondaryAttack.m_attackAnimation,
                HeavyChain = shared.m_secondaryAttack.m_attackChainLevels,
                HeavyRandom = shared.m_secondaryAttack.m_attackRandomAnimations,
            };
            // Applies the current move settings to every katana recorded so far, then reruns
            // ApplyAttackSettings.
            ApplyMoveSettings();
            // With the model setting off, the short-circuit skips KatanaModel.Apply; with it on, a
            // false result also falls back to the tint.
            if (!KatanaModelOn.Value || !KatanaModel.Apply(katana, look))
            {
                Tint(katana, tint);
            }

            // Cost per level on each recipe item, so the katanas upgrade like the
            // vanilla two-handers. A recipe item the game does not have gets a
            // log line.
            foreach (var missing in recipe.Where(x =>
                !PrefabManager.Instance.GetPrefab(x.item)))
            {
                // Missing items are only logged and stay in the requirement list below.
                Log.LogWarning($"{prefabName} recipe: item '{missing.item}' does not exist in this game version");
            }
            // GetPrefab's GameObject turns into a bool through Unity's null check.
            bool hasIdol = PrefabManager.Instance.GetPrefab(idol);
            if (!hasIdol)
            {
                Log.LogWarning($"{prefabName} recipe: idol '{idol}' does not exist in this game version");
            }
            // The last argument marks these as returned on deconstruction; the per-level amount is
            // what each upgrade costs.
            var reqs = recipe.Select(r => new RequirementConfig(r.item, r.amount, r.perLevel, true))
                             .ToList();
            if (hasIdol)
            {
                // the idol is one thing to make a katana, none to upgrade it
                reqs.Add(new RequirementConfig(idol, 1, 0, false));
            }
            // Name and Description are tokens; AddLocalization registers their English text under
            // the same keys without the $.
            var itemConfig = new ItemConfig
            {
                Name = token,
                Description = $"{token}_desc",
                CraftingStation = station,
                MinStationLevel = stationLevel,
                Requirements = reqs.ToArray()
            };
            // UseCache is off, so the icon is rendered fresh on each start; a failed render leaves
            // Icons unset.
            var icon = RenderManager.Instance.Render(
                new RenderManager.RenderRequest(katana)
                {
                    Rotation = RenderManager.IsometricRotation,
                    UseCache = false
                });
            if (icon)
            {
                itemConfig.Icons = new[] { icon };
            }
            var item = new CustomItem(katana, false, itemConfig);
            // Both null-conditional steps guard the case where the item has no recipe.
            var resources = item.Recipe?.Recipe?.m_resources;
            // The idol was appended last to reqs, so the last resource is the idol only when
            // hasIdol; the length check covers an empty array.
            if (hasIdol && resources != null && resources.Length > 0)
            {
                // the idol, the last requirement
                resources[resources.Length - 1].m_upgraderResource = true;
            }
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Rebuilds each recorded katana's animation state, normal cut animation and heavy
        /// animation from its BaseMoves snapshot and the four move settings, so switching a setting
        /// back also undoes its effect. It sets the shared Moves flags first and ends with
        /// ApplyAttackSettings, whose hit shapes read Moves.FullBody.
        /// </summary>
        private static void ApplyMoveSettings()
        {
            // CustomAnimations on with UpperBody off gives FullBody and OwnCuts true; UpperBody on
            // gives FullBody false and OwnCuts true; both off gives both false.
            Moves.FullBody = CustomAnimations.Value && !UpperBodySwings.Value;
            Moves.OwnCuts = UpperBodySwings.Value || Moves.FullBody;
            foreach (var kv in BaseMoves)
            {
                var shared = kv.Key;
                var b = kv.Value;
                var attack = shared.m_attack;
                var heavy = shared.m_secondaryAttack;
                // With OneHandedMoves off the clone's own state comes back from the snapshot.
                shared.m_animationState = OneHandedMoves.Value
                    ? ItemDrop.ItemData.AnimationState.OneHanded
                    : b.State;

                // the three cuts: the upper body clip, or the clone's own
                attack.m_attackAnimation = UpperBodySwings.Value ? UpperSwing : b.Attack;
                // Three chain levels and no random variants go with the single upper-body clip
                // name.
                attack.m_attackChainLevels = UpperBodySwings.Value ? 3 : b.AttackChain;
                attack.m_attackRandomAnimations = UpperBodySwings.Value ? 0 : b.AttackRandom;

                // the heavy attack, starting from the clone's own
                heavy.m_attackAnimation = b.Heavy;
                // Reset first, so a failed borrow leaves the clone's own heavy rather than the
                // last borrowed one.
                heavy.m_attackChainLevels = b.HeavyChain;
                heavy.m_attackRandomAnimations = b.HeavyRandom;
                // The upper-body cut needs both settings; HeavyAnimationFrom set to UpperBody
                // while Swing.UpperBody is off goes to the else branch.
                if (UpperBodySwings.Value && HeavyAnimationFrom.Value == "UpperBody")
                {
                    // the upper body overhead cut
                    heavy.m_attackAnimation = "shovel2";
                    heavy.m_attackChainLevels = 1;
                    heavy.m_attackRandomAnimations = 0;
                }
                else
                {
                    // a borrowed heavy, the iron sledge's when the chosen one has none
                    string weapon = HeavyAnimationFrom.Value == "UpperBody" ? "SledgeStagbreaker" : HeavyAnimationFrom.Value;
                    // For example, UpperBody with upper-body swings off borrows from
                    // SledgeStagbreaker; an unknown name fails, then SledgeIron is tried; when
                    // SledgeIron was the chosen one and fails, nothing more is tried.
                    if (!BorrowHeavyAnimation(shared, weapon) && weapon != "SledgeIron")
                    {
                        BorrowHeavyAnimation(shared, "SledgeIron");
                    }
                }
            }
            // Runs last, so the heavy hit shape matches the new Moves.FullBody.
            ApplyAttackSettings();
        }

        // the clone's own hit shapes, learned the first time they are asked
        // for, so they can be put back
        private static (bool hitThroughWalls, float heightChar1, float heightChar2,
            float rayWidthCharExtra, Attack.AttackType attackType) Krom(Attack attack)
            => KromHit.TryGetValue(attack, out var h)
                ? h
                : KromHit[attack] = (attack.m_hitThroughWalls, attack.m_attackHeightChar1,
                    attack.m_attackHeightChar2, attack.m_attackRayWidthCharExtra, attack.m_attackType);

        /// <summary>
        /// Writes the current stamina, damage, range and hit-shape settings into both attacks of
        /// every katana in KatanaShared. Fields tied to the full-body animations get fixed numbers
        /// when Moves.FullBody is on, and otherwise the shapes Krom recorded, so switching back
        /// restores the clone's own. Repeated calls give the same result, since no field is
        /// computed from its own earlier value.
        /// </summary>
        private static void ApplyAttackSettings()
        {
            foreach (var shared in KatanaShared)
            {
                var attack = shared.m_attack;
                var heavy = shared.m_secondaryAttack;
                // A katana missing either attack is skipped entirely.
                if (attack is null || heavy is null)
                {
                    continue;
                }
                // Only the stamina costs differ for flametal; the damage multiplier and hitbox
                // settings are shared by both katanas.
                bool flametal = FlametalShared.Contains(shared);
                heavy.m_damageMultiplier = HeavyDamageMultiplier.Value;
                heavy.m_attackStamina = flametal ? FlametalHeavyStamina.Value : HeavyStamina.Value;
                attack.m_attackStamina = flametal ? FlametalSwingStamina.Value : SwingStamina.Value;
                // Range, angle and width of the normal swing always come from the settings,
                // whatever the animation mode.
                attack.m_attackRange = NormalRange.Value;
                attack.m_attackAngle = NormalAngle.Value;
                attack.m_attackRayWidth = NormalRayWidth.Value;
                // Heavy range also follows its setting in both modes; its angle and width do not.
                heavy.m_attackRange = HeavyRange.Value;

                // the own full-body animations hit through walls and swing
                // their heavy vertically; otherwise the clone's own shapes
                bool own = Moves.FullBody;
                // Both lookups happen before the writes below; on the first call for an attack
                // they record the values it has at that moment.
                var krom = Krom(attack);
                var kromHeavy = Krom(heavy);
                // The full-body mode forces hitting through walls; otherwise the recorded flag
                // decides.
                attack.m_hitThroughWalls = own || krom.hitThroughWalls;
                heavy.m_hitThroughWalls = own || kromHeavy.hitThroughWalls;
                // Full-body on gives a vertical type, a 120 degree cone, 0.45 m rays, zero
                // character heights and 0.15 m extra width; off gives HeavyAngle and HeavyRayWidth
                // from the settings and the rest from the record.
                heavy.m_attackType = own ? Attack.AttackType.Vertical : kromHeavy.attackType;
                // cone and width of the own heavy hit
                heavy.m_attackAngle = own ? 120f : HeavyAngle.Value;
                heavy.m_attackRayWidth = own ? 0.45f : HeavyRayWidth.Value;
                heavy.m_attackHeightChar1 = own ? 0f : kromHeavy.heightChar1;
                heavy.m_attackHeightChar2 = own ? 0f : kromHeavy.heightChar2;
                heavy.m_attackRayWidthCharExtra = own ? 0.15f : kromHeavy.rayWidthCharExtra;

                // every target hit takes the full damage
                attack.m_lowerDamagePerHit = false;
                heavy.m_lowerDamagePerHit = false;
            }
        }

        /// <summary>
        /// Logs the primary and secondary attack animation names and chain levels of four vanilla
        /// weapons, candidates for HeavyAnimationFrom; called from AddItems only with
        /// Debug.LogCounters on. A missing prefab or ItemDrop is logged as not found.
        /// </summary>
        private static void LogHammerAnimations()
        {
            foreach (var name in new[] { "SledgeStagbreaker", "SledgeIron", "SledgeDemolisher", "Battleaxe" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                Log.LogInfo(shared == null
                    ? $"{name}: not found"
                    : $"{name}: primary '{shared.m_attack?.m_attackAnimation}' (chain {shared.m_attack?.m_attackChainLevels}), secondary '{shared.m_secondaryAttack?.m_attackAnimation}' (chain {shared.m_secondaryAttack?.m_attackChainLevels}, type {shared.m_secondaryAttack?.m_attackType})");
            }
        }

        // copies the borrowed weapon's attack animation onto the heavy attack
        private static bool BorrowHeavyAnimation(ItemDrop.ItemData.SharedData shared, string weaponPrefab)
        {
            // Unity's bool conversion on the prefab and the null-conditional on ItemDrop give null
            // shared data for a missing prefab or component.
            var prefab = PrefabManager.Instance.GetPrefab(weaponPrefab);
            var borrowed = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            // the chosen slot, the primary when the secondary has no animation
            Attack attack = borrowed is null ? null
                : HeavyAnimationSlot.Value == "Secondary" && !string.IsNullOrEmpty(borrowed.m_secondaryAttack?.m_attackAnimation)
                    ? borrowed.m_secondaryAttack : borrowed.m_attack;
            // Also fails for a weapon that was found but whose chosen attack has no animation
            // name; the same warning is logged, and the katana's heavy keeps what it had.
            if (attack is null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                Log.LogWarning($"{weaponPrefab} not found, the heavy attack cannot borrow its animation");
                return false;
            }
            // Only the animation name and its chain and random counts are copied; range, damage
            // and hit shape stay the katana's, set by ApplyAttackSettings.
            var target = shared.m_secondaryAttack;
            if (LogCounters.Value)
            {
                // Which slot was used is found by comparing against the borrowed secondary
                // attack's reference.
                Log.LogInfo($"heavy attack: krom thrust '{target.m_attackAnimation}' becomes {weaponPrefab} {(attack == borrowed.m_secondaryAttack ? "secondary" : "primary")} '{attack.m_attackAnimation}' (chain {attack.m_attackChainLevels}, random {attack.m_attackRandomAnimations})");
            }
            target.m_attackAnimation = attack.m_attackAnimation;
            target.m_attackChainLevels = attack.m_attackChainLevels;
            target.m_attackRandomAnimations = attack.m_attackRandomAnimations;
            return true;
        }

        /// <summary>
        /// Gives every renderer of the prefab, inactive children included, copies of its materials
        /// with the colour multiplied by the tint, assigning copies instead of editing the existing
        /// material objects. Null materials and those without a _Color property pass through
        /// unchanged. A colour of (0.5, 0.5, 0.5) with FlametalTint becomes (0.35, 0.39, 0.5).
        /// </summary>
        private static void Tint(GameObject prefab, Color tint)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.sharedMaterials = renderer.sharedMaterials.Select(m =>
                {
                    if (!m || !m.HasProperty("_Color"))
                    {
                        return m;
                    }
                    var copy = new Material(m);
                    // The suffix marks the copies by name.
                    copy.name = m.name + "_iaido";
                    copy.color = m.color * tint;
                    return copy;
                }).ToArray();
            }
        }

        /// <summary>
        /// Registers English names and descriptions for the two katana tokens under keys without
        /// the $ that the item tokens carry; no other language is added here.
        /// </summary>
        private static void AddLocalization()
        {
            string language = "English";
            LocalizationManager.Instance.GetLocalization().AddTranslation(language, new Dictionary<string, string>
            {
                {"item_iaidokatana_steel", "Steel Katana"},
                {"item_iaidokatana_steel_desc", "Folded steel in a lacquered scabbard. Weak in an open fight. A perfect parry strikes back on its own. Its parry window is slightly tighter than other weapons'."},
                {"item_iaidokatana_flametal", "Flametal Katana"},
                {"item_iaidokatana_flametal_desc", "Flametal folded around an iolite core. Lightning runs along the edge. A perfect parry strikes back on its own. Its parry window is slightly tighter than other weapons'."}
            });
        }
    }
}
