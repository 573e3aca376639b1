// Stand-in for the game's Attack: not the game; only what the mod calls.
// One swing of a weapon: pays stamina, starts the animation, and on the clip's hit event finds and damages what is in front.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_raiseSkillAmount = 1f;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public bool m_lowerDamagePerHit = true;
    public bool m_hitThroughWalls;
    public bool m_multiHit = true;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    // Set by Start for this swing.
    private Humanoid m_character;
    private Rigidbody m_body;
    private ZSyncAnimation m_zanim;
    private CharacterAnimEvent m_animEvent;
    private VisEquipment m_visEquipment;
    private ItemDrop.ItemData m_weapon;
    private float m_attackDrawPercentage;
    private int m_currentAttackCainLevel;
    private int m_nextAttackChainLevel;
    private float m_time;
    private bool m_wasInAttack;
    private bool m_attackDone;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    // Stamina for this swing: the equipment's modifier, then status effects, then up to a third off by skill.
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f)
        {
            return 0f;
        }
        var stamina = m_attackStamina * (1f + m_character.GetEquipmentAttackStaminaModifier());
        m_character.GetSEMan().ModifyAttackStaminaUsage(stamina, ref stamina);
        stamina -= stamina * 0.33f * m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return stamina;
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (string.IsNullOrEmpty(m_attackAnimation))
        {
            return false;
        }
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        m_time = 0f;
        m_wasInAttack = false;
        m_attackDone = false;

        var stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f))
        {
            return false;
        }
        character.UseStamina(stamina);

        // A chain goes on from the previous swing of the same animation when it follows quickly enough.
        if (m_attackChainLevels > 1)
        {
            if (previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation)
            {
                m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
            }
            if (m_currentAttackCainLevel >= m_attackChainLevels || timeSinceLastAttack > 0.2f)
            {
                m_currentAttackCainLevel = 0;
            }
            SetTrigger(m_attackAnimation + m_currentAttackCainLevel);
        }
        else if (m_attackRandomAnimations >= 2)
        {
            SetTrigger(m_attackAnimation + UnityEngine.Random.Range(0, m_attackRandomAnimations));
        }
        else
        {
            SetTrigger(m_attackAnimation);
        }

        var t = character.transform;
        weapon.m_shared.m_startEffect.Create(t.position, t.rotation, t);
        m_startEffect.Create(t.position, t.rotation, t);
        return true;
    }

    private void SetTrigger(string name)
    {
        if (m_zanim != null)
        {
            m_zanim.SetTrigger(name);
        }
    }

    // Follows the animator: the swing is over once its attack-tagged state has played and left.
    public void Update(float dt)
    {
        if (m_attackDone)
        {
            return;
        }
        m_time += dt;
        if (InAttackState())
        {
            m_wasInAttack = true;
        }
        else if (m_wasInAttack)
        {
            Stop();
        }
    }

    private bool InAttackState()
    {
        var animator = m_character != null ? m_character.GetAnimator() : null;
        if (animator == null)
        {
            return false;
        }
        for (var layer = 0; layer < animator.layerCount; layer++)
        {
            if (animator.GetCurrentAnimatorStateInfo(layer).IsTag("attack") ||
                animator.IsInTransition(layer) && animator.GetNextAnimatorStateInfo(layer).IsTag("attack"))
            {
                return true;
            }
        }
        return false;
    }

    public bool IsDone()
    {
        return m_attackDone;
    }

    public void Stop()
    {
        m_attackDone = true;
    }

    // The "Chain" animation event: from here the next swing continues the chain.
    public void OnChain()
    {
        if (m_attackChainLevels > 1)
        {
            m_nextAttackChainLevel = m_currentAttackCainLevel + 1;
            if (m_nextAttackChainLevel >= m_attackChainLevels)
            {
                m_nextAttackChainLevel = 0;
            }
        }
    }

    public bool CanStartChainAttack()
    {
        return m_nextAttackChainLevel > 0 || m_attackDone;
    }

    // The clip's hit event.
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        // Only horizontal and vertical swings strike anything in this stub. Projectile, area and
        // the other types still drain durability and play effects, but nothing is launched or hit,
        // unlike the game, which fires projectiles and does area hits for those types.
        if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical)
        {
            DoMeleeAttack();
        }
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
        var t = m_character.transform;
        m_weapon.m_shared.m_triggerEffect.Create(t.position, t.rotation, t);
        m_triggerEffect.Create(t.position, t.rotation, t);
    }

    // The origin joint (by name under the visual, else the character) and the flat forward the swing goes along.
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = null;
        var visual = m_character.GetVisual();
        if (!string.IsNullOrEmpty(m_attackOriginJoint) && visual != null)
        {
            originJoint = FindJoint(visual.transform, m_attackOriginJoint);
        }
        if (originJoint == null)
        {
            originJoint = m_character.transform;
        }
        attackDir = m_character.transform.forward;
        attackDir.y = 0f;
        attackDir = attackDir.sqrMagnitude > 0.0001f ? attackDir.normalized : Vector3.forward;
    }

    private static Transform FindJoint(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }
        foreach (Transform child in root)
        {
            var found = FindJoint(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    // Everything inside the swing's range and angle in front of the character is hit once.
    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out var originJoint, out var attackDir);
        var body = m_character.transform;
        var origin = originJoint != body ? originJoint.position : body.position + Vector3.up * m_attackHeight + body.right * m_attackOffset;
        var reach = m_attackRange + m_attackRayWidth + m_attackRayWidthCharExtra;
        var targets = new List<(IDestructible Target, Vector3 Point, bool IsCharacter)>();
        var seen = new HashSet<IDestructible>();
        // This stub gathers targets from one overlap sphere, then filters them by distance, angle
        // and line of sight. The game sweeps casts across the swing's arc instead, so the hits it
        // finds at the edges can differ.
        foreach (var collider in Physics.OverlapSphere(origin, reach))
        {
            var target = collider.GetComponentInParent<IDestructible>();
            if (target == null || seen.Contains(target) || ReferenceEquals(target, m_character))
            {
                continue;
            }
            var isCharacter = target is Character;
            var point = collider.ClosestPoint(origin);
            var to = point - origin;
            var width = m_attackRayWidth + (isCharacter ? m_attackRayWidthCharExtra : 0f);
            if (to.magnitude > m_attackRange + width)
            {
                continue;
            }
            if (!InAngle(to, attackDir, isCharacter))
            {
                continue;
            }
            if (!m_hitThroughWalls && Blocked(origin, point, collider))
            {
                continue;
            }
            seen.Add(target);
            targets.Add((target, point, isCharacter));
        }

        var characters = 0;
        foreach (var t in targets)
        {
            if (t.IsCharacter)
            {
                characters++;
            }
        }
        var hitCharacter = false;
        foreach (var t in targets)
        {
            var hit = MakeHit(t.Point, (t.Point - origin).normalized);
            if (t.IsCharacter && m_lowerDamagePerHit && characters > 1)
            {
                hit.m_damage.Modify(1f / characters);
            }
            t.Target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(t.Point, Quaternion.identity);
            m_hitEffect.Create(t.Point, Quaternion.identity);
            hitCharacter |= t.IsCharacter;
            if (!m_multiHit)
            {
                break;
            }
        }
        if (hitCharacter && m_animEvent != null)
        {
            m_animEvent.FreezeFrame(0.15f);
        }
    }

    // Horizontal swings compare on the ground plane, vertical ones in the plane of the swing.
    private bool InAngle(Vector3 to, Vector3 attackDir, bool isCharacter)
    {
        var half = m_attackAngle * 0.5f;
        if (m_attackType == AttackType.Horizontal)
        {
            var flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude < 0.0001f)
            {
                return true;
            }
            var low = isCharacter ? m_attackHeightChar1 : 0f;
            var high = isCharacter ? m_attackHeightChar2 : 0f;
            if (to.y < -m_attackHeight - low - 0.5f || to.y > m_attackHeight + high + 0.5f)
            {
                return false;
            }
            return Vector3.Angle(flat, attackDir) <= half;
        }
        var side = Vector3.Dot(to, Vector3.Cross(Vector3.up, attackDir));
        if (Mathf.Abs(side) > m_attackRayWidth + 0.5f)
        {
            return false;
        }
        var inPlane = to - Vector3.Cross(Vector3.up, attackDir) * side;
        return Vector3.Angle(inPlane, attackDir) <= half;
    }

    private bool Blocked(Vector3 from, Vector3 to, Collider target)
    {
        foreach (var hit in Physics.RaycastAll(from, to - from, (to - from).magnitude))
        {
            if (hit.collider == null || hit.collider == target)
            {
                continue;
            }
            if (hit.collider.GetComponentInParent<IDestructible>() == null && hit.collider.GetComponentInParent<Character>() == null)
            {
                return true;
            }
        }
        return false;
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1)
        {
            hit.m_damage.Modify(m_lastChainDamageMultiplier);
        }
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }
}
