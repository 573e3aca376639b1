// Stand-in for the game's ZDO: not the game; one object's networked key/value store, kept locally.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private static uint s_nextId = 1;

    public ZDOID m_uid;
    private long m_owner;
    /// <summary>
    /// This stub uses one table for all types, keyed by hash, so a float set under a name replaces
    /// an int under that name, and GetInt then gives its default. The game's ZDO keeps one table
    /// per type and syncs changes to other peers; this store stays local.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    // a new object owned by this peer
    public ZDO()
    {
        m_owner = ZNet.GetUID();
        m_uid = new ZDOID(m_owner, s_nextId++);
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, Vector3 value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_values.TryGetValue(hash, out var v) && v is Vector3 p ? p : defaultValue;
}
