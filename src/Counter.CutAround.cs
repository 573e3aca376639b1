using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    // A parry with the katana strikes back at the attacker after a short delay, optionally playing a
    // swing animation for it. Other attackers parried shortly after are struck back with him.
    internal static partial class Counter
    {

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
