/*
 * Connects a render pipeline pass to Beldenix's visibility work. CanRender accepts only the
 * provider's visibility camera and stores the provider's compute shader in a field that
 * ExecuteCompute then dispatches, so CanRender must succeed before ExecuteCompute runs. The
 * callback setters write the single delegates held in VisibilityChecker's static fields, and
 * camera begin and end notifications go to the camera provider.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarveBex
{
  public sealed class CameraRenderPass
  {
    private ComputeShader shader;

    public void ExecuteCompute(CommandBuffer cmd)
    {
      // Without a provider, kernel 0 and a single thread group are used.
      int kernelHandle = Beldenix.cameraProvider != null ? Beldenix.cameraProvider.GetKernelIndex() : 0;
      int bufferSize = Beldenix.cameraProvider != null ? Beldenix.cameraProvider.GetThreadGroupCount() : 1;

      // Binds the currently active render target as the shader's "screen" texture.
      cmd.SetComputeTextureParam(
        shader,
        kernelHandle,
        "screen",
        new RenderTargetIdentifier(BuiltinRenderTextureType.CurrentActive)
      );

      cmd.DispatchCompute(
        shader,
        kernelHandle,
        bufferSize,
        1,
        1
      );
    }

    public bool CanRender(Camera camera)
    {
      // The fast visibility check turns this pass off entirely.
      if (
        !Beldenix.IsInitialized() ||
        Beldenix.cameraProvider == null ||
        Beldenix.UseFastVisibilityCheck)
        return false;

      var beldenixCamera = Beldenix.cameraProvider.GetVisibilityCamera();

      // The shader field is refreshed before the camera test, so even a refused camera updates it.
      shader = Beldenix.cameraProvider.GetComputeShader();

      if (
        beldenixCamera != null &&
        beldenixCamera == camera &&
        shader != null)
      {
        return true;
      }

      return false;
    }

    public void Reset()
    {
      if (Beldenix.IsInitialized())
      {
        // Clears placements with a null texture when initialized; otherwise nothing happens.
        Beldenix.PushTextureToPlacements(null, true);
      }
    }

    public string GetPassName()
    {
      return "BeldenixRenderPassCmd";
    }

    public bool IsRegistered()
    {
      // Counts as registered only while no pipelineReady callback is stored.
      return Beldenix.IsInitialized() &&
        Beldenix.cameraProvider != null &&
        VisibilityChecker.pipelineReady == null;
    }

    public static void ClearCallbacks()
    {
      VisibilityChecker.HandlePipelineRebuilt();
    }

    public void SetOnBeginFrame(Action callback)
    {
      // Replaces any earlier delegate instead of combining with it; the other setters behave the
      // same way.
      VisibilityChecker.pipelineReady = callback;
    }

    public void SetOnEndFrame(Action callback)
    {
      VisibilityChecker.beforeCheck = callback;
    }

    public void SetOnFrameDone(Action callback)
    {
      VisibilityChecker.afterCheck = callback;
    }

    public void SetOnCameraRender(Action<Camera> callback)
    {
      VisibilityChecker.renderCallback = callback;
    }

    public void NotifyCameraBegin(Camera camera)
    {
      if (Beldenix.IsInitialized() && Beldenix.cameraProvider != null)
      {
        Beldenix.cameraProvider.OnSourceCameraRendered(camera);
      }
    }

    public void NotifyCameraEnd(Camera camera)
    {
      if (Beldenix.IsInitialized() && Beldenix.cameraProvider != null)
      {
        Beldenix.cameraProvider.OnSourceCameraFinished(camera);
      }
    }
  }
}
