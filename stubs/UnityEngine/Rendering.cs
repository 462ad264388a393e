// Stand-in for UnityEngine.Rendering (Unity is not available here).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
