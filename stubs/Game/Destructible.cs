// Stand-in for the game's destructibles (IDestructible, trees, logs and stumps): not the game; only
// what the mod calls. A tree takes chop damage at or above its tool tier and goes when its health is gone.
using UnityEngine;

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f)
        {
            return;
        }
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            Object.Destroy(gameObject);
        }
    }
}

public class TreeLog : TreeBase
{
}

public class Destructible : TreeBase
{
}
