// Stand-in for Jotunn's ItemManager: not the library; only what the mod calls.
// Items go into the game's lists right away, so the host must have built ObjectDB and ZNetScene first.
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        // puts the item prefab into ObjectDB and ZNetScene and its recipe into ObjectDB;
        // false when the item has no ItemDrop or ObjectDB already holds an item of that name
        public bool AddItem(CustomItem customItem)
        {
            GameObject prefab = customItem.ItemPrefab;
            if (!prefab || !customItem.ItemDrop)
                return false;
            ObjectDB db = ObjectDB.instance;
            GameObject existing = db.GetItemPrefab(prefab.name);
            if (existing && existing != prefab)
                return false;
            if (!db.m_items.Contains(prefab))
                db.m_items.Add(prefab);
            // a registered item is its own drop prefab, so items made from it point back to it
            customItem.ItemDrop.m_itemData.m_dropPrefab = prefab;
            PrefabManager.Instance.AddPrefab(prefab);
            Recipe recipe = customItem.Recipe?.Recipe;
            if (recipe != null && !db.m_recipes.Contains(recipe))
                db.m_recipes.Add(recipe);
            return true;
        }
    }
}
