// Stand-in for the game's EffectList: not the game; only what the mod calls. Create instantiates the enabled prefabs.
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
        /// <summary>
        /// Neither this flag nor m_multiplyParentVisualScale is read by Create, so an effect keeps
        /// its prefab's scale however they are set; the game's list applies the parent's scale when
        /// they are on.
        /// </summary>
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

    // One instance of every enabled effect (of the variant, when one is asked) at basePos/baseRot;
    // m_childTransform places it at that child of baseParent, m_attach/m_follow parents it there.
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
            var pos = basePos;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                var child = parent.Find(effect.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    pos = child.position;
                }
            }
            var rot = baseRot;
            if (effect.m_inheritParentRotation && parent != null)
            {
                rot = parent.rotation;
            }
            if (effect.m_randomRotation)
            {
                rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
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
