// Stand-in for the game's Player: not the game; only what the mod calls.
// Stores the controls it is given and plays them into the Humanoid each frame: attacks, block, dodge, running; keeps stamina and skills.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1;

    public float m_maxStamina = 200f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_dodgeTime = 0.7f;

    /// <summary>
    /// Never set here, so GetPlayerName gives "Player" for every player; the game's Player takes
    /// its name, like its ID, from the player profile.
    /// </summary>
    private string m_playerName = "Player";
    private long m_playerID;
    private bool m_pvp;
    private float m_stamina;
    private float m_staminaRegenTimer;
    private readonly Skills m_skills = new Skills();

    // The controls from the last SetControls.
    private bool m_attack;
    private bool m_attackHold;
    private bool m_secondaryAttack;
    private bool m_secondaryAttackHold;
    private bool m_blockHold;
    private bool m_run;
    private bool m_crouch;
    private bool m_autoRun;
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;
    private float m_queuedDodgeTimer;
    private Vector3 m_queuedDodgeDir;
    private float m_dodgeTimer;
    private bool m_dodgeInvincible;

    // Equips waiting for the current attack to end.
    private readonly List<ItemDrop.ItemData> m_actionQueue = new List<ItemDrop.ItemData>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        // IDs count up from 1 in the order players wake, unlike the game's, which come from the
        // profile.
        m_playerID = s_nextPlayerID++;
        m_stamina = m_maxStamina;
        s_players.Add(this);
        // The first player made is the one the local controls drive.
        if (m_localPlayer == null)
        {
            // The game's Player does not do this on waking; there a player becomes local only
            // through SetLocalPlayer.
            m_localPlayer = this;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public float GetStamina() => m_stamina;

    public override bool IsPlayer() => true;

    public override Skills GetSkills() => m_skills;

    public override bool IsPVPEnabled() => m_pvp;

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    // ---- controls ----

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block,
        bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // jump is ignored and crouch and autoRun are stored but never read; the game's Player
        // jumps, crouches and auto-runs on them.
        SetMoveDir(movedir);
        if (attack)
        {
            m_attack = true;
        }
        if (secondaryAttack)
        {
            m_secondaryAttack = true;
        }
        m_attackHold = attackHold;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blockHold = block || blockHold;
        m_crouch = crouch;
        m_run = run;
        m_autoRun = autoRun;
        if (dodge)
        {
            m_queuedDodgeTimer = 0.5f;
            m_queuedDodgeDir = movedir.sqrMagnitude > 0.0001f ? movedir.normalized : transform.forward;
        }
    }

    public void Update()
    {
        if (this != m_localPlayer || IsDead())
        {
            return;
        }
        var dt = Time.deltaTime;
        UpdateActionQueue();
        PlayerAttackInput(dt);
        UpdateDodge(dt);
        UpdateRun();
    }

    // The base layer plays the run clip while running in a direction and goes back to idle when the run stops.
    private void UpdateRun()
    {
        var running = m_run && m_moveDir.sqrMagnitude > 0.0001f;
        var state = m_animator.GetCurrentAnimatorStateInfo(0);
        if (m_zanim != null && !m_animator.IsInTransition(0) && (running ? state.IsName("idle") : state.IsName("run")))
        {
            m_zanim.SetTrigger(running ? "run" : "idle");
        }
    }

    // A press is kept for half a second so a swing can chain into the next when it allows.
    private void PlayerAttackInput(float dt)
    {
        if (m_attack)
        {
            m_queuedAttackTimer = 0.5f;
            m_queuedSecondAttackTimer = 0f;
        }
        if (m_secondaryAttack)
        {
            m_queuedSecondAttackTimer = 0.5f;
            m_queuedAttackTimer = 0f;
        }
        m_attack = false;
        m_secondaryAttack = false;
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (InDodge())
        {
            return;
        }
        if (m_queuedAttackTimer > 0f && StartAttack(null, false))
        {
            m_queuedAttackTimer = 0f;
        }
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true))
        {
            m_queuedSecondAttackTimer = 0f;
        }
        SetBlocking(m_blockHold && !InAttack());
    }

    private void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_dodgeTimer > 0f)
        {
            m_dodgeTimer -= dt;
            if (m_dodgeTimer <= 0f)
            {
                m_dodgeInvincible = false;
            }
        }
        if (m_queuedDodgeTimer > 0f && !InDodge() && !InAttack() && !IsStaggering() && IsOnGround())
        {
            Dodge(m_queuedDodgeDir);
        }
    }

    private void Dodge(Vector3 dir)
    {
        if (!HaveStamina(m_dodgeStaminaUsage))
        {
            return;
        }
        m_queuedDodgeTimer = 0f;
        UseStamina(m_dodgeStaminaUsage);
        transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z).normalized, Vector3.up);
        m_dodgeTimer = m_dodgeTime;
        m_dodgeInvincible = true;
        SetBlocking(false);
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("dodge");
        }
    }

    /// <summary>
    /// A dodge here lasts m_dodgeTime seconds from Dodge and its invincibility ends with it; the
    /// game's Player reads the dodge from its animator state and ends invincibility by an animation
    /// event.
    /// </summary>
    public override bool InDodge() => m_dodgeTimer > 0f;

    public override bool IsDodgeInvincible()
    {
        return InDodge() && m_dodgeInvincible;
    }

    // ---- queued actions ----

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.Add(item);
    }

    private void UpdateActionQueue()
    {
        if (m_actionQueue.Count == 0 || InAttack())
        {
            return;
        }
        // Equips one queued item per frame, at once, as soon as no attack runs; the game's queue
        // waits out each item's equip time.
        var item = m_actionQueue[0];
        m_actionQueue.RemoveAt(0);
        EquipItem(item);
    }

    private void ClearActionQueue()
    {
        m_actionQueue.Clear();
    }

    // ---- stamina ----

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateStamina(Time.fixedDeltaTime);
    }

    private void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && !InAttack() && !InDodge() && !IsBlocking())
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
}
