// Stand-in for Jotunn's ItemConfig and RequirementConfig: not the library; only what the mod sets.
// The game's Recipe is built here straight away, every name looked up through PrefabManager.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        // localization tokens ("$item_...") or plain text, put on the item's shared data
        public string Name { get; set; }
        public string Description { get; set; }
        // prefab name of the station the recipe needs, e.g. "forge"; empty for none
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public Sprite[] Icons { get; set; }

        // writes the texts and icons onto the item
        internal void Apply(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name))
                shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description))
                shared.m_description = Description;
            if (Icons != null && Icons.Length > 0)
                shared.m_icons = Icons;
        }

        // the recipe that crafts one of the item; null when nothing is required
        internal Recipe GetRecipe(ItemDrop item)
        {
            if (Requirements == null || Requirements.Length == 0)
                return null;
            var recipe = new Recipe();
            recipe.name = "Recipe_" + item.gameObject.name;
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                GameObject station = PrefabManager.Instance.GetPrefab(CraftingStation);
                recipe.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            }
            recipe.m_minStationLevel = MinStationLevel;
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig config in Requirements)
            {
                if (config != null && !string.IsNullOrEmpty(config.Item))
                    resources.Add(config.GetRequirement());
            }
            recipe.m_resources = resources.ToArray();
            return recipe;
        }
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        // prefab name of the ingredient
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        // the game's requirement, its item found by prefab name (null when there is none)
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            return new Piece.Requirement
            {
                m_resItem = prefab ? prefab.GetComponent<ItemDrop>() : null,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel,
                m_recover = Recover
            };
        }
    }
}
