using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Iaido_Katana
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public partial class Plugin : BaseUnityPlugin
    {

        private partial struct BaseMoveset
        {
        }

        // drops the settings that went away from the main config file: the
        // named ones (Section.Key), all that nothing reads when none are named
        private void DropOldSettings(params (string section, string key)[] old)
        {
            try
            {
                var orphaned = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
                if (orphaned is null)
                {
                    return;
                }
                var defs = old.Length > 0
                    ? old.Select(o => new ConfigDefinition(o.section, o.key)).ToList()
                    : orphaned.Keys.ToList();
                int dropped = 0;
                foreach (var def in defs)
                {
                    if (orphaned.Remove(def))
                    {
                        dropped++;
                    }
                }
                if (dropped == 0)
                {
                    return;
                }
                Config.Save();
                Log.LogInfo($"config: {dropped} old settings removed from the file");
            }
            catch (Exception e)
            {
                Log.LogWarning("old settings stay in the config file: " + e.Message);
            }
        }

        private static void AddKatana(string prefabName, string basePrefab, string token,
            Action<ItemDrop.ItemData.SharedData> applyStats, string look, Color tint,
            string station, int stationLevel, (string item, int amount, int perLevel)[] recipe,
            string idol)
        {
            var katana = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (!katana)
            {
                Log.LogError($"{basePrefab} not found, {prefabName} is not added");
                return;
            }
            var shared = katana.GetComponent<ItemDrop>().m_itemData.m_shared;
            float aspBase = shared.m_blockPower;  // the clone's own block power
            applyStats(shared);
            ParryClank.Prepare(shared, token);
            Katana.BaseBlockPower[token] = aspBase;
            KatanaShared.Add(shared);
            if (prefabName == "IaidoKatanaFlametal")
            {
                FlametalShared.Add(shared);
            }
            ApplyAttackSettings();
            BaseMoves[shared] = new BaseMoveset
            {
                State = shared.m_animationState,
                Attack = shared.m_attack.m_attackAnimation,
                AttackChain = shared.m_attack.m_attackChainLevels,
                AttackRandom = shared.m_attack.m_attackRandomAnimations,
                Heavy = shared.m_secondaryAttack.m_attackAnimation,
                HeavyChain = shared.m_secondaryAttack.m_attackChainLevels,
                HeavyRandom = shared.m_secondaryAttack.m_attackRandomAnimations,
            };
            ApplyMoveSettings();
            if (!KatanaModelOn.Value || !KatanaModel.Apply(katana, look))
            {
                Tint(katana, tint);
            }

            // Cost per level on each recipe item, so the katanas upgrade like the
            // vanilla two-handers. A recipe item the game does not have gets a
            // log line.
            foreach (var missing in recipe.Where(x =>
                !PrefabManager.Instance.GetPrefab(x.item)))
            {
                Log.LogWarning($"{prefabName} recipe: item '{missing.item}' does not exist in this game version");
            }
            bool hasIdol = PrefabManager.Instance.GetPrefab(idol);
            if (!hasIdol)
            {
                Log.LogWarning($"{prefabName} recipe: idol '{idol}' does not exist in this game version");
            }
            var reqs = recipe.Select(r => new RequirementConfig(r.item, r.amount, r.perLevel, true))
                             .ToList();
            if (hasIdol)
            {
                // the idol is one thing to make a katana, none to upgrade it
                reqs.Add(new RequirementConfig(idol, 1, 0, false));
            }
            var itemConfig = new ItemConfig
            {
                Name = token,
                Description = $"{token}_desc",
                CraftingStation = station,
                MinStationLevel = stationLevel,
                Requirements = reqs.ToArray()
            };
            var icon = RenderManager.Instance.Render(
                new RenderManager.RenderRequest(katana)
                {
                    Rotation = RenderManager.IsometricRotation,
                    UseCache = false
                });
            if (icon)
            {
                itemConfig.Icons = new[] { icon };
            }
            var item = new CustomItem(katana, false, itemConfig);
            var resources = item.Recipe?.Recipe?.m_resources;
            if (hasIdol && resources != null && resources.Length > 0)
            {
                // the idol, the last requirement
                resources[resources.Length - 1].m_upgraderResource = true;
            }
            ItemManager.Instance.AddItem(item);
        }
    }
}
