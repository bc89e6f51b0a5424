/*
 * Stand-in for the post-processing package's antialiasing passes and its builtin motion blur. Each
 * Render records into context.command one blit from context.source to context.destination through
 * the effect's shader in context.resources; temporal antialiasing also jitters the camera's
 * projection along a Halton (2, 3) sequence.
 */
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public sealed class TemporalAntialiasing
    {
        const int k_SampleCount = 8;

        public float jitterSpread = 0.75f;
        int m_SampleIndex;
        Vector4 m_Jitter;

        /// <summary>Every platform of this stand-in has the motion vectors it needs.</summary>
        public bool IsSupported() => true;

        public DepthTextureMode GetCameraFlags() => DepthTextureMode.Depth | DepthTextureMode.MotionVectors;

        /// <summary>Offsets the non-jittered projection by this frame's sub-pixel jitter.</summary>
        public void ConfigureJitteredProjectionMatrix(PostProcessRenderContext context)
        {
            var camera = context.camera;
            m_SampleIndex = m_SampleIndex % k_SampleCount + 1;
            m_Jitter = new Vector4((Halton(m_SampleIndex, 2) - 0.5f) * jitterSpread, (Halton(m_SampleIndex, 3) - 0.5f) * jitterSpread, 0f, 0f);
            var projection = camera.nonJitteredProjectionMatrix;
            projection.m02 += 2f * m_Jitter.x / camera.pixelWidth;
            projection.m12 += 2f * m_Jitter.y / camera.pixelHeight;
            camera.projectionMatrix = projection;
        }

        public void Render(PostProcessRenderContext context)
        {
            var sheet = context.propertySheets.Get(context.resources.shaders.temporalAntialiasing);
            sheet.properties.SetVector(ShaderIDs.Jitter, m_Jitter);
            context.command.BlitFullscreenTriangle(context.source, context.destination, sheet, 0);
        }

        public void Release() => m_SampleIndex = 0;

        static float Halton(int index, int radix)
        {
            float result = 0f, fraction = 1f / radix;
            for (; index > 0; index /= radix, fraction /= radix)
                result += index % radix * fraction;
            return result;
        }
    }

    [Serializable]
    public sealed class FastApproximateAntialiasing
    {
        public bool fastMode;
        public bool keepAlpha;
    }

    [Serializable]
    public sealed class SubpixelMorphologicalAntialiasing
    {
        public bool IsSupported() => true;

        public void Render(PostProcessRenderContext context) =>
            context.command.BlitFullscreenTriangle(context.source, context.destination, context.propertySheets.Get(context.resources.shaders.subpixelMorphologicalAntialiasing), 0);
    }

    [PostProcess(typeof(MotionBlurRenderer), "Unity/Motion Blur", false)]
    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public float shutterAngle = 270f;

        /// <summary>
        /// Being enabled with a positive angle is enough here. The package's motion blur also
        /// requires the platform to support motion vectors.
        /// </summary>
        public override bool IsEnabledAndSupported(PostProcessRenderContext context) => enabled && shutterAngle > 0f;
    }

    public sealed class MotionBlurRenderer : PostProcessEffectRenderer<MotionBlur>
    {
        public override DepthTextureMode GetCameraFlags() => DepthTextureMode.Depth | DepthTextureMode.MotionVectors;

        public override void Render(PostProcessRenderContext context)
        {
            var sheet = context.propertySheets.Get(context.resources.shaders.motionBlur);
            sheet.properties.SetFloat(ShaderIDs.VelocityScale, settings.shutterAngle / 360f);
            context.command.BlitFullscreenTriangle(context.source, context.destination, sheet, 0);
        }
    }
}
