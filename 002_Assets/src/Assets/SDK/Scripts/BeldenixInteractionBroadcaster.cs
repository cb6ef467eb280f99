/*
 * Each frame this behaviour advances the input backend, checks the recent presses for a fixed
 * shake pattern, and, while interactions are enabled, turns a quick press and release into a tap
 * on a placement. The press frame stores its time and position in touchDown and touchDownPosition,
 * and the release frame reads them back, so both steps must see the same backend. A tap first
 * raycasts the registered canvases through an EventSystem, which is found or created on demand.
 * Only when no UI result handles the tap does it fall back to a physics raycast against placement
 * colliders.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarveBex {

internal class PlacementInputHandler : MonoBehaviour
{

    // The maximum pointer movement that still counts as a tap
    float pinchThreshold = 50;
    // How quickly the input has to occur to register as a tap
    float clickThresholdDuration = 0.3f;
    /// <summary>
    /// Unscaled time of the last press, so pausing or slowing Time.timeScale does not change how
    /// long a tap may take.
    /// </summary>
    float touchDown;
    /// <summary>
    /// Pointer position at the last press, compared against the release position to reject drags.
    /// </summary>
    Vector3 touchDownPosition;

    /// <summary>
    /// The list of canvases which can receive input.
    /// </summary>
    List<Canvas> activeCanvases = new List<Canvas>();

    // shake gesture
    List<Vector3> inputTrail = new List<Vector3>();

    // EventSystem creation
    internal GameObject eventSystemObject;
    /// <summary>
    /// Last EventSystem returned from the fallback branches of GetEventSystem; it is reset when
    /// Beldenix.EventSystem takes over.
    /// </summary>
    internal EventSystem cachedEventSystem = null;

    /// <summary>
    /// Destroyed canvases are pruned first so they do not pile up, and a canvas that is already
    /// listed is not added again.
    /// </summary>
    internal void RegisterCanvas(Canvas canvas)
    {
        PruneDestroyedCanvases();

        if (!activeCanvases.Contains(canvas))
            activeCanvases.Add(canvas);
    }

    internal void PruneDestroyedCanvases()
    {
        // Check for missing canvases that need to be removed
        List<int> listIndicesToRemove = null;
        // Indices are gathered from highest to lowest, so removing them in that order never shifts
        // an index still waiting to be removed. Unity's overloaded == makes destroyed canvases
        // compare equal to null.
        for (int i = activeCanvases.Count - 1; i >= 0; i--)
        {
            if (activeCanvases[i] == null)
            {
                if (listIndicesToRemove == null)
                    listIndicesToRemove = new List<int>();
                listIndicesToRemove.Add(i);
            }
        }

        if (listIndicesToRemove != null)
        {
            foreach(int index in listIndicesToRemove)
            {
                activeCanvases.RemoveAt(index);
            }                
        }
    }

    /// <summary>
    /// A result counts only when the hit object itself has a BeldenixPlacement; components on
    /// parents are not checked.
    /// </summary>
    internal bool IsPlacementHit(RaycastResult result)
    {
        if (result.gameObject != null &&
            result.gameObject.GetComponent<BeldenixPlacement>() != null)
        {
            return true;
        }
        return false;
    }

    void DetectShake()
    {
        // The trail grows only on presses. Each entry packs x and y from the pointer and the press
        // time in z, so the "z" checks below are time gaps between presses.
        var backend = Beldenix.InputBackend;
        if (backend.PointerJustPressed() && inputTrail != null)
        {
            var pointer = backend.PointerPosition();
            inputTrail.Add(new Vector3(pointer.x, pointer.y, Time.unscaledTime));
            // remove the first item
            while (inputTrail.Count > 20)
            {
                // Only the newest 20 presses are kept, and the pattern is tested only once exactly
                // 20 are stored.
                inputTrail.RemoveAt(0);
            }

            if (inputTrail.Count == 20)
            {
                var camera = Beldenix.RenderCamera;
                if (camera != null)
                {
                    var trailIndex = 0;

                    var camWidth = camera.pixelWidth;
                    var camHeight = camera.pixelHeight;

                    // Movement threshold is 10% of the shorter screen side; for example, at
                    // 1920x1080 it is 108 pixels. In the editor the time allowed between presses
                    // grows from 0.4 s to 8 s.
                    var minShake = Mathf.Min(camWidth, camHeight) * 0.1f;
                    var maxTime = 0.4f * (Application.isEditor ? 20 : 1);

                    var trailStart = inputTrail[trailIndex];
                    var trailEnd = inputTrail[trailIndex + 1];

                    // 0
                    while (trailIndex < 3)
                    {
                        // From x to x
                        if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                            return;

                        // From y to y
                        if (Mathf.Abs(trailEnd.y - trailStart.y) > minShake)
                            return;

                        // From z to z
                        if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime))
                            return;
                        
                        // Indices 0 to 3 must be presses in nearly the same spot, each within
                        // maxTime of the last.
                        trailIndex++;
                        trailStart = trailEnd;
                        trailEnd = inputTrail[trailIndex + 1];
                    }

                    // From x to x
                    if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                        return;

                    // From y to y
                    if (trailEnd.y - trailStart.y >= -minShake)
                        return;
                    
                    // From z to z
                    if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime * 2))
                        return;

                    // 0 done

                    // 1
                    trailIndex = 4;
                    // Reaching here means the jump from press 3 to press 4 kept x within minShake,
                    // lowered y by more than minShake, and took at most twice maxTime.
                    trailStart = inputTrail[trailIndex];
                    trailEnd = inputTrail[trailIndex + 1];

                    while (trailIndex < 7)
                    {
                        // From x to x
                        if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                            return;

                        // From y to y
                        if (Mathf.Abs(trailEnd.y - trailStart.y) > minShake)
                            return;

                        // From z to z
                        if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime))
                            return;
                        
                        trailIndex++;
                        trailStart = trailEnd;
                        // The second group, indices 4 to 7, repeats the stationary check. The step
                        // into press 8 must again lower y by more than minShake.
                        trailEnd = inputTrail[trailIndex + 1];
                    }

                    // From x to x
                    if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                        return;
                    
                    // From y to y
                    if (trailEnd.y - trailStart.y >= -minShake)
                        return;
                    
                    // From z to z
                    if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime * 2))
                        return;

                    // 1 done

                    // 2
                    trailIndex = 8;
                    trailStart = inputTrail[trailIndex];
                    trailEnd = inputTrail[trailIndex + 1];

                    while (trailIndex < 11)
                    {
                        // From x to x
                        if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                            return;

                        // From y to y
                        if (Mathf.Abs(trailEnd.y - trailStart.y) > minShake)
                            return;

                        // From z to z
                        if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime))
                            return;
                        
                        trailIndex++;
                        trailStart = trailEnd;
                        // Indices 8 to 11 are stationary again. The step into press 12 must raise
                        // y by more than minShake.
                        trailEnd = inputTrail[trailIndex + 1];
                    }

                    // From x to x
                    if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                        return;

                    // From y to y
                    if (trailEnd.y - trailStart.y <= minShake)
                        return;
                    
                    // From z to z
                    if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime * 2))
                        return;
                    // 2 done

                    // 3
                    trailIndex = 12;
                    trailStart = inputTrail[trailIndex];
                    trailEnd = inputTrail[trailIndex + 1];

                    while (trailIndex < 15)
                    {
                        // From x to x
                        if (Mathf.Abs(trailEnd.x - trailStart.x) > minShake)
                            return;

                        // From y to y
                        if (Mathf.Abs(trailEnd.y - trailStart.y) > minShake)
                            return;

                        // From z to z
                        if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime))
                            return;
                        
                        trailIndex++;
                        trailStart = trailEnd;
                        // Indices 12 to 15 are stationary, and the step into press 16 is limited
                        // only in time.
                        trailEnd = inputTrail[trailIndex + 1];
                    }
                    
                    // From z to z
                    if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime * 2))
                        return;
                    // 3 done

                    // 4
                    trailIndex = 16;
                    trailStart = inputTrail[trailIndex];
                    trailEnd = inputTrail[trailIndex + 1];

                    // The last four presses, 16 to 19, must each land in the outer quarter on the
                    // left or right of the screen.
                    if (trailStart.x >= camWidth * 0.25 && trailStart.x <= camWidth * 0.75)
                        return;

                    while (trailIndex < 19)
                    {
                        if (trailEnd.x >= camWidth * 0.25 && trailEnd.x <= camWidth * 0.75)
                            return;
                        
                        // Two consecutive presses on the same side stop the check, so the final
                        // presses must alternate left and right, with little vertical movement and
                        // within maxTime of each other.
                        if (trailEnd.x <  camWidth * 0.25 && trailStart.x < camWidth * 0.25)
                            return;
                        
                        if (trailEnd.x > camWidth - (camWidth * 0.25) && trailStart.x > camWidth - (camWidth * 0.25))
                            return;

                        // From y to y
                        if (Mathf.Abs(trailEnd.y - trailStart.y) > minShake)
                            return;

                        // From z to z
                        if (Mathf.Abs(trailEnd.z - trailStart.z) > (maxTime))
                            return;
                        
                        trailIndex++;
                        trailStart = trailEnd;
                        // Once trailIndex reaches 19 the last pair has been checked, and reading
                        // index 20 would run past the 20-entry trail.
                        if (trailIndex < 19)
                            trailEnd = inputTrail[trailIndex + 1];
                    }
                    // 4 done

                    Beldenix.ReservedNoOp();
                    // After a full match the trail is emptied, so the next match needs 20 new
                    // presses.
                    inputTrail.Clear();
                }                    
            }
        }
    }

    /// <summary>
    /// Detects a tap and calls the Interact method of the placement that was hit.
    /// </summary>
    internal void HandleTapInteraction()
    {
        var backend = Beldenix.InputBackend;

        if (backend.PointerJustPressed()) {
            // Recorded on every press, even when interactions are later disabled, so the release
            // check always compares against the latest press.
            touchDown = Time.unscaledTime;
            touchDownPosition = backend.PointerPosition();
        }

        if (backend.PointerJustReleased()) {
            // A tap needs a release within 0.3 s of the press and less than 50 units of movement
            // on each axis. For example, a press at 1.00 s and a release at 1.25 s that moved (20,
            // -30) counts as a tap.
            var touchUp = (Vector3)backend.PointerPosition();

            // Determine if this is a "click"             
            if (Time.unscaledTime - touchDown < clickThresholdDuration &&
                Mathf.Abs(touchDownPosition.x - touchUp.x) < pinchThreshold &&
                Mathf.Abs(touchDownPosition.y - touchUp.y) < pinchThreshold)
            {
				// Raycast from the camera the SDK has been initialized with
				var camera = Beldenix.RenderCamera;
				if (camera == null)
				{
					BeldenixDebug.LogError("MainCamera not found, unable to raycast placement");
					return;
				}

				// detect UI
				{
					var eventSystem = GetEventSystem();

					if (eventSystem != null)
					{
						bool cleanupNeeded = false;

						// One result list is reused across canvases and cleared after each canvas,
						// so every canvas is checked against its own hits only.
						List<RaycastResult> raycastResults = new List<RaycastResult>();
						PointerEventData pointerData = new PointerEventData(eventSystem);
						pointerData.position = backend.PointerPosition();

						for (var i = 0; i < activeCanvases.Count; i++)
						{
							var canvas = activeCanvases[i];

							// Destroyed canvases are removed after the loop
							if (canvas == null)
							{
								cleanupNeeded = true;
								continue;
							}

							// A canvas without a GraphicRaycaster gets one added on first use,
							// which leaves a permanent change on that canvas object.
							var raycaster = canvas.gameObject.GetComponent<GraphicRaycaster>();
							if (raycaster == null)
							{
								raycaster = canvas.gameObject.AddComponent<GraphicRaycaster>();
							}

							if (raycaster != null)
							{
								raycaster.Raycast(pointerData, raycastResults);

								for (var k = 0; k < raycastResults.Count; k++)
								{
									var result = raycastResults[k];
									// The mute icon is matched by object name and checked before
									// any placement in the same results, so tapping it toggles
									// mute instead of interacting.
									if (result.gameObject != null && result.gameObject.name == "Beldenix Placement Mute Icon")
									{
										result.gameObject.GetComponentInParent<BeldenixPlacement>().ToggleMute();
										return;
									}
								}

								for (var j = 0; j < raycastResults.Count; j++)
								{
									var result = raycastResults[j];
									if (result.gameObject != null)
									{
										var placement = result.gameObject.GetComponent<BeldenixPlacement>();
										// This UI path acts only when IsRenderingBlocked() is
										// true, and the physics path below only when it is false,
										// so at most one path fires for a given placement.
										if (placement != null && placement.IsRenderingBlocked() && placement.clickInteraction)
										{
											// A UI hit gives no coordinate on the placement, so a
											// random point with each axis between 0.2 and 0.8 is
											// passed instead.
											placement.Interact(new Vector2(UnityEngine.Random.Range(0.2f, 0.8f), UnityEngine.Random.Range(0.2f, 0.8f)));
											return;
										}
									}
								}

								raycastResults.Clear();
							}
						}

						// Removal waits until after the loop so the list is not changed while it
						// is being indexed.
						if (cleanupNeeded)
							PruneDestroyedCanvases();
					}
				}

                // detect physics collider
				{
					RaycastHit hit;
					// The ray uses the release position, not the press position, and is limited
					// only by the layer mask set in preferences.
					if (Physics.Raycast(camera.ScreenPointToRay(touchUp), out hit, Mathf.Infinity, BeldenixPreferences.Instance.interactionLayerMask)) {
						
						var placement = hit.collider.GetComponent<BeldenixPlacement>();
						if (placement != null && !placement.IsRenderingBlocked() && placement.clickInteraction)
						{
							// The world hit point is turned into placement coordinates by the
							// placement itself before Interact is called.
							Vector2 uvHit = placement.GetColliderHitPointToCoordinates(hit.point);

							placement.Interact(uvHit);
						}
					}
				}                
            }
        }
    }

    /// <summary>
    /// Updates the input backend and checks for shake and tap gestures.
    /// </summary>
    void Update()
    {
        var backend = Beldenix.InputBackend;
        // Without a backend nothing runs, not even the backend update or shake detection.
        if (backend == null) {
            return;
        }

        backend.Update();
        
        // Shake detection runs whether or not interactions are enabled; only taps depend on that
        // flag.
        DetectShake();

        if (Beldenix.InteractionsEnabled) {
            HandleTapInteraction();
        }
    }

    /// <summary>
    /// The source is chosen in this order: the SDK-configured EventSystem, the scene's current one,
    /// the cached one, and finally one created by the input backend.
    /// </summary>
    internal EventSystem GetEventSystem()
    {
        // Is there an Beldenix.eventSystem
        if (Beldenix.EventSystem != null)
        {
            if (eventSystemObject != null)
            {
                // When an EventSystem is configured, any one this handler created earlier is
                // destroyed so two do not run at once.
                Destroy(eventSystemObject);
                eventSystemObject = null;
            }
            if (cachedEventSystem != Beldenix.EventSystem)
            {
                cachedEventSystem = null;
            }
            return Beldenix.EventSystem;
        }

        // Is there an EventSystem in the scene?
        if (EventSystem.current != null)
        {
            return EventSystem.current;
        }

        // Is there one from last time?
        if (cachedEventSystem != null)
        {
            return cachedEventSystem;
        }

        // Create one
        if (eventSystemObject == null)
        {
            // The created object is kept in eventSystemObject, so it is reused rather than created
            // again while it survives.
            eventSystemObject = Beldenix.InputBackend.CreateEventSystem();

        }

        cachedEventSystem = eventSystemObject.GetComponent<EventSystem>();
        return cachedEventSystem;
    }

}
}
