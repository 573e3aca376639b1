/*
 * Sets up the mod when BepInEx loads it. It binds every setting, moves stale defaults in older
 * config files, drops settings that no longer exist, adds the English texts and applies the
 * Harmony patches. Once Jotunn reports that the game's prefabs are loaded, it clones the three
 * katanas. Settings live in two files: the main config, which is saved, and a second file that
 * supplies values only when it exists. Each katana's shared item data is kept in static
 * collections, along with a snapshot of its base weapon's moves and hit shape. ApplyMoveSettings
 * and ApplyAttackSettings rebuild that shared data from the settings whenever a relevant setting
 * changes.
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
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace Iaido_Katana
{
    /// <summary>
    /// BepInEx loads this class as the plugin under ModGuid, and the hard dependency keeps it from
    /// loading without Jotunn. Jotunn's network check requires every client and the server to run
    /// this mod, with versions that agree up to the minor number. The katanas and the admin-only
    /// settings have to match on both sides.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid also names the Harmony instance and the second settings file, so changing it
        /// leaves both behind. BepInEx writes ModVersion in the main config file's first line when
        /// it saves. ConfigVersion reads it back on the next start, so this value decides which
        /// Renew calls move old defaults.
        /// </summary>
        public const string ModGuid = "eldero.Iaido_Katana";
        public const string ModName = "Iaido_Katana";
        public const string ModVersion = "0.4.1";

        /// <summary>
        /// Static, so that static helpers and other classes can log through it. It is only set once
        /// Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The settings are static and stay null until Awake binds them, so nothing may read them
        /// earlier. Other classes read them live through Value. That is how a changed setting
        /// reaches code that has no SettingChanged handler here.
        /// </summary>
        internal static ConfigEntry<bool> CounterEnabled;
        internal static ConfigEntry<float> CounterMultiplier;
        internal static ConfigEntry<bool> CounterArea;
        internal static ConfigEntry<float> CounterAreaMultiplier;
        internal static ConfigEntry<float> CounterAreaAngle;
        internal static ConfigEntry<float> CounterAreaRange;
        internal static ConfigEntry<bool> AfterimageOn;
        internal static ConfigEntry<string> ThunderAfterimage;
        internal static ConfigEntry<float> ChargeSoundVolume;
        internal static ConfigEntry<bool> ChargeBallOn;
        internal static ConfigEntry<bool> ChopOn;
        internal static ConfigEntry<float> SteelChop;
        internal static ConfigEntry<int> SteelChopTier;
        internal static ConfigEntry<float> FlametalChop;
        internal static ConfigEntry<float> ThunderbloodChop;
        internal static ConfigEntry<int> ThunderbloodChopTier;
        internal static ConfigEntry<bool> DaishoOn;
        internal static ConfigEntry<float> CrescentKatanaShare;
        internal static ConfigEntry<float> CrescentWakizashiShare;
        internal static ConfigEntry<float> ParryWaveShare;
        internal static ConfigEntry<float> RanbuResistMax;
        internal static ConfigEntry<float> RanbuStaggerShare;
        internal static ConfigEntry<float> WakizashiParryShare;
        internal static ConfigEntry<bool> ChopBaseProtection;
        internal static ConfigEntry<float> RanbuTempo;
        internal static ConfigEntry<float> RanbuSeconds;
        internal static ConfigEntry<int> FlametalChopTier;
        internal static ConfigEntry<float> BlockBonusMax;
        internal static ConfigEntry<float> ReflectMultiplier;
        internal static ConfigEntry<float> CounterDelay;
        internal static ConfigEntry<bool> CounterInPvP;
        /// <summary>
        /// Tells the Flametal Katana from the others by its name token, which every instance of the
        /// item carries. It therefore works for any ItemData, not just the prefab's. A null item,
        /// or one without shared data, counts as not flametal.
        /// </summary>
        internal static bool IsFlametal(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_name == "$item_iaidokatana_flametal";
        }
        internal static ConfigEntry<int> ParryWindowMs;
        internal static ConfigEntry<int> ParryNormalMs;
        internal static ConfigEntry<bool> ParryPrecise;
        internal static ConfigEntry<float> ParryPreciseBonus;
        internal static ConfigEntry<bool> ParryNoStagger;
        internal static ConfigEntry<bool> SwingTimeWarp;
        internal static ConfigEntry<float> WindupShare;
        internal static ConfigEntry<float> WindupSpeed;
        internal static ConfigEntry<float> HeavySpeed;
        internal static ConfigEntry<float> NormalStrikeBoost;
        internal static ConfigEntry<float> HeavyStrikeBoost;
        internal static ConfigEntry<float> HeavyDuration;
        internal static ConfigEntry<float> HeavyDamageMultiplier;
        internal static ConfigEntry<float> HeavyStamina;
        internal static ConfigEntry<float> SwingStamina;
        internal static ConfigEntry<float> FlametalSwingStamina;
        internal static ConfigEntry<float> FlametalHeavyStamina;
        internal static ConfigEntry<float> ThunderbloodSwingStamina;
        internal static ConfigEntry<float> ThunderbloodHeavyStamina;
        internal static ConfigEntry<float> NormalRange;
        internal static ConfigEntry<float> NormalAngle;
        internal static ConfigEntry<float> NormalRayWidth;
        internal static ConfigEntry<float> HeavyRange;
        internal static ConfigEntry<float> HeavyAngle;
        internal static ConfigEntry<float> HeavyRayWidth;
        internal static ConfigEntry<bool> DumpAnimationClips;
        internal static ConfigEntry<string> HeavyAnimationFrom;
        internal static ConfigEntry<bool> UpperBodySwings;
        internal static ConfigEntry<bool> CustomAnimations;
        internal static ConfigEntry<float> FullBodyStrikeBoost;
        internal static ConfigEntry<float> SlashSoundVolume;
        internal static ConfigEntry<bool> SlashMarkOn;
        internal static ConfigEntry<float> SlashShake;
        internal static ConfigEntry<bool> OneHandedMoves;
        // Attack animation of the upper body swings.
        internal const string UpperSwing = "shovel";
        internal static ConfigEntry<string> HeavyAnimationSlot;
        internal static ConfigEntry<bool> CounterAnimation;
        internal static ConfigEntry<float> CounterAnimationSpeed;
        internal static ConfigEntry<bool> LogCounters;
        internal static ConfigEntry<bool> RecordPoses;
        internal static ConfigEntry<bool> ImpactEnabled;
        internal static ConfigEntry<float> ImpactFlashSeconds;
        internal static ConfigEntry<float> ImpactContrast;
        internal static ConfigEntry<float> ImpactShake;
        internal static ConfigEntry<string> ImpactSound;
        internal static ConfigEntry<float> ImpactVolume;
        internal static ConfigEntry<float> ImpactWhite;
        internal static ConfigEntry<bool> ImpactInk;
        internal static ConfigEntry<float> ImpactInkSeconds;
        internal static ConfigEntry<bool> ImpactInkInvert;
        internal static ConfigEntry<bool> ImpactInkCut;
        internal static ConfigEntry<float> ImpactFreeze;
        internal static ConfigEntry<string> ImpactCrash;
        internal static ConfigEntry<float> ImpactCrashPitch;
        internal static ConfigEntry<float> ImpactCrashSeconds;
        internal static ConfigEntry<float> ImpactCrashVolume;
        internal static ConfigEntry<string> ImpactExtraSounds;
        internal static ConfigEntry<float> ParryClankVolume;
        internal static ConfigEntry<bool> OwnParrySoundsOn;
        internal static ConfigEntry<float> OwnParrySoundVolume;
        internal static ConfigEntry<float> ParrySoundVolume;
        internal static ConfigEntry<bool> ThunderOn;
        internal static ConfigEntry<float> ThunderDamage;
        internal static ConfigEntry<float> ThunderPrep;
        internal static ConfigEntry<float> ThunderDistance;
        internal static ConfigEntry<float> ThunderWidth;
        internal static ConfigEntry<float> ThunderStamina;
        internal static ConfigEntry<bool> ThunderTrailOn;
        internal static ConfigEntry<string> ImpactClick;
        internal static ConfigEntry<float> ImpactClickPitch;
        internal static ConfigEntry<float> ImpactClickVolume;
        internal static ConfigEntry<bool> KatanaModelOn;
        internal static ConfigEntry<bool> ScabbardOn;
        internal static ConfigEntry<bool> HolsterOn;
        internal static ConfigEntry<bool> SlashTrailOn;
        internal static ConfigEntry<bool> GlintOn;
        internal static ConfigEntry<bool> SparksOn;
        internal static ConfigEntry<bool> StanceEnabled;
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
        internal static ConfigEntry<float> StanceTorsoHold;
        internal static ConfigEntry<float> StanceShoulderHold;
        internal static ConfigEntry<bool> StanceSlash;
        internal static ConfigEntry<bool> StanceReady;
        internal static ConfigEntry<bool> StanceReadyRunning;
        internal static ConfigEntry<float> StanceSheathe;
        internal static ConfigEntry<float> StanceZanshin;
        internal static ConfigEntry<float> StanceNoto;
        /// <summary>
        /// Set first thing in Awake: the running plugin object, for code that needs an instance
        /// rather than the static members.
        /// </summary>
        internal static Plugin Instance;

        // Settings kept in their own file, which is not saved each time a value is set.
        private static ConfigFile _fixed;
        // The version in the config file before this start's own save, if there was one.
        private static Version _configFrom;
        // The heavy cut of the katana's own animations.
        private const float OwnHeavyRayWidth = 0.45f;
        /// <summary>
        /// Used by ApplyAttackSettings only while Moves.FullBody is on. Then they replace
        /// HeavyAngle, HeavyRayWidth and Krom's creature ray extra for the heavy cut, so those
        /// settings no longer shape it.
        /// </summary>
        private const float OwnHeavyAngle = 120f;
        private const float OwnHeavyCreatureExtra = 0.15f;

        /// <summary>
        /// Shared data of every katana that AddKatana created, in the order added. Shared data is
        /// common to all instances of an item, so writing it in ApplyAttackSettings changes every
        /// katana in the world at once. The two sets below pick out which stamina settings apply to
        /// each katana.
        /// </summary>
        private static readonly List<ItemDrop.ItemData.SharedData> KatanaShared = new List<ItemDrop.ItemData.SharedData>();
        private static readonly HashSet<ItemDrop.ItemData.SharedData> FlametalShared = new HashSet<ItemDrop.ItemData.SharedData>();
        private static readonly HashSet<ItemDrop.ItemData.SharedData> ThunderbloodShared = new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Multiplied into the base weapon's material colors by Tint when the katana model is off
        /// or cannot be applied. There is one tint per katana.
        /// </summary>
        private static readonly Color SteelTint = new Color(0.62f, 0.64f, 0.72f);
        private static readonly Color FlametalTint = new Color(0.7f, 0.78f, 1.0f);
        private static readonly Color ThunderbloodTint = new Color(1.0f, 0.62f, 0.60f);
        /// <summary>
        /// Snapshot of each katana's animation fields, taken once in AddKatana before
        /// ApplyMoveSettings first changes them. ApplyMoveSettings always starts from this
        /// snapshot, so turning an option back off returns the base moves instead of stacking on
        /// the last change.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, BaseMoveset> BaseMoves = new Dictionary<ItemDrop.ItemData.SharedData, BaseMoveset>();
        // The base weapon's original hit settings of each attack, put back when the katana's own cuts are off.
        private static readonly Dictionary<Attack, (bool hitThroughWalls, float heightChar1, float heightChar2, float rayWidthCharExtra, Attack.AttackType attackType)> KromHit = new Dictionary<Attack, (bool, float, float, float, Attack.AttackType)>();
        /// <summary>
        /// Holds the fields ApplyMoveSettings overwrites on a katana: the animation state, plus
        /// each attack's animation name, chain levels and random animations.
        /// </summary>
        private struct BaseMoveset
        {
            internal ItemDrop.ItemData.AnimationState State;
            internal string Attack;
            internal string Heavy;
            internal int AttackChain;
            internal int AttackRandom;
            internal int HeavyChain;
            internal int HeavyRandom;
        }
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Jotunn syncs admin-only entries from the server and lets only admins change them.
            // Entries bound without these attributes stay each player's own: PreciseMode, the
            // swing timing, and the Impact, Visual and Stance look settings.
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // Read what is in the file before this start's own save writes its version over it.
            _configFrom = ConfigVersion(Config.ConfigFilePath);
            // A null version means there was no main config file yet, so no Renew moves anything
            // on this start.
            Logger.LogInfo("config file last written by " + (_configFrom == null ? "no version (new file)" : "version " + _configFrom));
            // The second file is opened without saving at start, and with save-on-set off nothing
            // here ever writes it. Its entries take their values from the file when one exists and
            // keep their defaults otherwise. They are not in the main file, so DropOldSettings
            // never touches them.
            _fixed = new ConfigFile(Path.Combine(Paths.ConfigPath, ModGuid + ".fixed"), false) { SaveOnConfigSet = false };
            CounterEnabled = Config.Bind("Counter", "Enabled", true, new ConfigDescription("A perfect parry with a katana strikes the attacker back on its own.", null, admin));
            // AcceptableValueRange makes BepInEx clamp a value outside it. A file holding 20 here
            // reads back as 10.
            CounterMultiplier = Config.Bind("Counter", "DamageMultiplier", 3.0f, new ConfigDescription("Counter damage on the parried attacker as a multiple of the katana's damage, before Block skill. 2.5 hits like a Black Metal sword.", new AcceptableValueRange<float>(0.5f, 10f), admin));
            // A main file last saved by 0.2.0 that still holds 2.5 moves to the new default 3.0. A
            // file from 0.2.1 or later, or one holding any other value, keeps its value. Each
            // Renew must follow its entry's Bind, since it reads the value loaded from the file.
            Renew(CounterMultiplier, 2.5f, "0.2.1");
            CounterArea = Config.Bind("Counter", "AreaHit", true, new ConfigDescription("The counter also cuts every other enemy within a wide swing toward the parried attacker (Counter.AreaRange and AreaAngle), each in full. Melee parries only.", null, admin));
            CounterAreaMultiplier = Config.Bind("Counter", "AreaDamageMultiplier", 2.0f, new ConfigDescription("Damage of that cut on the other enemies, as a multiple of the katana's damage (1 is a normal swing's hit). Each enemy takes it at most once, also when several are parried at the same moment.", new AcceptableValueRange<float>(0f, 10f), admin));
            // A file older than 0.2.1 that still holds 1 moves to the default 2.
            Renew(CounterAreaMultiplier, 1f, "0.2.1");
            CounterAreaAngle = Config.Bind("Counter", "AreaAngle", 170f, new ConfigDescription("Width of the counter's cut around the player, in degrees, centered on the parried attacker (170 reaches 85 degrees to each side).", new AcceptableValueRange<float>(30f, 360f), admin));
            CounterAreaRange = Config.Bind("Counter", "AreaRange", 4.0f, new ConfigDescription("How far the counter's cut reaches from the player, meters (up and down it reaches 3 m). Trees, logs and stumps in it are chopped too.", new AcceptableValueRange<float>(1f, 8f), admin));
            ChopOn = Config.Bind("Chop", "Enabled", true, new ConfigDescription("The counter's cut and the Thunderclap's dash also chop trees, logs and stumps in their reach, like an axe.", null, admin));
            // The chop strengths and tiers are in the second file, so they are not in the main
            // config and keep these defaults unless that file sets them.
            SteelChop = _fixed.Bind("Chop", "SteelChop", 50f, new ConfigDescription("Chop damage of the Steel Katana's counter cut (the Crystal Battleaxe has 50).", new AcceptableValueRange<float>(0f, 200f), admin));
            SteelChopTier = _fixed.Bind("Chop", "SteelToolTier", 3, new ConfigDescription("Tool tier of that chop: trees that need a higher tier take nothing (the Crystal Battleaxe has 3).", new AcceptableValueRange<int>(0, 10), admin));
            FlametalChop = _fixed.Bind("Chop", "FlametalChop", 60f, new ConfigDescription("Chop damage of the Flametal Katana's counter cut and Thunderclap dash (the Black Metal Axe has 60).", new AcceptableValueRange<float>(0f, 200f), admin));
            FlametalChopTier = _fixed.Bind("Chop", "FlametalToolTier", 4, new ConfigDescription("Tool tier of that chop (the Black Metal Axe has 4).", new AcceptableValueRange<int>(0, 10), admin));
            ThunderbloodChop = _fixed.Bind("Chop", "ThunderbloodChop", 90f, new ConfigDescription("Chop damage of the Thunderblood Katana's counter cut (the Nord Axe has 90).", new AcceptableValueRange<float>(0f, 200f), admin));
            ThunderbloodChopTier = _fixed.Bind("Chop", "ThunderbloodToolTier", 6, new ConfigDescription("Tool tier of that chop (the Nord Axe has 6).", new AcceptableValueRange<int>(0, 10), admin));
            DaishoOn = _fixed.Bind("Daisho", "Enabled", true, new ConfigDescription("The Thunderblood Katana is worn with a wakizashi: its parry cuts with both blades and its heavy attack is the Ranbu. Off: it parries and attacks like the other katanas.", null, admin));
            CrescentKatanaShare = _fixed.Bind("Daisho", "RanbuKatanaShare", 0.6f, new ConfigDescription("What each flying crescent of the Ranbu's katana cuts does to a creature it passes, as a share of the katana's hit (once per cut).", new AcceptableValueRange<float>(0f, 3f), admin));
            CrescentWakizashiShare = _fixed.Bind("Daisho", "RanbuWakizashiShare", 0.25f, new ConfigDescription("The same for the wakizashi's cuts (half frost, which slows).", new AcceptableValueRange<float>(0f, 3f), admin));
            RanbuResistMax = _fixed.Bind("Daisho", "RanbuResistMax", 0.8f, new ConfigDescription("Less damage taken during the Ranbu, rising from none at its start to this share at its end. Gone the moment it ends or is broken off.", new AcceptableValueRange<float>(0f, 1f), admin));
            RanbuStaggerShare = _fixed.Bind("Daisho", "RanbuStaggerShare", 0f, new ConfigDescription("Share of the stagger a hit adds while the Ranbu plays. 0: it cannot be staggered out of.", new AcceptableValueRange<float>(0f, 1f), admin));
            ParryWaveShare = _fixed.Bind("Daisho", "ParryWaveShare", 0.5f, new ConfigDescription("The daisho parry's two cuts send flying waves like the Ranbu's. What each does to a creature it passes, as a share of a Ranbu wave of the same blade.", new AcceptableValueRange<float>(0f, 3f), admin));
            WakizashiParryShare = _fixed.Bind("Daisho", "WakizashiParryShare", 0.5f, new ConfigDescription("What the wakizashi's hit of the daisho parry does, as a share of the katana's counter.", new AcceptableValueRange<float>(0f, 3f), admin));
            ChopBaseProtection = _fixed.Bind("Chop", "BaseProtection", true, new ConfigDescription("The Ranbu's waves chop nothing that stands inside a workbench's build range. Only the chop: creatures and dummies take a wave's damage there as everywhere.", null, admin));
            RanbuTempo = _fixed.Bind("Daisho", "RanbuTempo", 0.45f, new ConfigDescription("How fast the Ranbu's first cut plays, as a share of the move's even speed. The cuts build up slowly and the last ones are the fastest (1 = even speed).", new AcceptableValueRange<float>(0.3f, 1f), admin));
            RanbuSeconds = _fixed.Bind("Daisho", "RanbuSeconds", 5f, new ConfigDescription("How long the whole Ranbu takes. The cuts are stretched, the draw before them and the end after them keep their speed.", new AcceptableValueRange<float>(2.7f, 8f), admin));
            BlockBonusMax = Config.Bind("Counter", "BlockSkillBonus", 1.5f, new ConfigDescription("Extra counter damage from Block skill: 1x at skill 0, rising to this at skill 100.", new AcceptableValueRange<float>(1f, 3f), admin));
            ReflectMultiplier = Config.Bind("Counter", "ReflectMultiplier", 0.5f, new ConfigDescription("Share of the counter that a parried arrow, spear or spell sends to the shooter.", new AcceptableValueRange<float>(0f, 1f), admin));
            CounterDelay = _fixed.Bind("Counter", "Delay", 0.1f, new ConfigDescription("Seconds between the parry and the counter hit. The game only doubles damage on a staggered target once its stagger has started, so keep it at 0.1 or more.", new AcceptableValueRange<float>(0f, 0.5f), admin));
            CounterInPvP = Config.Bind("Counter", "PvP", false, new ConfigDescription("Counters also hit other players.", null, admin));
            ParryPrecise = Config.Bind("Parry", "PreciseMode", false, "Off: katanas parry with the normal window (NormalWindowMs). On: a tighter window (WindowMs), and every counter hits harder (PreciseCounterMultiplier). Your own choice, also in multiplayer.");
            ParryNormalMs = Config.Bind("Parry", "NormalWindowMs", 200, new ConfigDescription("Parry window of katanas in milliseconds, out of precise mode. Every other weapon keeps the game's 250.", new AcceptableValueRange<int>(50, 250), admin));
            ParryWindowMs = Config.Bind("Parry", "WindowMs", 150, new ConfigDescription("Parry window of katanas in precise mode, in milliseconds.", new AcceptableValueRange<int>(50, 250), admin));
            ParryPreciseBonus = Config.Bind("Parry", "PreciseCounterMultiplier", 1.15f, new ConfigDescription("Counters and reflected hits in precise mode are this much stronger. Swings, the heavy attack and the thunderclap do not change.", new AcceptableValueRange<float>(1f, 2f), admin));
            ParryNoStagger = Config.Bind("Parry", "NoStagger", true, new ConfigDescription("A katana parry never staggers you. The parried hit adds nothing to your stagger bar, and the bar empties. Running out of stamina still breaks the parry. Turned off, the game's stagger applies as before.", null, admin));
            SwingTimeWarp = _fixed.Bind("Swing", "TimeWarp", true, "Times katana swings so their hit lands when the greatsword's did. With Swing.UpperBody an even pace up to the hit, without it a slow windup and a fast strike. Only changes how your own swings look.");
            WindupShare = _fixed.Bind("Swing", "WindupShare", 0.5f, new ConfigDescription("Only with Swing.UpperBody off. Share of the animation before the hit that plays as the slow windup. Must stay below WindupSpeed.", new AcceptableValueRange<float>(0.1f, 0.9f)));
            WindupSpeed = _fixed.Bind("Swing", "WindupSpeed", 0.6f, new ConfigDescription("Only with Swing.UpperBody off. Animation speed during the windup. The strike speeds up to make up the time (3x with the defaults).", new AcceptableValueRange<float>(0.3f, 1f)));
            NormalStrikeBoost = _fixed.Bind("Swing", "NormalStrikeBoost", 1.875f, new ConfigDescription("Only with Swing.UpperBody off. Makes the strike of normal swings this much faster. The windup slows down so the hit lands at the same moment as vanilla.", new AcceptableValueRange<float>(1f, 3f)));
            HeavyStrikeBoost = _fixed.Bind("Swing", "HeavyStrikeBoost", 1.3f, new ConfigDescription("Only for a borrowed heavy motion (HeavyAnimationFrom other than UpperBody). Makes the slash of the heavy attack this much faster. Its raise slows down so the hit lands at the same moment.", new AcceptableValueRange<float>(1f, 3f)));
            HeavyDuration = _fixed.Bind("Swing", "HeavyDuration", 2f, new ConfigDescription("Total length of the heavy attack in seconds, recovery included. Only the raise changes to fit, the slash keeps its speed. 0 turns this off.", new AcceptableValueRange<float>(0f, 4f)));
            HeavyDamageMultiplier = Config.Bind("Counter", "HeavyDamageMultiplier", 6.0f, new ConfigDescription("Damage of the heavy attack as a multiple of the katana's damage (Krom's thrust is 3).", new AcceptableValueRange<float>(1f, 10f), admin));
            // A changed value goes straight into every katana's shared attack data through
            // ApplyAttackSettings. Before AddKatana runs, KatanaShared is empty, so a change fired
            // during startup does nothing. The value is then picked up when the katanas are made.
            HeavyDamageMultiplier.SettingChanged += (s, e) => ApplyAttackSettings();
            HeavyStamina = Config.Bind("Counter", "HeavyStamina", 40.0f, new ConfigDescription("Stamina cost of the Steel Katana's heavy attack (Krom's thrust is 40), so it cannot be spammed.", new AcceptableValueRange<float>(0f, 100f), admin));
            HeavyStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            // Renew sets Value, which fires the handler bound just above. That does nothing yet,
            // since no katana exists. For files older than 0.2.2, this moves 50 to 40.
            Renew(HeavyStamina, 50f, "0.2.2");
            SwingStamina = Config.Bind("Counter", "SwingStamina", 16.0f, new ConfigDescription("Stamina cost of the Steel Katana's normal swings (Krom's are 20).", new AcceptableValueRange<float>(0f, 100f), admin));
            SwingStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            FlametalSwingStamina = Config.Bind("Counter", "FlametalSwingStamina", 20.0f, new ConfigDescription("Stamina cost of the Flametal Katana's normal swings (SwingStamina is the Steel Katana's).", new AcceptableValueRange<float>(0f, 100f), admin));
            FlametalSwingStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            // For files older than 0.2.2, the Flametal swing cost still at 24 moves to 20.
            Renew(FlametalSwingStamina, 24f, "0.2.2");
            FlametalHeavyStamina = Config.Bind("Counter", "FlametalHeavyStamina", 60.0f, new ConfigDescription("Stamina cost of the Flametal Katana's heavy attack (HeavyStamina is the Steel Katana's).", new AcceptableValueRange<float>(0f, 100f), admin));
            FlametalHeavyStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            // The Thunderblood costs come from the second file. ApplyAttackSettings applies them
            // only to katanas in ThunderbloodShared, while the Steel and Flametal katanas use the
            // main-file values.
            ThunderbloodSwingStamina = _fixed.Bind("Counter", "ThunderbloodSwingStamina", 26.0f, new ConfigDescription("Stamina cost of the Thunderblood Katana's normal swings.", new AcceptableValueRange<float>(0f, 100f), admin));
            ThunderbloodSwingStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            ThunderbloodHeavyStamina = _fixed.Bind("Counter", "ThunderbloodHeavyStamina", 100.0f, new ConfigDescription("Stamina cost of the Thunderblood Katana's heavy attack, the Ranbu.", new AcceptableValueRange<float>(0f, 200f), admin));
            ThunderbloodHeavyStamina.SettingChanged += (s, e) => ApplyAttackSettings();
            UpperBodySwings = _fixed.Bind("Swing", "UpperBody", false, new ConfigDescription("Experimental, work in progress. Katana swings play on the game's upper body animation layer, so the legs keep walking during a swing, and the katana's own cuts show over it. Off: the greatsword swings. Set by the server in multiplayer.", null, admin));
            // CustomAnimations is the only move switch in the main file; the others are in the
            // second file.
            CustomAnimations = Config.Bind("Swing", "CustomAnimations", true, new ConfigDescription("The katana's own full-body animations for the three cuts and the heavy attack. Off: the older animations borrowed from Krom (the swings) and Stagbreaker (the heavy). Set by the server in multiplayer.", null, admin));
            FullBodyStrikeBoost = _fixed.Bind("Swing", "FullBodyStrikeBoost", 1f, new ConfigDescription("Only for the katana's own animations (Swing.CustomAnimations). Like NormalStrikeBoost: 1 strikes in about 80 ms after a slow windup, higher strikes faster.", new AcceptableValueRange<float>(1f, 3f)));
            // These settings change which animations the katanas use and whether the full-body cut
            // shape applies. So they rerun ApplyMoveSettings, which ends by rerunning
            // ApplyAttackSettings to switch the heavy hit shape.
            CustomAnimations.SettingChanged += (s, e) => ApplyMoveSettings();
            OneHandedMoves = _fixed.Bind("Swing", "OneHandedMoves", false, new ConfigDescription("Experimental, work in progress. The katana uses the one-handed sword's idle, walk, run and block animations (it stays a two-handed weapon). Set by the server in multiplayer.", null, admin));
            HeavyAnimationFrom = _fixed.Bind("Swing", "HeavyAnimationFrom", "SledgeStagbreaker", new ConfigDescription("Weapon whose heavy motion the heavy attack borrows, by prefab name (for example SledgeStagbreaker, SledgeIron), with its own legs. The hit stays the katana's own slash. UpperBody (experimental, with Swing.UpperBody on): the katana's own overhead cut. Set by the server in multiplayer.", null, admin));
            // A value outside the list is replaced with the list's first value by BepInEx.
            // BorrowHeavyAnimation takes the primary attack for any value but Secondary. It also
            // takes the primary when the chosen weapon has no secondary animation.
            HeavyAnimationSlot = _fixed.Bind("Swing", "HeavyAnimationSlot", "Secondary", new ConfigDescription("Only for a borrowed heavy motion. Which of that weapon's attacks to borrow. On the two-handed hammers the secondary is the overhead ground slam. Set by the server in multiplayer.", new AcceptableValueList<string>("Secondary", "Primary"), admin));
            UpperBodySwings.SettingChanged += (s, e) => ApplyMoveSettings();
            OneHandedMoves.SettingChanged += (s, e) => ApplyMoveSettings();
            HeavyAnimationFrom.SettingChanged += (s, e) => ApplyMoveSettings();
            HeavyAnimationSlot.SettingChanged += (s, e) => ApplyMoveSettings();
            HeavySpeed = _fixed.Bind("Swing", "HeavySpeed", 1.7f, new ConfigDescription("Only for a borrowed heavy motion. Speeds up the heavy (secondary) attack up to its hit. The recovery after the hit plays at normal speed.", new AcceptableValueRange<float>(1f, 3f)));
            CounterAnimation = _fixed.Bind("Swing", "CounterAnimation", true, "Play a fast swing on a parry, and land the counter on its hit moment. A placeholder until the iai animation exists.");
            CounterAnimationSpeed = _fixed.Bind("Swing", "CounterAnimationSpeed", 5.5f, new ConfigDescription("Speed of that counter swing.", new AcceptableValueRange<float>(1f, 8f)));
            NormalRange = _fixed.Bind("Hitbox", "NormalRange", 3.0f, new ConfigDescription("Reach of normal swings in meters (Krom 2.6).", new AcceptableValueRange<float>(1.5f, 6f), admin));
            NormalAngle = _fixed.Bind("Hitbox", "NormalAngle", 110f, new ConfigDescription("Width of normal swings in degrees (Krom 90).", new AcceptableValueRange<float>(10f, 180f), admin));
            NormalRayWidth = _fixed.Bind("Hitbox", "NormalRayWidth", 0.7f, new ConfigDescription("Thickness of normal swings in meters (Krom 0.5).", new AcceptableValueRange<float>(0.1f, 2f), admin));
            HeavyRange = _fixed.Bind("Hitbox", "HeavyRange", 4.0f, new ConfigDescription("Reach of the heavy attack in meters (Krom's thrust 3).", new AcceptableValueRange<float>(1.5f, 8f), admin));
            HeavyAngle = _fixed.Bind("Hitbox", "HeavyAngle", 45f, new ConfigDescription("Width of the heavy attack in degrees with the older borrowed animations (Krom's thrust 30). The katana's own heavy (Swing.CustomAnimations) cuts from high to low, a bit wider than the torso. Its chop takes this width.", new AcceptableValueRange<float>(5f, 180f), admin));
            HeavyRayWidth = _fixed.Bind("Hitbox", "HeavyRayWidth", 0.9f, new ConfigDescription("Thickness of the heavy attack in meters with the older borrowed animations (Krom's thrust 0.5). The katana's own heavy (Swing.CustomAnimations) is torso wide.", new AcceptableValueRange<float>(0.1f, 2f), admin));
            // All six hitbox sizes feed ApplyAttackSettings, which copies them into the shared
            // attack data. With the full-body moves, the heavy attack's angle and ray width use
            // the fixed own-cut constants instead. HeavyAngle and HeavyRayWidth then have no
            // effect there.
            foreach (ConfigEntry<float> setting in new[] { NormalRange, NormalAngle, NormalRayWidth, HeavyRange, HeavyAngle, HeavyRayWidth })
            {
                setting.SettingChanged += (s, e) => ApplyAttackSettings();
            }
            ImpactEnabled = Config.Bind("Impact", "Enabled", true, "Impact frame when a counter lands: a short black and white flash, a camera jolt and a sharp sound. Only on your own screen.");
            ImpactFlashSeconds = _fixed.Bind("Impact", "FlashSeconds", 0.07f, new ConfigDescription("How long the screen stays black and white and white-flashed, in real seconds (0.07 is about 4 frames at 60 fps). 0 turns the flash off.", new AcceptableValueRange<float>(0f, 0.3f)));
            ImpactContrast = _fixed.Bind("Impact", "FlashContrast", 1.5f, new ConfigDescription("Contrast during the flash, as a multiple of the game's own.", new AcceptableValueRange<float>(1.0f, 1.65f)));
            ImpactWhite = _fixed.Bind("Impact", "WhiteFlash", 0.45f, new ConfigDescription("Strength of a white flash over the whole screen, held for FlashSeconds and then faded out. With the ink frame it comes right after it. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
            ImpactInk = Config.Bind("Impact", "InkFrame", true, "Ink frame: the moment of the cut freezes as a stark black and white picture, like an anime impact frame. Only on your own screen.");
            ImpactInkSeconds = _fixed.Bind("Impact", "InkSeconds", 0.075f, new ConfigDescription("How long the ink frame stays, in real seconds.", new AcceptableValueRange<float>(0f, 0.5f)));
            ImpactInkInvert = _fixed.Bind("Impact", "InkInvert", false, "Swap black and white in the ink frame (bright things turn black).");
            ImpactInkCut = _fixed.Bind("Impact", "InkCut", true, "Draw the cut as a sharp streak through the enemy in the ink frame.");
            ImpactFreeze = _fixed.Bind("Impact", "FreezeSeconds", 0.15f, new ConfigDescription("How long both fighters freeze when a counter lands, the game's own hit stop (a normal hit is much shorter).", new AcceptableValueRange<float>(0f, 0.4f)));
            ImpactShake = Config.Bind("Impact", "Shake", 1.7f, new ConfigDescription("Strength of the camera jolt, on the game's own scale (a normal hit is 1.2, taking damage 1.6). Follows the game's camera shake setting. 0 turns it off.", new AcceptableValueRange<float>(0f, 3f)));
            ImpactSound = _fixed.Bind("Impact", "Sound", "sfx_metal_blocked_overlay", "Game sound played when a counter lands, only for you. Empty turns it off. Other sharp ones: sfx_sword_hit, sfx_metal_blocked, sfx_HiveQueen_slash.");
            ImpactVolume = _fixed.Bind("Impact", "SoundVolume", 0.42f, new ConfigDescription("Volume of that sound, before the game's sound effect volume.", new AcceptableValueRange<float>(0f, 1f)));
            ImpactCrash = _fixed.Bind("Impact", "CrashSound", "", "Second sound under the first: a crash played slower and deeper (for example sfx_metalbars_break, the game's metal bars breaking). Empty turns it off.");
            ImpactCrashPitch = _fixed.Bind("Impact", "CrashPitch", 0.65f, new ConfigDescription("Speed of the crash: below 1 is slower and deeper.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            ImpactCrashSeconds = _fixed.Bind("Impact", "CrashSeconds", 0.85f, new ConfigDescription("The crash stops after this many seconds, fading out over the end, so it stays a hit. 0 plays it whole (over 3 s when slowed).", new AcceptableValueRange<float>(0f, 4f)));
            ImpactCrashVolume = _fixed.Bind("Impact", "CrashVolume", 1.3f, new ConfigDescription("Volume of the crash, before the game's sound effect volume. Above 1 it is played more than once at the same moment to get louder.", new AcceptableValueRange<float>(0f, 2f)));
            ImpactExtraSounds = _fixed.Bind("Impact", "ExtraSounds", "sfx_sword_hit:0.975-1.235:1:0:0, sfx_pickaxe_hit_vibration_only:1.3:0.14:0:0, sfx_metalbars_break:0.65-0.78:0.796:2.2:0.3, sfx_metalbars_break:0.715-0.845:0.802:2.2:0.3 | sfx_sword_hit:1.024-1.297:1:0:0, sfx_pickaxe_hit_vibration_only:1.404:0.145:0:0, sfx_metalbars_break:0.702-0.842:0.802:2.2:0.3, sfx_metalbars_break:0.772-0.913:0.808:2.2:0.3 | sfx_sword_hit:0.926-1.173:1:0:0, sfx_pickaxe_hit_vibration_only:1.196:0.134:0:0, sfx_metalbars_break:0.598-0.718:0.867:2.2:0.3, sfx_metalbars_break:0.658-0.777:0.876:2.2:0.3 | sfx_sword_hit:0.975-1.235:1:0:0, sfx_pickaxe_hit_vibration_only:1.3:0.14:0:0, sfx_metalbars_break:0.575-0.69:0.787:2.2:0.3, sfx_build_hammer_metal:0.575-0.69:0.581:2.2:0, fx_turret_newtarget:0.575-0.632:1.245:2.2:0 | sfx_sword_hit:1.024-1.297:1:0:0, sfx_pickaxe_hit_vibration_only:1.404:0.145:0:0, sfx_metalbars_break:0.621-0.745:0.794:2.2:0.3, sfx_build_hammer_metal:0.621-0.745:0.597:2.2:0, fx_turret_newtarget:0.621-0.683:1.132:2.2:0 | sfx_sword_hit:0.926-1.173:1:0:0, sfx_pickaxe_hit_vibration_only:1.196:0.134:0:0, sfx_metalbars_break:0.529-0.635:0.849:2.2:0.3, sfx_build_hammer_metal:0.529-0.635:0.456:2.2:0, fx_turret_newtarget:0.529-0.581:1.569:2.2:0", "More game sounds played when a counter lands, only for you, as Name:pitch:volume:seconds separated by commas. Pitch 0 keeps the sound's own pitch, a range like 2.8-3 picks one each time, seconds 0 plays it whole. Empty turns them off.");
            OwnParrySoundsOn = Config.Bind("Impact", "OwnParrySounds", true, "Play your own sounds when a counter lands: .wav files (16 bit) in BepInEx/config/Iaido_Katana/ParrySounds, one picked at random each time. With no files there, the mod's own parry sound plays. Only for you.");
            OwnParrySoundVolume = Config.Bind("Impact", "OwnParrySoundVolume", 1f, new ConfigDescription("Volume of your own parry sounds, before the game's sound effect volume.", new AcceptableValueRange<float>(0f, 1f)));
            ParrySoundVolume = Config.Bind("Impact", "ParrySoundVolume", 1f, new ConfigDescription("Volume of the mod's own parry sound when a counter lands (and of the thunderclap's first hit), before the game's sound effect volume. 0 turns it off. Your own parry sounds have OwnParrySoundVolume.", new AcceptableValueRange<float>(0f, 2f)));
            ParryClankVolume = _fixed.Bind("Impact", "ParryClankVolume", 0.42f, new ConfigDescription("Volume of a katana's block clank when it parries, against the game's own (1). Yours, for every katana parry you hear.", new AcceptableValueRange<float>(0f, 1f)));
            // The clank volume is applied again through ParryClank on every change, so a new
            // volume takes effect without a restart.
            ParryClankVolume.SettingChanged += (s, e) => ParryClank.ApplyVolume();
            // Read once in AddKatana when the items are made. Nothing here applies it again later.
            KatanaModelOn = _fixed.Bind("Visual", "KatanaModel", true, "Show the katana model. Off shows the old placeholder look (a recolored Krom or Slayer). Needs a restart.");
            ScabbardOn = Config.Bind("Visual", "Scabbard", true, "A scabbard at the left hip while a katana is in the hand. In the stance the blade sits in it, and a parry draws it out. Needs the katana model and the stance.");
            HolsterOn = Config.Bind("Visual", "SheathedWhenPutAway", true, "When you put your weapons away, the katana stays in its scabbard at the left hip instead of going on the back, and the hands are free. Needs the scabbard.");
            SlashTrailOn = Config.Bind("Visual", "SlashTrail", true, "The parry's cut and the thunderclap leave a bright trail, gold for the steel katana, blue lightning for the flametal one.");
            SlashSoundVolume = Config.Bind("Visual", "SlashSoundVolume", 1f, new ConfigDescription("Volume of the katana's own whoosh as each cut's strike begins (Swing.CustomAnimations). 0 turns it off.", new AcceptableValueRange<float>(0f, 3f)));
            SlashMarkOn = Config.Bind("Visual", "SlashMark", true, "When a full-body cut lands, a thin line of light along the cut stays a moment and fades. Only on your own screen.");
            SlashShake = Config.Bind("Visual", "SlashShake", 0.6f, new ConfigDescription("Camera jolt when a full-body cut lands, on your own screen. 0 turns it off.", new AcceptableValueRange<float>(0f, 3f)));
            GlintOn = Config.Bind("Visual", "ParryGlint", true, "A white glint at the scabbard mouth the moment a perfect parry lands, before the cut.");
            AfterimageOn = Config.Bind("Visual", "ParryAfterimage", true, "The parry's cut leaves a wide arc of light around the player for a moment, gold for the steel katana, blue white lightning for the flametal one, as wide and far as the cut reaches (Counter.AreaAngle, AreaRange). Yours, for every player you see.");
            SparksOn = Config.Bind("Visual", "FlametalSparks", true, "Lightning crackles at the flametal katana's scabbard mouth while it is sheathed in the stance.");
            ThunderOn = Config.Bind("Thunderclap", "Enabled", true, new ConfigDescription("The Flametal Katana's heavy attack is the thunderclap: a low crouch with the blade sheathed while it gathers, then a draw and cut while dashing forward through every creature on the way. Off gives it the steel katana's heavy attack.", null, admin));
            ThunderDamage = Config.Bind("Thunderclap", "DamageMultiplier", 10.0f, new ConfigDescription("Damage to each creature on the way, as a multiple of the katana's damage. Each takes it in full, it is not split between them.", new AcceptableValueRange<float>(1f, 20f), admin));
            ThunderPrep = Config.Bind("Thunderclap", "GatherSeconds", 2.25f, new ConfigDescription("How long the crouch gathers before the cut. A stagger or a dodge in that time cancels it, and the stamina is gone.", new AcceptableValueRange<float>(0.5f, 4f), admin));
            ThunderDistance = Config.Bind("Thunderclap", "Distance", 13f, new ConfigDescription("How far the dash goes, meters. It stops short of walls, rocks and buildings.", new AcceptableValueRange<float>(0f, 20f), admin));
            ThunderWidth = Config.Bind("Thunderclap", "Width", 2f, new ConfigDescription("How far to each side of the path a creature can be and still be cut, meters (the blade sweeps from 1.6 m left to 2 m right of the body).", new AcceptableValueRange<float>(0.3f, 3f), admin));
            Renew(ThunderWidth, 1f, "0.3.0");
            ThunderStamina = Config.Bind("Thunderclap", "Stamina", 100.0f, new ConfigDescription("Stamina the thunderclap costs, before gear and the Swords skill lower it like any attack's.", new AcceptableValueRange<float>(0f, 200f), admin));
            ThunderTrailOn = Config.Bind("Thunderclap", "LightningTrail", true, "Eikthyr's lightning from where the dash ends back along its path. Everyone near sees it.");
            ChargeSoundVolume = Config.Bind("Thunderclap", "ChargeSoundVolume", 1f, new ConfigDescription("Volume of the gathering's sound (a rising electric hum, crackles, a charge and a scream, a thunder crack on the cut), before the game's sound effect volume. 0 turns it off. Yours.", new AcceptableValueRange<float>(0f, 2f)));
            // A value not in the list reads back as Path, the list's first value.
            ThunderAfterimage = Config.Bind("Thunderclap", "Afterimage", "Path", new ConfigDescription("What the cut leaves behind when the dash ends: Path, a long streak of blue white light along the whole dash. Arc, an arc of light like the parry's in front of where the dash ended, where the cut also reaches. Both, or Off. Yours, for every player you see.", new AcceptableValueList<string>("Path", "Arc", "Both", "Off")));
            ChargeBallOn = Config.Bind("Thunderclap", "ChargeBall", true, "A ball of lightning grows at the hands while the crouch gathers and bursts on the cut. Yours, for every player you see.");
            ImpactClick = _fixed.Bind("Impact", "ClickSound", "sfx_metal_blocked", "The click when the blade is back in its scabbard after the parry's cut, heard by everyone near. Played high and cut very short. Empty turns it off.");
            ImpactClickPitch = _fixed.Bind("Impact", "ClickPitch", 2.2f, new ConfigDescription("Speed of the click: above 1 is faster and higher.", new AcceptableValueRange<float>(0.5f, 3f)));
            ImpactClickVolume = _fixed.Bind("Impact", "ClickVolume", 0.35f, new ConfigDescription("Volume of the click, before the game's sound effect volume.", new AcceptableValueRange<float>(0f, 1f)));
            // Holds the stance defaults. The grip and angle entries below take their defaults from
            // it, so a change there reaches only players whose second file holds no value.
            var stance = new StanceSettings();
            StanceEnabled = Config.Bind("Stance", "Enabled", true, "Iai stance with a katana: the upper body turns left, the right hand rests on the grip and the left hand holds the scabbard at the left hip. Shown on every player you see.");
            StanceReady = _fixed.Bind("Stance", "ReadyIdle", true, "Rest in the stance whenever a katana is in the hand and you stand or walk (and run, with ReadyWhileRunning), so it sits in its scabbard. Swings, dodges and emotes leave it on their own. Off: only while blocking.");
            StanceReadyRunning = _fixed.Bind("Stance", "ReadyWhileRunning", true, "The ready stance also holds while jogging, sprinting and jumping, so the katana stays sheathed until you swing or parry. Off: only standing and walking.");
            StanceSheathe = _fixed.Bind("Stance", "SheatheSeconds", 0.35f, new ConfigDescription("Seconds to move back into the stance when coming to rest, with a gentle start and end. Blocks use BlendIn instead.", new AcceptableValueRange<float>(0f, 1.5f)));
            StanceZanshin = _fixed.Bind("Stance", "Zanshin", 0.6f, new ConfigDescription("Seconds the blade stays out after a counter, before the flick and the sheathing.", new AcceptableValueRange<float>(0f, 5f)));
            StanceNoto = _fixed.Bind("Stance", "SheathingSeconds", 1.5f, new ConfigDescription("How long the flick and the slow sheathing after fighting take. Put away waits for it.", new AcceptableValueRange<float>(0.5f, 3f)));
            StanceSlash = _fixed.Bind("Stance", "IaiSlash", true, "On a perfect parry the katana is drawn from the stance and cuts across from left to right, and the counter lands as the blade passes. Off plays the old fast swing (Swing.CounterAnimation). Needs Stance.Enabled.");
            StanceBlendIn = _fixed.Bind("Stance", "BlendIn", 0.04f, new ConfigDescription("Seconds to move into the stance when the block starts.", new AcceptableValueRange<float>(0f, 0.5f)));
            StanceBlendOut = _fixed.Bind("Stance", "BlendOut", 0.12f, new ConfigDescription("Seconds to leave it when the block ends, a roll or a swing starts.", new AcceptableValueRange<float>(0f, 0.5f)));
            StanceGripSide = _fixed.Bind("Stance", "GripSide", stance.Grip.x, new ConfigDescription("Where the right hand holds the grip, meters to the right of the body's middle (negative is left).", new AcceptableValueRange<float>(-0.4f, 0.4f)));
            StanceGripHeight = _fixed.Bind("Stance", "GripHeight", stance.Grip.y, new ConfigDescription("Height of that hand, meters above the feet of a standing player (the hips are at 0.91).", new AcceptableValueRange<float>(0.6f, 1.6f)));
            StanceGripForward = _fixed.Bind("Stance", "GripForward", stance.Grip.z, new ConfigDescription("How far in front of the body that hand is, meters.", new AcceptableValueRange<float>(-0.2f, 0.6f)));
            StanceBladeYaw = _fixed.Bind("Stance", "BladeYaw", stance.BladeYaw, new ConfigDescription("Where the blade points, degrees: 180 straight back, more turns it out to the left.", new AcceptableValueRange<float>(90f, 270f)));
            StanceBladePitch = _fixed.Bind("Stance", "BladePitch", stance.BladePitch, new ConfigDescription("How much the blade slopes down, degrees.", new AcceptableValueRange<float>(-30f, 80f)));
            StanceTwist = _fixed.Bind("Stance", "Twist", stance.SpineTwist, new ConfigDescription("Turn of the upper body, degrees (negative is to the left). The head keeps looking ahead.", new AcceptableValueRange<float>(-60f, 30f)));
            StanceLean = _fixed.Bind("Stance", "Lean", stance.SpineLean, new ConfigDescription("Forward lean of the upper body, degrees.", new AcceptableValueRange<float>(-20f, 40f)));
            StanceLeftHand = _fixed.Bind("Stance", "LeftHandOnBlade", stance.LeftAlongBlade, new ConfigDescription("Where the left hand holds the scabbard, meters along it from the right hand (the mouth is at about 0.12).", new AcceptableValueRange<float>(0.08f, 0.5f)));
            StanceSpineHold = _fixed.Bind("Stance", "SpineHold", 1f, new ConfigDescription("How much the stance holds the upper body upright over the game's idle, walk and run, which hunch it forward. 1 holds it fully, so the hands sit exactly where the stance puts them. 0 leaves the game's.", new AcceptableValueRange<float>(0f, 1f)));
            StanceTorsoHold = _fixed.Bind("Stance", "TorsoHold", 1f, new ConfigDescription("How much the stance keeps the chest facing ahead while the game's clips turn the hips: blocking while moving side to side, and the sway of each running stride. The legs keep their steps. 0 leaves the game's.", new AcceptableValueRange<float>(0f, 1f)));
            StanceShoulderHold = _fixed.Bind("Stance", "ShoulderHold", 1f, new ConfigDescription("How much the stance holds the collarbones still over the game's walk and run, which rock the shoulders under the hands on the grip. 0 leaves the game's.", new AcceptableValueRange<float>(0f, 1f)));
            // Settings that no longer exist go out of the config file.
            DropOldSettings(("Swing", "FullBodyCuts"), ("Swing", "ClipTest"));
            DumpAnimationClips = _fixed.Bind("Debug", "DumpAnimationClips", false, "Write the names of all player animation clips and the playing states to the log once, for making replacement animations.");
            LogCounters = Config.Bind("Debug", "LogCounters", false, "Write every counter's damage and the learned swing timings to the log. For tuning.");
            RecordPoses = _fixed.Bind("Debug", "RecordPoses", false, "While a katana is in your hand, write your pose 120 times a second to BepInEx\\IaidoPoses (a new file each time it is taken out). For tuning the animations.");
            // With no names, every entry the main file holds that Awake has not bound by now is
            // dropped, and the file is saved without it. That is why this call comes after the
            // last Config.Bind: an entry still unbound at this point counts as orphaned.
            DropOldSettings();
            // Adds the English names behind the $item_iaidokatana tokens that AddKatana gives the
            // items.
            AddLocalization();
            ClipSwap.Load();
            // The katanas are clones of the game's weapons, so they can only be made once Jotunn
            // reports the vanilla prefabs as loaded. AddItems runs then.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // Applies every Harmony patch class in this assembly, with the plugin's GUID as the
            // Harmony id.
            new Harmony(ModGuid).PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo(ModName + " " + ModVersion + " loaded");
        }
        // A file older than the given version that still holds the old default gets the new default.
        private static void Renew(ConfigEntry<float> entry, float oldDefault, string since)
        {
            // Both conditions must hold: the file predates the release given, and the value is
            // still within 0.0001 of the old default. The tolerance lets a float read back from
            // text still count as equal. A player's own value is never moved. A new file has a
            // null version and is left alone, since it already holds the new defaults.
            if (!ConfigMoves(_configFrom, since) || Mathf.Abs(entry.Value - oldDefault) >= 0.0001f) return;
            // Setting Value fires the entry's SettingChanged handlers, and the main file saves the
            // new value through its save-on-set.
            entry.Value = (float)entry.DefaultValue;
            Log.LogInfo("config: " + entry.Definition + " moved from the old default " + oldDefault + " to " + entry.Value);
        }
        // True when the file is older than the release. A file without a version reads as 0.0 and moves, a new file (null) has nothing to move.
        internal static bool ConfigMoves(Version from, string since)
        {
            // With since "0.2.1", versions 0.2.0 and 0.0 move, while 0.2.1, 0.3.0 and null do not.
            // Version ranks a missing part as lower, so a header reading 0.2 counts as older than
            // 0.2.0.
            return from != null && from < new Version(since);
        }
        // The version BepInEx's own save wrote in the first line of the file. null without a file, 0.0 when the line has none or cannot be read.
        internal static Version ConfigVersion(string path)
        {
            try
            {
                // Only the first line is read. An empty file passes null to ConfigVersionOf, which
                // reads it as 0.0, so an empty file moves like an old one.
                return File.Exists(path) ? ConfigVersionOf(File.ReadLines(path).FirstOrDefault()) : null;
            }
            catch (Exception)
            {
                // An unreadable file, or a version number too large for Version, ends up here as
                // 0.0. Renew then treats the file as older than every release.
                return new Version(0, 0);
            }
        }
        internal static Version ConfigVersionOf(string firstLine)
        {
            // Matches a space, then v and two to four dot-separated numbers at the end of the
            // line, allowing trailing spaces. Example: a first line ending " v0.4.1" gives 0.4.1.
            // A line ending " v1", which has no dot, or with other text after the number gives
            // 0.0.
            Match match = Regex.Match(firstLine ?? "", @" v(\d+(\.\d+){1,3})\s*$");
            return match.Success ? new Version(match.Groups[1].Value) : new Version(0, 0);
        }
        // Removes entries that are no longer bound from the main config file and saves it. With nothing given every orphaned entry goes.
        private void DropOldSettings(params (string section, string key)[] old)
        {
            try
            {
                // OrphanedEntries is not public on ConfigFile, so it is reached by reflection. It
                // maps each entry read from the file that no Bind has claimed to its text from the
                // file. If the property is missing or has another type, the method does nothing.
                Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
                if (orphans == null) return;
                // With names given, only those are tried; with none, every current orphan is. A
                // name that is not an orphan, or that comes twice, fails Remove and is not
                // counted.
                List<ConfigDefinition> remove = old.Length > 0
                    ? old.Select(o => new ConfigDefinition(o.section, o.key)).ToList()
                    : orphans.Keys.ToList();
                int removed = 0;
                foreach (ConfigDefinition key in remove)
                {
                    if (orphans.Remove(key)) removed++;
                }
                // The file is saved only when something was removed, so a start with nothing to
                // drop does not rewrite it here. Save writes the bound entries and the orphans
                // still in the dictionary, which is how the removed ones leave the file.
                if (removed == 0) return;
                Config.Save();
                Log.LogInfo("config: " + removed + " old settings removed from the file");
            }
            catch (Exception e)
            {
                // The reflection or the save can throw. The warning lets startup go on, with the
                // old entries still in the file.
                Log.LogWarning("old settings stay in the config file: " + e.Message);
            }
        }
        private void AddItems()
        {
            // Unsubscribes first, so this handler creates the katanas at most once, however often
            // the event fires.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            if (LogCounters.Value) LogHammerAnimations();
            // Each katana is a clone of a base sword with the katana model on it (a recolored base when off or if the model is not found).
            AddKatana("IaidoKatanaSteel", "THSwordKrom", "$item_iaidokatana_steel", Katana.ApplySteelStats, "steel", SteelTint,
                "forge", 4, Katana.SteelRecipe, "Upgrader4Weapon");
            // The bloodgold lightning sword is the base, Krom if it is not there.
            string thunderBase = Jotunn.Managers.PrefabManager.Instance.GetPrefab("THSwordGold_BloodLightning") ? "THSwordGold_BloodLightning" : "THSwordKrom";
            // Unity's implicit bool on the prefab tells whether the game has the bloodgold sword.
            // Without it, the Thunderblood Katana is cloned from Krom but still gets its
            // Thunderblood stats, stamina costs and tint.
            if (thunderBase != "THSwordGold_BloodLightning") Log.LogWarning("THSwordGold_BloodLightning not found, the Thunderblood Katana is made from THSwordKrom");
            AddKatana("IaidoKatanaThunderblood", thunderBase, "$item_iaidokatana_thunderblood", Katana.ApplyThunderbloodStats, "thunderblood", ThunderbloodTint,
                "blackforge", 4, Katana.ThunderbloodRecipe, "Upgrader7Weapon");
            // Each AddKatana call reapplies the move and attack settings to every katana added so
            // far. The order of these calls therefore does not change the final settings.
            AddKatana("IaidoKatanaFlametal", "THSwordSlayer", "$item_iaidokatana_flametal", Katana.ApplyFlametalStats, "flametal", FlametalTint,
                "blackforge", 3, Katana.FlametalRecipe, "Upgrader6Weapon");
        }
        private static void AddKatana(string prefabName, string basePrefab, string token, Action<ItemDrop.ItemData.SharedData> applyStats, string look, Color tint,
            string station, int stationLevel, (string item, int amount, int perLevel)[] recipe, string idol)
        {
            // CreateClonedPrefab copies the base prefab under the new name. A null result means
            // the base was missing; the katana is then left out entirely, with no entry in
            // KatanaShared or BaseMoves.
            GameObject item = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (item == null)
            {
                Log.LogError(basePrefab + " not found, " + prefabName + " is not added");
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The base weapon's block power is read before applyStats can change it, then stored
            // by token in Katana.BaseBlockPower.
            float basePower = shared.m_blockPower;
            applyStats(shared);
            ParryClank.Prepare(shared, token);
            Katana.BaseBlockPower[token] = basePower;
            // The katana goes into KatanaShared, and by prefab name into the Flametal or
            // Thunderblood set, before ApplyAttackSettings runs. The first pass then already gives
            // it its own stamina costs and hitbox and records its Krom hit settings.
            KatanaShared.Add(shared);
            if (prefabName == "IaidoKatanaFlametal") FlametalShared.Add(shared);
            if (prefabName == "IaidoKatanaThunderblood") ThunderbloodShared.Add(shared);
            ApplyAttackSettings();
            // The snapshot is taken after applyStats and before ApplyMoveSettings, so it holds the
            // clone's animations as the stats left them. ApplyMoveSettings then reshapes every
            // katana from these snapshots.
            BaseMoves[shared] = new BaseMoveset
            {
                State = shared.m_animationState,
                Attack = shared.m_attack.m_attackAnimation,
                AttackChain = shared.m_attack.m_attackChainLevels,
                AttackRandom = shared.m_attack.m_attackRandomAnimations,
                Heavy = shared.m_secondaryAttack.m_attackAnimation,
                HeavyChain = shared.m_secondaryAttack.m_attackChainLevels,
                HeavyRandom = shared.m_secondaryAttack.m_attackRandomAnimations
            };
            ApplyMoveSettings();
            // The model is tried only when KatanaModel is on. If the setting is off, or Apply
            // returns false, the base look is recolored with the katana's tint.
            bool model = KatanaModelOn.Value && KatanaModel.Apply(item, look);
            if (!model) Tint(item, tint);
            // Only ingredients that exist go on the recipe, a missing one is logged.
            foreach ((string prefab, int amount, int perLevel) in recipe.Where(x => PrefabManager.Instance.GetPrefab(x.item) == null))
            {
                Log.LogWarning(prefabName + " recipe: item '" + prefab + "' does not exist in this game version");
            }
            bool hasIdol = PrefabManager.Instance.GetPrefab(idol) != null;
            if (!hasIdol) Log.LogWarning(prefabName + " recipe: idol '" + idol + "' does not exist in this game version");
            // Each tuple gives the item, the amount and the amount per upgrade level. Every
            // ingredient is marked as recovered when the item is broken down.
            var requirements = recipe.Where(r => PrefabManager.Instance.GetPrefab(r.item) != null).Select(r => new RequirementConfig(r.item, r.amount, r.perLevel, true)).ToList();
            // The idol goes last.
            if (hasIdol) requirements.Add(new RequirementConfig(idol, 1, 0));
            // Name and Description are localization tokens, so the item's text comes from
            // AddLocalization's table. MinStationLevel is the station level the recipe needs.
            ItemConfig config = new ItemConfig
            {
                Name = token,
                Description = token + "_desc",
                CraftingStation = station,
                MinStationLevel = stationLevel,
                Requirements = requirements.ToArray()
            };
            // The icon is rendered from the finished prefab, model or tint included, and is not
            // cached, so a changed look shows in the icon on the next start. A null render leaves
            // the base weapon's icons on the item.
            Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(item)
            {
                Rotation = RenderManager.IsometricRotation,
                UseCache = false
            });
            if (icon != null) config.Icons = new[] { icon };
            var customItem = new CustomItem(item, false, config);
            // The idol, the last ingredient, is marked as the upgrade resource.
            var requirementList = customItem.Recipe?.Recipe?.m_resources;
            // The last resource is marked only when an idol was added, so the flag always falls on
            // the idol. Without the idol, the last entry is an ordinary ingredient and stays
            // unmarked.
            if (hasIdol && requirementList != null && requirementList.Length > 0)
            {
                requirementList[requirementList.Length - 1].m_upgraderResource = true;
            }
            // Jotunn adds the item and its recipe to the game from here.
            ItemManager.Instance.AddItem(customItem);
        }
        // Sets the katanas' attack animations from the Swing settings, starting from those of their base weapon.
        private static void ApplyMoveSettings()
        {
            // Example: CustomAnimations on and UpperBody off give both FullBody and OwnCuts.
            // UpperBody on gives OwnCuts without FullBody, whatever CustomAnimations is. Both off
            // give neither. FullBody also switches ApplyAttackSettings to the own heavy cut shape.
            Moves.FullBody = CustomAnimations.Value && !UpperBodySwings.Value;
            Moves.OwnCuts = UpperBodySwings.Value || Moves.FullBody;
            foreach (KeyValuePair<ItemDrop.ItemData.SharedData, BaseMoveset> pair in BaseMoves)
            {
                ItemDrop.ItemData.SharedData shared = pair.Key;
                BaseMoveset b = pair.Value;
                Attack attack = shared.m_attack;
                Attack heavy = shared.m_secondaryAttack;
                // Every field is rebuilt from the snapshot b each time, so the result depends only
                // on the current settings and never on earlier calls.
                shared.m_animationState = OneHandedMoves.Value ? ItemDrop.ItemData.AnimationState.OneHanded : b.State;
                attack.m_attackAnimation = UpperBodySwings.Value ? UpperSwing : b.Attack;
                // The upper-body swings always chain three cuts and pick none at random.
                attack.m_attackChainLevels = UpperBodySwings.Value ? 3 : b.AttackChain;
                attack.m_attackRandomAnimations = UpperBodySwings.Value ? 0 : b.AttackRandom;
                // The heavy attack first goes back to the base weapon's, so a failed borrow below
                // leaves the base heavy in place.
                heavy.m_attackAnimation = b.Heavy;
                heavy.m_attackChainLevels = b.HeavyChain;
                heavy.m_attackRandomAnimations = b.HeavyRandom;
                // Only UpperBody swings together with HeavyAnimationFrom UpperBody use the
                // katana's own cut. UpperBody as the source without the upper-body swings borrows
                // the Stagbreaker's motion instead.
                if (UpperBodySwings.Value && HeavyAnimationFrom.Value == "UpperBody")
                {
                    heavy.m_attackAnimation = "shovel2"; // the katana's own overhead cut
                    heavy.m_attackChainLevels = 1;
                    heavy.m_attackRandomAnimations = 0;
                }
                else
                {
                    string from = HeavyAnimationFrom.Value == "UpperBody" ? "SledgeStagbreaker" : HeavyAnimationFrom.Value;
                    // If the chosen weapon cannot lend an animation, the iron sledge is tried
                    // once; it is not tried twice when it was the chosen one. If both fail, the
                    // heavy keeps the base animation set above.
                    if (!BorrowHeavyAnimation(shared, from) && from != "SledgeIron") BorrowHeavyAnimation(shared, "SledgeIron"); // fall back to the iron sledge
                }
            }
            // The heavy hit shape depends on the Moves.FullBody value just set, so the attack
            // settings are rewritten after it.
            ApplyAttackSettings();
        }
        private static (bool hitThroughWalls, float heightChar1, float heightChar2, float rayWidthCharExtra, Attack.AttackType attackType) Krom(Attack attack)
        {
            // Stored the first time an attack is seen and never updated. Later calls return the
            // values from before ApplyAttackSettings first overwrote those fields, not the ones it
            // wrote. Keyed by the Attack object: one entry per primary and per heavy attack.
            if (!KromHit.TryGetValue(attack, out var original)) KromHit[attack] = original = (attack.m_hitThroughWalls, attack.m_attackHeightChar1, attack.m_attackHeightChar2, attack.m_attackRayWidthCharExtra, attack.m_attackType);
            return original;
        }
        private static void ApplyAttackSettings()
        {
            foreach (ItemDrop.ItemData.SharedData shared in KatanaShared)
            {
                Attack attack = shared.m_attack;
                Attack heavy = shared.m_secondaryAttack;
                // A katana missing either attack is skipped and left untouched.
                if (attack == null || heavy == null) continue;
                bool flametal = FlametalShared.Contains(shared);
                bool thunder = ThunderbloodShared.Contains(shared);
                // The same heavy damage multiplier goes to all three katanas.
                heavy.m_damageMultiplier = HeavyDamageMultiplier.Value;
                // Thunderblood is checked before Flametal, and a katana in neither set is the
                // Steel one. With defaults: Thunderblood heavy 100 and swing 26, Flametal 60 and
                // 20, Steel 40 and 16.
                heavy.m_attackStamina = thunder ? ThunderbloodHeavyStamina.Value : flametal ? FlametalHeavyStamina.Value : HeavyStamina.Value;
                attack.m_attackStamina = thunder ? ThunderbloodSwingStamina.Value : flametal ? FlametalSwingStamina.Value : SwingStamina.Value;
                attack.m_attackRange = NormalRange.Value;
                attack.m_attackAngle = NormalAngle.Value;
                attack.m_attackRayWidth = NormalRayWidth.Value;
                heavy.m_attackRange = HeavyRange.Value;
                bool full = Moves.FullBody;
                // Krom's thrust settings, so the heavy attack with the original or borrowed animations goes back to them instead of the katana-wide cut.
                var krom = Krom(attack);
                var kromHeavy = Krom(heavy);
                // With the full-body moves, both attacks hit through walls. Otherwise each keeps
                // what it had when first recorded.
                attack.m_hitThroughWalls = full || krom.hitThroughWalls;
                heavy.m_hitThroughWalls = full || kromHeavy.hitThroughWalls;
                // With FullBody, the heavy is a vertical cut 120 degrees wide and 0.45 m thick. It
                // has no character height offsets and 0.15 m of extra ray width against creatures.
                // Without FullBody, the heavy uses HeavyAngle and HeavyRayWidth (45 and 0.9 by
                // default) and Krom's recorded type, heights and extra width.
                heavy.m_attackType = full ? Attack.AttackType.Vertical : kromHeavy.attackType;
                heavy.m_attackAngle = full ? OwnHeavyAngle : HeavyAngle.Value;
                heavy.m_attackRayWidth = full ? OwnHeavyRayWidth : HeavyRayWidth.Value;
                heavy.m_attackHeightChar1 = full ? 0f : kromHeavy.heightChar1;
                heavy.m_attackHeightChar2 = full ? 0f : kromHeavy.heightChar2;
                heavy.m_attackRayWidthCharExtra = full ? OwnHeavyCreatureExtra : kromHeavy.rayWidthCharExtra;
                // Off on both attacks, so the game does not lower the damage when one swing hits
                // several targets.
                attack.m_lowerDamagePerHit = false;
                heavy.m_lowerDamagePerHit = false;
            }
        }
        // For checking which animations the other big weapons use, printed once at startup with LogCounters on.
        private static void LogHammerAnimations()
        {
            // A missing prefab is logged as not found. Null attacks print as empty values through
            // the null-conditional reads.
            foreach (string prefab in new[] { "SledgeStagbreaker", "SledgeIron", "SledgeDemolisher", "Battleaxe" })
            {
                GameObject item = PrefabManager.Instance.GetPrefab(prefab);
                ItemDrop.ItemData.SharedData shared = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                Log.LogInfo(shared == null ? prefab + ": not found" : $"{prefab}: primary '{shared.m_attack?.m_attackAnimation}' (chain {shared.m_attack?.m_attackChainLevels}), secondary '{shared.m_secondaryAttack?.m_attackAnimation}' (chain {shared.m_secondaryAttack?.m_attackChainLevels}, type {shared.m_secondaryAttack?.m_attackType})");
            }
        }
        // Copies the heavy motion of another weapon onto the katana's heavy attack: its animation, chain levels and random animations.
        private static bool BorrowHeavyAnimation(ItemDrop.ItemData.SharedData shared, string weaponPrefab)
        {
            // Unity's implicit bool treats a missing prefab as false, so weapon stays null then.
            GameObject item = PrefabManager.Instance.GetPrefab(weaponPrefab);
            ItemDrop.ItemData.SharedData weapon = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            // The secondary is taken only when the setting is Secondary and the weapon actually
            // has a heavy animation; otherwise the primary is borrowed. Example: SledgeStagbreaker
            // with Secondary lends its secondary, while a weapon without a secondary animation
            // lends its primary.
            Attack source = weapon == null
                ? null
                : HeavyAnimationSlot.Value == "Secondary" && !string.IsNullOrEmpty(weapon.m_secondaryAttack?.m_attackAnimation)
                    ? weapon.m_secondaryAttack
                    : weapon.m_attack;
            // A weapon that exists but has no animation in the chosen attack is refused here too.
            // ApplyMoveSettings can then fall back to the iron sledge.
            if (source == null || string.IsNullOrEmpty(source.m_attackAnimation))
            {
                Log.LogWarning(weaponPrefab + " not found, the heavy attack cannot borrow its animation");
                return false;
            }
            Attack heavy = shared.m_secondaryAttack;
            if (LogCounters.Value) Log.LogInfo($"heavy attack: krom thrust '{heavy.m_attackAnimation}' becomes {weaponPrefab} {(source == weapon.m_secondaryAttack ? "secondary" : "primary")} '{source.m_attackAnimation}' (chain {source.m_attackChainLevels}, random {source.m_attackRandomAnimations})");
            // Only the motion is copied. Damage, stamina, range and hit shape of the katana's
            // heavy stay as ApplyAttackSettings sets them.
            heavy.m_attackAnimation = source.m_attackAnimation;
            heavy.m_attackChainLevels = source.m_attackChainLevels;
            heavy.m_attackRandomAnimations = source.m_attackRandomAnimations;
            return true;
        }
        private static void Tint(GameObject prefab, Color tint)
        {
            // Inactive children are included, so parts hidden at the time are tinted too.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Each material is replaced by a copy, so the base weapon's prefab, which holds
                // the same materials, keeps its colors. Example: white times SteelTint becomes
                // (0.62, 0.64, 0.72), and alpha stays, since every tint has alpha 1. Null
                // materials and those without a _Color property are kept as they are.
                renderer.sharedMaterials = renderer.sharedMaterials.Select(m =>
                {
                    if (m == null || !m.HasProperty("_Color")) return m;
                    Material copy = new Material(m);
                    copy.name = m.name + "_iaido";
                    copy.color = m.color * tint;
                    return copy;
                }).ToArray();
            }
        }
        private static void AddLocalization()
        {
            // Keys are the tokens without their leading $, which the items use when they refer to
            // them. Only English texts are added here.
            var en = new Dictionary<string, string>
            {
                ["item_iaidokatana_steel"] = "Steel Katana",
                ["item_iaidokatana_steel_desc"] = "Folded steel in a lacquered scabbard. Weak in an open fight. A perfect parry strikes back on its own. Its parry window is slightly tighter than other weapons'.",
                ["item_iaidokatana_thunderblood"] = "Thunderblood Katana",
                ["item_iaidokatana_thunderblood_desc"] = "A katana of bloodgold and red lightning, worn with a short wakizashi at the other hip. It hits harder the more health is missing. A perfect parry strikes back with both blades. Its parry window is slightly tighter than other weapons'.",
                ["item_iaidokatana_flametal"] = "Flametal Katana",
                ["item_iaidokatana_flametal_desc"] = "Flametal folded around an iolite core. Lightning runs along the edge. A perfect parry strikes back on its own. Its parry window is slightly tighter than other weapons'."
            };
            Jotunn.Managers.LocalizationManager.Instance.GetLocalization().AddTranslation("English", en);
        }
    }
}
