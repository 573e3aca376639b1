using System;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // Every action that drives the animator's speed goes through one lease. The lease
    // records who owns the speed and always restores the game's speed afterwards.
    internal static partial class AnimationSafety
    {
        internal const float EntryGrace = 0.5f;
        internal const float StallSeconds = 4f;
        internal const float SpeedTolerance = 0.0001f;
        internal const float ProgressTolerance = 0.00001f;

        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        internal static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        internal static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEvent =
            AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");
        internal static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseTimer =
            AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");
        internal static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseSpeed =
            AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseSpeed");

        internal sealed class SpeedState
        {
            internal float GameSpeed;
            internal float LastSpeed;
            internal bool Written;

            internal void Write(float speed)
            {
                LastSpeed = speed;
                Written = true;
            }

            internal bool Restore(float current, out float speed)
            {
                speed = GameSpeed;
                bool valid = Written && Math.Abs(current - LastSpeed) <= SpeedTolerance;
                Written = false;
                return valid;
            }
        }

        internal sealed class Progress
        {
            bool _seen;
            int _state, _next;
            float _time, _nextTime, _held;

            internal void Reset() { _seen = false; _held = 0f; }
            internal bool Step(int state, float time, int next, float nextTime, bool paused, float dt)
            {
                bool changed = !_seen || state != _state || next != _next
                    || Math.Abs(time - _time) > ProgressTolerance
                    || Math.Abs(nextTime - _nextTime) > ProgressTolerance;
                _seen = true;
                _state = state;
                _next = next;
                _time = time;
                _nextTime = nextTime;
                _held = changed || paused ? 0f : _held + Math.Max(0f, dt);
                return _held >= StallSeconds;
            }
        }

        internal static bool SameOwner(object player, object animator, object weapon, object attack,
            object currentPlayer, object currentAnimator, object currentWeapon, object currentAttack,
            bool requireAttack)
            => player != null && animator != null && weapon != null
               && player == currentPlayer && animator == currentAnimator && weapon == currentWeapon
               && (!requireAttack || (attack != null && attack == currentAttack));

        internal static int AttackLayer(Animator animator)
        {
            for (int a = 0; a < animator.layerCount; a++)
            {
                if (a > 0 && animator.GetLayerWeight(a) <= 0f) continue;
                if (animator.GetCurrentAnimatorStateInfo(a).IsTag("attack")) return a;
                if (animator.IsInTransition(a) && animator.GetNextAnimatorStateInfo(a).IsTag("attack")) return a;
            }
            return 0;
        }

        internal static bool Attacking(Animator animator)
        {
            if (!animator || !animator.isInitialized) return false;
            for (int a = 0; a < animator.layerCount; a++)
            {
                if (a > 0 && animator.GetLayerWeight(a) <= 0f) continue;
                if (animator.GetCurrentAnimatorStateInfo(a).IsTag("attack")) return true;
                if (animator.IsInTransition(a) && animator.GetNextAnimatorStateInfo(a).IsTag("attack")) return true;
            }
            return false;
        }
    }

    internal sealed class AnimationLease
    {
        readonly AnimationSafety.SpeedState _speed = new AnimationSafety.SpeedState();
        readonly AnimationSafety.Progress _progress = new AnimationSafety.Progress();
        internal Player Player;
        internal Animator Animator;
        ItemDrop.ItemData _weapon;
        Attack _attack;
        bool _requireAttack;

        internal void Begin(Player player, Attack attack, bool requireAttack)
        {
            Clear(); Player = player;
            Animator = player ? AnimationSafety.AnimatorOf(player) : null;
            _weapon = player ? player.GetCurrentWeapon() : null;
            _attack = attack; _requireAttack = requireAttack;
            if (!Animator) return;
            var ev = AnimationSafety.AnimEvent(Player);
            // During a hit pause the animator runs at zero; the speed to return to is the pause's.
            _speed.GameSpeed = ev && AnimationSafety.PauseTimer(ev) > 0f ? AnimationSafety.PauseSpeed(ev) : Animator.speed;
        }
        internal bool Matches(Player player, Animator animator)
            => player && animator && animator.isInitialized && player == Player.m_localPlayer && !player.IsDead() && !player.InDodge() && !player.IsStaggering()
               && AnimationSafety.SameOwner(Player, Animator, _weapon, _attack,
                    player, animator, player.GetCurrentWeapon(), AnimationSafety.CurrentAttack(player), _requireAttack);
        internal bool Current => Player && Animator && Matches(Player, Animator);
        internal void GameSpeed(float speed) => _speed.GameSpeed = speed;
        internal void Write(float speed) { _speed.Write(speed); Animator.speed = speed; }
        internal bool Stalled(float dt, bool paused)
        {
            if (!_speed.Written || !Animator) { _progress.Reset(); return false; }
            int layer = AnimationSafety.AttackLayer(Animator);
            var current = Animator.GetCurrentAnimatorStateInfo(layer);
            var next = Animator.IsInTransition(layer) ? Animator.GetNextAnimatorStateInfo(layer) : default;
            return _progress.Step(current.fullPathHash, current.normalizedTime,
                next.fullPathHash, next.normalizedTime, paused, dt);
        }
        internal void Restore()
        {
            if (!Animator) { _speed.Written = false; return; }
            var ev = Player ? AnimationSafety.AnimEvent(Player) : null;
            if (ev && AnimationSafety.PauseTimer(ev) > 0f)
            {
                if (_speed.Restore(AnimationSafety.PauseSpeed(ev), out float speed))
                    AnimationSafety.PauseSpeed(ev) = speed;
            }
            else if (_speed.Restore(Animator.speed, out float speed)) Animator.speed = speed;
        }
        internal void Clear()
        {
            Restore();
            Player = null; Animator = null; _weapon = null; _attack = null; _progress.Reset();
        }
    }
}
