// Stand-in for the game's ZoneSystem (placed locations of the world) (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    public partial class ZoneLocation
    {
        public string m_prefabName;
    }

    public partial struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// Host helper: records a placed location in the zone (64 m grid) that holds position.
    public void AddLocation(string prefabName, Vector3 position)
    {
        var zone = new Vector2s(Mathf.FloorToInt((position.x + 32f) / 64f), Mathf.FloorToInt((position.z + 32f) / 64f));
        m_locationInstances[zone] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position, m_placed = true };
    }
}
