/*
 * Turns a parry with the katana into a delayed counter-strike. Start records the one pending
 * counter: player, attacker, whether the parried hit was ranged, parry time and a fresh id. It
 * then plays the daisho parry, the stance slash or a plain weapon swing, and schedules Strike
 * through a coroutine. Strike runs only if its id is still current, hits the attacker and every
 * other attacker parried within the gather window, then, after any melee parry, cuts every enemy
 * in the stroke and may chop trees. A daisho counter leaves its hit behind for WakizashiBeat. The
 * swing's animation speed is held by a lease that StepSwing refreshes every frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    /// <summary>
    /// The katana's answer to a parry: a strike on the parried attacker after a short delay, with an
    /// optional swing animation, and a cut across whoever else stands in the stroke.
    /// </summary>
    internal static partial class Counter
    {
        const float CounterPush = 5f;    // TakeDamage discards pushes under 2
        const float SwingTimeout = 0.6f; // the strike lands by this even when the swing reports no hit
        const float SwingMaxTime = 1f;   // and the swing is released whatever the checks say after this

        static bool _swinging;         // the counter's swing is still playing, so its speed is ours
        static bool _swingSeen;        // and the attack state has been seen: its end can be recognized
        /// <summary>
        /// Game time the counter's swing was triggered; the 0.3-second no-start check and the
        /// one-second limit are measured from it.
        /// </summary>
        static float _swingStart;

        /// <summary>
        /// True from PlaySwing until EndSwing, whether or not the lease is still current.
        /// </summary>
        internal static bool AnimationPlaying
        {
            get { return _swinging; }
        }

        /// <summary>
        /// Per frame while the counter's swing plays: holds its animation speed at the configured one,
        /// and lets go once the attack has played through, never began, or a second has passed.
        /// Nothing is written while <paramref name="paused"/>.
        /// </summary>
        internal static void StepSwing(Player player, Animator animator, bool paused)
        {
            if (!_swinging)
                return;

            // The lease no longer matches this player and animator, so the swing is given up.
            if (!_lease.Matches(player, animator))
            {
                EndSwing();
                return;
            }

            // The end of the swing is the attack state leaving once it has been seen. A swing that
            // never begins is released shortly, and any swing after a second.
            if (Time.time - _swingStart > SwingMaxTime
                || (!player.InAttack() && (_swingSeen || Time.time - _swingStart > 0.3f)))
                EndSwing();
            else
            {
                if (player.InAttack())
                    _swingSeen = true;

                // Paused frames keep the swing alive but write no speed.
                if (!paused)
                    _lease.Write(Plugin.CounterAnimationSpeed.Value);
            }
        }

        internal static void EndSwing()
        {
            // Recorded only on a real release; the lease is cleared every time.
            if (_swinging)
                Diagnostics.Record("counter animation released its speed");
            _swinging = false;
            _lease.Clear();
        }

        internal static bool OwnsSwing
        {
            // Both the swing flag and the lease must agree that the speed is this code's.
            get { return _swinging && _lease.Current; }
        }

        internal static void RecordGameSpeed(float speed)
        {
            // The game's own speed is passed to the lease only while a swing holds it.
            if (_swinging)
                _lease.GameSpeed(speed);
        }

        // How long a target cut by a counter is left out of the area cut.
        const float CutAgain = 0.15f;
        /// <summary>
        /// Example: with a counter pending from a parry at 10.0 s, another attacker parried at 10.6
        /// s joins it. At 11.2 s, or after the strike has landed, it starts a new counter instead.
        /// </summary>
        private const float GatherFor = 1f;

        // A parry of another attacker inside this window joins the pending counter instead of
        // replacing it.
        static Player _player;
        /// <summary>
        /// The pending counter's target; Strike and Cancel clear it, so a second Strike for the
        /// same counter stops at its null check.
        /// </summary>
        static Character _attacker;
        /// <summary>
        /// Whether the parried hit was ranged; it is passed to the factor as reflected.
        /// </summary>
        static bool _ranged;
        /// <summary>
        /// Time of the parry that started the pending counter; OnSwingHit and the gather window
        /// measure from it.
        /// </summary>
        static float _parryTime;
        /// <summary>
        /// Raised for every new counter and on cancel. A scheduled strike carries the value it was
        /// started with and does nothing once that is stale.
        /// </summary>
        static int _id;

        /// <summary>
        /// Reads the character's private synced-animation field, through which the swing trigger is
        /// set.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        static readonly AnimationLease _lease = new AnimationLease();

        /// <summary>
        /// Reads the character's private animation-event component used for freeze frames.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEvent =
            AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");
        /// <summary>
        /// Other attackers parried within the gather window, each with whether its hit was ranged.
        /// The list is emptied on a new counter, on cancel and after each strike.
        /// </summary>
        static readonly List<(Character target, bool ranged)> AlsoParried
            = new List<(Character, bool)>();

        // When each was last cut, so one counter cannot cut a second time as the parried
        // hit connects.
        static readonly Dictionary<Character, float> CutAt = new Dictionary<Character, float>();

        /// <summary>
        /// Vertical extent of the stroke, shared by the cut and the tree chop.
        /// </summary>
        internal const float AreaHeight = 3f;

        // The daisho counter's hit, kept for the wakizashi's beat that follows it.
        static Player _beatPlayer;
        /// <summary>
        /// Set only by a daisho counter's strike and consumed by the next WakizashiBeat for that
        /// player.
        /// </summary>
        static Character _beatAttacker;
        static float _beatFactor; // the katana's factor of the parried attack, for the wakizashi's point

        internal static void Cancel(Player player)
        {
            // A swing whose lease belongs to this player is released even if the pending counter
            // is another player's.
            if (_lease.Player == player)
                EndSwing();

            if (_player != player)
                return;

            _id++; // a strike already scheduled finds itself out of date
            _player = null;
            _attacker = null;
            AlsoParried.Clear(); // the next counter must not strike with this one's attacks
            Diagnostics.Record("pending counter canceled on weapon removal");
        }

        // A counter that has begun: the animation played and the hit that followed it.
        internal static void Start(Player player, Character attacker, bool ranged)
        {
            // Counters can be switched off, and a missing attacker starts nothing.
            if (!Plugin.CounterEnabled.Value || !attacker)
                return;
            if (attacker.IsPlayer() && !Plugin.CounterInPvP.Value)
                return;

            // Parried again while the counter is still coming: the other attacker joins the
            // pending strike.
            if (_player == player && _attacker && attacker != _attacker
                && Time.time - _parryTime < GatherFor)
            {
                // An attacker already gathered is not added twice; the ranged flag of its first
                // parry is kept.
                if (!AlsoParried.Exists(p => p.target == attacker))
                    AlsoParried.Add((attacker, ranged));
                return;
            }

            // A new counter must not carry attackers gathered for the previous one.
            AlsoParried.Clear();
            SwingWarp.Cancel("parry counter took over", false);
            EndSwing();
            _player = player;
            _attacker = attacker;
            _ranged = ranged;
            _parryTime = Time.time;
            // Any strike still scheduled for an earlier counter is made stale.
            _id++;

            // The daisho's parry and the stance slash play their own animation before the strike.
            if (Daisho.Parries(player))
            {
                IaiStance.StartDaishoParry(player);
                // The delay is at least 0.11 s, so a configured 0.05 becomes 0.11; the daisho
                // animation gets that time before the hit.
                player.StartCoroutine(StrikeAfter(_id, Mathf.Max(Plugin.CounterDelay.Value, 0.11f)));
                return;
            }

            if (IaiStance.SlashOn && IaiStance.HoldsKatana(player))
            {
                IaiStance.StartSlash(player);
                player.StartCoroutine(StrikeAfter(_id, Mathf.Max(Plugin.CounterDelay.Value, 0.11f)));
                return;
            }

            // The plain swing plays only when enabled and when the weapon has an attack animation
            // to trigger.
            bool animated = Plugin.CounterAnimation.Value && PlaySwing(player);

            // With a swing, its hit usually strikes first; the timeout covers a swing that reports none.
            player.StartCoroutine(StrikeAfter(_id, animated ? SwingTimeout : Plugin.CounterDelay.Value));
        }

        internal static void OnSwingHit()
        {
            if (!_player)
                return;
            // Keeps the configured delay from the parry. Example: a delay of 0.4 s and a swing hit
            // 0.25 s after the parry waits 0.15 s more; a hit after 0.5 s strikes at once.
            float wait = Plugin.CounterDelay.Value - (Time.time - _parryTime);
            if (wait > 0f)
                _player.StartCoroutine(StrikeAfter(_id, wait));
            else
                Strike(_id);
        }

        static bool PlaySwing(Player player)
        {
            // A weapon with no attack or no attack animation plays no swing, and the strike falls
            // back to the plain delay.
            Attack attack = player.GetCurrentWeapon()?.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                return false;

            _lease.Begin(player, null, false);
            // When the attack has more than one chain level, "0" is appended to the trigger name.
            ZAnim(player).SetTrigger(attack.m_attackChainLevels > 1
                ? attack.m_attackAnimation + "0"
                : attack.m_attackAnimation);
            _swinging = true;
            _swingSeen = false;
            _swingStart = Time.time;
            return true;
        }

        /// <summary>
        /// Freezes a character's animation for a moment, on this machine only.
        /// </summary>
        internal static void LocalFreeze(Character character, float seconds)
        {
            // Zero or negative durations and missing characters freeze nothing.
            if (seconds <= 0f || !character)
                return;
            CharacterAnimEvent events = AnimEvent(character);
            if (events)
                events.FreezeFrame(seconds);
        }

        static IEnumerator StrikeAfter(int id, float seconds)
        {
            // The coroutine runs on the player, so it stops if that object is disabled or
            // destroyed.
            yield return new WaitForSeconds(seconds);
            Strike(id);
        }

        static void Strike(int id)
        {
            // A strike from a canceled or replaced counter does nothing.
            if (id != _id)
                return;

            Player player = _player;
            // The factor is formed as each strike lands, from the sword skill's roll and the block
            // skill at that moment.
            float Factor(bool reflected)
            {
                // Each hit rolls its own sword-skill factor, so the attacker and every joined
                // attacker can get different values.
                return Katana.CounterFactor(
                        player.GetRandomSkillFactor(Skills.SkillType.Swords),
                        player.GetSkillFactor(Skills.SkillType.Blocking),
                        reflected,
                        Plugin.CounterMultiplier.Value,
                        Plugin.BlockBonusMax.Value,
                        Plugin.ReflectMultiplier.Value)
                       * Katana.PreciseFactor(Plugin.ParryPrecise.Value, Plugin.ParryPreciseBonus.Value);
            }
            Character attacker = _attacker;
            bool ranged = _ranged;
            // Cleared before the checks, so the counter is used up even when its target is already
            // gone.
            _player = null;
            _attacker = null;

            if (!player || player.IsDead() || !attacker || attacker.IsDead())
                return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!Katana.IsKatana(weapon))
                return; // the slot changed while the animation played

            float factor = Factor(ranged);
            // The katana's damage scaled by the factor, unblockable and undodgeable.
            HitData hit = Hit(player, attacker, weapon, factor);
            attacker.Damage(hit);
            // Marks the attacker as just cut, so the area cut that follows passes over it.
            CutAt[attacker] = Time.time;
            KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, hit.m_point, Quaternion.LookRotation(hit.m_dir),
                ImpactFrame.InkHides);

            // Frozen frame, locally on both bodies; the daisho's is short, its wakizashi beat follows.
            bool daisho = IaiStance.DaishoPlaying(player, true);
            // A daisho counter freezes for 0.05 s regardless of the configured freeze, leaving
            // room for the wakizashi beat.
            float freeze = daisho ? 0.05f : Plugin.ImpactFreeze.Value;
            LocalFreeze(player, freeze);
            LocalFreeze(attacker, freeze);
            if (daisho)
            {
                IaiStance.HoldDaisho(player, freeze);
                // The hit is kept so WakizashiBeat can strike the same attacker with a share of
                // this factor.
                _beatPlayer = player;
                _beatAttacker = attacker;
                _beatFactor = factor;
            }
            else
                IaiStance.HoldSlash(player, freeze);
            ImpactFrame.Play(hit.m_point, true);

            // The skill is raised once per counter, however many targets it hits.
            player.RaiseSkill(Skills.SkillType.Swords, 1f);

            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo(
                    $"counter on {attacker.m_name}: {hit.m_damage.GetTotalDamage():0} before resistances "
                    + $"and stagger (x{factor:0.00} of the katana{(ranged ? ", reflected" : "")}"
                    + $"{(Plugin.ParryPrecise.Value ? ", precise" : "")}, "
                    + $"{Time.time - _parryTime:0.00} s after the parry)");

            // Every other parry that landed inside the window gets its own hit.
            bool anyMelee = !ranged;
            foreach ((Character target, bool joinedRanged) in AlsoParried)
            {
                if (!target || target.IsDead())
                    continue;

                float f = Factor(joinedRanged);
                HitData h = Hit(player, target, weapon, f);
                target.Damage(h);
                CutAt[target] = Time.time;
                KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, h.m_point, Quaternion.LookRotation(h.m_dir),
                    ImpactFrame.InkHides);
                LocalFreeze(target, Plugin.ImpactFreeze.Value);
                anyMelee |= !joinedRanged;
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo($"counter on {target.m_name}, parried with it: {h.m_damage.GetTotalDamage():0} "
                                       + $"before resistances and stagger (x{f:0.00} of the katana"
                                       + $"{(joinedRanged ? ", reflected" : "")})");
            }
            // Emptied so the next counter starts with no gathered attackers.
            AlsoParried.Clear();

            // A melee parry among them lets the stroke cut whoever else stands in it.
            if (anyMelee && Plugin.CounterArea.Value)
                CutAround(player, attacker, weapon);
        }

        /// <summary>
        /// The wakizashi's follow-up to a daisho counter: a frost-edged hit on the same attacker at a
        /// share of the katana's factor, and the cut around it.
        /// </summary>
        internal static void WakizashiBeat(Player player)
        {
            // Runs at most once per daisho counter, and only for the player who made it; the saved
            // hit is cleared before anything else.
            if (_beatPlayer != player)
                return;
            Character attacker = _beatAttacker;
            float factor = _beatFactor;
            _beatPlayer = null;
            _beatAttacker = null;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Only a held wakizashi delivers the beat; otherwise the saved hit is simply dropped.
            if (!Katana.IsThunderblood(weapon))
                return;

            // With the attacker dead or gone, the impact frame plays 1.5 m in front of the player
            // instead.
            Vector3 point = attacker && !attacker.IsDead()
                ? attacker.GetCenterPoint()
                : player.GetCenterPoint() + player.transform.forward * 1.5f;

            if (attacker && !attacker.IsDead())
            {
                // The katana's factor scaled by the wakizashi share, then turned partly to frost
                // by Frostify.
                HitData hit = Hit(player, attacker, weapon, factor * Plugin.WakizashiParryShare.Value);
                hit.m_damage = Daisho.Frostify(hit.m_damage);
                attacker.Damage(hit);
                KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, hit.m_point, Quaternion.LookRotation(hit.m_dir),
                    ImpactFrame.InkHides);
                LocalFreeze(attacker, Plugin.ImpactFreeze.Value);
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo($"wakizashi on {attacker.m_name}: {hit.m_damage.GetTotalDamage():0} "
                                       + $"before resistances (x{factor * Plugin.WakizashiParryShare.Value:0.00} of the katana, half frost)");
            }

            // The cut runs even when the attacker is gone; in wakizashi mode it skips the attacker
            // itself.
            if (Plugin.CounterArea.Value)
                CutAround(player, attacker, weapon, wakizashi: true);

            LocalFreeze(player, Plugin.ImpactFreeze.Value);
            IaiStance.HoldDaisho(player, Plugin.ImpactFreeze.Value);
            ImpactFrame.Play(point, true);
        }

        static HitData Hit(Player player, Character target, ItemDrop.ItemData weapon, float factor)
        {
            // Starts from the weapon's damage and multiplies every type by the factor; the other
            // fields make it a sword hit from the player that cannot be blocked or dodged.
            HitData hit = new HitData
            {
                m_damage = weapon.GetDamage()
            };
            hit.m_damage.Modify(factor);
            hit.m_point = target.GetCenterPoint();
            // Points from the player's center to the target's, which fixes the push direction and
            // the effect's facing.
            hit.m_dir = (hit.m_point - player.GetCenterPoint()).normalized;
            hit.m_attacker = player.GetZDOID();
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_toolTier = (short) weapon.m_shared.m_toolTier;
            hit.m_pushForce = CounterPush;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            return hit;
        }

        /// <summary>
        /// Cuts across what is in the stroke: the katana is swung, so whatever stands in it is cut,
        /// once each per <see cref="CutAgain"/>.
        /// </summary>
        static void CutAround(Player player, Character attacker, ItemDrop.ItemData weapon, bool wakizashi = false)
        {
            // The stroke aims at the attacker along the ground; when there is no attacker, or it
            // stands less than 1 cm off the player's position, it aims along the player's forward.
            Vector3 origin = player.GetCenterPoint();
            Vector3 direction = attacker
                ? attacker.transform.position - player.transform.position
                : player.transform.forward;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : player.transform.forward;

            // Entries older than 0.15 s, or for characters no longer present, are dropped first. A
            // mark written in this same frame is 0 s old and stays, so targets the strike just hit
            // are skipped.
            foreach (Character mark in CutAt.Where(c => !c.Key || Time.time - c.Value > CutAgain)
                         .Select(c => c.Key).ToList())
                CutAt.Remove(mark);

            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == player || c.IsDead())
                    continue;
                // The wakizashi cut ignores these marks and writes none, so it can strike enemies
                // the katana just cut.
                if (!wakizashi && CutAt.ContainsKey(c))
                    continue;
                if (wakizashi && c == attacker)
                    continue;
                // Only characters Thunderclap.Enemy accepts as the player's enemies are cut.
                if (!Thunderclap.Enemy(player, c))
                    continue;

                Vector3 point = c.GetCenterPoint();
                // The target must fall inside the configured range and angle of the stroke and
                // within its height, allowing for its radius.
                if (!Katana.InSwing(
                        point - origin, direction, c.GetRadius(),
                        Plugin.CounterAreaRange.Value, Plugin.CounterAreaAngle.Value,
                        AreaHeight))
                    continue;
                if (Physics.Linecast(origin, point, Thunderclap.Walls))
                    continue; // a struck target is in the open ahead, and behind a wall it is not

                // Each cut rolls its own sword-skill factor, times the area multiplier, and for
                // the wakizashi also times its share.
                HitData hit = Hit(player, c, weapon, Plugin.CounterAreaMultiplier.Value * player.GetRandomSkillFactor(Skills.SkillType.Swords) * (wakizashi ? Plugin.WakizashiParryShare.Value : 1f));
                if (wakizashi)
                    hit.m_damage = Daisho.Frostify(hit.m_damage);
                c.Damage(hit);
                if (!wakizashi) CutAt[c] = Time.time;
                KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, point, Quaternion.LookRotation(hit.m_dir),
                    ImpactFrame.InkHides);
                LocalFreeze(c, Plugin.ImpactFreeze.Value);
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo(
                        $"counter cut on {c.m_name}: {hit.m_damage.GetTotalDamage():0} before resistances "
                        + $"({Vector3.Distance(origin, point):0.0} m away)");
            }

            // Trees are chopped only by the katana's own cut, and only when Chop.On accepts the
            // weapon.
            if (wakizashi || !Chop.On(weapon))
                return;
            // Uses the same origin, direction, range, angle and height as the cut, and returns how
            // many trees, logs or stumps it hit, for logging.
            int chopped = Chop.CutAround(player, weapon, origin, direction,
                Plugin.CounterAreaRange.Value, Plugin.CounterAreaAngle.Value, AreaHeight);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"counter chop: {chopped} trees, chopped or stumps "
                                   + $"(chop {Chop.Damage(weapon):0}, tier {Chop.Tier(weapon)}, "
                                   + $"{Plugin.CounterAreaAngle.Value:0} degrees, {Plugin.CounterAreaRange.Value:0.#} m)");
        }
    }
}
