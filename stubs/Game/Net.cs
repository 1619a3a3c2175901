// Stand-in for the game's networked-object layer (ZNetScene, ZNetView, ZDO, ZNet). Not the game or
// its server: one local peer whose saved data (ZDOs) lives in ZNetScene, outlives the objects made
// from it until ZNetScene.Destroy, and spawns them again on reload.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_dedicated;
    /// <summary>This peer's id; the owner of the saved data it creates.</summary>
    public long m_uid = 1;

    private void Awake() => instance = this;
    public bool IsDedicated() => m_dedicated;
    public long GetUID() => m_uid;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
}

/// <summary>An object's saved data: typed values by key, plus what it takes to spawn it again.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation;
    internal long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene while it makes an object from saved data; other copies (ghosts) get none.</summary>
    internal static ZDO m_initZDO;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.GetUID();

    public void ClaimOwnership()
    {
        if (m_zdo != null && ZNet.instance != null) m_zdo.m_owner = ZNet.instance.GetUID();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly List<ZDO> m_zdos = new List<ZDO>();
    private readonly Dictionary<ZDO, GameObject> m_instances = new Dictionary<ZDO, GameObject>();
    private uint m_nextId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    /// <summary>Deletes the object's saved data and the object.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_zdos.Remove(view.GetZDO());
            m_instances.Remove(view.GetZDO());
        }
        Object.Destroy(go);
    }

    /// <summary>Creates saved data for a new object of this prefab, owned by this peer, and the object from it.</summary>
    public GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var zdo = new ZDO
        {
            m_uid = new ZDOID(ZNet.instance.GetUID(), ++m_nextId),
            m_prefab = prefab.name.GetStableHashCode(),
            m_position = position,
            m_rotation = rotation,
            m_owner = ZNet.instance.GetUID(),
        };
        m_zdos.Add(zdo);
        return CreateObject(zdo);
    }

    /// <summary>Unloads every object made from saved data and spawns it again, as when the player comes back to the area.</summary>
    public void Reload()
    {
        foreach (GameObject go in m_instances.Values) Object.DestroyImmediate(go);
        m_instances.Clear();
        foreach (ZDO zdo in m_zdos) CreateObject(zdo);
    }

    private GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(m_namedPrefabs[zdo.m_prefab], zdo.m_position, zdo.m_rotation);
        ZNetView.m_initZDO = null;
        m_instances[zdo] = go;
        return go;
    }
}
