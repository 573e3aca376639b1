// Stand-in for the game's ZNetScene (the prefab registry): not the game; only what the mod and the Jotunn stand-in call.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // every registered prefab; others (Jotunn) add to it directly
    public List<GameObject> m_prefabs = new List<GameObject>();
    // name hash -> prefab, rebuilt from m_prefabs when a lookup misses
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (!m_namedPrefabs.TryGetValue(hash, out var prefab) || !prefab)
        {
            m_namedPrefabs.Clear();
            foreach (var p in m_prefabs)
            {
                if (p)
                {
                    m_namedPrefabs[p.name.GetStableHashCode()] = p;
                }
            }
            m_namedPrefabs.TryGetValue(hash, out prefab);
        }
        return prefab ? prefab : null;
    }
}
