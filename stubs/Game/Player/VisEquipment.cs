// Stand-in for the game's VisEquipment, which shows worn items on a character's model (Valheim is not available here).
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    // The prefab hashes currently drawn on the figure (0 = nothing).
    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentShoulderItemVariant;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;

    public void SetRightItem(int itemHash) { m_currentRightItemHash = itemHash; }
    public void SetLeftItem(int itemHash) { m_currentLeftItemHash = itemHash; }
    public void SetHelmetItem(int itemHash) { m_currentHelmetItemHash = itemHash; }
    public void SetChestItem(int itemHash) { m_currentChestItemHash = itemHash; }
    public void SetLegItem(int itemHash) { m_currentLegItemHash = itemHash; }
    public void SetUtilityItem(int itemHash) { m_currentUtilityItemHash = itemHash; }
    public void SetTrinketItem(int itemHash) { m_currentTrinketItemHash = itemHash; }

    public void SetShoulderItem(int itemHash, int variant)
    {
        m_currentShoulderItemHash = itemHash;
        m_currentShoulderItemVariant = variant;
    }
}
