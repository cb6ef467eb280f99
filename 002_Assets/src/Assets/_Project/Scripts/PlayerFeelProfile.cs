using UnityEngine;

/// <summary>
/// How the player's boxer moves and how the camera follows it, tuned in one asset that
/// BoxerMovement and PlayerCameraFollow both read, so movement and camera stay matched.
/// </summary>
[CreateAssetMenu(menuName = "Eltedor/Player Feel Profile", fileName = "PlayerFeelProfile")]
public sealed class PlayerFeelProfile : ScriptableObject
{
    [Header("Movement")]
    public float moveSpeed = 1.919f;
    public float runSpeed = 5.461f;
    public float movementAcceleration = 22f;
    public float movementDeceleration = 30f;
    [Tooltip("Degrees per second the velocity turns towards the input.")]
    public float velocityTurnSpeed = 540f;
    [Range(0f, 1f)] public float punchMoveScale = 0.35f;
    public float punchBufferSeconds = 0.35f;
    [Tooltip("Degrees per second the boxer turns to face where it should.")]
    public float facingTurnSpeed = 720f;
    public bool faceCameraForward = true;

    [Header("Camera")]
    public float followDistance = 4.0f;
    public float followHeight = 2.0f;
    public float fieldOfView = 45.0f;
    public float lookAtHeight = 1.45f;
    public bool followTargetHeading = true;
    public bool mouseOrbitEnabled;
    public bool requireRightMouseButtonForOrbit = true;
    public bool lockCursorForOrbit = true;
    public float mouseOrbitSensitivity = 0.12f;
    public float orbitSharpness = 24.0f;
}
