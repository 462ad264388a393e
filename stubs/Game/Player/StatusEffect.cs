// Stand-in for the game's StatusEffect and the SEMan that holds a character's effects (Valheim is not available here).
using System.Collections.Generic;

public partial class StatusEffect
{
    public string name = "";
    public string m_name = "";
    public UnityEngine.Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public float m_addMaxCarryWeight;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

/// <summary>The kind of magic that scales an effect; only "none" is used here.</summary>
public enum MagicSkill { None = 0 }

public partial class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, MagicSkill skill = MagicSkill.None)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.m_character = m_character;
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    /// <summary>Ages the effects and drops the finished ones.</summary>
    public void Update(float dt)
    {
        // Each frame this only ages and prunes the effects. The game also runs each effect's own
        // per-frame update, so an effect held here has no effect on the character beyond being
        // listed.
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}
