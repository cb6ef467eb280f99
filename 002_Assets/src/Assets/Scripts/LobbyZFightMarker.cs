using UnityEngine;

/// <summary>
/// Records that a world-space sliver has already been nudged by a lobby Z-fight fix.
///
/// The marker lets repeated passes distinguish "already repaired" from "two authored
/// pieces sit on the same plane".
/// </summary>
[DisallowMultipleComponent]
public sealed class LobbyZFightMarker : MonoBehaviour
{
    /// <summary>
    /// Check this before nudging again so the same offset is not applied twice.
    /// </summary>
    [Tooltip("World-space offset already applied to this transform.")]
    public Vector3 applied;
}
