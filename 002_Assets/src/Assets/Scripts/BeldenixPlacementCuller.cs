/*
 * Rescan fills two parallel lists, placements and their renderers, and LateUpdate walks them by
 * shared index, so entries must always be added and cleared as pairs. OnEnable subscribes to scene
 * loads before the first scan. OnDisable unsubscribes and re-enables every listed placement, so
 * none stays switched off after this component stops.
 */
using System.Collections.Generic;
using GarveBex;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Disables every BeldenixPlacement that is off-screen and enables it again
/// when it comes back into view.
///
/// Visibility test: the placement's Renderer bounds, expanded by a margin,
/// against the main camera's frustum. Without a main camera every placement
/// is enabled. Culling starts only after a warm-up period following each
/// rescan, and the placement list is rebuilt on every single-mode scene load.
/// </summary>
[DisallowMultipleComponent]
public sealed class BeldenixPlacementCuller : MonoBehaviour
{
    private const float IntervalSeconds = 0.25f;
    private const float MarginMetres = 4.0f;
    private const float WarmUpSeconds = 6.0f;

    private readonly List<BeldenixPlacement> _placements = new List<BeldenixPlacement>();
    private readonly List<Renderer> _renderers = new List<Renderer>();
    /// <summary>
    /// Reused buffer for the six frustum planes, so each check allocates no new array.
    /// </summary>
    private readonly Plane[] _planes = new Plane[6];
    private float _nextCheck;
    private float _cullingAllowedAt;

    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        Rescan();
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        RestoreAll();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Single)
        {
            Rescan();
        }
    }

    public void Rescan()
    {
        _placements.Clear();
        _renderers.Clear();
        BeldenixPlacement[] found = FindObjectsByType<BeldenixPlacement>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < found.Length; i++)
        {
            BeldenixPlacement placement = found[i];
            // Prefers the placement's assigned meshRenderer; a placement with no renderer anywhere
            // is left out of the lists and is never culled or restored.
            Renderer renderer = placement.meshRenderer != null
                ? placement.meshRenderer
                : placement.GetComponentInChildren<Renderer>();
            if (renderer == null)
            {
                continue;
            }
            _placements.Add(placement);
            _renderers.Add(renderer);
            // Re-enabled here so a placement culled before the rescan starts visible again.
            placement.enabled = true;
        }
        _cullingAllowedAt = Time.time + WarmUpSeconds;
        // Example: a rescan at time 10 makes the first check run at 16, and later checks follow
        // every 0.25 s.
        _nextCheck = _cullingAllowedAt;
    }

    private void LateUpdate()
    {
        if (_placements.Count == 0 || Time.time < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.time + IntervalSeconds;
        Camera cam = Camera.main;
        if (cam == null)
        {
            // With no main camera, every placement is re-enabled at each interval.
            RestoreAll();
            return;
        }
        GeometryUtility.CalculateFrustumPlanes(cam, _planes);
        for (int i = 0; i < _placements.Count; i++)
        {
            BeldenixPlacement placement = _placements[i];
            Renderer renderer = _renderers[i];
            // Entries whose objects were destroyed since the last rescan compare equal to null in
            // Unity and are skipped, not removed.
            if (placement == null || renderer == null)
            {
                continue;
            }
            Bounds bounds = renderer.bounds;
            // Expand grows the total size, so doubling the margin adds 4 m on each side.
            bounds.Expand(MarginMetres * 2.0f);
            bool visible = GeometryUtility.TestPlanesAABB(_planes, bounds);
            if (placement.enabled != visible)
            {
                placement.enabled = visible;
            }
        }
    }

    private void RestoreAll()
    {
        for (int i = 0; i < _placements.Count; i++)
        {
            BeldenixPlacement placement = _placements[i];
            if (placement != null)
            {
                placement.enabled = true;
            }
        }
    }
}
