// Stand-in for Unity (UnityEngine.Rendering, .Rendering.PostProcessing, .UI, .AddressableAssets, Canvas): plain data holders.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CameraEvent { BeforeForwardOpaque = 10, AfterForwardOpaque = 11, BeforeForwardAlpha = 16, AfterForwardAlpha = 17 }

    public sealed class CommandBuffer
    {
        public string name = "";
        /// <summary>
        /// These methods do nothing in this stub, whereas Unity's CommandBuffer queues draw
        /// commands, clears them and frees them.
        /// </summary>
        public void Clear() { }
        public void Release() { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties = null) { }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : Behaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour { }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables { }
}
