// Stand-in for the game's ZNet (and, until its own file lands, ZSyncAnimation): not the game; one local peer that is also the server.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // this peer's session id, the owner of the ZDOs it makes
    private static readonly long s_uid = 1L;

    private void Awake()
    {
        instance = this;
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => true;
}

// Sends animator parameters straight to the local animator (no network).
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    private Animator Anim => m_animator != null ? m_animator : (m_animator = GetComponentInChildren<Animator>());

    public void SetTrigger(string name)
    {
        Anim?.SetTrigger(name);
    }

    public void SetBool(string name, bool value) => Anim?.SetBool(name, value);
    public void SetBool(int hash, bool value) => Anim?.SetBool(hash, value);
    public void SetFloat(string name, float value) => Anim?.SetFloat(name, value);
    public void SetFloat(int hash, float value) => Anim?.SetFloat(hash, value);
    public void SetInt(string name, int value) => Anim?.SetInteger(name, value);
    public void SetInt(int hash, int value) => Anim?.SetInteger(hash, value);
    public void SetSpeed(float speed)
    {
        if (Anim != null)
        {
            Anim.speed = speed;
        }
    }
}
