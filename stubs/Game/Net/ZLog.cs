// Stand-in for the game's ZLog (log helpers over Unity's Debug) (Valheim is not available here).
public static partial class ZLog
{
    public static void Log(object o) { UnityEngine.Debug.Log(o); }
    public static void LogWarning(object o) { UnityEngine.Debug.LogWarning(o); }
    public static void LogError(object o) { UnityEngine.Debug.LogError(o); }
}
