/*
 * Holds one claim on the local player's animator speed for the length of an attack. Begin records
 * the player, animator, weapon and, optionally, attack, together with the speed the game was
 * using. Write sets the animator's speed and marks that speed as owned; Matches and Current check
 * that the same owners are still in place and that the player can still act; Stalled reports an
 * animation that has stopped advancing. Restore returns the recorded speed only if the live speed,
 * or the paused speed, is still the one written, and Clear restores before it forgets the owners.
 */
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // One attack's claim on one player's animator. It owns the speed the game used
    // before our first write, writes the total at the end of the game's own update,
    // and gives the player back -- at the same speed, on his own path -- when the
    // attack is wrong, the animator has been destroyed, the game slows him
    // itself, or he stops following the animation we began.
    internal sealed partial class AnimationLease
    {
        /// <summary>
        /// Read by Current to re-check the lease against its own player and animator.
        /// </summary>
        internal Player Player;
        internal Animator Animator;

        private readonly AnimationSafety.SpeedState _speed = new AnimationSafety.SpeedState();
        private readonly AnimationSafety.Progress _progress = new AnimationSafety.Progress();
        private ItemDrop.ItemData _weapon;
        private Attack _attack;
        /// <summary>
        /// When set, the game's current attack must stay the attack given to Begin; otherwise only
        /// player, animator and weapon are compared.
        /// </summary>
        private bool _requireAttack;

        internal void Begin( Player player, Attack attack, bool requireAttack )
        {
            // Any earlier claim is handed back first, so its speed is restored before the new base
            // speed is read.
            Clear();
            Player = player;
            // A destroyed or missing player leaves Animator null, and Begin then records no base
            // speed.
            Animator = player ? AnimationSafety.AnimatorOf( player ) : null;
            _weapon = player ? player.GetCurrentWeapon() : null;
            _attack = attack;
            _requireAttack = requireAttack;
            if ( !Animator )
                return;
            // Valheim prewarms attacks on this same animator while paused; its recorded speed,
            // not the misleading live speed 0, is what the body was doing before we touch it.
            var events = AnimationSafety.AnimEvent( player );
            // A positive pause timer means the animator is paused, so the recorded pause speed is
            // taken instead of the live speed.
            _speed.GameSpeed = events && AnimationSafety.PauseTimer( events ) > 0f ? AnimationSafety.PauseSpeed( events ) : Animator.speed;
        }

        /// <summary>
        /// Besides the owner match, the player must be the local player, and must be alive, not
        /// dodging and not staggering.
        /// </summary>
        internal bool Matches( Player player, Animator animator ) =>
            player && animator && animator.isInitialized &&
            player == global::Player.m_localPlayer && !player.IsDead() && !player.InDodge() &&
            !player.IsStaggering() &&
            AnimationSafety.SameOwner( Player, Animator, _weapon, _attack, player, animator,
                player.GetCurrentWeapon(), AnimationSafety.CurrentAttack( player ), _requireAttack );

        internal bool Current => Player && Animator && Matches( Player, Animator );

        /// <summary>
        /// Replaces the recorded base speed, which is the value Restore will later hand back.
        /// </summary>
        internal void GameSpeed( float speed ) => _speed.GameSpeed = speed;

        /// <summary>
        /// Animator must be set and alive when this is called, because the speed is written
        /// straight to it.
        /// </summary>
        internal void Write( float speed )
        {
            _speed.Write( speed );
            Animator.speed = speed;
        }

        // The body is held while its animation still ADVANCES. A legitimate hold -- the katana's
        // final beat -- waits at its end, and the timeout is only for a clock that has stopped.
        // Measured here, a paused animator holds its time exactly, and an animation occasionally
        // empties the whole mask for only a frame or two at its joint; any motion in any layer (an
        // entering time included at the source) restarts the count, so those two cannot be mistaken
        // for a stall while a true one still ends the commitment.
        internal bool Stalled( float dt, bool paused )
        {
            // Before the first write, or once the animator is gone, the stall count starts over
            // and no stall is reported.
            if ( !_speed.Written || !Animator )
            {
                _progress.Reset();
                return false;
            }
            // The layer is chosen again on each call, so a switch to another layer shows up as a
            // changed state hash, which counts as movement.
            int layer = AnimationSafety.AttackLayer( Animator );
            var current = Animator.GetCurrentAnimatorStateInfo( layer );
            // When not in transition, the default state info gives a hash and time of zero, which
            // stay constant and so do not count as movement.
            var next = Animator.IsInTransition( layer ) ? Animator.GetNextAnimatorStateInfo( layer ) : default;
            return _progress.Step( current.fullPathHash, current.normalizedTime, next.fullPathHash, next.normalizedTime, paused, dt );
        }

        internal void Restore()
        {
            // With the animator destroyed there is nothing to write back, so only the claim is
            // dropped.
            if ( !Animator )
            {
                _speed.Written = false;
                return;
            }
            var events = Player ? AnimationSafety.AnimEvent( Player ) : null;
            // While paused, both the comparison and the write use the recorded pause speed, the
            // same value Begin reads in that case.
            if ( events && AnimationSafety.PauseTimer( events ) > 0f )
            {
                if ( _speed.Restore( AnimationSafety.PauseSpeed( events ), out var speed ) )
                    AnimationSafety.PauseSpeed( events ) = speed;
                return;
            }
            // When not paused, the live speed is compared and written, and only if it still equals
            // the last write.
            if ( _speed.Restore( Animator.speed, out var gameSpeed ) )
                Animator.speed = gameSpeed;
        }

        /// <summary>
        /// Restore runs before the references are cleared, because it needs Player and Animator to
        /// write the speed back.
        /// </summary>
        internal void Clear()
        {
            Restore();
            Player = null;
            Animator = null;
            _weapon = null;
            _attack = null;
            _progress.Reset();
        }
    }
}
