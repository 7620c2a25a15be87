// Stand-in for the game's ZDO: a plain stand-in (a networked object's data: id, prefab, owner, position, rotation and keyed values).
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector2s m_sector;
    public bool Persistent = true;
    public bool Distant;
    public uint DataRevision;
    public uint OwnerRevision;
    public bool m_valid = true;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => m_valid;
    public override string ToString() => m_uid.ToString();

    private void Changed() => DataRevision++;

    // --- prefab, position, rotation, owner
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        Changed();
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            Vector2s old = m_sector;
            m_sector = sector;
            ZDOMan.instance?.SectorChanged(this, old);
        }
        Changed();
    }
    public Vector2s GetSector() => m_sector;

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        Changed();
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    // --- setters by key hash
    public void Set(int hash, int value, bool okForNotOwner = false) { ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, hash, value); Changed(); }
    /// <summary>
    /// Each setter in this stub raises the data revision even when the stored value is unchanged,
    /// so the ZDO is sent again; the game's ZDO raises it only when the value differs.
    /// </summary>
    public void Set(int hash, long value) { ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, hash, value); Changed(); }
    public void Set(int hash, float value) { ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, hash, value); Changed(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { ZDOExtraData.Set(ZDOExtraData.s_strings, m_uid, hash, value); Changed(); }
    public void Set(int hash, byte[] value) { ZDOExtraData.Set(ZDOExtraData.s_byteArrays, m_uid, hash, value); Changed(); }
    public void Set(int hash, Vector3 value) { ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, hash, value); Changed(); }
    public void Set(int hash, Quaternion value) { ZDOExtraData.Set(ZDOExtraData.s_quats, m_uid, hash, value); Changed(); }

    // --- setters by name
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    // A ZDOID is kept as two longs, under name + "_u" and name + "_i".
    public void Set(string name, ZDOID id)
    {
        Set((name + "_u").GetStableHashCode(), id.UserID);
        Set((name + "_i").GetStableHashCode(), (long)id.ID);
    }

    // --- getters by key hash
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => ZDOExtraData.TryGet(ZDOExtraData.s_longs, m_uid, hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.TryGet(ZDOExtraData.s_strings, m_uid, hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.TryGet(ZDOExtraData.s_byteArrays, m_uid, hash, out byte[] v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.s_quats, m_uid, hash, out Quaternion v) ? v : defaultValue;

    // --- getters by name
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name)
    {
        long user = GetLong((name + "_u").GetStableHashCode());
        long id = GetLong((name + "_i").GetStableHashCode());
        return new ZDOID(user, (uint)id);
    }

    // --- removal by key hash
    public bool RemoveInt(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash));
    public bool RemoveLong(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_longs, m_uid, hash));
    public bool RemoveFloat(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_floats, m_uid, hash));
    public bool RemoveString(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_strings, m_uid, hash));
    public bool RemoveByteArray(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_byteArrays, m_uid, hash));
    public bool RemoveVec3(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_vec3, m_uid, hash));
    public bool RemoveQuaternion(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_quats, m_uid, hash));

    private bool Removed(bool removed)
    {
        if (removed) Changed();
        return removed;
    }
}
