// Stand-in for the game's destructibles (IDestructible, trees, logs, stumps): not the game; only what the mod
// calls. They take chop damage from hits at or above their tool tier and go when their health is gone.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = Default | Tree | Character
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

// the part the three share: the chop that lands, with skill for the attacker
internal static class WoodDamage
{
    internal static float Take(HitData hit, int minToolTier)
    {
        if (hit.m_toolTier < minToolTier || hit.m_damage.m_chop <= 0f)
        {
            return 0f;
        }
        var attacker = hit.GetAttacker();
        if (attacker != null && hit.m_skill != Skills.SkillType.None)
        {
            attacker.RaiseSkill(hit.m_skill, hit.m_skillRaiseAmount);
        }
        return hit.m_damage.m_chop;
    }
}

// a standing tree; falls into a log (m_logPrefab, if set) and leaves its stump (m_stubPrefab, if set)
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= WoodDamage.Take(hit, m_minToolTier);
        if (m_health > 0f)
        {
            return;
        }
        var t = transform;
        if (m_stubPrefab)
        {
            Object.Instantiate(m_stubPrefab, t.position, t.rotation);
        }
        if (m_logPrefab)
        {
            Object.Instantiate(m_logPrefab, t.position + Vector3.up * 2f, t.rotation);
        }
        Object.Destroy(gameObject);
    }
}

// a felled trunk
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        m_health -= WoodDamage.Take(hit, m_minToolTier);
        if (m_health <= 0f)
        {
            Object.Destroy(gameObject);
        }
    }
}

// any other breakable thing; a stump is one of type Tree
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        m_health -= WoodDamage.Take(hit, m_minToolTier);
        if (m_health <= 0f)
        {
            Object.Destroy(gameObject);
        }
    }
}
