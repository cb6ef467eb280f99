using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Makes light probes usable at runtime without a click.
///
/// Tetrahedralisation is what turns the probe GRID into something a renderer can interpolate
/// during a BlendProbes lookup. Without it the runtime refuses the probe dataset, the render
/// loop keeps running, and the probes produce nothing. This rebuilds it after every scene load
/// and whenever Unity reports that it needs rebuilding.
/// </summary>
public static class LightProbeTetrahedralization
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        // Removing before adding keeps a single subscription if Install runs more than once.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;

        // Also catches the case where the dataset goes stale later, e.g. when the probe
        // set changes.
        LightProbes.needsRetetrahedralization -= OnNeedsRetetrahedralization;
        LightProbes.needsRetetrahedralization += OnNeedsRetetrahedralization;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Synchronous on purpose, so the data is in place as soon as the scene is loaded.
        LightProbes.Tetrahedralize();
    }

    /// <summary>
    /// This event can fire outside a scene load, so the rebuild is non-blocking here.
    /// </summary>
    static void OnNeedsRetetrahedralization()
    {
        LightProbes.TetrahedralizeAsync();
    }
}
