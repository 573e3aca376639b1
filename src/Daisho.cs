/*
 * Runs one Ranbu at a time through static state, where _player and _start record the run and a
 * negative _start means idle. TryStart vets the request, charges stamina, snaps to the aim and
 * starts IaiStance's flurry. Each frame Update cancels or finishes the run, and Controls blanks
 * the inputs or cancels on a dodge. The wave code calls CrescentHit and WaveChop to apply damage
 * and chopping for the group.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // The Ranbu: the katana's two-sword flurry on the secondary attack. While
    // it runs the player's controls are held and the body keeps turning
    // toward the aim; a dodge cancels it.
    internal static class Daisho
    {
        // The parry's beats, in seconds of the move's time.
        internal const float ParryKatanaAt = .11f;
        internal const float ParryWakizashiAt = .21f;
        // The opening beat: the strokes sit still for this long first.
        internal const float FirstBeatFreeze = .05f;

        /// <summary>
        /// Degrees per second the body turns toward the aim while running; at 60 fps that is 2° per
        /// frame.
        /// </summary>
        const float AimTurn = 120f;
        /// <summary>
        /// Fraction of the physical load that Frostify gives to slash and to frost alike.
        /// </summary>
        const float FrostShare = .5f;

        static int? _creatures;

        internal static int Creatures
        {
            get
            {
                // Resolved from layer names on first use and cached afterwards.
                return _creatures ??= LayerMask.GetMask(
                    "character", "character_net", "character_ghost",
                    "hitbox", "character_noenv", "piece", "piece_nonsolid");
            }
        }

        /// <summary>
        /// Looked up by name once at type initialisation and bound as a fast delegate.
        /// </summary>
        static readonly Action<Player> ClearQueue =
            AccessTools.MethodDelegate<Action<Player>>(
                AccessTools.Method(typeof(Player), "ClearActionQueue"));

        static Player _player;
        /// <summary>
        /// Cleared to -1 on finish or cancel; _player is kept, but Busy also needs a non-negative
        /// start.
        /// </summary>
        static float _start = -1f;

        /// <summary>
        /// All four must hold: the setting is on, the blade is Thunderblood, and both move data
        /// sets are loaded.
        /// </summary>
        internal static bool On(ItemDrop.ItemData weapon)
        {
            return Plugin.DaishoOn.Value
                && Katana.IsThunderblood(weapon)
                && DaishoData.Ranbu != null
                && DaishoData.Parry != null;
        }

        internal static bool Busy(Player player)
        {
            return _start >= 0f && player == _player;
        }

        // The run's clock as a fraction of its length, or -1 when no Ranbu
        // is running.
        internal static float Progress(Player player)
        {
            if (!Busy(player)) return -1f;
            // Example: with RanbuSeconds 2 and 0.5 s elapsed this gives 0.25. The 0.01 floor
            // avoids division by zero, and since the run also holds the 0.05 freeze, progress
            // clamps at 1 briefly before it ends.
            return Mathf.Clamp01((Time.time - _start) / Mathf.Max(.01f, IaiStance.RanbuSeconds));
        }

        internal static bool Parries(Player player)
        {
            return On(player.GetCurrentWeapon()) && IaiStance.SlashOn && IaiStance.HoldsKatana(player);
        }

        /// <summary>
        /// Returns false only when this isn't the local player's secondary with a qualifying
        /// katana. It returns true both when a run starts and when the request is refused for being
        /// busy, mid-attack, dodging, swimming, airborne, in a Thunderclap or short on stamina.
        /// </summary>
        internal static bool TryStart(Humanoid humanoid, bool secondary)
        {
            if (!secondary || humanoid is not Player player || player != Player.m_localPlayer)
                return false;
            if (!On(player.GetCurrentWeapon()))
                return false;
            if (Busy(player) || player.InAttack() || player.InDodge() ||
                player.IsSwimming() || !player.IsOnGround() || Thunderclap.Busy(player))
                return true;

            // The same stamina a heavy attack of this blade would cost,
            // equipment and skill included.
            float cost = Plugin.ThunderbloodHeavyStamina.Value
                * (1f + player.GetEquipmentAttackStaminaModifier());
            // The cost goes in as the base value and comes back modified through the same ref
            // variable.
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            // Example: base 20 with a +0.1 equipment modifier gives 22, and a skill factor of 0.5
            // takes off 22 * 0.33 * 0.5 ≈ 3.6, leaving about 18.4.
            cost -= cost * .33f * player.GetSkillFactor(Skills.SkillType.Swords);
            if (!player.HaveStamina(cost))
            {
                if (Hud.instance) Hud.instance.StaminaBarEmptyFlash();
                return true;
            }
            player.UseStamina(cost);
            // The player's queued actions are cleared before the run is recorded.
            ClearQueue(player);

            _player = player;
            _start = Time.time;
            Face(player, true);
            IaiStance.StartRanbu(player);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"ranbu: started, {cost:0} stamina");
            return true;
        }

        internal static void Update(Player player)
        {
            if (!Busy(player)) return;
            // A death, a weapon change, swimming or a stagger ends the run through Cancel, which
            // also stops IaiStance's flurry.
            if (player.IsDead() || !On(player.GetCurrentWeapon()) ||
                player.IsSwimming() || player.IsStaggering())
            {
                Cancel(player, player.IsStaggering() ? "staggered" : "interrupted");
                return;
            }
            Face(player, false);
            // The run lasts its clip plus the opening freeze.
            if (Time.time - _start >= IaiStance.RanbuSeconds + FirstBeatFreeze)
            {
                // Finishing only clears the start time, while Cancel also calls
                // IaiStance.StopRanbu.
                _start = -1f;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("ranbu: finished");
            }
        }

        internal static void Controls(Player player,
                                      ref Vector3 move, ref bool attack, ref bool attackHold,
                                      ref bool secondary, ref bool secondaryHold,
                                      ref bool block, ref bool blockHold, ref bool jump,
                                      ref bool crouch, ref bool run, ref bool autoRun, bool dodge)
        {
            if (!Busy(player)) return;
            // Dodge, or block held together with jump, cancels the run and leaves this frame's
            // inputs untouched.
            if (dodge || (blockHold && jump))
            {
                Cancel(player, "dodged");
                return;
            }
            // Otherwise every movement and action input is zeroed for the frame while the run
            // lasts.
            move = Vector3.zero;
            attack = attackHold = secondary = secondaryHold = false;
            block = blockHold = jump = crouch = run = autoRun = false;
        }

        internal static void Cancel(Player player, string why)
        {
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("ranbu: " + why);
            _start = -1f;
            IaiStance.StopRanbu(player);
        }

        // Snap to the aim at the start, then keep turning toward it while the
        // run lasts.
        static void Face(Player player, bool snap)
        {
            Vector3 forward = player.GetLookDir();
            forward.y = 0f;
            // A look direction that is nearly vertical has almost no flat part, so the facing is
            // left as it is.
            if (forward.sqrMagnitude < .01f) return;
            Quaternion want = Quaternion.LookRotation(forward.normalized);
            player.transform.rotation = snap
                ? want
                : Quaternion.RotateTowards(player.transform.rotation, want,
                    AimTurn * Time.deltaTime);
        }

        // The wakizashi's version of the steel: the same physical load split
        // between slash and frost.
        internal static HitData.DamageTypes Frostify(HitData.DamageTypes damage)
        {
            // Only slash, pierce and blunt count, and all other damage types are dropped: 40 slash
            // plus 10 blunt gives 25 slash and 25 frost.
            float load = damage.m_slash + damage.m_pierce + damage.m_blunt;
            return new HitData.DamageTypes { m_slash = load * FrostShare, m_frost = load * FrostShare };
        }

        /// <summary>
        /// A wave chops at a quarter of the group's damage share.
        /// </summary>
        const float WaveChopShare = .25f;

        // One tree the wave passed through.
        internal static void WaveChop(Crescent.Group group, ItemDrop.ItemData weapon, IDestructible tree, Vector3 point, Vector3 dir)
        {
            // With protection on, no chop lands where a workbench is in range of the point, and
            // the notice is logged only the first time.
            if (Plugin.ChopBaseProtection.Value && CraftingStation.HaveBuildStationInRange(Workbench, point) != null)
            {
                if (Plugin.LogCounters.Value && !_protectedLogged)
                    Plugin.Log.LogInfo("ranbu wave: no chop inside a workbench's range");
                _protectedLogged = true;
                return;
            }
            Chop.Hit(group.Owner, weapon, tree, point, dir, group.DamageShare * WaveChopShare);
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"ranbu wave chop: {Chop.Damage(weapon) * group.DamageShare * WaveChopShare:0.#} chop, tier {Chop.Tier(weapon)} ({(group.Wakizashi ? "wakizashi" : "katana")})");
            }
        }

        #region implementation details
        /// <summary>
        /// Station name passed to the build-station range check.
        /// </summary>
        internal const string Workbench = "$piece_workbench";
        static bool _protectedLogged;

        // One creature struck by the wave.
        internal static void CrescentHit(Crescent.Group group, Character who, Vector3 dir)
        {
            Player owner = group.Owner;
            ItemDrop.ItemData weapon = owner ? owner.GetCurrentWeapon() : null;
            if (!Katana.IsThunderblood(weapon)) return;

            HitData hit = new HitData();
            hit.m_damage = group.Wakizashi ? Frostify(weapon.GetDamage()) : weapon.GetDamage();
            // Example: 60 slash with a share of 0.5 and a skill factor of 0.8 gives 24 slash
            // before resistances.
            hit.m_damage.Modify(group.DamageShare * owner.GetRandomSkillFactor(Skills.SkillType.Swords));
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = dir;
            hit.m_attacker = owner.GetZDOID();
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_pushForce = Push;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            who.Damage(hit);

            // The katana's own hit effect, so the wave reads as the sword's
            // own mark.
            KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, hit.m_point,
                Quaternion.LookRotation(dir), 0f);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"ranbu crescent on {who.m_name}: {hit.m_damage.GetTotalDamage():0} before resistances ({(group.Wakizashi ? "wakizashi" : "katana")}, x{group.DamageShare:0.00})");
        }

        const float Push = 4f;
        #endregion
    }
}
