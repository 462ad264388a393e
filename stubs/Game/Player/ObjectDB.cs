// Stand-in for the game's ObjectDB, the item prefab registry (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    /// <summary>Item prefabs: GameObjects named after the prefab, each with an ItemDrop.</summary>
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public virtual void Awake() { m_instance = this; }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}
