using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Places a player at the doorway they walked through when they land in a new scene.
/// <para>
/// The doorway is the bond between two scenes. The departing scene's name is recorded
/// before the load; on arrival this finds the doorway back to that scene and stands
/// the player at its arrival pose.
/// </para>
/// </summary>
public static class SceneArrival
{
    // Where the player came from. Cleared the moment it is used, so it places
    // the player once and a later load cannot inherit it.
    private static string departedFrom;

    /// <summary>Remember where the player is leaving from. Null clears it.</summary>
    public static void RecordDeparture(string fromSceneName)
    {
        departedFrom = fromSceneName;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Initialise()
    {
        departedFrom = null;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return;

        string origin = departedFrom;
        departedFrom = null;
        if (string.IsNullOrEmpty(origin)) return;

        LobbyDoorway doorway = FindDoorwayBackTo(origin);
        if (doorway == null) return;

        BoxerMovement player = Object.FindAnyObjectByType<BoxerMovement>();
        if (player == null) return;

        doorway.GetArrivalPose(player.transform, out Vector3 position, out Quaternion rotation);
        Teleport(player.transform, position, rotation);
        ResnapCameras(player.transform);
    }

    private static LobbyDoorway FindDoorwayBackTo(string sceneName)
    {
        var doorways = Object.FindObjectsByType<LobbyDoorway>();
        for (int i = 0; i < doorways.Length; i++)
        {
            var doorway = doorways[i];
            if (doorway == null) continue;
            if (doorway.TargetSceneName == sceneName) return doorway;
        }
        return null;
    }

    private static void Teleport(Transform player, Vector3 position, Quaternion rotation)
    {
        // An enabled CharacterController would override a bare position
        // assignment, so it is switched off for the move.
        var controller = player.GetComponent<CharacterController>();
        bool controllerDriven = controller != null && controller.enabled;
        if (controllerDriven) controller.enabled = false;

        player.SetPositionAndRotation(position, rotation);

        if (controllerDriven) controller.enabled = true;
        Physics.SyncTransforms();
    }

    private static void ResnapCameras(Transform player)
    {
        var cameras = Object.FindObjectsByType<PlayerCameraFollow>();
        for (int i = 0; i < cameras.Length; i++)
        {
            var cam = cameras[i];
            if (cam == null) continue;
            // A camera that keeps its own heading takes the arrival's, so it snaps behind the player.
            cam.transform.rotation = player.rotation;
            cam.SetTarget(player, true);
        }
    }
}
