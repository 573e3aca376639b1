using System.Collections.Generic;
using UnityEngine;

namespace Iaido_Katana
{
    // Felling a tree with the katana.  The hit carries chop damage and a declared
    // tool tier, both taken from the steel or flametal settings, and is credited to
    // woodcutting.
    internal static partial class Chop
    {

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
    }
}
