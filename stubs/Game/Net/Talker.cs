// Stand-in for the game's Talker (a character's speaking ranges) (Valheim is not available here).
using UnityEngine;

public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }

    public float m_visperDistance = 4f;
    public float m_normalDistance = 15f;
    public float m_shoutDistance = 70f;
}
