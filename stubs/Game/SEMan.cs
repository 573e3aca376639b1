// Stand-in for the game's SEMan and StatusEffect: not the game; only what the mod calls.
using System.Collections.Generic;

public class StatusEffect
{
    public string m_name = "";

    // A status effect may change the stamina a swing costs; the plain one does not.
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        m_statusEffects.Add(statusEffect);
    }

    // Each active status effect adjusts the swing's stamina in turn.
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (var statusEffect in m_statusEffects)
        {
            statusEffect.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        }
        if (minZero && staminaUse < 0f)
        {
            staminaUse = 0f;
        }
    }
}
