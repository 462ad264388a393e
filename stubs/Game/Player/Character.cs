// Stand-in for the game's Character, the base of every living creature (Valheim is not available here).
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 25f;
    public float m_maxHealth = 25f;
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_adrenaline;
    public float m_maxAdrenaline;
    public bool m_swimming;
    public bool m_onGround = true;
    public HitData.DamageModifiers m_damageModifiers;
    public SEMan m_seman;

    public virtual void Awake()
    {
        m_seman = new SEMan(this);
    }

    public virtual void Update()
    {
        m_seman?.Update(Time.deltaTime);
    }

    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, m_maxHealth);
    public float GetStamina() => m_stamina;
    public virtual float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public virtual float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public SEMan GetSEMan() => m_seman;
    public virtual HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    /// <summary>
    /// This stub always uses a fixed 1.8 units above the object's position, while the game takes
    /// the position of the character's head transform.
    /// </summary>
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
}
