// Stand-in for Unity's engine: the UnityEngine.Rendering and URP enums and settings the game reads.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum RenderQueue { Transparent = 3000 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The game is built for URP, so the active pipeline is a URP asset that keeps its settings.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; } = new Universal.UniversalRenderPipelineAsset();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
    }
}
