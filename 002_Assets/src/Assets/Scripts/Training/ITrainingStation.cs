/*
 * Read-only view of a training station: identity strings, activity and zone flags, its drill, a
 * HUD snapshot and its transform.
 */
using Eltedor.Training;
using UnityEngine;

public interface ITrainingStation
{
    string StationId { get; }
    string StationLabel { get; }
    string StationCode { get; }
    bool TrainingActive { get; }
    bool PlayerInZone { get; }
    TrainingDrill Drill { get; }
    TrainingHudSnapshot Snapshot { get; }
    Transform StationTransform { get; }
}
