// Stand-in for the game's ObjectDB (items and recipes): not the game; only what the mod and the Jotunn stand-in call.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    // item prefabs (each with an ItemDrop) and recipes; others (Jotunn) add to them directly
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i && i.name.GetStableHashCode() == hash);

    // the recipe that makes this item, matched by the item's name
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var recipe in m_recipes)
        {
            if (recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }
}
