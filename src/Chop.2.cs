using System.Collections.Generic;
using UnityEngine;

namespace Iaido_Katana
{
    // Felling a tree with the katana.  The hit carries chop damage and a declared
    // tool tier, both taken from the steel or flametal settings, and is credited to
    // woodcutting.
    internal static class Chop
    {
        const float Near = 1f;

        internal static bool On(ItemDrop.ItemData weapon)
            => Plugin.ChopOn.Value && Katana.IsKatana(weapon);

        internal static float Damage(ItemDrop.ItemData weapon)
            => Plugin.IsFlametal(weapon) ? Plugin.FlametalChop.Value : Plugin.SteelChop.Value;
        internal static int Tier(ItemDrop.ItemData weapon)
            => Plugin.IsFlametal(weapon) ? Plugin.FlametalChopTier.Value : Plugin.SteelChopTier.Value;

        static int? _mask;
        // The mask is resolved on first use and kept.
        internal static int Mask =>
            _mask ?? (_mask = UnityEngine.LayerMask.GetMask("Default", "static_solid",
                "Default_small")).Value;

        internal static IDestructible Tree(Collider collider)
        {
            var destructible = collider ? collider.GetComponentInParent<IDestructible>() : null;
            var component = destructible as Component;
            return component != null && component
                && destructible.GetDestructibleType() == DestructibleType.Tree
                    ? destructible : null;
        }

        internal static void Hit(Player player, ItemDrop.ItemData weapon, IDestructible tree, Vector3 point, Vector3 dir)
        {
            var hit = new HitData();
            hit.m_damage.m_chop = Damage(weapon);
            hit.m_toolTier = (short)Tier(weapon);
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_attacker = player.GetZDOID();
            hit.m_skill = Skills.SkillType.WoodCutting;
            hit.m_hitType = HitData.HitType.PlayerHit;
            tree.Damage(hit);
        }

        // One damage per tree, and walls shield: the next tree is not struck through this one.
        internal static int CutAround(Player player, ItemDrop.ItemData weapon, Vector3 from, Vector3 ahead, float range, float angle, float height)
        {
            var hit = new HashSet<IDestructible>();
            foreach (var col in Physics.OverlapSphere(from, Mathf.Max(range, height) + 1f, Mask))
            {
                var tree = Tree(col);
                if (tree == null || hit.Contains(tree)) continue;
                var at = Closest(col, from);
                var rel = at - from;
                if (!(new Vector3(rel.x, 0f, rel.z).sqrMagnitude < Near * Near && Vector3.Dot(new Vector3(rel.x, 0f, rel.z), ahead) > -0.1f && Mathf.Abs(rel.y) <= height
                    || Katana.InSwing(rel, ahead, 0f, range, angle, height))) continue;
                if (Blocked(from, at, tree)) continue;
                hit.Add(tree);
                var delta = at - from;
                Hit(player, weapon, tree, at, delta.sqrMagnitude > 0.0001f ? delta.normalized : ahead);
            }
            return hit.Count;
        }

        // Boxes, spheres, capsules and convex meshes give an exact closest point.
        // Anything else is approximated by its bounds.
        static Vector3 Closest(Collider collider, Vector3 from) =>
            collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
                || (collider is MeshCollider mesh && mesh.convex) ? collider.ClosestPoint(from) : collider.ClosestPointOnBounds(from);

        static bool Blocked(Vector3 from, Vector3 point, IDestructible tree)
            => Physics.Linecast(from, point, out var hit, Thunderclap.Walls) && Tree(hit.collider) != tree;
    }
}
