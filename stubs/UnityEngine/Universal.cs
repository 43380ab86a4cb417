// Stand-in for the engine's Universal Render Pipeline API (post-processing effects, the pipeline asset,
// per-camera and per-light extra data): values are kept, nothing is drawn.

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Tone mapping curves.</summary>
    public enum TonemappingMode { Neutral }

    /// <summary>Depth of field kinds.</summary>
    public enum DepthOfFieldMode { Gaussian }

    /// <summary>A tone mapping mode parameter.</summary>
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        /// <summary>A parameter with a starting value.</summary>
        public TonemappingModeParameter(TonemappingMode value) : base(value) { }
    }

    /// <summary>A depth of field mode parameter.</summary>
    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        /// <summary>A parameter with a starting value.</summary>
        public DepthOfFieldModeParameter(DepthOfFieldMode value) : base(value) { }
    }

    /// <summary>Bloom effect.</summary>
    public sealed class Bloom : VolumeComponent
    {
        /// <summary>Strength.</summary>
        public MinFloatParameter intensity = new MinFloatParameter(0f);
        /// <summary>Brightness where bloom starts.</summary>
        public MinFloatParameter threshold = new MinFloatParameter(0.9f);
    }

    /// <summary>Colour grading effect.</summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        /// <summary>Contrast.</summary>
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f);
        /// <summary>Exposure, in stops.</summary>
        public FloatParameter postExposure = new FloatParameter(0f);
        /// <summary>Saturation.</summary>
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f);
    }

    /// <summary>Depth of field effect.</summary>
    public sealed class DepthOfField : VolumeComponent
    {
        /// <summary>Kind.</summary>
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(default);
        /// <summary>Where the blur ends.</summary>
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f);
        /// <summary>Blur radius.</summary>
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1f);
        /// <summary>Where the blur starts.</summary>
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f);
        /// <summary>Better sampling.</summary>
        public BoolParameter highQualitySampling = new BoolParameter(false);
    }

    /// <summary>Split toning effect.</summary>
    public sealed class SplitToning : VolumeComponent
    {
        /// <summary>Balance of the two tints.</summary>
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f);
        /// <summary>Tint of the highlights.</summary>
        public ColorParameter highlights = new ColorParameter(Color.grey);
        /// <summary>Tint of the shadows.</summary>
        public ColorParameter shadows = new ColorParameter(Color.grey);
    }

    /// <summary>Tone mapping effect.</summary>
    public sealed class Tonemapping : VolumeComponent
    {
        /// <summary>Curve.</summary>
        public TonemappingModeParameter mode = new TonemappingModeParameter(default);
    }

    /// <summary>Vignette effect.</summary>
    public sealed class Vignette : VolumeComponent
    {
        /// <summary>Strength.</summary>
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f);
        /// <summary>Edge softness.</summary>
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f);
    }

    /// <summary>White balance effect.</summary>
    public sealed class WhiteBalance : VolumeComponent
    {
        /// <summary>Colour temperature shift.</summary>
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f);
    }

    /// <summary>A camera's renderer; it has no features here, so the client's -noao lookup finds none.</summary>
    public abstract class ScriptableRenderer { }

    /// <summary>An extra render pass; kept only.</summary>
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        /// <summary>No-op.</summary>
        public void SetActive(bool active) { }
    }

    /// <summary>URP settings on a camera; kept only.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>Whether post-processing runs.</summary>
        public bool renderPostProcessing { get; set; }
        /// <summary>Whether a depth texture is made.</summary>
        public bool requiresDepthTexture { get; set; }
        /// <summary>None here.</summary>
        public ScriptableRenderer scriptableRenderer => null;
    }

    /// <summary>URP settings on a light; kept only.</summary>
    public class UniversalAdditionalLightData : MonoBehaviour
    {
        /// <summary>Cookie offset.</summary>
        public Vector2 lightCookieOffset { get; set; }
        /// <summary>Cookie size.</summary>
        public Vector2 lightCookieSize { get; set; } = new Vector2(1f, 1f);
    }

    /// <summary>URP quality settings; kept only.</summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>Main light shadow map size.</summary>
        public int mainLightShadowmapResolution { get; set; } = 2048;
        /// <summary>MSAA samples.</summary>
        public int msaaSampleCount { get; set; } = 1;
        /// <summary>Render scale.</summary>
        public float renderScale { get; set; } = 1f;
        /// <summary>Shadow cascades.</summary>
        public int shadowCascadeCount { get; set; } = 4;
        /// <summary>Shadow distance.</summary>
        public float shadowDistance { get; set; } = 50f;
    }

    /// <summary>Finds or adds a camera's URP data.</summary>
    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    /// <summary>Finds or adds a light's URP data.</summary>
    public static class LightExtensions
    {
        /// <summary>The light's URP data, added on first use.</summary>
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            var d = light.GetComponent<UniversalAdditionalLightData>();
            return d != null ? d : light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }
}
