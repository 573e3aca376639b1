/*
 * Builds, for each prepared item, a copy of its block effect list in which each prefab carrying a
 * ZSFX is swapped for a clone whose volumes follow the ParryClankVolume setting. Swap installs
 * that copy on the blocking item's shared data for one block, and Restore puts the game's list
 * back. The two must be paired, since a single swapped item and its list are held in static
 * fields. Clones are cached by name with their base volumes recorded, so ApplyVolume can rescale
 * all of them when the setting changes.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Iaido_Katana
{
    internal static class ParryClank
    {
        private const string Suffix = "_iaidoparry";

        /// <summary>
        /// Lists built by Prepare, keyed by its token; Swap looks them up by the blocker's shared
        /// m_name, so a list is found only under that same string.
        /// </summary>
        private static readonly Dictionary<string, EffectList> ParryEffects =
            new Dictionary<string, EffectList>();

        private static readonly Dictionary<string, GameObject> Clones =
            new Dictionary<string, GameObject>();

        /// <summary>
        /// Each cloned ZSFX's volumes at cloning time, so scaling always starts from the game's
        /// values.
        /// </summary>
        private static readonly Dictionary<ZSFX, Vector2> BaseVolume =
            new Dictionary<ZSFX, Vector2>();

        /// <summary>
        /// The item whose block effect is swapped and its own list, both null while nothing is
        /// swapped.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _swapped;

        private static EffectList _original;

        internal static void Prepare(ItemDrop.ItemData.SharedData shared, string token)
        {
            // Entries are copied field by field into a new array, so the game's list itself is not
            // altered; an item with no block effect gets no entry and keeps its sound.
            var prefabs = shared.m_blockEffect?.m_effectPrefabs;
            if (prefabs == null)
            {
                return;
            }

            var replaced = 0;
            var kept = new EffectList.EffectData[prefabs.Length];
            for (var i = 0; i < prefabs.Length; i++)
            {
                var original = prefabs[i];
                kept[i] = new EffectList.EffectData
                {
                    m_prefab = original.m_prefab,
                    m_enabled = original.m_enabled,
                    m_variant = original.m_variant,
                    m_attach = original.m_attach,
                    m_follow = original.m_follow,
                    m_inheritParentRotation = original.m_inheritParentRotation,
                    m_inheritParentScale = original.m_inheritParentScale,
                    m_multiplyParentVisualScale = original.m_multiplyParentVisualScale,
                    m_randomRotation = original.m_randomRotation,
                    m_scale = original.m_scale,
                    m_childTransform = original.m_childTransform
                };

                // Entries without a prefab or without any ZSFX, inactive children included, keep
                // the game's prefab.
                if (!original.m_prefab || !original.m_prefab.GetComponentInChildren<ZSFX>(true))
                {
                    continue;
                }

                var quieter = Quieter(original.m_prefab);
                // Quieter hands back the prefab itself when cloning fails; that entry stays as it
                // was and is not counted.
                if (ReferenceEquals(quieter, original.m_prefab))
                {
                    continue;
                }

                kept[i].m_prefab = quieter;
                replaced++;
            }

            ParryEffects[token] = new EffectList {m_effectPrefabs = kept};
            // The list is stored even when nothing was replaced, so Swap still installs it, though
            // it sounds like the game's.
            if (replaced == 0)
            {
                Plugin.Log.LogWarning(token + ": no block sound found, its parry clank stays the game's");
            }
        }

        /// The whole clank effect, not just its ZSFX children, so its other effects still appear.
        private static GameObject Quieter(GameObject sound)
        {
            var name = sound.name + Suffix;
            // A prefab shared by several items, or prepared twice, is cloned once.
            if (Clones.TryGetValue(name, out var existing))
            {
                return existing;
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(name, sound);
            if (!clone)
            {
                return sound;
            }

            // Base volumes are recorded before ApplyVolume runs, so the scale lands on unscaled
            // values.
            foreach (var zsfx in clone.GetComponentsInChildren<ZSFX>(true))
            {
                BaseVolume[zsfx] = new Vector2(zsfx.m_minVol, zsfx.m_maxVol);
            }

            PrefabManager.Instance.AddPrefab(clone);
            Clones[name] = clone;
            ApplyVolume();
            return clone;
        }

        /// <summary>
        /// Multiplies each stored base range by the setting, so repeated calls never compound: base
        /// 0.8 to 1.0 at volume 0.5 gives 0.4 to 0.5. Destroyed ZSFX compare as false and are
        /// skipped.
        /// </summary>
        internal static void ApplyVolume()
        {
            var volume = Plugin.ParryClankVolume.Value;
            foreach (var entry in BaseVolume)
            {
                if (!entry.Key)
                {
                    continue;
                }

                entry.Key.m_minVol = entry.Value.x * volume;
                entry.Key.m_maxVol = entry.Value.y * volume;
            }
        }

        internal static void Swap(ItemDrop.ItemData blocker)
        {
            // At 0.999 or more the game's own clank is kept and nothing is swapped.
            if (Plugin.ParryClankVolume.Value >= 0.999f || blocker?.m_shared == null)
            {
                return;
            }
            if (!ParryEffects.TryGetValue(blocker.m_shared.m_name, out var replacement))
            {
                return;
            }

            // The item and its list are saved before the replacement goes in, so Restore can put
            // the list back.
            _swapped = blocker.m_shared;
            _original = _swapped.m_blockEffect;
            _swapped.m_blockEffect = replacement;
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo(string.Format(
                    "katana parry: block clank at {0:0.##} of the game's",
                    Plugin.ParryClankVolume.Value));
            }
        }

        internal static void Restore()
        {
            // With no swap recorded nothing is written, so it can follow every block.
            if (_swapped != null)
            {
                _swapped.m_blockEffect = _original;
            }

            _swapped = null;
            _original = null;
        }
    }
}
