// Stand-in for the game's Humanoid: not the game; only what the mod calls.
// Holds the equipped items, runs the current Attack, blocks and parries.
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public float m_blockStaminaDrain = 10f;

    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public Attack m_previousAttack;
    public float m_timeSinceLastAttack = 999f;
    public float m_blockTimer = 9999f;
    public bool m_blocking;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponentInChildren<VisEquipment>();
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack != null)
        {
            m_timeSinceLastAttack = 0f;
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
        else
        {
            m_timeSinceLastAttack += dt;
        }
        if (m_blocking)
        {
            m_blockTimer += dt;
        }
        else
        {
            m_blockTimer = 9999f;
        }
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        // A left-hand torch is returned as the weapon here when the right hand holds none; the
        // game's Humanoid passes over a left torch and falls back to the unarmed weapon.
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    // A shield in the left hand blocks; otherwise the weapon does.
    private ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return m_leftItem;
        }
        return GetCurrentWeapon();
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public override bool IsBlocking()
    {
        return m_blocking && !InAttack() && !InDodge() && !IsStaggering();
    }

    public void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking)
        {
            m_blockTimer = 0f;
        }
        m_blocking = blocking;
        if (m_zanim != null)
        {
            m_zanim.SetBool("blocking", blocking);
        }
    }

    // Starts the weapon's primary or secondary attack; a running swing gives way once its chain point has passed.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() && !m_currentAttack.CanStartChainAttack() || InDodge() || IsStaggering() || IsDead())
        {
            return false;
        }
        var weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        if (secondaryAttack && !weapon.HaveSecondaryAttack() || !secondaryAttack && !weapon.HavePrimaryAttack())
        {
            return false;
        }
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, 1f))
        {
            return false;
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    // Animation events relayed by CharacterAnimEvent.
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.OnAttackTrigger();
        }
    }

    public void OnChain()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.OnChain();
        }
    }

    public void OnStopAttack()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    public float GetEquipmentAttackStaminaModifier()
    {
        var modifier = 0f;
        if (m_rightItem != null)
        {
            modifier += m_rightItem.m_shared.m_attackStaminaModifier;
        }
        if (m_leftItem != null)
        {
            modifier += m_leftItem.m_shared.m_attackStaminaModifier;
        }
        return modifier;
    }

    // Blocks a hit with the current blocker, taking the blocked part off the hit; a block raised within 0.25 s is a
    // parry: more block power, no stamina by share, and the attacker staggers.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f)
        {
            return false;
        }
        var blocker = GetCurrentBlocker();
        if (blocker == null)
        {
            return false;
        }
        var parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < 0.25f;
        var power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
        }
        var total = hit.GetTotalDamage();
        var blocked = Mathf.Min(total, power);
        var share = power > 0f ? Mathf.Clamp01(blocked / power) : 1f;
        UseStamina(parry ? m_blockStaminaDrain : m_blockStaminaDrain * share);
        if (HaveStamina())
        {
            hit.BlockDamage(blocked);
        }
        AddStaggerDamage(blocked, hit.m_dir, hit);
        if (blocker.m_shared.m_useDurability)
        {
            blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        }
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        blocker.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity);
        if (parry && attacker != null)
        {
            attacker.Stagger(-hit.m_dir);
        }
        return true;
    }

    /// <summary>
    /// Equips with no check beyond null; the game's Humanoid also refuses an item that is not in
    /// its inventory and one whose durability is used up.
    /// </summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_rightItem != null && m_rightItem.IsTwoHanded())
            {
                UnequipItem(m_rightItem, triggerEquipEffects);
            }
            if (m_leftItem != null)
            {
                UnequipItem(m_leftItem, triggerEquipEffects);
            }
            m_leftItem = item;
        }
        else
        {
            if (item.IsTwoHanded() && m_leftItem != null)
            {
                UnequipItem(m_leftItem, triggerEquipEffects);
            }
            if (m_rightItem != null)
            {
                UnequipItem(m_rightItem, triggerEquipEffects);
            }
            m_rightItem = item;
        }
        item.m_equipped = true;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        if (triggerEquipEffects)
        {
            item.m_shared.m_equipEffect.Create(transform.position, Quaternion.identity);
        }
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        item.m_equipped = false;
        if (triggerEquipEffects)
        {
            item.m_shared.m_unequipEffect.Create(transform.position, Quaternion.identity);
        }
        SetupVisEquipment();
    }

    // Puts the hand items away (they show on the back); false when there is nothing to put away.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null))
        {
            return false;
        }
        var right = m_rightItem;
        var left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupVisEquipment();
        if (animation && m_zanim != null)
        {
            m_zanim.SetTrigger("equip_hip");
        }
        return true;
    }

    // Takes the put-away items back into the hands.
    public void ShowHandItems()
    {
        var right = m_hiddenRightItem;
        var left = m_hiddenLeftItem;
        if (right == null && left == null)
        {
            return;
        }
        EquipItem(left, false);
        EquipItem(right, false);
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("equip_hip");
        }
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null)
        {
            return;
        }
        // The put-away left item is never shown on the back, and no armour slots are set; the
        // game's Humanoid also sets a left back item and the worn armour on its VisEquipment.
        m_visEquipment.SetRightItem(PrefabName(m_rightItem));
        m_visEquipment.SetLeftItem(PrefabName(m_leftItem));
        m_visEquipment.SetRightBackItem(PrefabName(m_hiddenRightItem));
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
    }
}
