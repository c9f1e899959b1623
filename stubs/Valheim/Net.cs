// Stand-in for the game: the network objects (ZNet, ZNetView, ZDO) as one client sees them.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every client and every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
    public static readonly int s_emoteOneshot = "emoteOneshot".GetStableHashCode();
    public static readonly int s_modelIndex = "modelIndex".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // This client's session id, which owns the ZDOs it created.
    public long m_uid = 1;

    void Awake() { instance = this; }

    /// <summary>
    /// This gives Unity's local Time.time, while the game returns a network clock kept in step with
    /// the server.
    /// </summary>
    public double GetTimeSeconds() { return Time.time; }
}

// Values by key hash; the owner is the client allowed to write it.
public class ZDO
{
    static uint _nextId;
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public ZDOID m_uid;
    public long m_owner;

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID(owner, ++_nextId);
    }

    public bool IsOwner() { return ZNet.instance != null && m_owner == ZNet.instance.m_uid; }

    T Get<T>(int key, T defaultValue) { return _values.TryGetValue(key, out object v) && v is T t ? t : defaultValue; }

    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }

    public void Set(int hash, string value) { _values[hash] = value; }
    public void Set(int hash, int value, bool okForNotOwner = false) { _values[hash] = value; }
    public void Set(int hash, long value) { _values[hash] = value; }
    public void Set(int hash, bool value) { _values[hash] = value; }
    public void Set(string name, string value) { _values[name.GetStableHashCode()] = value; }
    public void Set(string name, int value) { _values[name.GetStableHashCode()] = value; }
    public void Set(string name, long value) { _values[name.GetStableHashCode()] = value; }
    public void Set(string name, float value) { _values[name.GetStableHashCode()] = value; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
}
