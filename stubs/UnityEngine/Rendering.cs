/*
 * Stand-in for the Unity engine's command buffers and rendering enums (UnityEngine.Rendering).
 * Nothing is drawn: each call records one line of text in commands, so a run shows what a frame
 * asked the renderer to do.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class CommandBuffer
    {
        public string name { get; set; }
        public List<string> commands { get; } = new List<string>();

        public void Clear() => commands.Clear();
        public void BeginSample(string name) => commands.Add("BeginSample " + name);
        public void EndSample(string name) => commands.Add("EndSample " + name);

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            commands.Add($"GetTemporaryRT {Shader.PropertyName(nameID)} {width}x{height} depth {depthBuffer} {format} {readWrite} {filter}");

        public void ReleaseTemporaryRT(int nameID) => commands.Add("ReleaseTemporaryRT " + Shader.PropertyName(nameID));

        /// <summary>Draws source into dest with a pass of mat; the line also holds its keywords and properties.</summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass, MaterialPropertyBlock properties = null) =>
            commands.Add($"Blit {source} -> {dest} {mat.name} pass {pass} [{string.Join(" ", mat.shaderKeywords)}] {properties}".TrimEnd());
    }

    public enum CameraEvent { BeforeReflections, BeforeLighting, AfterImageEffectsOpaque, BeforeImageEffects }

    public enum BuiltinRenderTextureType { CameraTarget, PropertyName }

    public readonly record struct RenderTargetIdentifier(BuiltinRenderTextureType type, int nameID = -1)
    {
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(BuiltinRenderTextureType.PropertyName, nameID);

        public override string ToString() => type == BuiltinRenderTextureType.PropertyName ? Shader.PropertyName(nameID) : type.ToString();
    }

    public enum RenderTextureFormat { Default, DefaultHDR }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public enum FilterMode { Point, Bilinear }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum CameraType { Game = 1, SceneView = 2 }
}
