using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarveBex
{
    /// <summary>
    /// This Monobehaviour handles the rendering aswell as communication of Gadsmes GPU visibility Checkups.
    /// Dont use methods in this class unless you know what you are doing!
    /// Sdk might break.
    /// </summary>
    class VisibilityChecker : MonoBehaviour
    {
        // camera monitoring usercamera
        private Camera sourceCamera;

        // virtual camera used for computing
        private Camera visibilityCamera;

        // compute shader for computation
        private ComputeShader computeShader;

        // did the compute shader fail to load?
        private bool computeShaderFailed;

        // kernal ID supplied by the compute shader
        private int kernelIndex;

        // thread group size reported by the kernel
        private int threadGroupSize = 1;

        // number of thread groups to dispatch
        private int threadGroupCount = 1;

        // command buffer dispatching the compute shader after the visibility render
        private CommandBuffer commandBuffer;

        // input buffer with points (position).
        private ComputeBuffer inputBuffer;

        // output buffer result of the computation with each visibility information per coordinate
        private ComputeBuffer outputBuffer;

        // Pooled CPU-side positions reused each check to avoid allocating a new Vector2[] every time.
        private Vector2[] pooledPositions;
        private int pooledCapacity;
        /// <summary>
        /// The first pooled allocation holds 64 points even for fewer; later growth doubles from
        /// here.
        /// </summary>
        private const int MinimumCapacity = 64;

        // Pre-allocated NativeArray for async GPU readback — avoids the GetData<T>() allocation every frame.
        private NativeArray<float> readbackData;
        /// <summary>
        /// One array reused for every native readback and handed to ResultsReady itself, so
        /// subscribers that keep results must copy them.
        /// </summary>
        private float[] readbackResults;
        // Point count captured at readback-request time so a mid-flight resize can still complete with the right size.
        private int readbackPointCount;
        // The actual number of points passed to StartCheck() — may be less than the high-water-mark buffer size.
        private int activePointCount;

        // Reusable callback for the persistent-NativeArray readback path.
        private Action<AsyncGPUReadbackRequest> readbackCallback;

        /// <summary>
        /// Timers use unscaled time, so a timeScale of 0 does not stop camera refresh or transform
        /// sync.
        /// </summary>
        private float nextCameraRefresh;
        private float cameraRefreshInterval = 0.5f;
        private float nextTransformSync;
        private float transformSyncInterval = 0.1f;

        // was a visibility check started and not yet read back?
        private bool renderPending;

        // color the placements are painted with during the visibility render, also used to read out results
        private float[] currentColor = new float[3];

        // render pipeline that was active when the check was scheduled
        private RenderPipelineAsset pendingPipeline;

        // consecutive failed visibility renders
        private int renderFailureCount;
        /// <summary>
        /// Consecutive failures only; one successful render resets the count.
        /// </summary>
        private const int MaxRenderFailures = 3;

        // are the built-in camera callbacks subscribed?
        private bool cameraCallbacksRegistered;

        // pixel size of the visibility render along its shorter axis
        private static float targetResolution = 96.0f;

        // Position/orientation of the source camera pushed last time. Using positiveInfinity
        // as the initial sentinel forces the first sync unconditionally.
        private Vector3 lastPosition = Vector3.positiveInfinity;
        private Vector3 lastForward = Vector3.positiveInfinity;

        /// <summary>
        /// Raised with the visibility of each checked point.
        /// Dont use it unless you know what you are doing!
        /// sdk might break.
        /// </summary>
        public event Action<float[]> ResultsReady;

        /// <summary>
        /// Drops the render pipeline hooks and the check in flight after the render pipeline was rebuilt.
        /// </summary>
        internal static void HandlePipelineRebuilt()
        {
            // Both hooks run once, beforeCheck first, before they are cleared, so whatever they
            // set up can be undone while they are still reachable.
            if (beforeCheck != null)
            {
                beforeCheck();
            }

            if (afterCheck != null)
            {
                afterCheck();
            }

            // With pipelineReady cleared, IsReadyForCheck returns false under the Universal Render
            // Pipeline and ScheduleRender schedules nothing until the hook is assigned again.
            pipelineReady = null;
            beforeCheck = null;
            afterCheck = null;
            renderCallback = null;

            // Drop the in-flight frame. Its points straddle the pipeline boundary.
            if (Beldenix.cameraProvider != null)
            {
                Beldenix.cameraProvider.DropInFlightCheck("render pipeline was rebuilt");
            }
        }

        /// <summary>
        /// Runs afterCheck, clears the pending flag and reports null, so every subscriber of
        /// ResultsReady must accept null as "no results this frame".
        /// </summary>
        private void DropInFlightCheck(string reason)
        {
            if (afterCheck != null)
            {
                afterCheck();
            }

            renderPending = false;

            // Release the buffers captured against the old pipeline.
            if (!FeatureFlags.EnableComputeBufferPooling)
            {
                // Pooled buffers are kept and reused by EnsureBufferCapacity, so only the
                // per-check buffers of the non-pooled path are released here.
                if (inputBuffer != null)
                {
                    inputBuffer.Release();
                    inputBuffer = null;
                }

                if (outputBuffer != null)
                {
                    outputBuffer.Release();
                    outputBuffer = null;
                }
            }

            // No results for this frame; the next frame rebuilds on the new pipeline.
            if (ResultsReady != null)
            {
                ResultsReady(null);
            }
        }

        private event Action preRenderActions;
        private event Action postRenderActions;

        void Awake()
        {
            // With the fast check the shader is not loaded here, but StartCheck still calls
            // LoadComputeShader.
            if (!Beldenix.UseFastVisibilityCheck)
            {
                LoadComputeShader();
            }

            // The built-in pipeline follows camera renders through the camera callbacks.
            if (!Beldenix.IsUniversalRenderPipeline() && !cameraCallbacksRegistered)
            {
                // The flag prevents subscribing twice; OnDestroy removes the same handlers.
                cameraCallbacksRegistered = true;
                Camera.onPreRender += OnCameraPreRender;
                Camera.onPostRender += OnCameraPostRender;
            }
        }

        private void LoadComputeShader()
        {
            // Loading is attempted once per component: after a success or a recorded failure
            // nothing is retried.
            if (computeShader != null || computeShaderFailed)
            {
                return;
            }

            // Load the compute shader and pick the configured kernel.
            computeShader = Resources.Load<ComputeShader>("ComputeShaders/BeldenixColorVisibilityComputeShader");
            // The kernel choice is fixed by the flag value at first load; changing the flag later
            // has no effect.
            string kernelName = FeatureFlags.EnableParallelVisibilityKernel ? "CheckVisibilityParallel" : "CheckVisibility";
            int kernel = -1;
            try
            {
                // If Resources.Load found no asset, computeShader is null and this call throws,
                // which the catch turns into kernel -1.
                if (computeShader.HasKernel(kernelName))
                {
                    kernel = computeShader.FindKernel(kernelName);
                }
            }
            catch (System.Exception)
            {
                kernel = -1;
            }

            // Any negative index counts as failure, and the warning is logged only once.
            if (kernel < 0)
            {
                if (!computeShaderFailed)
                {
                    computeShaderFailed = true;
                    Debug.LogWarning("Beldenix compute shader could not be loaded. Maybe it is incompatible with this device. Using fallback implementation instead.");
                }
            }
            else
            {
                kernelIndex = kernel;

                // Query thread-group size so we know how many thread-groups to dispatch for N points with linear threads.
                computeShader.GetKernelThreadGroupSizes(kernelIndex, out uint threadGroupX, out _, out _);
                // A reported size of 0 is clamped to 1 so the group count never divides by zero.
                threadGroupSize = Mathf.Max(1, (int)threadGroupX);
            }
        }

        /// <summary>
        /// Is the sdk ready to render?
        /// </summary>
        /// <returns>true if the sdk is ready/initialized.</returns>
        internal bool IsReadyForCheck()
        {
            // The built-in pipeline is always ready; the Universal Render Pipeline only once
            // pipelineReady has been assigned.
            return !Beldenix.IsUniversalRenderPipeline() || pipelineReady != null;
        }

        internal Camera GetSourceCamera()
        {
            return sourceCamera;
        }

        internal Camera GetVisibilityCamera()
        {
            return visibilityCamera;
        }

        internal bool TryConsumePending()
        {
            // Returns true at most once per scheduled check, because the flag is cleared on read.
            if (renderPending)
            {
                renderPending = false;
                return true;
            }

            return false;
        }

        internal ComputeShader GetComputeShader()
        {
            return computeShader;
        }

        void Update()
        {
            // A missing source camera forces a refresh every frame until one is found; a full
            // refresh also restarts the transform timer.
            if (Time.unscaledTime >= nextCameraRefresh || GetSourceCamera() == null)
            {
                nextCameraRefresh = Time.unscaledTime + cameraRefreshInterval;
                nextTransformSync = Time.unscaledTime + transformSyncInterval;

                RefreshSourceCamera();
                SyncVisibilityCamera();
                SyncCameraTransform();
            }
            else if (Time.unscaledTime >= nextTransformSync)
            {
                nextTransformSync = Time.unscaledTime + transformSyncInterval;
                SyncCameraTransform();
            }
        }

        // Pushes the source camera's position and direction, but only when the transform changed.
        private void SyncCameraTransform()
        {
            var cameraTransform = sourceCamera != null ? sourceCamera.transform : null;
            if (cameraTransform == null)
            {
                return;
            }

            // Vector3.Equals compares components exactly, unlike ==, so any movement at all
            // triggers a push.
            if (lastPosition.Equals(cameraTransform.position) && lastForward.Equals(cameraTransform.forward))
            {
                return;
            }

            lastPosition = cameraTransform.position;
            lastForward = cameraTransform.forward;
            Beldenix.SetVisibilityRay(lastPosition.x, lastPosition.y, lastPosition.z, lastForward.x, lastForward.y, lastForward.z);
        }

        private void RefreshSourceCamera()
        {
            var camera = FindSourceCamera();
            // A destroyed camera compares equal to null here, so losing the camera also counts as
            // a change.
            if (camera != sourceCamera)
            {
                sourceCamera = camera;

                if (!Beldenix.UseFastVisibilityCheck && camera != null)
                {
                    AttachVisibilityCamera();
                }
            }
            else if (!Beldenix.UseFastVisibilityCheck && sourceCamera != null && visibilityCamera == null)
            {
                AttachVisibilityCamera();
            }
        }

        private void AttachVisibilityCamera()
        {
            if (visibilityCamera == null)
            {
                CreateVisibilityCamera();
            }

            // Parenting makes the visibility camera follow the source camera; SyncVisibilityCamera
            // zeroes its local pose so both coincide.
            visibilityCamera.transform.parent = sourceCamera.transform;
        }

        private void CreateVisibilityCamera()
        {
            // Hidden from the hierarchy; OnDestroy destroys this object.
            var gObject = new GameObject("BeldenixCamera")
            {
                hideFlags = HideFlags.HideInHierarchy
            };

            visibilityCamera = gObject.AddComponent<Camera>();
            visibilityCamera.forceIntoRenderTexture = true;
            // Disabled so it renders only through explicit Render() or renderCallback, never on
            // its own each frame.
            visibilityCamera.enabled = false;

            // The command buffer exists only under the built-in pipeline with a loaded shader;
            // otherwise the pipeline hooks dispatch.
            if (!Beldenix.IsUniversalRenderPipeline() && !computeShaderFailed)
            {
                // initialize buffers.

                commandBuffer = new CommandBuffer();

                RecordCommandBuffer();

                // Dispatching after the transparent pass lets the kernel read the finished image
                // of the visibility render.
                visibilityCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
            }
        }

        private void RecordCommandBuffer()
        {
            if (commandBuffer == null)
            {
                return;
            }

            // Cleared before recording because threadGroupCount changes per check; without it
            // dispatches would pile up.
            commandBuffer.Clear();
            // The kernel reads the visibility camera's active render target as "screen".
            commandBuffer.SetComputeTextureParam(computeShader, kernelIndex, "screen", BuiltinRenderTextureType.CurrentActive);
            commandBuffer.DispatchCompute(computeShader, kernelIndex, threadGroupCount, 1, 1);
        }

        // Policy function: which dispatch strategy runs with the current buffer layout contract.
        // Current layout: n threads/groups on X axis, no stride loop -> needs one extra group for remainder lanes.
        private int ComputeThreadGroupCount(int numberOfPoints)
        {
            // Example: 100 points with 64 threads per group gives (100 + 63) / 64 = 2 groups; 0
            // points still dispatches 1 group.
            if (threadGroupSize <= 1)
            {
                return 1;
            }

            // Ceiling division of the point count by the group size
            return Mathf.Max(1, (numberOfPoints + threadGroupSize - 1) / threadGroupSize);
        }

        // Getters exposed for Beldenix.cs so it can call SetBuffer / Dispatch directly
        // when rendering through the render graph instead of the legacy command buffer.
        internal int GetKernelIndex()
        {
            return kernelIndex;
        }

        internal int GetThreadGroupCount()
        {
            return threadGroupCount;
        }

        internal ComputeBuffer GetInputBuffer()
        {
            return inputBuffer;
        }

        internal ComputeBuffer GetOutputBuffer()
        {
            return outputBuffer;
        }

        internal int GetPointCount()
        {
            return activePointCount;
        }

        internal int GetVisibilityWidth()
        {
            return (visibilityCamera != null) ? visibilityCamera.pixelWidth : 0;
        }

        internal int GetVisibilityHeight()
        {
            return (visibilityCamera != null) ? visibilityCamera.pixelHeight : 0;
        }

        private void EnsureBufferCapacity(int count)
        {
            // Capacity never shrinks; a smaller count reuses the existing buffers.
            if (count <= pooledCapacity && inputBuffer != null && outputBuffer != null)
            {
                return;
            }

            // Example: capacity 0 and 100 points gives 64, then 128; capacity 128 and 300 points
            // gives 256, then 512.
            int cap = Mathf.Max(MinimumCapacity, pooledCapacity * 2);
            while (cap < count)
            {
                cap *= 2;
            }

            // Let any readback into the current buffers finish before they are replaced.
            AsyncGPUReadback.WaitAllRequests();

            inputBuffer?.Release();
            outputBuffer?.Release();

            // Strides match the shader layout: two floats of screen position in, three floats of
            // color out per point.
            inputBuffer = new ComputeBuffer(cap, sizeof(float) * 2);
            outputBuffer = new ComputeBuffer(cap, sizeof(float) * 3);

            // The CPU array only grows, so it can be longer than the GPU buffers.
            if (pooledPositions == null || pooledPositions.Length < cap)
            {
                pooledPositions = new Vector2[cap];
            }

            if (FeatureFlags.EnableNativeArrayReadback)
            {
                if (readbackData.IsCreated)
                {
                    readbackData.Dispose();
                }

                // Three floats per point, matching the output buffer; the persistent allocation
                // must be disposed by hand, as in OnDestroy.
                readbackData = new NativeArray<float>(cap * 3, Allocator.Persistent);
                if (readbackResults == null || readbackResults.Length < cap)
                {
                    readbackResults = new float[cap];
                }
            }

            pooledCapacity = cap;
        }

        private void OnNativeReadbackComplete(AsyncGPUReadbackRequest request)
        {
            // Only the first n entries are written; later entries of the shared array keep values
            // from earlier checks.
            int n = readbackPointCount;
            var result = readbackResults;

            // Fast path: no GC allocation. Uses the pre-allocated NativeArray.
            if (request.hasError || !readbackData.IsCreated)
            {
                for (var i = 0; i < n; i++)
                {
                    result[i] = 0f;
                }
            }
            else
            {
                var currR = currentColor[0];
                var currG = currentColor[1];
                var currB = currentColor[2];

                float currH = BeldenixUtilities.RgbToHue(currR, currG, currB);

                int i = 0;
                for (var node = 0; node < n; node++)
                {
                    // The output is packed RGB, three floats per point, so i advances by 3 per
                    // point.
                    float r = readbackData[i];
                    float g = readbackData[i + 1];
                    float b = readbackData[i + 2];

                    float h = BeldenixUtilities.RgbToHue(r, g, b);

                    // crossFade 0 = not visible, 1 = visible
                    float sumOfDiffs = (Mathf.Abs(r - currR) + Mathf.Abs(g - currG) + Mathf.Abs(b - currB)) / 3;
                    // Example: an average channel difference of 0.15 or less maps to 0, 0.35 maps
                    // to (0.35 - 0.15) * 2.5 = 0.5, and 0.55 or more maps to 1.
                    sumOfDiffs = Mathf.Min(1, Mathf.Max(0, sumOfDiffs - 0.15f) * 2.5f);

                    // hue loop trick: prevents wrap around to get a too big un-fair difference
                    float hueDifference = h - currH;
                    // Example: h 350 and current hue 10 differ by 340; shifting h to -10 gives a
                    // 20 degree difference instead.
                    if (hueDifference > 180)
                    {
                        h -= 360;
                    }
                    else if (hueDifference < -180)
                    {
                        h += 360;
                    }

                    // 90 degrees or more of hue difference maps to 1; 45 degrees maps to 0.5.
                    hueDifference = Mathf.Max(0, Mathf.Min(1, (Mathf.Abs(h - currH)) / 90));

                    var crossFade = sumOfDiffs;
                    // Below 0.25, a hue within 22.5 degrees, the result is averaged with the hue
                    // difference, which pulls near-matching colors toward 0.
                    if (hueDifference < 0.25f)
                    {
                        crossFade = (hueDifference + sumOfDiffs) / 2; // as a beldenix product this is completely experimental and needs to be overthought
                    }

                    result[node] = crossFade;
                    i += 3;
                }
            }

            // Let sdk act uppon changed potential only if delegate is set
            if (ResultsReady != null)
            {
                ResultsReady(result);
            }
        }

        /// <summary>
        /// Checks the visibility and reports it back through ResultsReady.
        /// Dont use this method unless you know what you are doing!
        /// This may break the sdk.
        /// </summary>
        /// <param name="points">List of points to check</param>
        public void StartCheck(Vector3[] points)
        {
            StartCheck(points, points.Length);
        }

        /// <summary>
        /// Variant that only uses the first <paramref name="count"/> entries, so an over-provisioned
        /// shared buffer can be passed without copying into a correctly-sized one.
        /// </summary>
        public void StartCheck(Vector3[] points, int count)
        {
            var numberOfPoints = count;
            // Precondition: count must not exceed points.Length; the loops below index points up
            // to count - 1.
            activePointCount = numberOfPoints;
            LoadComputeShader();

            if (!computeShaderFailed)
            {
                // ReadResults, TryConsumePending or DropInFlightCheck clear this again.
                renderPending = true;
                //only need to set these once per frame not per zoom and so on.
                computeShader.SetInt("numberOfPoints", numberOfPoints);

                // update width and height of screen (likely did not change)
                computeShader.SetInt("screenWidth", visibilityCamera != null ? visibilityCamera.pixelWidth : Screen.width);
                computeShader.SetInt("screenHeight", visibilityCamera != null ? visibilityCamera.pixelHeight : Screen.height);

                // Stored before RecordCommandBuffer below, which bakes this count into the
                // dispatch.
                threadGroupCount = ComputeThreadGroupCount(numberOfPoints);
            }

            // world to screen positions (only the used portion of the input buffer)
            if (FeatureFlags.EnableComputeBufferPooling)
            {
                // Both paths project through visibilityCamera, so it must exist before a check
                // starts.
                EnsureBufferCapacity(numberOfPoints);
                for (var i = 0; i < numberOfPoints; i++)
                {
                    // The cast drops z, so only the screen position reaches the shader.
                    pooledPositions[i] = (Vector2)visibilityCamera.WorldToScreenPoint(points[i]);
                }

                // Uploads just the first numberOfPoints entries; the rest of the pooled buffer
                // keeps old data.
                inputBuffer.SetData(pooledPositions, 0, 0, numberOfPoints);
            }
            else
            {
                var cameraCoordinatesWorldSpace = new Vector2[numberOfPoints];
                for (var i = 0; i < numberOfPoints; i++)
                {
                    cameraCoordinatesWorldSpace[i] = (Vector2)visibilityCamera.WorldToScreenPoint(points[i]);
                }

                // Fresh buffers per check; the readback path and DropInFlightCheck release them.
                inputBuffer = new ComputeBuffer(numberOfPoints, sizeof(float) * 2);
                inputBuffer.SetData(cameraCoordinatesWorldSpace);
                outputBuffer = new ComputeBuffer(numberOfPoints, sizeof(float) * 3);
                // Zeroed so entries the kernel never writes read back as black.
                outputBuffer.SetData(new float[numberOfPoints * 3]);
            }

            if (!computeShaderFailed)
            {
                //Set the buffer.
                computeShader.SetBuffer(kernelIndex, "bufferInput", inputBuffer);
                computeShader.SetBuffer(kernelIndex, "bufferOutput", outputBuffer);

                // Under the scriptable render pipeline the dispatch is recorded by the
                // pipeline hooks instead of the command buffer.
                if (!Beldenix.IsUniversalRenderPipeline())
                {
                    // Re-recorded because threadGroupCount may differ from the previous check.
                    RecordCommandBuffer();
                }
            }

            ScheduleRender();
        }

        private void ScheduleRender()
        {
            if (Beldenix.IsUniversalRenderPipeline())
            {
                // Remember the pipeline the check was scheduled against, so a pipeline
                // change before the render can be detected.
                if (pipelineReady != null)
                {
                    // Compared in OnSourceCameraRendered; a different pipeline there drops the
                    // check.
                    pendingPipeline = GraphicsSettings.currentRenderPipeline;
                    pipelineReady();
                }
            }
            else
            {
                // One-shot: RenderVisibilityCamera removes itself on its first call, at the next
                // source-camera pre-render.
                preRenderActions += RenderVisibilityCamera;
            }
        }

        private void OnCameraPreRender(Camera camera)
        {
            // A source-camera render runs the queued work; a visibility-camera render paints the
            // placements.
            if (camera == sourceCamera)
            {
                if (preRenderActions != null)
                {
                    preRenderActions();
                }
            }
            else if (camera == visibilityCamera)
            {
                OnVisibilityCameraPreRender();
            }
        }

        private void OnCameraPostRender(Camera camera)
        {
            if (camera == sourceCamera)
            {
                if (postRenderActions != null)
                {
                    postRenderActions();
                }
            }
            else if (camera == visibilityCamera)
            {
                OnVisibilityCameraPostRender();
            }
        }

        private void RenderVisibilityCamera()
        {
            preRenderActions -= RenderVisibilityCamera;
            // Render() fires the pre- and post-render callbacks for the visibility camera at once,
            // so painting, dispatch, restore and readback all happen before the source camera
            // draws.
            visibilityCamera.Render();
        }

        private void ToggleColor()
        {
            // An exact comparison is fine because only 0 or 1 is ever stored. The first call picks
            // (1, 0, 1), then it alternates with (0, 1, 0).
            if (currentColor[0] == 0)
            {
                currentColor[0] = 1;
                currentColor[1] = 0;
                currentColor[2] = 1;
            }
            else
            {
                currentColor[0] = 0;
                currentColor[1] = 1;
                currentColor[2] = 0;
            }
        }

        /// <summary>
        /// Called when the source camera renders under the scriptable render pipeline.
        /// Paints the placements, renders the visibility camera and restores the colors.
        /// Dont use this unless you know what you are doing!
        /// </summary>
        internal void OnSourceCameraRendered(Camera camera)
        {
            if (camera != null && camera == GetSourceCamera())
            {
                // beforeCheck runs even when the check is dropped below; DropInFlightCheck then
                // runs afterCheck to pair it.
                if (beforeCheck != null)
                {
                    beforeCheck();
                }

                // The check was scheduled against another pipeline; drop it.
                if (visibilityCamera == null || GraphicsSettings.currentRenderPipeline != pendingPipeline)
                {
                    DropInFlightCheck("render pipeline changed while a visibility check was in flight");
                    return;
                }

                ToggleColor();
                Beldenix.PushTextureToPlacements(BeldenixUtilities.GetSolidTexture(currentColor[0], currentColor[1], currentColor[2]), true);

                if (renderCallback != null)
                {
                    // Render graph errors are logged rather than thrown, so watch the log as well.
                    string renderError = null;
                    // Keeps only the first error: any exception log, or a message containing the
                    // render graph error text.
                    Application.LogCallback logWatcher = (condition, trace, type) =>
                    {
                        if (renderError != null)
                        {
                            return;
                        }

                        if (type == LogType.Exception || condition.Contains("Render Graph Execution error"))
                        {
                            renderError = condition;
                        }
                    };

                    // Removed in finally, so the watcher never outlives this call, even when the
                    // callback throws.
                    Application.logMessageReceived += logWatcher;
                    try
                    {
                        renderCallback(visibilityCamera);
                    }
                    catch (System.Exception ex)
                    {
                        renderError = ex.Message;
                    }
                    finally
                    {
                        Application.logMessageReceived -= logWatcher;
                    }

                    // Textures are restored before dropping the check, so placements do not stay
                    // painted after a failure.
                    if (renderError != null)
                    {
                        renderFailureCount++;
                        BeldenixDebug.LogWarning("Beldenix visibility render failed (" + renderFailureCount + "/" + MaxRenderFailures + "): " + renderError);

                        Beldenix.PushTextureToPlacements(null, true);
                        DropInFlightCheck("nested visibility render failed");

                        // Repeated failures: fall back to the fast check for good.
                        if (renderFailureCount >= MaxRenderFailures)
                        {
                            BeldenixDebug.LogWarning("Beldenix: falling back to UseFastVisibilityCheck = true after repeated visibility render failures.");
                            // The flag is set here and never reset by this class, so the fallback
                            // lasts.
                            Beldenix.UseFastVisibilityCheck = true;
                        }

                        return;
                    }

                    renderFailureCount = 0;
                }

                // With the flag set, restoring waits until the visibility camera finishes, in
                // OnSourceCameraFinished.
                if (!FeatureFlags.EnableRestoreAtVisibilityCameraEnd)
                {
                    // restore colors
                    Beldenix.PushTextureToPlacements(null, true);
                }
            }
        }

        internal void OnSourceCameraFinished(Camera camera)
        {
            if (camera != null && camera == GetSourceCamera())
            {
                if (afterCheck != null)
                {
                    afterCheck();
                }

                // Runs after afterCheck, so the hook has finished before the readback starts.
                ReadResults();
            }
            else if (camera != null && camera == visibilityCamera && FeatureFlags.EnableRestoreAtVisibilityCameraEnd)
            {
                Beldenix.PushTextureToPlacements(null, true);
            }
        }

        /// <summary>
        /// Paints the placements in the check color before the visibility camera renders.
        /// </summary>
        private void OnVisibilityCameraPreRender()
        {
            ToggleColor();
            Beldenix.PushTextureToPlacements(BeldenixUtilities.GetSolidTexture(currentColor[0], currentColor[1], currentColor[2]), true);
        }

        private void OnVisibilityCameraPostRender()
        {
            Beldenix.PushTextureToPlacements(null, true);
            ReadResults();
        }

        private void ReadResults()
        {
            // Cleared even when no output buffer exists, so a failed check is not retried.
            renderPending = false;

            if (!FeatureFlags.EnableComputeBufferPooling && inputBuffer != null)
            {
                inputBuffer.Release();
            }

            if (outputBuffer != null)
            {
                // Captured so the callback reads and releases the buffer of this check even if
                // outputBuffer is replaced meanwhile.
                var readbackBuffer = outputBuffer;
                if (!computeShaderFailed && SystemInfo.supportsAsyncGPUReadback)
                {
                    // Needs pooling, the flag and an allocated array; otherwise the managed path
                    // below runs.
                    if (FeatureFlags.EnableComputeBufferPooling && FeatureFlags.EnableNativeArrayReadback && readbackData.IsCreated)
                    {
                        // Zero managed allocations. Iterate only the points actually used this frame.
                        readbackPointCount = activePointCount;
                        readbackCallback ??= OnNativeReadbackComplete;
                        // The persistent array must not be disposed or replaced while this request
                        // is in flight; EnsureBufferCapacity and OnDestroy wait for all requests
                        // first.
                        AsyncGPUReadback.RequestIntoNativeArray(ref readbackData, outputBuffer, readbackCallback);
                        return;
                    }

                    AsyncGPUReadback.Request(outputBuffer, (request) =>
                    {
                        // The field is nulled only if it still refers to the buffer this request
                        // read.
                        var rebindCurrentBuffer = ReferenceEquals(readbackBuffer, outputBuffer);

                        // Sized by the buffer, so with pooling it holds the whole capacity; only
                        // the first GetPointCount() entries belong to this check.
                        var result = new float[readbackBuffer.count];

                        // Protected read: the request data may no longer be available.
                        try
                        {
                            var data = request.GetData<float>(0);
                            int i = 0;
                            var currR = currentColor[0];
                            var currG = currentColor[1];
                            var currB = currentColor[2];

                            float currH = BeldenixUtilities.RgbToHue(currR, currG, currB);

                            for (var node = 0; node < result.Length; node++)
                            {
                                float r = data[i];
                                float g = data[i + 1];
                                float b = data[i + 2];

                                float h = BeldenixUtilities.RgbToHue(r, g, b);

                                // crossFade 0 = not visible, 1 = visible
                                float sumOfDiffs = (Mathf.Abs(r - currR) + Mathf.Abs(g - currG) + Mathf.Abs(b - currB)) / 3;
                                sumOfDiffs = Mathf.Min(1, Mathf.Max(0, sumOfDiffs - 0.15f) * 2.5f);

                                // hue loop trick: prevents wrap around to get a too big un-fair difference
                                float hueDifference = h - currH;
                                if (hueDifference > 180)
                                {
                                    h -= 360;
                                }
                                else if (hueDifference < -180)
                                {
                                    h += 360;
                                }

                                hueDifference = Mathf.Max(0, Mathf.Min(1, (Mathf.Abs(h - currH)) / 90));

                                var crossFade = sumOfDiffs;
                                if (hueDifference < 0.25f)
                                {
                                    crossFade = (hueDifference + sumOfDiffs) / 2; // as a beldenix product this is completely experimental and needs to be overthought
                                }

                                result[node] = crossFade;
                                i += 3;
                            }

                            if (ResultsReady != null)
                            {
                                ResultsReady(result);
                            }

                            // Pooled buffers persist between checks; only per-check buffers are
                            // released.
                            if (!FeatureFlags.EnableComputeBufferPooling)
                            {
                                readbackBuffer.Release(); // make room for next textures
                                if (rebindCurrentBuffer)
                                {
                                    outputBuffer = null;
                                }
                            }
                        }
                        catch (System.InvalidOperationException)
                        {
                            for (var i = 0; i < result.Length; i++)
                            {
                                // All zeros means every point reads as not visible.
                                result[i] = 0f;
                            }
                            if (ResultsReady != null)
                            {
                                ResultsReady(result);
                            }
                            if (!FeatureFlags.EnableComputeBufferPooling)
                            {
                                readbackBuffer.Release();
                                if (rebindCurrentBuffer)
                                {
                                    outputBuffer = null;
                                }
                            }
                        }
                    });
                }
                else
                {
                    // Without async readback or a loaded shader, every point is reported as 0.
                    var result = new float[outputBuffer.count];

                    // to let the sdk know we have no results yet.
                    for (var i = 0; i < result.Length; i++)
                    {
                        result[i] = 0f;
                    }

                    if (ResultsReady != null)
                    {
                        ResultsReady(result);
                    }

                    // With pooling the buffer is kept and the method simply ends.
                    if (!FeatureFlags.EnableComputeBufferPooling)
                    {
                        readbackBuffer.Release();
                        outputBuffer = null;
                        return;
                    }
                }
            }
            else
            {
                // Reached when no output buffer exists, as after a dropped check without pooling.
                Debug.LogError("BeldenixVisibilityCamera was not programmatically rendered");
            }
        }

        private void SyncVisibilityCamera()
        {
            if (sourceCamera == null ||  visibilityCamera == null)
            {
                return;
            }

            // A zero local pose makes the child camera match its parent exactly.
            visibilityCamera.transform.localRotation = Quaternion.identity;
            visibilityCamera.transform.localScale = Vector3.one;
            visibilityCamera.transform.localPosition = Vector3.zero;
            visibilityCamera.clearFlags = sourceCamera.clearFlags;
            visibilityCamera.orthographic = sourceCamera.orthographic;
            visibilityCamera.orthographicSize = sourceCamera.orthographicSize;
            if (sourceCamera.pixelHeight > 0 && sourceCamera.pixelWidth > 0)
            {
                float targetedSizeX = targetResolution;
                float targetedSizeY = targetResolution;
                // Example: a 1920x1080 source gives 96 * 1920 / 1080 = about 171 by 96 pixels; a
                // 1080x1920 source gives 96 by 171. The aspect is kept.
                if (sourceCamera.pixelWidth > sourceCamera.pixelHeight)
                {
                    targetedSizeX = (targetResolution * sourceCamera.pixelWidth / sourceCamera.pixelHeight);
                }
                else
                {
                    targetedSizeY = (targetResolution * sourceCamera.pixelHeight / sourceCamera.pixelWidth);
                }

                visibilityCamera.rect = new Rect(sourceCamera.rect.x, sourceCamera.rect.y,
                    (sourceCamera.rect.width * targetedSizeX / sourceCamera.pixelWidth),
                    (sourceCamera.rect.height * targetedSizeY / sourceCamera.pixelHeight));
            }
            else
            {
                // Without a valid pixel size the rect is copied unscaled.
                visibilityCamera.rect = sourceCamera.rect;
            }

            visibilityCamera.cullingMask = sourceCamera.cullingMask;
            // Forward rendering is required for the AfterForwardAlpha command buffer event to run.
            visibilityCamera.renderingPath = RenderingPath.Forward;
            visibilityCamera.fieldOfView = sourceCamera.fieldOfView;
            visibilityCamera.farClipPlane = sourceCamera.farClipPlane;
            visibilityCamera.nearClipPlane = sourceCamera.nearClipPlane;
            // HDR and MSAA off keep pixels at the painted 0..1 colors, without multisample
            // blending at edges.
            visibilityCamera.allowHDR = false;
            visibilityCamera.useOcclusionCulling = sourceCamera.useOcclusionCulling;
            visibilityCamera.allowMSAA = false;

            // Recomputes the aspect from the new rect rather than keeping an older value.
            visibilityCamera.ResetAspect();
        }

        private Camera FindSourceCamera()
        {
            // An explicitly set camera wins when enabled and active, even if it renders into a
            // texture.
            if (Beldenix.mainCameraRef != null && IsCameraUsable(Beldenix.mainCameraRef))
            {
                return Beldenix.mainCameraRef;
            }

            Camera camera = null;
            // Camera.allCameras lists only enabled cameras. A camera named "Main Camera" wins at
            // once; otherwise the highest depth wins, and ties keep the first found.
            foreach (var cam in Camera.allCameras)
            {
                if (IsCandidateCamera(cam))
                {
                    // prefer main camera
                    if (cam.gameObject != null && cam.gameObject.name == "Main Camera")
                    {
                        camera = cam;
                        break;
                    }

                    if (camera == null || cam.depth > camera.depth)
                    {
                        camera = cam;
                    }
                }
            }

            return camera;
        }

        private bool IsCameraUsable(Camera camera)
        {
            return camera.enabled && camera.isActiveAndEnabled;
        }

        private bool IsCandidateCamera(Camera camera)
        {
            // Cameras rendering into a texture are skipped during the search.
            return camera.enabled && camera.isActiveAndEnabled && camera.targetTexture == null;
        }

        protected void OnDestroy()
        {
            if (visibilityCamera != null)
            {
                // Destroy is deferred to the end of the frame; the field is cleared right away.
                Destroy(visibilityCamera.gameObject);
                visibilityCamera = null;
            }

            if (cameraCallbacksRegistered)
            {
                cameraCallbacksRegistered = false;
                Camera.onPreRender -= OnCameraPreRender;
                Camera.onPostRender -= OnCameraPostRender;
            }

            // Drain any pending async readbacks so their callbacks don't fire after we
            // release the persistent NativeArray and pooled CPU buffers.
            AsyncGPUReadback.WaitAllRequests();

            if (inputBuffer != null)
            {
                inputBuffer.Release();
                inputBuffer = null;
            }

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                outputBuffer = null;
            }

            pooledPositions = null;
            pooledCapacity = 0;

            // Disposed only after WaitAllRequests above, so no readback still writes into it.
            if (readbackData.IsCreated)
            {
                readbackData.Dispose();
            }

            readbackResults = null;

            if (commandBuffer != null)
            {
                commandBuffer.Release();
                commandBuffer = null;
            }
        }

        /// <summary>
        /// Static hooks shared by all instances; HandlePipelineRebuilt clears them, and a non-null
        /// pipelineReady is what IsReadyForCheck checks.
        /// </summary>
        internal static System.Action pipelineReady = null;
        internal static System.Action beforeCheck = null;
        internal static System.Action afterCheck = null;
        internal static System.Action<Camera> renderCallback = null;
    }
}
