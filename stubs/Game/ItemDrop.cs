// Stand-in for the game's ItemDrop (+ItemData, SharedData): not the game; only what the mod calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            AttachAtgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes
        }

        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_shared = m_shared;
            return copy;
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow ||
                   t == ItemType.Torch || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Tool;
        }

        public bool IsTwoHanded()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow;
        }

        public bool HavePrimaryAttack()
        {
            return !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        // Damage of this item at its quality: base + per level for each level above 1.
        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality);
        }

        public HitData.DamageTypes GetDamage(int quality)
        {
            var damage = m_shared.m_damages.Clone();
            if (quality > 1)
            {
                damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            return damage;
        }

        public float GetBaseBlockPower()
        {
            return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            var power = GetBaseBlockPower();
            return power + power * skillFactor * 0.5f;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemData.ItemType.OneHandedWeapon;
            public AnimationState m_animationState = ItemData.AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 4;
            public bool m_useDurability = true;
            public float m_useDurabilityDrain = 1f;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_attackStaminaModifier;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable = true;
            public bool m_blockable = true;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }
    }

    public ItemData m_itemData = new ItemData();

    protected virtual void Awake()
    {
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = gameObject;
        }
    }
}
