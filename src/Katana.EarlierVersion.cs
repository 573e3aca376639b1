using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace Iaido_Katana
{
    internal static partial class Katana
    {
        // ------------------------------------------------------------ ids ---
        internal const string SteelPrefab = "IaidoKatanaSteel";
        internal const string SteelToken = "$item_iaidokatana_steel";

        internal const string FlametalPrefab = "IaidoKatanaFlametal";
        internal const string FlametalToken = "$item_iaidokatana_flametal";

        // ------------------------------------------------------------ stats ---
        private static readonly Func<Humanoid, ItemDrop.ItemData> GetCurrentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        // Vanilla parry window, seconds.
        internal const float VanillaParryWindow = 0.25f;

        internal static bool IsKatana(ItemDrop.ItemData item) =>
            item?.m_shared != null &&
            (item.m_shared.m_name == SteelToken || item.m_shared.m_name == FlametalToken);

        /// <summary>
        /// One-handed melee, slash damage with a block power of 10.
        /// </summary>
        internal static void ApplySteelStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_damages = new HitData.DamageTypes { m_slash = 38f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 2.4f };
            shared.m_blockPower = 10f;
            shared.m_blockPowerPerLevel = 1f;
            shared.m_timedBlockBonus = 13f;
            shared.m_deflectionForce = 5f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_maxQuality = 4;
        }

        /// <summary>
        /// Same one-handed weapon, one tier up: more slash damage plus lightning.
        /// </summary>
        internal static void ApplyFlametalStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_damages = new HitData.DamageTypes { m_slash = 60f, m_lightning = 15f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 2.4f, m_lightning = 0.6f };
            shared.m_blockPower = 13f;
            shared.m_blockPowerPerLevel = 1f;
            shared.m_timedBlockBonus = 13f;
            shared.m_deflectionForce = 5f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_maxQuality = 4;
        }

        internal static readonly (string Item, int Amount, int PerLevel)[] SteelRecipe =
        {
            ("Iron", 50, 10),
            ("Coal", 100, 20),
            ("FineWood", 20, 0),
            ("LinenThread", 10, 3)
        };

        internal static readonly (string Item, int Amount, int PerLevel)[] FlametalRecipe =
        {
            ("FlametalNew", 50, 10),
            ("Blackwood", 20, 0),
            ("AskHide", 5, 2),
            ("GemstoneBlue", 1, 0)
        };

        // ---------------------------------------------------------- parry ---
        internal static readonly Dictionary<string, float> BaseBlockPower =
            new Dictionary<string, float>();

        // Window math on its own so the boundaries are testable without a blocker in hand.
        internal static float KatanaWindow(bool precise, int normalMs, int preciseMs) =>
            Window(precise ? preciseMs : normalMs);

        internal static float Window(int milliseconds) =>
            Mathf.Clamp(milliseconds, 50, 250) / 1000f;

        internal static float PreciseFactor(bool precise, float bonus) => precise ? bonus : 1f;

        internal static float BlockWearScale(float katanaPower, float basePower) =>
            basePower > katanaPower && katanaPower > 0f ? katanaPower / basePower : 1f;

        // ------------------------------------------------------- windup ----

        /// <summary>
        /// Speed for the swing at <paramref name="animTime"/>: windup speed before the
        /// windup share of the hit time, strike speed after, both scaled by the pace.
        /// </summary>
        internal static float WarpSpeed(float animTime, float hitTime,
            float windupShare, float windupSpeed, float strikeSpeed, float pace) =>
            (animTime < hitTime * windupShare ? windupSpeed : strikeSpeed) * pace;

        /// <summary>
        /// Windup speed that fits the swing into <paramref name="total"/> after entry, the
        /// strike at slash speed and the time after the hit.
        /// Negative when unreachable (or no hit time) means leave the speeds alone.
        /// </summary>
        internal static float RaiseSpeedForTotal(float hitTime, float windupShare,
            float slashSpeed, float entry, float afterHit, float total)
        {
            if (slashSpeed <= 0f || hitTime <= 0f) return -1f;
            float windupLength = windupShare * hitTime;
            float strikeTime = total - entry - (1f - windupShare) * hitTime / slashSpeed - afterHit;
            return strikeTime > windupLength / slashSpeed ? windupLength / strikeTime : -1f;
        }

        /// <summary>Windup speed that keeps the swing's total for a given strike speed.</summary>
        internal static float WindupFor(float windupShare, float strikeSpeed)
        {
            if (windupShare <= 0f || windupShare >= 1f || strikeSpeed <= 0f) return -1f;
            float strikeScale = 1f - (1f - windupShare) / strikeSpeed;
            return strikeScale >= 0.05f ? windupShare / strikeScale : -1f;
        }

        /// <summary>
        /// Strike speed that restores a swing's total when its windup speed is changed.
        /// </summary>
        internal static float StrikeSpeed(float windupShare, float windupSpeed)
        {
            if (windupShare <= 0f || windupShare >= 1f || windupSpeed <= 0f) return -1f;
            float strikeScale = 1f - windupShare / windupSpeed;
            return strikeScale >= 0.05f ? (1f - windupShare) / strikeScale : -1f;
        }

        /// <summary>The configured window for a player blocking with a katana; vanilla otherwise.</summary>
        public static float ParryWindow(Humanoid humanoid)
        {
            if (!(humanoid is Player) ||
                !IsKatana(GetCurrentBlocker(humanoid)))
                return VanillaParryWindow;
            return KatanaWindow(Plugin.ParryPrecise.Value, Plugin.ParryNormalMs.Value, Plugin.ParryWindowMs.Value);
        }

        internal static ItemDrop.ItemData CurrentBlocker(Humanoid humanoid) =>
            GetCurrentBlocker(humanoid);

        /// <summary>
        /// True when the blocker is a katana with a timed block bonus and the block timer
        /// is running and still inside the parry window.
        /// </summary>
        internal static bool IsKatanaParry(Humanoid humanoid)
        {
            ItemDrop.ItemData blocker = GetCurrentBlocker(humanoid);
            if (!IsKatana(blocker) || blocker.m_shared.m_timedBlockBonus <= 1f) return false;
            float timer = BlockTimer(humanoid);
            return timer != -1f && timer < ParryWindow(humanoid);
        }

        /// <summary>Counter damage factor from the swords factor, block skill and reflect for ranged hits.</summary>
        internal static float CounterFactor(float swordsFactor, float blockSkill, bool ranged,
            float multiplier, float blockBonusMax, float reflect) =>
            multiplier * swordsFactor * (1f + (blockBonusMax - 1f) * Mathf.Clamp01(blockSkill))
            * (ranged ? reflect : 1f);

        // Shared hit volume: horizontal range less the target's radius, a height limit
        // and a cone around the facing direction.
        internal static bool InSwing(Vector3 to, Vector3 ahead, float radius,
            float range, float angle, float height = -1f)
        {
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude - radius > range ||
                Mathf.Abs(to.y) > (height < 0f ? range : height))
                return false;
            return flat.sqrMagnitude < 0.0001f || Vector3.Angle(ahead, flat) <= angle * 0.5f;
        }

        // ------------------------------------------------------ idols ----
        internal const string SteelIdol = "Upgrader4Weapon";
        internal const string FlametalIdol = "Upgrader6Weapon";
    }
}
