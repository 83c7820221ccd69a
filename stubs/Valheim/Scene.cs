// Stand-in for Valheim's game code (the game can't be had here): the prefab registers (ZNetScene, ObjectDB) and networked objects' data (ZNetView, ZDO).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Falls back to a search by name when the hash misses, so a prefab added to m_prefabs after
    /// Awake is still found; the game looks it up by hash only.
    /// </summary>
    public GameObject GetPrefab(string name)
    {
        GameObject prefab = GetPrefab(name.GetStableHashCode());
        return prefab != null ? prefab : m_prefabs.Find(p => p != null && p.name == name);
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegisters()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    /// <summary>
    /// The same fallback by name as ZNetScene.GetPrefab, over m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name)
    {
        GameObject item = GetItemPrefab(name.GetStableHashCode());
        return item != null ? item : m_items.Find(i => i != null && i.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject item) && item != null ? item : null;
    }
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

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZDO
{
    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public int m_revision;

    public void Set(int hash, float value)
    {
        if (!m_floats.TryGetValue(hash, out float old) || old != value)
        {
            m_floats[hash] = value;
            m_revision++;
        }
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }
}
