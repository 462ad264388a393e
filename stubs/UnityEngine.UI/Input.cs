// Stand-in for UnityEngine's Input and Cursor (Unity is not available here); state comes from GUIHost.
namespace UnityEngine
{
    public static partial class Input
    {
        public static bool GetKey(KeyCode key) { return GUIHost.KeyHeld(key); }
        public static bool GetKeyDown(KeyCode key) { return GUIHost.KeyDownNow(key); }
        public static bool GetKeyUp(KeyCode key) { return GUIHost.KeyUpNow(key); }
        public static bool GetMouseButton(int button) { return GUIHost.MouseHeld(button); }
        public static bool GetMouseButtonDown(int button) { return GUIHost.MouseDownNow(button); }
        public static bool GetMouseButtonUp(int button) { return GUIHost.MouseUpNow(button); }

        /// Screen pixels with the origin at the bottom left, as in Unity.
        public static Vector3 mousePosition
        {
            get { Vector2 g = GUIHost.MouseNow; return new Vector3(g.x, Screen.height - g.y, 0f); }
        }
        public static Vector2 mouseScrollDelta => GUIHost.ScrollNow;
        public static bool anyKey => GUIHost.AnyKey;
        public static bool anyKeyDown => GUIHost.AnyKeyDown;
        public static string inputString => GUIHost.InputStringNow;
        public static bool mousePresent => true;
        public static string compositionString => "";

        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }
        public static float GetAxisRaw(string axisName)
        {
            return axisName == "Mouse ScrollWheel" ? GUIHost.ScrollNow.y * 0.1f : 0f;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static partial class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
