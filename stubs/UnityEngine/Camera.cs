/*
 * Stand-in for the Unity engine's camera and the values that rendering passes around. No renderer
 * is rebuilt: Render calls the scripts' OnPreCull, leaves the attached command buffers holding
 * what was recorded into them, then calls OnPostRender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        readonly SortedDictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new SortedDictionary<CameraEvent, List<CommandBuffer>>();

        public Camera()
        {
            ResetProjectionMatrix();
            nonJitteredProjectionMatrix = projectionMatrix;
        }

        public bool forceIntoRenderTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        /// <summary>
        /// Width and height are fixed at 1920 by 1080 and can be set here. In Unity both are
        /// read-only and follow the camera's render target.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public Matrix4x4 projectionMatrix { get; set; }
        public Matrix4x4 nonJitteredProjectionMatrix { get; set; }
        public int commandBufferCount => m_Buffers.Values.Sum(list => list.Count);

        /// <summary>A 60 degree vertical field of view at the pixel aspect, near plane 0.3, far plane 1000.</summary>
        public void ResetProjectionMatrix()
        {
            float f = 1f / MathF.Tan(MathF.PI / 6f), near = 0.3f, far = 1000f;
            projectionMatrix = new Matrix4x4
            {
                m00 = f * pixelHeight / pixelWidth, m11 = f,
                m22 = -(far + near) / (far - near), m23 = -2f * far * near / (far - near), m32 = -1f
            };
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_Buffers.TryGetValue(evt, out var list))
                m_Buffers.Add(evt, list = new List<CommandBuffer>());
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_Buffers.TryGetValue(evt, out var list))
                list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            m_Buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        public void Render()
        {
            var behaviours = gameObject.m_Components.OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (var behaviour in behaviours)
                behaviour.Call("OnPreCull");
            foreach (var behaviour in behaviours)
                behaviour.Call("OnPostRender");
        }
    }

    public sealed class Shader : Object
    {
        static readonly List<string> s_PropertyNames = new List<string>();
        static readonly ConcurrentDictionary<int, float> s_GlobalFloats = new ConcurrentDictionary<int, float>();

        public static int PropertyToID(string name)
        {
            lock (s_PropertyNames)
            {
                var id = s_PropertyNames.IndexOf(name);
                if (id < 0)
                {
                    id = s_PropertyNames.Count;
                    s_PropertyNames.Add(name);
                }
                return id;
            }
        }

        internal static string PropertyName(int id)
        {
            lock (s_PropertyNames)
                return s_PropertyNames[id];
        }

        public static void SetGlobalFloat(int nameID, float value) => s_GlobalFloats[nameID] = value;
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }
        public string[] shaderKeywords { get; set; } = new string[0];

        public void EnableKeyword(string keyword)
        {
            if (!shaderKeywords.Contains(keyword))
                shaderKeywords = shaderKeywords.Append(keyword).ToArray();
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "WhiteTexture" };
    }

    /// <summary>The values a draw is given; ToString lists them by property name.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly SortedDictionary<int, object> m_Values = new SortedDictionary<int, object>();

        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public void Clear() => m_Values.Clear();

        public override string ToString() => string.Join(" ", m_Values.Select(p => Shader.PropertyName(p.Key) + "=" + p.Value));
    }

    public record struct Vector4(float x, float y, float z, float w)
    {
        public override string ToString() => $"({x}, {y}, {z}, {w})";
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
    }

    public record struct Color(float r, float g, float b, float a);

    public record struct Color32(byte r, byte g, byte b, byte a)
    {
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Application
    {
        /// <summary>The project's Assets folder, taken as the one in the working directory.</summary>
        public static string dataPath => Directory.GetCurrentDirectory().Replace('\\', '/') + "/Assets";

        /// <summary>
        /// Always true here. In Unity it is false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always false here. In Unity it depends on the graphics API and is true on Direct3D and
        /// Metal, for example.
        /// </summary>
        public static bool graphicsUVStartsAtTop => false;
    }
}
