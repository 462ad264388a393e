// Stand-in for the game's EnvMan (time of day) (Valheim is not available here).
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;
    /// World time in seconds, advanced by Update; settable by the host.
    public double m_totalSeconds;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update() { m_totalSeconds += Time.deltaTime; }

    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
}
