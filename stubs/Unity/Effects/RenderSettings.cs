// Stand-in for Unity's engine: RenderSettings, QualitySettings and DynamicGI (settings kept; nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only one fog mode is declared, unlike Unity's FogMode, which also has Linear (1) and
    /// Exponential (2).
    /// </summary>
    public enum FogMode { ExponentialSquared = 3 }
    public enum ShadowQuality { All = 2 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = .01f;
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f);
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class DynamicGI
    {
        /// <summary>Nothing is lit here, so there is no ambient probe to refresh.</summary>
        public static void UpdateEnvironment() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
}
