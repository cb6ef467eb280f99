using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Station plate and proximity prompt.
    ///
    /// The plate reports whichever training station is running, and hides everywhere else.
    ///
    /// The prompt is one shared panel. Whoever is nearby bids for it; multiple stations in
    /// range do not stack two prompts on top of each other.
    /// </summary>
    public sealed class HudController : MonoBehaviour
    {
        const string HiddenClass = "cb-hidden";

        /// <summary>
        /// Starts empty so the loops run safely before the first cache.
        /// </summary>
        ITrainingStation[] stations = new ITrainingStation[0];

        VisualElement root;
        VisualElement stationPlate;
        Label stationName;
        Label stationCode;
        Label punchCount;
        Label sessionTimer;
        Label lastPunch;

        // Counts settle rather than snap. See UiMotion.CountTowards.
        int lastPunchCountShown = -1;
        int lastWholeSecondShown = -1;

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CacheStations();
        }

        internal void Bind(VisualElement hudRoot)
        {
            root = hudRoot;
            
            stationPlate = root?.Q<VisualElement>("station-plate");
            stationName = root?.Q<Label>("station-name");
            stationCode = root?.Q<Label>("station-code");
            punchCount = root?.Q<Label>("punch-count");
            sessionTimer = root?.Q<Label>("session-timer");
            lastPunch = root?.Q<Label>("last-punch");

            // Caches here too, since sceneLoaded may have fired before binding.
            CacheStations();
        }

        /// <summary>Find* is not free, so this runs on scene change rather than every frame.</summary>
        void CacheStations()
        {
            var found = new List<ITrainingStation>();
            
            // Inactive objects are included so disabled stations are still cached. The prompt
            // skips them, but the plate does not check enabled state.
            foreach (var behaviour in UnityEngine.Object.FindObjectsByType<UnityEngine.MonoBehaviour>(FindObjectsInactive.Include))
            {
                if (behaviour is ITrainingStation station)
                    found.Add(station);
            }
            
            stations = found.ToArray();
        }

        void Update()
        {
            // Without a bound plate, neither the plate nor the prompt is updated.
            if (stationPlate == null)
                return;

            UpdateStationPlate();
            UpdateNearbyPrompt();
        }

        void UpdateStationPlate()
        {
            var ui = UIStateService.Instance;
            // With no UIStateService the stats default to shown.
            if (ui == null || ui.Settings.showSessionStats)
            {
                // Only the first active station decides. If it opts out of the plate, the loop
                // breaks and the plate hides even when a later station is also active.
                for (int i = 0; i < stations.Length; i++)
                {
                    var station = stations[i];
                    if (station == null || !station.TrainingActive)
                        continue;
                    
                    // A station can exist without showing this plate at all — it stands
                    // alone rather than reporting to it.
                    if (station is TrainingStation trainingStation && !trainingStation.ShowsTrainingHud)
                        break;

                    var snapshot = station.Snapshot;
                    Fill(station.StationLabel, station.StationCode, snapshot.Landed, snapshot.SessionElapsed, snapshot.LastContactTime);
                    return;
                }
            }

            // Resetting to -1 makes the next Fill redraw the timer and restart the count from
            // zero.
            SetVisible(stationPlate, false);
            lastPunchCountShown = -1;
            lastWholeSecondShown = -1;
        }

        void Fill(string label, string code, int punches, float elapsed, float lastHitTime)
        {
            SetVisible(stationPlate, true);
            
            if (stationName != null) 
                stationName.text = (label ?? string.Empty).ToUpperInvariant();
            
            if (stationCode != null) 
                stationCode.text = code;

            if (punchCount != null)
            {
                if (punches < 0)
                {
                    // A negative count shows a dash. Resetting the shown count lets a later real
                    // count settle up from zero.
                    if (punchCount.text != "—")
                    {
                        punchCount.text = "—";
                        lastPunchCountShown = -1;
                    }
                }
                else
                {
                    // After a reset, Mathf.Max turns -1 into 0, so the count climbs from zero
                    // rather than jumping. Text is written only when the settled value changes.
                    var settled = UiMotion.CountTowards(Mathf.Max(0, lastPunchCountShown), punches, 24f);
                    if (settled != lastPunchCountShown)
                    {
                        punchCount.text = settled.ToString();
                        lastPunchCountShown = settled;
                    }
                }
            }

            // The session timer is minutes and seconds; only a new whole second is re-rendered.
            var whole = Mathf.FloorToInt(elapsed);
            if (sessionTimer != null && whole != lastWholeSecondShown)
            {
                // For example, 125 seconds renders as "2:05".
                sessionTimer.text = $"{whole / 60}:{whole % 60:00}";
                lastWholeSecondShown = whole;
            }

            if (lastPunch != null)
                lastPunch.text = lastHitTime < 0f ? "—" : $"{Time.time - lastHitTime:0.0}s";
        }

        void UpdateNearbyPrompt()
        {
            // A session in progress owns the HUD; a prompt over it is noise.
            for (int i = 0; i < stations.Length; i++)
            {
                if (stations[i] != null && stations[i].TrainingActive)
                {
                    InteractionPromptController.Hide(this);
                    return;
                }
            }

            // First station in range that is actually enabled wins.
            for (int i = 0; i < stations.Length; i++)
            {
                var station = stations[i];
                if (station == null || !station.PlayerInZone)
                    continue;

                // A station that is not a MonoBehaviour skips this check.
                if (station is UnityEngine.MonoBehaviour behaviour && !behaviour.isActiveAndEnabled)
                    continue;

                InteractionPromptController.Show(this, "E", station.StationLabel);
                return;
            }

            InteractionPromptController.Hide(this);
        }

        static void SetVisible(VisualElement element, bool visible)
        {
            element?.EnableInClassList(HiddenClass, !visible);
        }
    }
    
}
