// Stand-in for Jotunn's CustomItem and CustomRecipe: not the library; only what the mod calls.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // the config's texts and icons go onto the prefab's ItemDrop, its recipe is built from the config;
        // there are no placeholder references here, so fixReference changes nothing
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemConfig != null && ItemDrop != null)
            {
                itemConfig.Apply(ItemDrop);
                Recipe recipe = itemConfig.GetRecipe(ItemDrop);
                if (recipe != null)
                    Recipe = new CustomRecipe(recipe);
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }
    }
}
