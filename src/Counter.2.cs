using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // A parry with the katana strikes back at the attacker after a short delay, optionally playing a
    // swing animation for it. Other attackers parried shortly after are struck back with him.
    internal static class Counter
    {
        private const float CounterPush = 5f;
        private const float SwingTimeout = 0.6f;

        // Longer than any swing in the game. Covers a forced cancel that never lets the animation die.
        private const float SwingMaxTime = 1f;

        // Height of the area cut.
        internal const float AreaHeight = 3f;

        // Cut again within this long and the katana counts as the same swing.
        private const float CutAgain = 0.15f;

        // Other attackers parried within this long of the first join its counter.
        private const float GatherFor = 1f;

        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEvent =
            AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");

        // One owner of the counter's speed on the animator.
        private static readonly AnimationLease _lease = new AnimationLease();

        private static bool _swinging;
        private static bool _swingSeen;
        private static float _swingStart;

        private static Player _player;
        private static Character _attacker;
        private static bool _ranged;
        private static float _parryTime;

        // Other attackers parried in the window that opened with the one in _attacker. They are struck
        // back together with him.
        private static readonly List<(Character attacker, bool ranged)> AlsoParried =
            new List<(Character, bool)>();

        // When each character was last cut, so the same swing does not cut it twice.
        private static readonly Dictionary<Character, float> CutAt = new Dictionary<Character, float>();

        // Raised on anything that should cancel a pending counter: a new counter or a weapon removal.
        private static int _id;

        // Whether the counter's own swing animation is playing.
        internal static bool AnimationPlaying => _swinging;

        internal static void StepSwing(Player player, Animator animator, bool paused)
        {
            if (!_swinging)
                return;
            // The animator changed under us, or the player did something else with it.
            if (!_lease.Matches(player, animator))
            {
                EndSwing();
                return;
            }
            if (Time.time - _swingStart > SwingMaxTime ||
                (!player.InAttack() && (_swingSeen || Time.time - _swingStart > 0.3f)))
            {
                EndSwing();
                return;
            }
            if (player.InAttack())
                _swingSeen = true;
            if (!paused)
                _lease.Write(Plugin.CounterAnimationSpeed.Value);
        }

        internal static void EndSwing()
        {
            if (_swinging)
                Diagnostics.Record("counter animation released its speed");
            _swinging = false;
            // Clear only a speed this fix wrote.
            _lease.Clear();
        }

        // The counter swing is playing and the lease still holds the animator.
        internal static bool OwnsSwing => _swinging && _lease.Current;

        // Passes the game's own animation speed to the lease while the counter swing plays.
        internal static void RecordGameSpeed(float speed)
        {
            if (_swinging)
                _lease.GameSpeed(speed);
        }

        // The weapon was removed: end the counter's swing and forget a pending counter.
        internal static void Cancel(Player player)
        {
            if (_lease.Player == player)
                EndSwing();
            if (_player != player)
                return;
            _id++;
            _player = null;
            _attacker = null;
            AlsoParried.Clear();
            Diagnostics.Record("pending counter canceled on weapon removal");
        }

        internal static void Start(Player player, Character attacker, bool ranged)
        {
            if (!Plugin.CounterEnabled.Value || !attacker)
                return;
            if (attacker.IsPlayer() && !Plugin.CounterInPvP.Value)
                return;

            // A second attacker parried while the counter is still pending is struck back with it.
            if (_player == player && _attacker && attacker != _attacker &&
                Time.time - _parryTime < GatherFor)
            {
                if (!AlsoParried.Exists(p => p.attacker == attacker))
                    AlsoParried.Add((attacker, ranged));
                return;
            }

            AlsoParried.Clear();
            SwingWarp.Cancel("parry counter took over", false);
            EndSwing();

            _player = player;
            _attacker = attacker;
            _ranged = ranged;
            _parryTime = Time.time;
            _id++;

            if (IaiStance.SlashOn && IaiStance.HoldsKatana(player))
            {
                IaiStance.StartSlash(player);
                player.StartCoroutine(StrikeAfter(_id, Mathf.Max(Plugin.CounterDelay.Value, 0.11f)));
                return;
            }

            bool swinging = Plugin.CounterAnimation.Value && PlaySwing(player);
            player.StartCoroutine(StrikeAfter(_id, swinging ? SwingTimeout : Plugin.CounterDelay.Value));
        }

        // The counter swing reached its hit: strike now, or once the configured delay has passed.
        internal static void OnSwingHit()
        {
            if (!_player)
                return;
            float remaining = Plugin.CounterDelay.Value - (Time.time - _parryTime);
            if (remaining > 0f)
                _player.StartCoroutine(StrikeAfter(_id, remaining));
            else
                Strike(_id);
        }

        // Plays the first attack animation of the held weapon as the counter's swing.
        private static bool PlaySwing(Player player)
        {
            Attack attack = player.GetCurrentWeapon()?.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                return false;

            _lease.Begin(player);
            ZAnim(player).SetTrigger(attack.m_attackChainLevels > 1
                ? attack.m_attackAnimation + "0"
                : attack.m_attackAnimation);
            _swinging = true;
            _swingSeen = false;
            _swingStart = Time.time;
            return true;
        }

        // Freezes a character's animation for a moment on the local machine only.
        internal static void LocalFreeze(Character character, float seconds)
        {
            var animEvent = seconds > 0f && character ? AnimEvent(character) : null;
            if (animEvent)
                animEvent.FreezeFrame(seconds);
        }

        private static IEnumerator StrikeAfter(int id, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Strike(id);
        }

        private static void Strike(int id)
        {
            if (id != _id)
                return;

            Player player = _player;
            // Damage scales with the Swords roll and the Blocking skill; a precise parry adds its bonus
            // on top.
            float Factor(bool reflected) => Katana.CounterFactor(
                player.GetRandomSkillFactor(Skills.SkillType.Swords),
                player.GetSkillFactor(Skills.SkillType.Blocking),
                reflected,
                Plugin.CounterMultiplier.Value,
                Plugin.BlockBonusMax.Value,
                Plugin.ReflectMultiplier.Value) *
                Katana.PreciseFactor(Plugin.ParryPrecise.Value, Plugin.ParryPreciseBonus.Value);

            Character victim = _attacker;
            bool reflect = _ranged;
            _player = null;
            _attacker = null;

            if (!player || player.IsDead() || !victim || victim.IsDead())
                return;
            // Put away or swapped for a different weapon while the swing was in flight: do not cut with
            // another weapon's damage.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!Katana.IsKatana(weapon))
                return;

            float factor = Factor(reflect);
            HitData hit = Hit(player, victim, weapon, factor);
            victim.Damage(hit);
            CutAt[victim] = Time.time;
            KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, hit.m_point,
                Quaternion.LookRotation(hit.m_dir), ImpactFrame.InkHides);
            LocalFreeze(player, Plugin.ImpactFreeze.Value);
            LocalFreeze(victim, Plugin.ImpactFreeze.Value);
            IaiStance.HoldSlash(player, Plugin.ImpactFreeze.Value);
            ImpactFrame.Play(hit.m_point, true);

            player.RaiseSkill(Skills.SkillType.Swords, 1f);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo(
                    $"counter on {victim.m_name}: {hit.m_damage.GetTotalDamage():0} before resistances and stagger (x{factor:0.00} of the katana" +
                    $"{(reflect ? ", reflected" : "")}{(Plugin.ParryPrecise.Value ? ", precise" : "")}, {Time.time - _parryTime:0.00} s after the parry)");

            // The rest: each struck back with its own attack type's multiplier.
            bool reflected = !reflect;
            foreach ((Character also, bool rangedAlso) in AlsoParried)
            {
                if (!also || also.IsDead())
                    continue;
                float otherFactor = Factor(rangedAlso);
                HitData extra = Hit(player, also, weapon, otherFactor);
                also.Damage(extra);
                CutAt[also] = Time.time;
                KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, extra.m_point,
                    Quaternion.LookRotation(extra.m_dir), ImpactFrame.InkHides);
                LocalFreeze(also, Plugin.ImpactFreeze.Value);
                reflected |= !rangedAlso;
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo(
                        $"counter on {also.m_name}, parried with it: {extra.m_damage.GetTotalDamage():0} before resistances and stagger (x{otherFactor:0.00} of the katana{(rangedAlso ? ", reflected" : "")})");
            }
            AlsoParried.Clear();

            // Every enemy still inside the slash, not just the one parried from. Skipped when only
            // ranged attacks were parried.
            if (reflected && Plugin.CounterArea.Value)
                CutAround(player, victim, weapon);
        }

        private static HitData Hit(Player player, Character target, ItemDrop.ItemData weapon, float factor)
        {
            var hit = new HitData();
            hit.m_damage = weapon.GetDamage();
            hit.m_damage.Modify(factor);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (hit.m_point - player.GetCenterPoint()).normalized;
            hit.m_attacker = player.GetZDOID();
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_pushForce = CounterPush;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            return hit;
        }

        // Cuts at every living enemy inside the slash arc in front of the player, facing the attacker
        // that opened the counter, unless a wall is in between. Trees in the same arc are chopped too.
        private static void CutAround(Player player, Character attacker, ItemDrop.ItemData weapon)
        {
            Vector3 centre = player.GetCenterPoint();
            Vector3 forward = attacker.transform.position - player.transform.position;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : player.transform.forward;

            // Drop cut records that are stale, so the dictionary does not grow without limit.
            foreach (Character cut in CutAt.Where(c => !c.Key || Time.time - c.Value > CutAgain)
                .Select(c => c.Key).ToList())
            {
                CutAt.Remove(cut);
            }

            foreach (Character target in Character.GetAllCharacters())
            {
                if (!target || target == player || target.IsDead() || CutAt.ContainsKey(target))
                    continue;
                if (!Thunderclap.Enemy(player, target))
                    continue;
                Vector3 point = target.GetCenterPoint();
                if (!Katana.InSwing(point - centre, forward, target.GetRadius(),
                        Plugin.CounterAreaRange.Value, Plugin.CounterAreaAngle.Value, AreaHeight))
                    continue;
                // A wall between the player and the target stops the cut.
                if (Physics.Linecast(centre, point, Thunderclap.Walls))
                    continue;

                HitData extra = Hit(player, target, weapon, Plugin.CounterAreaMultiplier.Value *
                    player.GetRandomSkillFactor(Skills.SkillType.Swords));
                target.Damage(extra);
                CutAt[target] = Time.time;
                KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, point,
                    Quaternion.LookRotation(extra.m_dir), ImpactFrame.InkHides);
                LocalFreeze(target, Plugin.ImpactFreeze.Value);

                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo(
                        $"counter cut on {target.m_name}: {extra.m_damage.GetTotalDamage():0} before resistances ({Vector3.Distance(centre, point):0.0} m away)");
            }

            // So is a tree: same arc, same reach.
            if (!Chop.On(weapon))
                return;
            int chopped = Chop.CutAround(player, weapon, centre, forward,
                Plugin.CounterAreaRange.Value, Plugin.CounterAreaAngle.Value, AreaHeight);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo(
                    $"counter chop: {chopped} trees, logs or stumps (chop {Chop.Damage(weapon):0}, tier {Chop.Tier(weapon)}, {Plugin.CounterAreaAngle.Value:0} degrees, {Plugin.CounterAreaRange.Value:0.#} m)");
        }
    }
}
