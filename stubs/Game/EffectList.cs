// Stand-in for the game's EffectList: not the game; only what the mod calls.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (var effect in m_effectPrefabs)
        {
            if (effect != null && effect.m_enabled && effect.m_prefab != null)
            {
                return true;
            }
        }
        return false;
    }

    // Instantiates every enabled effect prefab at pos/rot (attached to parent if asked).
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)
            {
                continue;
            }
            var parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                parent = parent.Find(effect.m_childTransform) ?? parent;
            }
            var pos = parent != null && !string.IsNullOrEmpty(effect.m_childTransform) ? parent.position : basePos;
            var rot = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            var instance = UnityEngine.Object.Instantiate(effect.m_prefab, pos, rot);
            if (effect.m_scale)
            {
                instance.transform.localScale = instance.transform.localScale * scale;
            }
            if ((effect.m_attach || effect.m_follow) && parent != null)
            {
                instance.transform.SetParent(parent, true);
            }
            created.Add(instance);
        }
        return created.ToArray();
    }
}
