// Stand-in for the game's Character: not the game; only what the mod calls.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_staggerDamageFactor = 0.5f;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected CharacterAnimEvent m_animEvent;
    protected GameObject m_visual;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected float m_currentHealth = -1f;
    protected Vector3 m_moveDir;
    protected bool m_dead;
    protected bool m_groundContact;
    protected bool m_attached;
    protected float m_swimTimer = 999f;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_visual = m_animator != null ? m_animator.gameObject : gameObject;
        if (m_currentHealth < 0f)
        {
            m_currentHealth = m_health;
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void FixedUpdate()
    {
        var dt = Time.fixedDeltaTime;
        if (m_animEvent != null)
        {
            m_animEvent.CustomFixedUpdate(dt);
        }
        CustomFixedUpdate(dt);
    }

    public virtual void CustomFixedUpdate(float dt)
    {
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        // Stagger damage drains over time like the game's bar.
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.05f * dt);
        m_swimTimer += dt;
        m_groundContact = FindGround();
    }

    // On the ground when something other than this character is just below the feet.
    private bool FindGround()
    {
        var from = transform.position + Vector3.up * 0.3f;
        foreach (var hit in Physics.RaycastAll(from, Vector3.down, 0.5f))
        {
            if (hit.collider != null && hit.collider.GetComponentInParent<Character>() != this)
            {
                return true;
            }
        }
        return false;
    }

    public bool IsOnGround() => m_groundContact;

    public bool IsSwimming() => m_swimTimer < 0.5f;

    public virtual bool IsAttached() => m_attached;

    public virtual bool InBed() => false;

    public bool IsSitting()
    {
        return m_animator != null && m_animator.GetCurrentAnimatorStateInfo(0).IsTag("sitting");
    }

    public virtual bool InDodge() => false;

    public virtual bool IsPVPEnabled() => false;

    public Vector3 GetLookDir() => m_eye != null ? m_eye.forward : transform.forward;

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public float GetSkillFactor(Skills.SkillType skill)
    {
        return GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (GetSkills() != null)
        {
            GetSkills().RaiseSkill(skill, value);
        }
    }

    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return GetSkills() != null ? GetSkills().GetRandomSkillFactor(skill) : 1f;
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public Vector3 GetCenterPoint()
    {
        var col = GetComponent<Collider>();
        return col != null ? col.bounds.center : transform.position + Vector3.up;
    }

    // The body's radius: the capsule's when it has one, else the collider's widest flat half-extent.
    public float GetRadius()
    {
        var capsule = GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            return capsule.radius;
        }
        var col = GetComponent<Collider>();
        return col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) : 0.5f;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    public Animator GetAnimator()
    {
        return m_animator;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public virtual Faction GetFaction()
    {
        return m_faction;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public float GetHealth()
    {
        return m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f && !m_dead)
        {
            OnDeath();
        }
    }

    public float GetMaxHealth()
    {
        return m_health;
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    public virtual Skills GetSkills()
    {
        return null;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public virtual bool IsDodgeInvincible()
    {
        return false;
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    // Plain game damage: dodge, block, then health and stagger.
    public void Damage(HitData hit)
    {
        if (m_dead)
        {
            return;
        }
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            return;
        }
        var attacker = hit.GetAttacker();
        // A block takes its part off the hit; what is left still lands, pushing half as hard.
        if (hit.m_blockable && IsBlocking() && this is Humanoid humanoid && humanoid.BlockAttack(hit, attacker))
        {
            hit.m_pushForce *= 0.5f;
        }
        // The whole total comes off health here, with no resistances, armour or network call. The
        // game sends the hit through the character's network view to its owner and applies the
        // target's damage modifiers first.
        var total = hit.GetTotalDamage();
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (total > 0f)
        {
            SetHealth(m_currentHealth - total);
        }
        AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir, hit);
        if (attacker != null && hit.m_skill != Skills.SkillType.None)
        {
            attacker.RaiseSkill(hit.m_skill, hit.m_skillRaiseAmount);
        }
    }

    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit = null)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer())
        {
            return false;
        }
        m_staggerDamage += damage;
        var limit = GetMaxHealth() * Mathf.Max(0.01f, m_staggerDamageFactor);
        if (m_staggerDamage >= limit)
        {
            m_staggerDamage = 0f;
            Stagger(forceDirection);
            return true;
        }
        return false;
    }

    public virtual void Stagger(Vector3 forceDirection)
    {
        if (IsStaggering())
        {
            return;
        }
        var flat = new Vector3(forceDirection.x, 0f, forceDirection.z);
        if (flat.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(-flat.normalized, Vector3.up);
        }
        m_staggerTimer = 1f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
    }

    protected virtual void OnDeath()
    {
        // Death in this stub only sets the flag and destroys non-players with a plain Destroy,
        // with no death effects or drops, unlike the game.
        m_dead = true;
        if (!IsPlayer())
        {
            Destroy(gameObject);
        }
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }
}
