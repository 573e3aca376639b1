/*
 * Finds the trees a katana swing reaches and deals them chop damage set by the blade's material.
 * CutAround collects colliders in a sphere, keeps those whose owner is a tree, measures each from
 * its nearest surface point, and accepts it if it sits right at the hilt or inside the swing shape
 * that Katana.InSwing tests. A tree is then skipped if a wall crosses the line to it, and
 * otherwise takes one Hit. Damage and tier come from Plugin config entries, and On gates the
 * feature on the chop switch and on the weapon being a katana.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Iaido_Katana
{
    internal static partial class Chop
    {
        /// <summary>
        /// Holds the layer mask once it has been built, so the layer names are looked up only on
        /// the first read of Mask.
        /// </summary>
        private static int? _mask;
        /// <summary>
        /// Compared against a squared horizontal distance, so this admits trunks within one unit of
        /// the hilt.
        /// </summary>
        private const float Near = 1f;

        /// <summary>
        /// The mask is the bit union of the three named layers, and it is stored in _mask by the
        /// same expression that first returns it.
        /// </summary>
        internal static int Mask => _mask ?? ( _mask = LayerMask.GetMask( "Default", "static_solid", "Default_small" ) ).Value;

        internal static bool On( ItemDrop.ItemData weapon ) => Plugin.ChopOn.Value && Katana.IsKatana( weapon );
        /// <summary>
        /// Thunderblood is checked before flametal, so a weapon that passes both tests gets the
        /// thunderblood value, and everything else falls to steel.
        /// </summary>
        internal static float Damage( ItemDrop.ItemData weapon ) => Katana.IsThunderblood( weapon ) ? Plugin.ThunderbloodChop.Value
            : Plugin.IsFlametal( weapon ) ? Plugin.FlametalChop.Value : Plugin.SteelChop.Value;
        /// <summary>
        /// Uses the same order of checks as Damage, so a hit's damage and its tool tier always come
        /// from the same material.
        /// </summary>
        internal static int Tier( ItemDrop.ItemData weapon ) => Katana.IsThunderblood( weapon ) ? Plugin.ThunderbloodChopTier.Value
            : Plugin.IsFlametal( weapon ) ? Plugin.FlametalChopTier.Value : Plugin.SteelChopTier.Value;

        // Only vegetation: chopping a wall or a stone isn't what the katana is for.
        internal static IDestructible Tree( Collider collider )
        {
            // GetComponentInParent also searches the collider's ancestors, so a trunk's child
            // collider resolves to the tree object that owns it.
            var tree = collider ? collider.GetComponentInParent<IDestructible>() : null;
            // The Component cast together with Unity's bool test rejects a destroyed tree that is
            // still referenced, as well as any implementation that is not a component.
            return tree is Component part && part && tree.GetDestructibleType() == DestructibleType.Tree ? tree : null;
        }

        /// <summary>
        /// share scales only the chop damage, never the tool tier; for example, a configured damage
        /// of 40 with share .5 sends 20 chop at full tier.
        /// </summary>
        internal static void Hit( Player player, ItemDrop.ItemData weapon, IDestructible tree, Vector3 point, Vector3 dir, float share = 1f )
        {
            var hit = new HitData();
            hit.m_damage.m_chop = Damage( weapon ) * share;
            hit.m_toolTier = (short) Tier( weapon );
            hit.m_point = point;
            hit.m_dir = dir;
            // The attacker is named by the player's network id, and the skill is woodcutting
            // rather than the weapon's own skill.
            hit.m_attacker = player.GetZDOID();
            hit.m_skill = Skills.SkillType.WoodCutting;
            hit.m_hitType = HitData.HitType.PlayerHit;
            tree.Damage( hit );
        }

        // The blade's swept volume, found exactly like the swing: every trunk within
        // the reach and inside the arc. Returns how many were met.
        internal static int CutAround( Player player, ItemDrop.ItemData weapon,
            Vector3 from, Vector3 ahead, float range, float angle, float height )
        {
            // A tree with several colliders is struck once, and this set's size is the count
            // returned to the caller.
            var done = new HashSet<IDestructible>();
            // The radius is the larger of reach and height plus one, so tall trunks and near edges
            // are gathered; for example, reach 2.5 and height 3 give 4. Each collider is then
            // filtered precisely.
            foreach ( var collider in Physics.OverlapSphere( from, Mathf.Max( range, height ) + 1f, Mask ) )
            {
                var tree = Tree( collider );
                if ( tree == null || done.Contains( tree ) )
                    continue;
                // Distance and direction are taken to the trunk's surface nearest the hilt, so a
                // thick trunk counts by its bark.
                var point = Closest( collider, from );
                var d = point - from;
                var flat = d;
                flat.y = 0f;
                // Within the blade's height, or into the arc like any other target.
                bool atHilt = flat.sqrMagnitude < Near && Vector3.Dot( flat, ahead ) > -0.1f && Mathf.Abs( d.y ) <= height;
                // The hilt test admits a trunk that is too close for the swing shape to catch, as
                // long as it is not clearly behind along ahead and lies within the blade's height.
                if ( !atHilt && !Katana.InSwing( d, ahead, 0f, range, angle, height ) )
                    continue;
                // A tree is marked done only after it passes the wall test, so a tree blocked at
                // one collider can still be struck through another of its colliders.
                if ( Blocked( from, point, tree ) )
                    continue;
                done.Add( tree );
                // When the point lies within about a centimetre of from, the normalised offset
                // would be meaningless, so the swing direction is used instead.
                Hit( player, weapon, tree, point, d.sqrMagnitude > 0.0001f ? d.normalized : ahead );
            }
            return done.Count;
        }

        // Where the blade meets, not the collider's centre. Only convex shapes may be asked:
        // an ordinary MeshCollider throws on any closest-point query, and every stone of the
        // world is one.
        private static Vector3 Closest( Collider collider, Vector3 from ) =>
            collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || collider is MeshCollider convex && convex.convex
                ? collider.ClosestPoint( from )
                : collider.ClosestPointOnBounds( from );

        // Only a wall the tree stands behind stops the blade.
        private static bool Blocked( Vector3 from, Vector3 point, IDestructible tree )
        {
            // Thunderclap.Walls layers are cast against. A hit on the tree's own collider does not
            // count as a wall, but any other collider does, including another tree.
            return Physics.Linecast( from, point, out var wall, Thunderclap.Walls ) && !ReferenceEquals( Tree( wall.collider ), tree );
        }
    }
}
