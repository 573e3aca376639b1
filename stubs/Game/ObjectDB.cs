// Stand-in for the game's item database, recipes, requirements and crafting stations: not the game;
// only what the mod and the Jotunn stand-in call.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i && i.name.GetStableHashCode() == hash);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> AllStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        AllStations.Add(this);
    }

    private void OnDestroy()
    {
        AllStations.Remove(this);
    }

    // the nearest station of that name whose build range holds the point, or null
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in AllStations)
        {
            if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }
}
