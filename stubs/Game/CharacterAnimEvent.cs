// Stand-in for the game's CharacterAnimEvent: not the game; only what the mod calls.
// Lives on the visual (the Animator's GameObject) and receives the clips' animation events.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public bool m_femaleHack;
    public Transform m_leftShoulder;
    public Transform m_rightShoulder;
    public float m_femaleOffset = 0.0004f;
    public float m_maleOffset = 0.0007651657f;

    private Character m_character;
    private Animator m_animator;
    private VisEquipment m_visEquipment;
    private float m_pauseTimer;
    private float m_pauseSpeed = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
        m_visEquipment = GetComponentInParent<VisEquipment>();
    }

    public void CustomFixedUpdate(float dt)
    {
        if (m_character == null)
        {
            return;
        }
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= dt;
            if (m_pauseTimer <= 0f && m_animator != null)
            {
                m_animator.speed = m_pauseSpeed;
            }
        }
    }

    // With the shoulder placing on, the collarbones go to the model's x offset each frame (model 1 is the female body).
    private void LateUpdate()
    {
        if (!m_femaleHack || m_character == null)
        {
            return;
        }
        var offset = m_visEquipment != null && m_visEquipment.GetModelIndex() == 1 ? m_femaleOffset : m_maleOffset;
        if (m_leftShoulder != null)
        {
            var place = m_leftShoulder.localPosition;
            place.x = -offset;
            m_leftShoulder.localPosition = place;
        }
        if (m_rightShoulder != null)
        {
            var place = m_rightShoulder.localPosition;
            place.x = offset;
            m_rightShoulder.localPosition = place;
        }
    }

    // Hit-stop: the animator nearly stops for a moment.
    public void FreezeFrame(float delay)
    {
        if (delay <= 0f || m_animator == null)
        {
            return;
        }
        if (m_pauseTimer <= 0f)
        {
            m_pauseSpeed = m_animator.speed;
        }
        m_pauseTimer = delay;
        m_animator.speed = 0.0001f;
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null)
        {
            m_animator.speed = speedScale;
        }
    }

    public void OnAttackTrigger()
    {
        if (m_character is Humanoid humanoid)
        {
            humanoid.OnAttackTrigger();
        }
    }

    public void Chain()
    {
        if (m_character is Humanoid humanoid)
        {
            humanoid.OnChain();
        }
    }

    public void Stop(AnimationEvent e)
    {
        if (m_character is Humanoid humanoid)
        {
            humanoid.OnStopAttack();
        }
    }
}
