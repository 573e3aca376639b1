using System.Collections.Generic;
using UnityEngine;

namespace Iaido_Katana
{
    // Owns the animator speed of a katana swing until its hit lands, so the hit comes at
    // the moment measured for that attack, and learns the timings it did not know yet.
    internal static class SwingWarp
    {
        // The animator speed is held through a lease, so owners cannot undo one another.
        private static readonly AnimationLease _lease = new AnimationLease();
        // Seconds of animation from the start of each attack to its hit.
        private static readonly Dictionary<string, float> HitTimes = new Dictionary<string, float>
        {
            {"greatsword0", 0.62f}, {"greatsword1", 0.50f}, {"greatsword2", 0.64f},
            {"battleaxe_attack", 1.40f}, {"swing_sledge", 1.33f},
            {"shovel0", 0.301f}, {"shovel1", 0.314f}, {"shovel2", 0.34f},
            {"greatsword_secondary", 1.330f},
        };

        // Where the hit of each evened chain swing should land.
        private static readonly float[] EvenHitSeconds =
        {
            0.62f, 0.50f, 0.64f,
        };

        // Seconds from the hit until the attack ends.
        private static readonly Dictionary<string, float> AfterHitTimes = new Dictionary<string, float>
        {
            ["swing_sledge"] = 0.66f, ["shovel2"] = 0.66f, ["greatsword_secondary"] = 0.65f,
        };

        private static string _key;
        private static float _pace, _strikeBoost, _total, _animTime;
        private static bool _active, _hitDone, _seenAttack;
        private static float _startTime, _hitTime, _gameSpeed;
        private static Animator _animator;
        private static bool _cleared;
        // Whether a swing is still waiting for its hit.
        internal static bool Active { get { return _active && !_hitDone; } }

        internal static float HeavyRaiseEnd { get { return HitTimes["greatsword_secondary"] * Plugin.WindupShare.Value; }}

        private static bool _even;
        private static bool _foreignLogged;

        internal static void Begin(string key, float pace, float strikeBoost, float total, Player player, Attack attack)
        {
            Cancel("new katana attack", false);
            _lease.Begin(player, attack, true);
            _key = key;
            _pace = pace;
            _strikeBoost = strikeBoost;
            _total = total;
            _animTime = 0f;
            _hitDone = false;
            _seenAttack = false;
            _startTime = Time.time;
            _gameSpeed = 1f;
            _animator = null;
            _cleared = false;
            _even = false;
            _foreignLogged = false;
            _active = true;
            Diagnostics.Record("swing " + _key + " owns its attack speed");
        }

        // An evened chain swing: paced so its hit lands at the evened moment for its place
        // in the chain, or at the clip's own pace when the attack has a set length.
        internal static void BeginEven(string key, int chain, float total, Player player, Attack attack)
        {
            // A swing with no measured hit is taken to hit at 0.3 s.
            float hit, pace = HitTimes.TryGetValue(key, out hit) ? hit : 0.3f;
            float speed = total > 0f ? 1f
                    : pace / EvenHitSeconds[Mathf.Clamp(chain, 0, EvenHitSeconds.Length - 1)];
            Begin(key, speed, 1f, total, player, attack);
            _even = true;
        }

        internal static void OnHit()
        {
            if (!_active || _hitDone) return;
            // The attack may have moved on without this owner releasing cleanly.
            if (!_lease.Current) { Cancel("hit belongs to another attack"); return; }
            _hitDone = true;
            _hitTime = Time.time;
            _lease.Restore();
            if (HitTimes.ContainsKey(_key)) return;
            HitTimes[_key] = _animTime;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"learned swing timing {_key}: hit after {_animTime:0.00} s of animation");
        }

        internal static bool OverridesSpeedEvents
        {
            get
            {
                if (_active && !_lease.Current) Cancel("speed event belongs to another attack");
                return Active && _animator;
            }
        }

        internal static void RecordGameSpeed(float speed)
        {
            _gameSpeed = speed;
            _lease.GameSpeed(speed);
        }

        internal static void Cancel(string why, bool snapshot = true)
        {
            if (!_active) return;
            if (snapshot) Diagnostics.Snapshot("swing " + _key + " released, " + why, _lease.Player, _lease.Animator);
            else Diagnostics.Record("swing " + _key + " released, " + why);
            _active = false;
            _lease.Clear();
            _animator = null;
        }

        internal static void Step(Player player, Animator animator, float dt, bool paused)
        {
            if (!_active) return;
            if (!_lease.Matches(player, animator)) { Cancel("attack, weapon or player changed"); return; }
            if (!player.InAttack())
            {
                if (!_seenAttack && Time.time - _startTime <= 0.5f) return;
                End(animator);
                return;
            }
            _seenAttack = true;
            // A paused or stalled owned clip must not accumulate time and spring when
            // it moves again.
            if (_lease.Stalled(dt, paused)) { Cancel("owned animation made no progress"); return; }
            // With something other than a katana in hand the warp keeps running; this is
            // reported once.
            if (!_foreignLogged && Plugin.LogCounters.Value && !Katana.IsKatana(player.GetCurrentWeapon()))
            {
                _foreignLogged = true;
                Plugin.Log.LogInfo($"swing {_key} still warping with " +
                    $"{player.GetCurrentWeapon()?.m_shared.m_name ?? "no weapon"} in hand: animator speed " +
                    $"{animator.speed:0.00}, hit done {_hitDone}, animation time {_animTime:0.00} s");
            }
            // Pausing freezes time, so nothing is written or counted while paused.
            if (paused) return;
            if (!_hitDone)
            {
                float speed = SpeedAt(_animTime);
                if (speed > 0f) { _animator = animator; _lease.Write(speed); }
                else if (!_cleared) _lease.Restore();
            }
            _cleared = true;
            _animTime += dt * animator.speed;
        }

        private static void End(Animator animator)
        {
            _active = false;
            _lease.Clear();
            _animator = null;
            if (!_hitDone && Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"swing {_key} cut short, owned speed released, animator speed {animator.speed:0.00}");
            float dur = Time.time - _startTime;
            if (_hitDone && _seenAttack) AfterHitTimes[_key] = Time.time - _hitTime;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo(_hitDone
                    ? $"swing {_key} ended after {dur:0.00} s ({_hitTime - _startTime:0.00} s to the hit, {Time.time - _hitTime:0.00} s after it)"
                    : $"swing {_key} ended after {dur:0.00} s, {(_seenAttack ? "" : "never entered the attack animation, ")}no hit moment");
        }
        private static float SpeedAt(float animTime)
        {
            bool known = HitTimes.TryGetValue(_key, out float hit);
            if (_even)
            {
                // With nothing known for this swing there is no answer: the clip plays
                // at its own speed.
                if (!known || !Plugin.SwingTimeWarp.Value) return -1f;

                // With a set length and a known time after the hit, the clip is paced so
                // the hit, the time after it and the entry delay fit inside that length.
                if (_total > 0f && AfterHitTimes.TryGetValue(_key, out float afterHit))
                    return hit / Mathf.Max(0.2f, _total - afterHit - EntryDelay);
                return _pace;
            }
            float windup = Plugin.WindupShare.Value, windupSpeed = Plugin.WindupSpeed.Value;
            float strike = Katana.StrikeSpeed(windup, windupSpeed);
            // A raised strike speed takes the windup speed that keeps the hit in place.
            if (_strikeBoost > 1f && strike > 0f)
            {
                float raised = strike * _strikeBoost;
                float wind = Katana.WindupFor(windup, raised);
                if (wind > 0f) { strike = raised; windupSpeed = wind; }
            }
            if (!known || !Plugin.SwingTimeWarp.Value || strike <= 0f)
                return _pace == 1f ? -1f : _pace;

            // With a set length and a known time after the hit, the raise is paced so
            // the whole attack fits that length.
            if (_total > 0f && AfterHitTimes.TryGetValue(_key, out float after))
            {
                float beforeHit = strike * _pace,
                    raised = Katana.RaiseSpeedForTotal(hit, windup, beforeHit, EntryDelay, after, _total);
                return raised > 0f ? Katana.WarpSpeed(animTime, hit, windup, raised, beforeHit, 1f)
                    : Katana.WarpSpeed(animTime, hit, windup, windupSpeed, strike, _pace);
            }
            return Katana.WarpSpeed(animTime, hit, windup, windupSpeed, strike, _pace);
        }

        // How long an attack waits before its animation starts. Not tunable.
        private const float EntryDelay = 0.03f;
    }
}
