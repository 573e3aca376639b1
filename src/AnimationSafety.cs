/*
 * Shared helpers for taking over a player's animator speed and handing it back. The field
 * references give by-reference access to private game fields: the current attack, the animator,
 * the animation event component, and that component's pause timer and pause speed. Attacking and
 * AttackLayer look for an attack-tagged state on the base layer or on any weighted layer.
 * SpeedState remembers the game's own speed and the last speed written, so the game's speed is
 * returned only if nobody has changed it since. Progress counts how long the animation has stood
 * still, which is how a stall is detected.
 */
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    internal static partial class AnimationSafety
    {
        internal const float EntryGrace = .5f;
        /// <summary>
        /// The number of seconds of unpaused animation with no change before Progress.Step reports
        /// a stall.
        /// </summary>
        internal const float StallSeconds = 4f;
        /// <summary>
        /// A live speed within this amount of the last written speed still counts as the speed this
        /// code wrote.
        /// </summary>
        internal const float SpeedTolerance = .0001f;
        /// <summary>
        /// Normalised-time changes at or below this amount count as no movement.
        /// </summary>
        internal const float ProgressTolerance = .00001f;

        /// <summary>
        /// Each reference is resolved once, when the type initialises, by field name; after that it
        /// reads and writes the private field directly.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>( "m_currentAttack" );
        internal static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>( "m_animator" );
        internal static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEvent = AccessTools.FieldRefAccess<Character, CharacterAnimEvent>( "m_animEvent" );
        internal static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseTimer = AccessTools.FieldRefAccess<CharacterAnimEvent, float>( "m_pauseTimer" );
        internal static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseSpeed = AccessTools.FieldRefAccess<CharacterAnimEvent, float>( "m_pauseSpeed" );

        /// <summary>
        /// Arguments are typed object, so == compares references rather than using Unity's
        /// destroyed-object equality. Player, animator and weapon must all be non-null and
        /// identical to the current ones, and the attack is compared only when requireAttack is
        /// set.
        /// </summary>
        internal static bool SameOwner( object player, object animator, object weapon, object attack,
            object currentPlayer, object currentAnimator, object currentWeapon, object currentAttack, bool requireAttack ) =>
            player != null && animator != null && weapon != null && player == currentPlayer &&
            animator == currentAnimator && weapon == currentWeapon && (!requireAttack || (attack != null && attack == currentAttack));

        /// <summary>
        /// Returns the first layer that is playing an attack, or blending into one; with no such
        /// layer it returns 0, the same value as an attack on the base layer. Unlike Attacking, it
        /// does not check the animator itself.
        /// </summary>
        internal static int AttackLayer( Animator animator )
        {
            for ( int i = 0; i < animator.layerCount; i++ )
            {
                // Layer 0 is always examined, whatever its weight; other layers are examined only
                // while they carry weight.
                if ( i > 0 && animator.GetLayerWeight( i ) <= 0f )
                    continue;
                if ( animator.GetCurrentAnimatorStateInfo( i ).IsTag( "attack" ) ||
                     animator.IsInTransition( i ) && animator.GetNextAnimatorStateInfo( i ).IsTag( "attack" ) )
                    return i;
            }
            return 0;
        }

        // Valheim plays attack animations on weighted layers, so every weighted layer
        // is checked, including one in transition into an attack.
        internal static bool Attacking( Animator animator )
        {
            if ( !animator || !animator.isInitialized )
                return false;
            for ( int i = 0; i < animator.layerCount; i++ )
            {
                if ( i > 0 && animator.GetLayerWeight( i ) <= 0f )
                    continue;
                if ( animator.GetCurrentAnimatorStateInfo( i ).IsTag( "attack" ) ||
                     animator.IsInTransition( i ) && animator.GetNextAnimatorStateInfo( i ).IsTag( "attack" ) )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks the speed the game had before any write, the last speed written, and whether a
        /// write is outstanding.
        /// </summary>
        internal sealed partial class SpeedState
        {
            internal float GameSpeed;
            internal float LastSpeed;
            internal bool Written;

            internal void Write( float speed )
            {
                LastSpeed = speed;
                Written = true;
            }

            /// <summary>
            /// Always clears Written and hands back GameSpeed. It returns true only if the current
            /// speed still equals the last write; for example, after a write of 1.4 and the game
            /// setting 0.2, it returns false, so the game's 0.2 is left in place.
            /// </summary>
            internal bool Restore( float current, out float speed )
            {
                speed = GameSpeed;
                bool owned = Written && Mathf.Abs( current - LastSpeed ) <= SpeedTolerance;
                Written = false;
                return owned;
            }
        }

        /// <summary>
        /// Remembers the last state hashes and times seen, and how long they have held still.
        /// </summary>
        internal sealed partial class Progress
        {
            private bool _seen;
            private int _state;
            private int _next;
            private float _time;
            private float _nextTime;
            private float _held;

            internal void Reset()
            {
                _seen = false;
                _held = 0f;
            }

            internal bool Step( int state, float time, int next, float nextTime, bool paused, float dt )
            {
                // The first call after Reset always counts as movement. After that, any change of
                // state, of next state, or of either time beyond the tolerance counts as movement.
                bool moved = !_seen || state != _state || next != _next ||
                    Mathf.Abs( time - _time ) > ProgressTolerance || Mathf.Abs( nextTime - _nextTime ) > ProgressTolerance;
                _seen = true;
                _state = state;
                _next = next;
                _time = time;
                _nextTime = nextTime;
                // Movement or a pause sets the count back to zero, and a negative dt adds nothing.
                // At 0.02 seconds a frame, 200 frozen frames reach the 4 second limit, and true is
                // then returned every frame until something moves.
                _held = moved || paused ? 0f : _held + Mathf.Max( 0f, dt );
                return _held >= StallSeconds;
            }
        }
    }
}
