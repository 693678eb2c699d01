// Stand-in for Unity (UnityEngine.Rendering, .Rendering.PostProcessing, .UI, .AddressableAssets, Canvas): plain data holders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1, planeDistance = 100;
        public int sortingOrder;
        public bool overrideSorting, pixelPerfect;
        public bool isRootCanvas => transform.parent == null || !transform.parent.GetComponentInParent<Canvas>(true);
    }
    public sealed class CanvasGroup : Behaviour { public float alpha = 1; public bool interactable = true, blocksRaycasts = true; }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting,
        BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox,
        BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }

    public sealed class CommandBuffer
    {
        public struct Draw { public Mesh mesh; public Matrix4x4 matrix; public Material material; public int submesh, pass; }
        public string name = "";
        public readonly List<Draw> draws = new List<Draw>();
        public bool released;
        public int sizeInBytes => draws.Count * 96;
        public void Clear() => draws.Clear();
        public void Release() { draws.Clear(); released = true; }
        public void Dispose() => Release();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
            => draws.Add(new Draw { mesh = mesh, matrix = matrix, material = material, submesh = submeshIndex, pass = shaderPass });
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
            => draws.Add(new Draw { mesh = renderer.LocalMesh(), matrix = renderer.localToWorldMatrix, material = material, submesh = submeshIndex, pass = shaderPass });
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : MonoBehaviour { public Transform volumeTrigger; public LayerMask volumeLayer; }
    public sealed class PostProcessVolume : MonoBehaviour { public bool isGlobal; public float weight = 1, priority, blendDistance; }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour { public Color color = Color.white; public bool raycastTarget = true; }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables { }
}
