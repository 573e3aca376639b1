/*
 * Holds the katana stat tables, crafting recipes and pure math helpers for parries, counters, hit
 * areas and swing timing. Parry checks read the humanoid's current blocker and block timer through
 * Harmony accessors bound once when the class initializes. They then compare that timer with a
 * window taken from the plugin's configuration. The swing helpers split an attack animation into a
 * windup and a strike phase and convert between their speeds, so callers can retime a swing
 * without moving its hit.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // The three katana variants; they differ in their stats and crafting recipe.
    internal static partial class Katana
    {
        /// <summary>
        /// IsKatana and IsThunderblood match the shared name against the tokens, not the prefab
        /// names.
        /// </summary>
        internal const string SteelPrefab = "IaidoKatanaSteel";
        internal const string SteelToken = "$item_iaidokatana_steel";
        internal const string FlametalPrefab = "IaidoKatanaFlametal";
        internal const string FlametalToken = "$item_iaidokatana_flametal";
        internal const string ThunderbloodPrefab = "IaidoKatanaThunderblood";
        internal const string ThunderbloodToken = "$item_iaidokatana_thunderblood";

        /// <summary>
        /// In seconds; it equals the upper bound that Window clamps configured values to.
        /// </summary>
        internal const float VanillaParryWindow = 0.25f;

        internal const string SteelIdol = "Upgrader4Weapon";
        internal const string FlametalIdol = "Upgrader6Weapon";
        internal const string ThunderbloodIdol = "Upgrader7Weapon";

        /// <summary>
        /// Null-safe: a null item or null m_shared yields false rather than throwing.
        /// </summary>
        internal static bool IsKatana(ItemDrop.ItemData item) =>
            item?.m_shared != null &&
            (item.m_shared.m_name == SteelToken || item.m_shared.m_name == FlametalToken || item.m_shared.m_name == ThunderbloodToken);

        internal static bool IsThunderblood(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.m_shared.m_name == ThunderbloodToken;

        // Raw (unleveled) numbers. Damage/block scale with the quality level
        // (damagesPerLevel / blockPowerPerLevel).
        internal static void ApplySteelStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_damages = new HitData.DamageTypes { m_slash = 38.0f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 2.4f };
            shared.m_blockPower = 10f;
            shared.m_blockPowerPerLevel = 1f;
            // Each variant sets a bonus above 1, which IsKatanaParry requires before it treats a
            // block as a parry.
            shared.m_timedBlockBonus = 13.0f;
            shared.m_deflectionForce = 5f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_maxQuality = 4;
        }

        internal static void ApplyFlametalStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_damages = new HitData.DamageTypes { m_slash = 60.0f, m_lightning = 15.0f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 2.4f, m_lightning = 0.6f };
            shared.m_blockPower = 13f;
            shared.m_blockPowerPerLevel = 1f;
            shared.m_timedBlockBonus = 13.0f;
            shared.m_deflectionForce = 5f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_maxQuality = 4;
        }

        internal static void ApplyThunderbloodStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_damages = new HitData.DamageTypes { m_slash = 100f, m_lightning = 25f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 4.5f, m_lightning = 2f };
            shared.m_blockPower = 20f;
            shared.m_blockPowerPerLevel = 1f;
            shared.m_timedBlockBonus = 13.0f;
            shared.m_deflectionForce = 5f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_maxQuality = 4;
        }

        // Parry window for the current block: the configured one for a player blocking with a
        // katana, the vanilla constant otherwise.
        public static float ParryWindow(Humanoid humanoid) =>
            humanoid is Player && IsKatana(GetCurrentBlocker(humanoid))
                ? KatanaWindow(Plugin.ParryPrecise.Value, Plugin.ParryNormalMs.Value, Plugin.ParryWindowMs.Value)
                : VanillaParryWindow;

        /// <summary>
        /// The precise flag selects the second millisecond value; ParryWindow passes ParryWindowMs
        /// there and ParryNormalMs as the normal one.
        /// </summary>
        internal static float KatanaWindow(bool precise, int normalMs, int preciseMs) =>
            Window(precise ? preciseMs : normalMs);

        /// <summary>
        /// Integer clamp before dividing, e.g. 400 ms gives 0.25 s, 20 ms gives 0.05 s and 120 ms
        /// gives 0.12 s.
        /// </summary>
        internal static float Window(int milliseconds) => Mathf.Clamp(milliseconds, 50, 250) / 1000f;

        /// <summary>
        /// Neutral factor 1 unless precise, so a caller's multiplication is unchanged for normal
        /// mode.
        /// </summary>
        internal static float PreciseFactor(bool precise, float bonus) => precise ? bonus : 1f;

        // Lighter block-wear hit relative to a heavier base block; 1 when the katana's power is
        // not below the base's.
        internal static float BlockWearScale(float katanaPower, float basePower) =>
            basePower > katanaPower && katanaPower > 0f ? katanaPower / basePower : 1f;

        /// <summary>
        /// Exposes the private reflected delegate to other types.
        /// </summary>
        internal static ItemDrop.ItemData CurrentBlocker(Humanoid humanoid) => GetCurrentBlocker(humanoid);

        // True while a katana with a timed-block bonus is blocking and the block timer is
        // still inside the parry window.
        internal static bool IsKatanaParry(Humanoid humanoid)
        {
            var blocker = GetCurrentBlocker(humanoid);
            // Non-katana blockers, including null, leave before the timer is read.
            if (!IsKatana(blocker) || blocker.m_shared.m_timedBlockBonus <= 1f)
            {
                return false;
            }
            // -1 is treated as the timer's idle value, meaning no block is in progress. E.g. timer
            // 0.10 with a 0.15 s window counts as a parry, and 0.20 does not.
            float timer = BlockTimer(humanoid);
            return timer != -1f && timer < ParryWindow(humanoid);
        }

        /// <summary>
        /// Block skill is clamped to 0..1 and lerps the bonus from 1 to blockBonusMax. E.g.
        /// multiplier 1, swordsFactor 1.2, skill 0.5, max 2 gives 1.2*1.5 = 1.8, and a ranged hit
        /// with reflect 0.5 gives 0.9.
        /// </summary>
        internal static float CounterFactor(float swordsFactor, float blockSkill, bool ranged, float multiplier, float blockBonusMax, float reflect) =>
            multiplier * swordsFactor * (1f + (blockBonusMax - 1f) * Mathf.Clamp01(blockSkill)) * (ranged ? reflect : 1f);

        // Horizontal reach less the target radius within `range`, vertical offset within
        // `height` (or `range` when no height is given), and inside the swing's angle.
        internal static bool InSwing(Vector3 to, Vector3 ahead, float radius, float range, float angle, float height = -1f)
        {
            // Height is dropped so reach and angle use ground distance only.
            var horizontal = new Vector3(to.x, 0f, to.z);
            // A target almost straight above or below has no usable direction, so it passes the
            // angle test; the angle is the full cone, halved per side.
            return horizontal.magnitude - radius <= range &&
                   Mathf.Abs(to.y) <= (height < 0f ? range : height) &&
                   (horizontal.sqrMagnitude < 0.0001f || Vector3.Angle(ahead, horizontal) <= angle * 0.5f);
        }

        // `windupShare` of the hit time runs at `windupSpeed`, the rest at `strikeSpeed`;
        // both are multiplied by `pace`.
        internal static float WarpSpeed(float animTime, float hitTime, float windupShare,
            float windupSpeed, float strikeSpeed, float pace) =>
            (animTime < hitTime * windupShare ? windupSpeed : strikeSpeed) * pace;

        // The windup speed that makes the whole pass take `total`, given the strike speed, the
        // entry time and the time after the hit. -1 where the total leaves nothing to warp.
        internal static float RaiseSpeedForTotal(float hitTime, float windupShare, float slashSpeed, float entry, float afterHit, float total)
        {
            // Guards the divisions below against zero or negative values.
            if (slashSpeed <= 0f || hitTime <= 0f)
            {
                return -1f;
            }
            float min = windupShare * hitTime;
            // Time left for the windup once the entry, the strike (the remaining share at
            // slashSpeed) and the time after the hit are subtracted. E.g. hitTime 1, share 0.4,
            // slashSpeed 2, entry 0.1, afterHit 0.2, total 1 gives 1-0.1-0.3-0.2 = 0.4.
            float warpable = total - entry - (1f - windupShare) * hitTime / slashSpeed - afterHit;
            // The check keeps the result below slashSpeed; in the example, min 0.4 over 0.4 gives
            // a windup speed of 1.
            return warpable <= min / slashSpeed ? -1f : min / warpable;
        }

        // The windup speed that keeps the hit at its normal time for the given strike speed.
        // -1 where undefined or the denominator is too small.
        internal static float WindupFor(float windupShare, float strikeSpeed)
        {
            // The share must lie strictly between 0 and 1.
            if (windupShare <= 0f || windupShare >= 1f || strikeSpeed <= 0f)
            {
                return -1f;
            }
            // Solves share/w + (1-share)/s = 1 for w. E.g. share 0.4, s 2 gives den 0.7 and w ≈
            // 0.571, which is 0.7 + 0.3 = 1.
            float den = 1f - (1f - windupShare) / strikeSpeed;
            // A strike too slow to fit, e.g. below about 0.63 at share 0.4, pushes den under 0.05
            // and returns -1 instead of a huge speed.
            return den < 0.05f ? -1f : windupShare / den;
        }

        // The inverse: the strike speed for the given windup speed. -1 where undefined.
        internal static float StrikeSpeed(float windupShare, float windupSpeed)
        {
            if (windupShare <= 0f || windupShare >= 1f || windupSpeed <= 0f)
            {
                return -1f;
            }
            // Same equation solved for s. E.g. share 0.4, w ≈ 0.571 gives den 0.3 and s = 0.6/0.3
            // = 2, the reverse of WindupFor.
            float den = 1f - windupShare / windupSpeed;
            return den < 0.05f ? -1f : (1f - windupShare) / den;
        }

        // Crafting: requirement name, amount, amountPerLevel.
        internal static readonly (string item, int amount, int perLevel)[] SteelRecipe =
        {
            ("Iron", 50, 10),
            ("Coal", 100, 20),
            ("FineWood", 20, 0),
            ("LinenThread", 10, 3)
        };
        internal static readonly (string item, int amount, int perLevel)[] FlametalRecipe =
        {
            ("FlametalNew", 50, 10),
            ("Blackwood", 20, 0),
            ("AskHide", 5, 2),
            ("GemstoneBlue", 1, 0)
        };
        /// <summary>
        /// Only three requirements here, and the orb's amount also rises per level.
        /// </summary>
        internal static readonly (string item, int amount, int perLevel)[] ThunderbloodRecipe =
        {
            ("Gold", 30, 10),
            ("BarkaBranch", 10, 2),
            ("OrbThunderBlood", 1, 1)
        };

        /// <summary>
        /// Binds the private Humanoid.GetCurrentBlocker once, so parry checks make no reflection
        /// lookup per call.
        /// </summary>
        private static readonly System.Func<Humanoid, ItemDrop.ItemData> GetCurrentBlocker =
            AccessTools.MethodDelegate<System.Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        /// <summary>
        /// Reference to the private m_blockTimer, read by IsKatanaParry to time the block.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        /// <summary>
        /// Starts empty and is shared static state without locking; entries are keyed by string.
        /// </summary>
        internal static readonly Dictionary<string, float> BaseBlockPower = new Dictionary<string, float>();
    }
}
