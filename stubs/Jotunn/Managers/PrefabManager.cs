// Stand-in for Jotunn's PrefabManager: not the library; only what the mod calls, plus the host's trigger.
// Clones are kept under an inactive holder, so their components do not wake up until instantiated again.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;

        // prefabs made or added through this manager, by name
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;

        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        // fired once the game's own prefabs exist (ZNetScene and ObjectDB are up)
        public static event Action OnVanillaPrefabsAvailable;

        // stand-in-only: the host calls this after it has built the game world
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // a copy of the named prefab under a new name; null when there is no such prefab
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject prefab = GetPrefab(baseName);
            return prefab ? CreateClonedPrefab(name, prefab) : null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab || string.IsNullOrEmpty(name))
                return null;
            GameObject clone = Object.Instantiate(prefab, Holder().transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        // registers the prefab with the game's ZNetScene, so it can be found and spawned by name
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab)
                return;
            _prefabs[prefab.name] = prefab;
            ZNetScene scene = ZNetScene.instance;
            if (scene && !scene.m_prefabs.Contains(prefab))
                scene.m_prefabs.Add(prefab);
        }

        // this manager's own prefabs first, then the game's ZNetScene, then its ObjectDB
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (_prefabs.TryGetValue(name, out GameObject own))
            {
                if (own)
                    return own;
                // destroyed with the world it belonged to
                _prefabs.Remove(name);
            }
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance)
                found = ObjectDB.instance.GetItemPrefab(name);
            return found ? found : null;
        }

        // inactive parent of the clones; made again when a reset of the world has destroyed it
        private GameObject Holder()
        {
            if (!_holder)
            {
                _holder = new GameObject("Prefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }
    }
}
