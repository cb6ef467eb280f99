// Stand-in for the render pipeline's scripting hooks: GraphicsSettings (the project's pipeline is URP, so
// currentRenderPipeline is a UniversalRenderPipelineAsset), RenderPipelineManager's per-frame callbacks
// (raised by the render loop, RenderLoop.cs), ScriptableRenderContext, CommandBuffer (its commands are not
// kept or run), and Graphics (Blit, ExecuteCommandBuffer, RenderMeshInstanced with its RenderParams), which draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;

        /// <summary>The project's pipeline: a URP asset (the quality level sets none of its own).</summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (pipeline == null)
                {
                    pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                    pipeline.name = "URP Asset";
                }
                return pipeline;
            }
        }
    }

    /// <summary>What a pipeline renders through; here a token handed to the callbacks.</summary>
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        static Action<ScriptableRenderContext, List<Camera>> beginContext;
        static Action<ScriptableRenderContext, Camera> beginCamera;

        /// <summary>Once a frame, before any camera renders, with the cameras about to render.</summary>
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering
        {
            add { RenderLoop.Hook(); beginContext += value; }
            remove => beginContext -= value;
        }

        /// <summary>Before each camera renders.</summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering
        {
            add { RenderLoop.Hook(); beginCamera += value; }
            remove => beginCamera -= value;
        }

        internal static bool HasListeners => beginContext != null || beginCamera != null;

        internal static void BeginContext(List<Camera> cameras) => Engine.Raise(beginContext, h => h(default, cameras));
        internal static void BeginCamera(Camera camera) => Engine.Raise(beginCamera, h => h(default, camera));
    }

    public enum BuiltinRenderTextureType { CameraTarget = 2, CurrentActive = 1 }

    /// <summary>Names a render target for a command: a built-in one.</summary>
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
    }

    /// <summary>A list of rendering commands: nothing draws here, so recording one does nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        public void Clear() { }

        public void Release() { }

        public void Dispose() { }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) { }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }

        /// <summary>Asks a native plugin to update a texture when the buffer runs (it is never run here).</summary>
        public void IssuePluginCustomTextureUpdateV2(IntPtr callback, Texture targetTexture, uint userData) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>The Universal Render Pipeline's settings asset: the project's pipeline.</summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    /// <summary>How Graphics.RenderMesh* draws: kept as given.</summary>
    public struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            layer = 0;
            renderingLayerMask = 1;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        }

        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    /// <summary>Stand-in for UnityEngine.Graphics: the drawing calls, which draw nothing here.</summary>
    public static class Graphics
    {
        /// <summary>Copies a texture into a render texture: render-texture contents are not kept, so nothing to do.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
        }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest);

        /// <summary>Runs a command buffer now: its commands draw nothing.</summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0)
            where T : unmanaged
        {
            if (rparams.material == null) throw new ArgumentNullException("rparams.material");
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            if (instanceData == null) throw new ArgumentNullException(nameof(instanceData));
        }
    }
}
