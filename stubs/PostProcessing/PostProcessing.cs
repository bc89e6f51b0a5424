/*
 * Stand-in for the rest of Unity's post-processing package (v2) that the scripts call: the effect
 * base classes, the render context, property sheets, the pool of temporary targets and the blit
 * helpers. It compiles into the game assembly beside the project's own copies of the package's
 * attributes. Blits are recorded into the context's command buffer; nothing is drawn.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public enum PostProcessEvent { BeforeTransparent, BeforeStack, UnityStack, AfterStack }

    public sealed class PostProcessEventComparer : IEqualityComparer<PostProcessEvent>
    {
        public bool Equals(PostProcessEvent x, PostProcessEvent y) => x == y;
        public int GetHashCode(PostProcessEvent obj) => (int) obj;
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool enabled = true;

        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) => enabled;
    }

    public abstract class PostProcessEffectRenderer
    {
        public virtual void Init() { }
        public virtual DepthTextureMode GetCameraFlags() => DepthTextureMode.None;
        public virtual void Release() { }
        public abstract void Render(PostProcessRenderContext context);
        internal abstract void SetSettings(PostProcessEffectSettings settings);
    }

    public abstract class PostProcessEffectRenderer<T> : PostProcessEffectRenderer where T : PostProcessEffectSettings
    {
        public T settings { get; private set; }

        internal override void SetSettings(PostProcessEffectSettings settings) => this.settings = (T) settings;
    }

    public sealed class PostProcessRenderContext
    {
        public Camera camera;
        public CommandBuffer command;
        public RenderTargetIdentifier source, destination;
        public RenderTextureFormat sourceFormat;
        public bool flip, isSceneView;
        public PostProcessResources resources;
        public PropertySheetFactory propertySheets;
        public PropertySheet uberSheet;
        public PostProcessLayer.Antialiasing antialiasing;
        public TemporalAntialiasing temporalAntialiasing;

        public void Reset()
        {
            camera = null;
            command = null;
            source = destination = default;
            sourceFormat = default;
            flip = isSceneView = false;
            resources = null;
            propertySheets = null;
            uberSheet = null;
            antialiasing = default;
            temporalAntialiasing = null;
        }

        public bool IsTemporalAntialiasingActive() =>
            antialiasing == PostProcessLayer.Antialiasing.TemporalAntialiasing && !isSceneView && temporalAntialiasing.IsSupported();

        /// <summary>
        /// This stub sizes the temporary target from the camera's pixelWidth and pixelHeight; the
        /// package sizes it from the context's own width and height, which can differ from the
        /// camera's, for example under single-pass stereo.
        /// </summary>
        public void GetScreenSpaceTemporaryRT(CommandBuffer cmd, int nameID, int depthBufferBits = 0, RenderTextureFormat colorFormat = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, FilterMode filter = FilterMode.Bilinear) =>
            cmd.GetTemporaryRT(nameID, camera.pixelWidth, camera.pixelHeight, depthBufferBits, filter, colorFormat, readWrite);
    }

    /// <summary>One sheet, with a material of its own, for each shader asked for.</summary>
    public sealed class PropertySheetFactory
    {
        readonly Dictionary<Shader, PropertySheet> m_Sheets = new Dictionary<Shader, PropertySheet>();

        public PropertySheet Get(Shader shader)
        {
            if (!m_Sheets.TryGetValue(shader, out var sheet))
                m_Sheets.Add(shader, sheet = new PropertySheet(new Material(shader)));
            return sheet;
        }

        public void Release()
        {
            foreach (var sheet in m_Sheets.Values)
                Object.DestroyImmediate(sheet.material);
            m_Sheets.Clear();
        }
    }

    public sealed class PropertySheet
    {
        internal PropertySheet(Material material)
        {
            this.material = material;
        }

        public Material material { get; }
        public MaterialPropertyBlock properties { get; } = new MaterialPropertyBlock();

        public void ClearKeywords() => material.shaderKeywords = new string[0];
        public void EnableKeyword(string keyword) => material.EnableKeyword(keyword);
    }

    /// <summary>Hands out the IDs _TargetPool0, _TargetPool1 and so on; Reset starts again from the first.</summary>
    public sealed class TargetPool
    {
        int m_Next;

        public int Get() => Shader.PropertyToID("_TargetPool" + m_Next++);
        public void Reset() => m_Next = 0;
    }

    public static class RuntimeUtilities
    {
        public static RenderTextureFormat defaultHDRRenderTextureFormat => RenderTextureFormat.DefaultHDR;
        public static Texture2D whiteTexture => Texture2D.whiteTexture;
        public static Material copyStdMaterial { get; } = new Material(new Shader { name = "CopyStd" });

        public static void BuiltinBlit(CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, Material material, int pass) =>
            cmd.Blit(source, destination, material, pass);

        /// <summary>
        /// Unlike the package, which sets the destination, clears it when clear is true and draws a
        /// fullscreen triangle, this stub ignores clear and records a single Blit that carries the
        /// sheet's material, pass and property block.
        /// </summary>
        public static void BlitFullscreenTriangle(this CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, PropertySheet propertySheet, int pass, bool clear = false) =>
            cmd.Blit(source, destination, propertySheet.material, pass, propertySheet.properties);

        public static T GetAttribute<T>(this Type type) where T : Attribute => (T) Attribute.GetCustomAttribute(type, typeof(T));
    }

    public static class ShaderIDs
    {
        public static readonly int RenderViewportScaleFactor = Shader.PropertyToID("_RenderViewportScaleFactor");
        public static readonly int AutoExposureTex = Shader.PropertyToID("_AutoExposureTex");
        public static readonly int LumaInAlpha = Shader.PropertyToID("_LumaInAlpha");
        public static readonly int UVTransform = Shader.PropertyToID("_UVTransform");
        public static readonly int Jitter = Shader.PropertyToID("_Jitter");
        public static readonly int VelocityScale = Shader.PropertyToID("_VelocityScale");
    }

    public sealed class PostProcessResources : ScriptableObject
    {
        [Serializable]
        public sealed class Shaders
        {
            public Shader uber, finalPass, temporalAntialiasing, subpixelMorphologicalAntialiasing, motionBlur;
        }

        public Shaders shaders = new Shaders();
    }

    /// <summary>
    /// In the package, PostProcessLayer is a MonoBehaviour component on the camera; this stub is a
    /// static class that keeps only the Antialiasing enum.
    /// </summary>
    public static class PostProcessLayer
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
    }
}
