// Stand-in for the game's HitData: not the game; only what the mod calls.
using System;
using UnityEngine;

[Serializable]
public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public DamageTypes Clone()
        {
            return this;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public string m_statusEffect = "";
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public HitType m_hitType;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    // The attacking character, found among the live characters by its ZDOID.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone())
        {
            return null;
        }
        foreach (var character in Character.GetAllCharacters())
        {
            if (character && character.GetZDOID() == m_attacker)
            {
                return character;
            }
        }
        return null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    // Takes `damage` off the hit, spread over its damage types in proportion.
    public void BlockDamage(float damage)
    {
        var total = GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        m_damage.Modify(Mathf.Clamp01((total - damage) / total));
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }
}
