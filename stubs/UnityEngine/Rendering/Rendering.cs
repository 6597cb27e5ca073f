// Part of the plain Unity stand-in, written from the game's calls: rendering settings and volumes
// hold their values; nothing is rendered.
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Back = 2 }
    public enum IndexFormat { UInt32 = 1 }
    public enum LightProbeUsage { Off = 0 }
    public enum ReflectionProbeUsage { Off = 0 }
    public enum RenderQueue { AlphaTest = 2450, Transparent = 3000 }
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }

    // There is no graphics device: the engine's value for a run without one.
    public enum GraphicsDeviceType { Null = 4 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // The game renders through the Universal pipeline; its asset holds the pipeline's defaults.
        public static RenderPipelineAsset currentRenderPipeline { get; } = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value) { this.value = value; }

        public void Override(T x) { overrideState = true; value = x; }
    }

    public sealed class MinFloatParameter : VolumeParameter<float>
    {
        public MinFloatParameter(float value) : base(value) { }
    }

    public sealed class ClampedFloatParameter : VolumeParameter<float>
    {
        public ClampedFloatParameter(float value) : base(value) { }
    }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public T Add<T>(bool overrides = false) where T : VolumeComponent => CreateInstance<T>();
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}
