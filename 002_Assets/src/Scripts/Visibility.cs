/*
 * Scores how visible each active placement is to the render camera, running at most once per
 * restInterval of unscaled time and at least seven frames apart. Update throttles and times
 * RunCheck, which gathers active placements into activePlacements and then takes one of two paths.
 * The first is a synchronous raycast pass that scores placements immediately. The second packs 16
 * sample points per placement into one request to Beldenix.cameraProvider and scores them later in
 * OnVisibilityResults. Only one such request is outstanding at a time; readbackPending,
 * pendingPlacements, pendingCount and requestedPoints hold its state until results arrive or the
 * timeout clears it. Both paths can first cull placements outside the camera frustum, and both end
 * in SetVisibility with area, distance and occlusion scores.
 */
using GarveBex.Support;

using System.Collections.Generic;
using System.Diagnostics;

using Unity.Profiling;

using UnityEngine;


namespace GarveBex
{
    /// <summary>
    /// Beldenix subsystem. Calculates hit-testing (visibility) on regular intervals, based on configured parameters.
    /// </summary>
    class PlacementVisibilityChecker : MonoBehaviour
    {
        /// <summary>
        /// The marker, the stopwatch and the internal statistics below are static, so every
        /// instance of this component shares them. lastElapsedMs covers only RunCheck, so on the
        /// asynchronous path it measures issuing the request, not waiting for the readback.
        /// </summary>
        private static readonly ProfilerMarker profilerMarker = new ProfilerMarker(ProfilerCategory.Scripts, "Beldenix.VisibilityCheck");
        private static readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// True only during an Update in which a check runs; every Update clears it first.
        /// </summary>
        internal static bool isChecking = false;
        internal static double lastElapsedMs = 0;
        internal static int lastPlacementCount = 0;
        internal static int lastProcessedCount = 0;

        private float restInterval = 0.1f; // seconds between checks

        private float nextCheckTime = 0f;
        private int framesSinceCheck = 0;
        /// <summary>
        /// Update resets framesSinceCheck to 0 and then increments it to 1 in the same frame. The
        /// test framesSinceCheck &gt; 6 therefore first passes seven frames after a check, on top
        /// of the restInterval wait.
        /// </summary>
        private int minFramesBetweenChecks = 6;

        private float lastCheckTime = -1f; // The time the last scan was started, or -1
        internal const float SampleSpacing = 0.015f;
        internal const float ReferenceDistance = 0.25f;
        internal const float DepthTolerance = 0.2f;

        /// <summary>
        /// 4 x 4 samples gives the 16 points per placement that RaysPerPlacement assumes on the
        /// asynchronous path.
        /// </summary>
        private const int HorizontalSamples = 4; 

        private const int VerticalSamples = 4;
        /// <summary>
        /// GetAreaScore divides by this fraction of the viewport's pixel area, so any placement
        /// covering 15% or more of the screen scores 1.
        /// </summary>
        private const float AreaNormalization = 0.15f;

        private RaycastHit[] raycastHits = new RaycastHit[2]; // non-alloc buffer for Physics.RaycastNonAlloc

        /// <summary>
        /// Buffer for the corners of a placement, used when measuring its screen area.
        /// </summary>
        private Vector3[] screenCorners = new Vector3[4];
        private bool readbackPending = false;
        private float readbackRequestTime = -1f; // time the pending readback was requested, or -1
        private const float ReadbackTimeout = 5f; // if broker doesnt call us back over this many secs, give up waiting anyways, release pending scan and carry on subscribing on next scan again.

        // frustum culling buffers, shared between the raycast and gpu readback paths.
        private readonly Plane[] frustumPlanes = new Plane[6];
        /// <summary>
        /// culledBuffer holds the in-frustum subset for a request and may keep stale entries past
        /// pendingCount. pendingPlacements points at either culledBuffer or activePlacements, and
        /// only its first pendingCount entries belong to the outstanding request.
        /// </summary>
        private BeldenixPlacement[] culledBuffer = new BeldenixPlacement[0];
        private BeldenixPlacement[] pendingPlacements = new BeldenixPlacement[0];
        private int pendingCount = 0;
        /// <summary>
        /// After each GatherActivePlacements call its Length equals the number of qualifying
        /// placements, so callers iterate it by Length.
        /// </summary>
        private BeldenixPlacement[] activePlacements = new BeldenixPlacement[0];

        /// <summary>
        /// Points sent with the last readback request.
        /// </summary>
        private Vector3[] requestedPoints;

        /// <summary>
        /// Points that we raycast against.
        /// </summary>
        private Vector3[] pointBuffer;
        /// <summary>
        /// Grows the point buffer to n or to double its current length, whichever is larger; for
        /// example, 32 with n = 48 becomes 64. It never shrinks and does not copy old contents, and
        /// callers write the slots they use afterwards.
        /// </summary>
        private void EnsurePointBuffer(int n)
        {
            int currentLength = pointBuffer != null ? pointBuffer.Length : 0;
            if (currentLength >= n)
            {
                return;
            }
            int newLength = Mathf.Max(n, (currentLength * 2));
            pointBuffer = new Vector3[newLength];
        }
        /// <summary>
        /// Same growth rule as EnsurePointBuffer, applied to the culled placement list; old entries
        /// are not carried over.
        /// </summary>
        private void EnsureCulledBuffer(int n)
        {
            if (culledBuffer.Length >= n)
            {
                return;
            }
            int newLength = Mathf.Max(n, culledBuffer.Length * 2);
            culledBuffer = new BeldenixPlacement[newLength];
        }
        /// <summary>
        /// Whether the placement lies inside the camera frustum.
        /// </summary>
        private bool IsInFrustum(BeldenixPlacement placement)
        {
            // non frustum picking just assumes the ad is visible
            if (placement.IsUiPlacement())
                return true;

            Renderer renderer = placement.meshRenderer;

            // Without a renderer there are no bounds to test, so the placement is kept rather than
            // culled.
            if (renderer == null)
                return true;

            // frustumPlanes must already hold the current camera's planes; both callers run
            // CalculateFrustumPlanes before the loop that calls this.
            return GeometryUtility.TestPlanesAABB(this.frustumPlanes, renderer.bounds);
        }
        /// <summary>
        /// Marks a placement outside the frustum as not visible.
        /// </summary>
        private void MarkCulled(Camera camera, bool orthographic, BeldenixPlacement placement)
        {
            float distanceScore = orthographic || placement.IsUiPlacement() ? 1f : PlacementGeometry.GetFacingRatio(camera, placement.gameObject); // distance score is useless for 2D, and not meaningful for orthographic
            // Area score is 0 and the third argument is 1; elsewhere that argument is 1 minus the
            // visible fraction, so a culled placement counts as fully hidden while still getting
            // its usual distance score.
            placement.SetVisibility(0, distanceScore, 1f);
        }

        /// <summary>
        /// Matches HorizontalSamples x VerticalSamples (4 x 4). requestedPoints and the provider's
        /// results are laid out in blocks of this size, one block per placement.
        /// </summary>
        private int RaysPerPlacement => 16; // rays

        private void Update()
        {
            isChecking = false;
            float now = UnityEngine.Time.unscaledTime;

            // Both gates must pass. At 60 fps the 0.1 s wait (about six frames) and the
            // seven-frame minimum together give roughly one check every seven frames.
            if (now > nextCheckTime && framesSinceCheck > minFramesBetweenChecks)
            {
                isChecking = true;

                stopwatch.Restart();

                using (profilerMarker.Auto())
                {
                    RunCheck();
                }
                stopwatch.Stop();
                lastElapsedMs = stopwatch.Elapsed.TotalMilliseconds;

                // The next check is scheduled from the time sampled before this one ran, so the
                // check's own duration does not push it later.
                nextCheckTime = now + restInterval;
                framesSinceCheck = 0;
                lastCheckTime = now;
            }
            framesSinceCheck++; // we don't want to run visibility checks every frame
        }

        /// <summary>
        /// gather subset of dictionary into buffer, shrinking if dictionary has reduced in size
        /// </summary>
        private void GatherActivePlacements(Dictionary<int, BeldenixPlacement> input)
        {
            int n = 0;
            int bufferLength = activePlacements.Length;

            List<BeldenixPlacement> overflow = null;

            foreach (BeldenixPlacement placement in input.Values)
            {
                // Skips disabled placements and any whose placementId is -1.
                if (!placement.isActiveAndEnabled || placement.placementId == -1)
                {
                    continue;
                }
                // Entries overwrite the existing array in place; qualifying placements beyond its
                // length wait in overflow until the final count is known.
                if (n < bufferLength)
                {
                    activePlacements[n] = placement;
                }
                else
                {
                    if (overflow == null)
                    {
                        overflow = new List<BeldenixPlacement>();
                    }
                    overflow.Add(placement);
                }
                n++;
            }
            // Growing example: with a 3-slot buffer and 5 qualifying placements, the first 3 stay
            // in place and are copied, together with the 2 overflow entries, into a new 5-slot
            // array.
            if (activePlacements.Length < n)
            {
                BeldenixPlacement[] previous = activePlacements;

                int previousLength = bufferLength;
                activePlacements = new BeldenixPlacement[n];

                int i = 0;
                for (; i < previousLength; i++)
                {
                    activePlacements[i] = previous[i];
                }
                for (int j = 0; i < n; i++, j++)
                {
                    activePlacements[i] = overflow[j];
                }
            }
            else if (activePlacements.Length > n)
            {
                // Shrinking reallocates to exactly n, so no stale references remain past the valid
                // entries. When the length already equals n, the array is reused as is.
                BeldenixPlacement[] previous = activePlacements;
                activePlacements = new BeldenixPlacement[n];
                for (int i = 0; i < n; i++)
                {
                    activePlacements[i] = previous[i];
                }
            }

            lastPlacementCount = n;
        }

        private void RunCheck()
        {
            Camera camera = Beldenix.RenderCamera;

            if (camera == null || BeldenixPlacement.AllPlacements == null || BeldenixPlacement.AllPlacements.Count <= 0)
            {
                return;
            }
            bool orthographic = camera.orthographic;

            // The raycast path scores synchronously and never consults readbackPending.
            if (Beldenix.UseFastVisibilityCheck)
            {            
                this.GatherActivePlacements(BeldenixPlacement.AllPlacements);

                CheckWithRaycasts(camera, orthographic, activePlacements);

                return;
            }

            if (readbackPending)
            {
                // wait while gpu work is in progress to not clog the main thread for no reason
                if (readbackRequestTime >= 0f && UnityEngine.Time.unscaledTime - readbackRequestTime > ReadbackTimeout)
                {
                    BeldenixDebug.LogWarning($"Beldenix: standard visibility check timed out after {ReadbackTimeout}s, resetting.");
                    readbackPending = false;
                    readbackRequestTime = -1f;
                    if (Beldenix.cameraProvider != null)
                    {
                        Beldenix.cameraProvider.ResultsReady -= this.OnVisibilityResults;
                    }
                }
                return;
            }

            // Gathering happens only after the pending check above returns, so activePlacements is
            // never rebuilt while a request that may alias it is still outstanding.
            if (Beldenix.cameraProvider == null || !Beldenix.cameraProvider.IsReadyForCheck())
            {
                return;
            }

            this.GatherActivePlacements(BeldenixPlacement.AllPlacements);

            RequestGpuCheck(camera, orthographic, activePlacements);
            return;
        }

        /// <summary>
        /// Raycast-based visibility test. Results are applied immediately.
        /// </summary>
        private void CheckWithRaycasts(Camera camera, bool orthographic, BeldenixPlacement[] placements)
        {
            // Counts every gathered placement, including the ones culled below.
            lastProcessedCount = placements.Length;
            bool useFrustumCulling = (FeatureFlags.EnableFrustumCulling);
            if (useFrustumCulling)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, this.frustumPlanes);
            }
            for (int i = 0; i < placements.Length; i++)
            {
                BeldenixPlacement placement = placements[i];

                if (useFrustumCulling && !this.IsInFrustum(placement))
                {
                    this.MarkCulled(camera, orthographic, placement);
                    continue;
                }

                int hitCount = 0;
                bool isUi = placement.IsUiPlacement();
                float distanceScore = ((orthographic | isUi) ? 1f : PlacementGeometry.GetFacingRatio(camera, placement.gameObject)); // distance score is useless for 2D, and not meaningful for orthographic

                Vector3[] points = placement.GetSamplePoints(camera, HorizontalSamples, VerticalSamples);

                foreach (Vector3 point in points)
                {
                    // when placement object is behind camera, distance score = 0 so we may as well skip raycasts completely in that case
                    bool isHit = distanceScore > 0f && PlacementGeometry.IsPointVisible(camera, placement, point, raycastHits);
                    if (isHit)
                    {
                        hitCount++;
                    }
                    if (!orthographic && Beldenix.ShowVisibilityRays && !isUi && PlacementGeometry.IsScreenPointVisible(camera, point))  // draw debug ray for point
                    {
                        // Each line lasts restInterval seconds, roughly until the next check
                        // redraws the set.
                        UnityEngine.Debug.DrawLine(camera.transform.position, point, isHit ? Color.green : Color.red, this.restInterval);
                    }
                }
                float areaScore = GetAreaScore(camera, placement); // area score
                // For example, 12 hits out of 16 points gives 0.75, which is passed on as 0.25.
                float visibilityScore = ((((float)hitCount) * 1) / points.Length); // visibility score

                placement.SetVisibility(areaScore, distanceScore, (1f - visibilityScore));
            }
        }
        /// <summary>
        /// Gpu readback visibility test. Returns immediately, resolution of result will be async.
        /// </summary>
        private void RequestGpuCheck(Camera camera, bool orthographic, BeldenixPlacement[] placements)
        {
            if (readbackPending)
            {
                return; // wait for previous request to fulfill before issuing another
            }
            if (FeatureFlags.EnableFrustumCulling)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, this.frustumPlanes);
                
                this.EnsureCulledBuffer(placements.Length);

                int visibleCount = 0;
                for (int i = 0; i < placements.Length; i++)
                {
                    BeldenixPlacement placement = placements[i];
                    if (placement == null)
                    {
                        continue;
                    }
                    if (IsInFrustum(placement))
                    {
                        // Compacts in-frustum placements at the front of culledBuffer; culled ones
                        // are scored right away and never sent to the provider.
                        culledBuffer[visibleCount++] = placement;
                    } else
                    {
                        MarkCulled(camera, orthographic, placement);
                    }
                }
                // From here on, results are matched to placements purely by position within the
                // first pendingCount entries of pendingPlacements.
                pendingPlacements = culledBuffer;
                pendingCount = visibleCount;
            }
            else
            {
                pendingPlacements = placements;
                pendingCount = placements.Length;
            }

            lastProcessedCount = pendingCount;
            if (pendingCount == 0)
            {
                // With nothing to send, no request is made and readbackPending stays false, so the
                // next check tries again.
                return;
            }
            // Placement i owns points i*16 through i*16+15. For example, 3 placements need 48
            // points, and the second uses slots 16 to 31.
            int pointCount = pendingCount * RaysPerPlacement;
            if (FeatureFlags.EnablePointBufferReuse)
            {
                EnsurePointBuffer(pointCount); // reuse the shared point buffer
                // The alias stays valid while the request is outstanding, because
                // EnsurePointBuffer is only reached after the readbackPending guard above.
                // OnVisibilityResults reads these points again for UI raycasts and debug lines.
                this.requestedPoints = pointBuffer;
            }
            else
            {
                this.requestedPoints = new Vector3[pointCount];
            }

            for (int i = 0; i < pendingCount; i++)
            {
                BeldenixPlacement placement = pendingPlacements[i];
                if (placement == null)
                {
                    // A null entry writes no points but still occupies its 16-slot block, so later
                    // placements stay aligned.
                    continue;
                }
                if (placement.occlusionHistory == null)
                {
                    // Two rows of 16 values, one row per received result, which
                    // OnVisibilityResults cycles through.
                    placement.occlusionHistory = new float[][] { new float[RaysPerPlacement], new float[RaysPerPlacement] };
                }

                Vector3[] points = placement.GetSamplePoints(camera, HorizontalSamples, VerticalSamples);

                for (int j = 0; j < RaysPerPlacement; j++)
                {
                    // Only the first 16 sample points are read, so GetSamplePoints must return at
                    // least that many for a 4 x 4 request.
                    this.requestedPoints[i * RaysPerPlacement + j] = points[j];
                }

                this.OnPlacementRequested(placement);
            }
            Beldenix.cameraProvider.StartCheck(this.requestedPoints, pointCount);

            // Each request adds one subscription, and every path that ends it (results, null
            // results, timeout) removes it again.
            Beldenix.cameraProvider.ResultsReady += this.OnVisibilityResults;
            readbackPending = true;
            // Starts the ReadbackTimeout clock that RunCheck checks.
            readbackRequestTime = UnityEngine.Time.unscaledTime;
        }

        private void OnPlacementRequested(BeldenixPlacement placement)
        {
        }

        private void OnPlacementProcessed(BeldenixPlacement placement)
        {
        }

        /// <summary>
        /// Executed once readback results are received from the camera provider.
        /// </summary>
        public void OnVisibilityResults(float[] results)
        {
            Camera camera = Beldenix.RenderCamera;

            if (camera == null || results == null)
            {
                // With no camera or no results the request is dropped: the pending flag is cleared
                // and the handler removed, but no placement scores change.
                readbackPending = false;
                if (Beldenix.cameraProvider != null)
                {
                    Beldenix.cameraProvider.ResultsReady -= this.OnVisibilityResults;
                }
                return;
            }
            if (lastCheckTime == -1f)
            {
                lastCheckTime = UnityEngine.Time.unscaledTime;
            }
            BeldenixPlacement[] placements = pendingPlacements;
            int count = pendingCount;

            bool orthographic = (camera != null) ? camera.orthographic : false;
            int pointIndex = 0;

            for (int i = 0; i < count; i++)
            {
                BeldenixPlacement placement = placements[i];
                if (placement == null || placement.gameObject == null)
                {
                    // Skipped placements still advance pointIndex by a full block so that results
                    // stay aligned with the next placement.
                    pointIndex += RaysPerPlacement;
                    continue;
                }
                // Rotates through the history rows; with two rows the index alternates between 0
                // and 1. Reaching the last row marks the history full, and nothing here clears
                // that flag.
                placement.occlusionHistoryIndex = (placement.occlusionHistoryIndex + 1) % placement.occlusionHistory.Length;
                if (placement.occlusionHistoryIndex == placement.occlusionHistory.Length - 1)
                {
                    placement.occlusionHistoryFull = true;
                }

                float visibleSum = 0;
                for (int j = 0; j < RaysPerPlacement; j++)
                {
                    // Every result is stored, including those for UI placements and those received
                    // before the history is full.
                    placement.occlusionHistory[placement.occlusionHistoryIndex][j] = results[pointIndex];
                    if (placement.IsUiPlacement())
                    {
                        // UI placements do not use the provider's value for scoring; instead each
                        // requested point is raycast on the CPU.
                        if (PlacementGeometry.IsPointVisible(camera, placement, this.requestedPoints[pointIndex], raycastHits))
                        {
                            visibleSum++;
                        }
                    }
                    else if (placement.occlusionHistoryFull) // only start reading after the history is filled; otherwise leave it to the caller to set value, e.g. intro animation
                    {
                        // Each ray adds 1 - GetOcclusion(j). For example, 16 rays at 0.25
                        // occlusion sum to 12, a visibility of 0.75.
                        float occlusion = placement.GetOcclusion(j); visibleSum += 1.0f - occlusion;

                        // debug viz
                        if (Beldenix.ShowVisibilityRays && PlacementGeometry.IsScreenPointVisible(camera, this.requestedPoints[pointIndex]))
                        {
                            UnityEngine.Debug.DrawLine(camera.transform.position, this.requestedPoints[pointIndex], occlusion <= 0.75F ? Color.green : Color.red, this.restInterval);
                        }
                    }
                    pointIndex++;
                }
                float distanceScore = (orthographic || placement.IsUiPlacement()) ? 1f : PlacementGeometry.GetFacingRatio(camera, placement.gameObject); // distance score is useless for 2D, and not meaningful for orthographic
                float areaScore = GetAreaScore(camera, placement); // area score
                // Always divides by 16, so a non-UI placement whose history is not yet full gets 0
                // here, but that score is not applied below.
                float visibilityScore = visibleSum / RaysPerPlacement;

                // only apply results after the history is filled for the gpu path - otherwise leave it to the caller to set value, e.g. intro animation.
                if (placement.IsUiPlacement() || placement.occlusionHistoryFull)
                {
                    placement.SetVisibility(areaScore, distanceScore, (1f - visibilityScore));
                }
                this.OnPlacementProcessed(placement);
            }

            this.lastCheckTime = UnityEngine.Time.unscaledTime;
            readbackPending = false;
            if (Beldenix.cameraProvider != null)
            {
                Beldenix.cameraProvider.ResultsReady -= this.OnVisibilityResults;
            }
        }


        /// <summary>
        /// Measure the screenspace percentage the placement object occupies on viewport.
        /// </summary>
        float GetAreaScore(Camera camera, BeldenixPlacement placement)
        {
            if (placement.IsUiPlacement())
            {
                // UI size is the rect scaled only by its local scale. For example, a 400 x 300
                // image on a 1920 x 1080 camera gives 120000 / (2073600 * 0.15 = 311040), about
                // 0.39.
                float width = placement.rawImage.rectTransform.rect.width * placement.rawImage.rectTransform.localScale.x;
                float height = placement.rawImage.rectTransform.rect.height * placement.rawImage.rectTransform.localScale.y;
                return Mathf.Min((width * height) / (camera.pixelWidth * camera.pixelHeight * AreaNormalization), 1.0f);
            }
            // World placements use the projected area from PlacementGeometry.GetScreenArea, filled
            // through the reused screenCorners buffer, with the same normalization and the same
            // cap of 1.
            return Mathf.Min(PlacementGeometry.GetScreenArea(camera, placement.gameObject, screenCorners) / (camera.pixelWidth * camera.pixelHeight * AreaNormalization), 1.0f);
        }
    }
}
