/*
 * Camera focus point, side offset and distance that a station supplies, with an active flag.
 */
using UnityEngine;

public interface IStationCameraFraming
{
    bool CameraFramingActive { get; }
    Vector3 CameraFocusPoint { get; }
    float CameraSideOffset { get; }
    float CameraDistance { get; }
}
