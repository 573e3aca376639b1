// Stand-in for the game's network objects (ZNet, ZNetView, ZDO, ZSyncAnimation): not the game; one local peer only.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private static uint s_nextId = 1;
    public ZDOID m_uid = new ZDOID(1L, s_nextId++);
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public void Set(string name, int value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(string name, float value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(string name, bool value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, bool value) => _values[hash] = value;
    public void Set(string name, string value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => _values[hash] = value;
    public void Set(int hash, Vector3 value) => _values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => _values.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out var v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => _values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => _values.TryGetValue(hash, out var v) && v is Vector3 p ? p : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit)
        {
            m_zdo = new ZDO();
        }
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership()
    {
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => true;
    public bool IsDedicated() => false;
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
