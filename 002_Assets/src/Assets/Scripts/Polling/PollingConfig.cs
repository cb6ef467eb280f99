using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Polling
{
    // The polling room's questions and timing, shared by the kiosk, the room displays and the
    // survey feed. While the feed runs, its live questions stand in for the authored ones.
    [CreateAssetMenu(menuName = "Eltedor/Polling Config", fileName = "PollingConfig")]
    public sealed class PollingConfig : ScriptableObject
    {
        [Tooltip("Shown on the kiosk header (without the leading \"SYRANO \").")]
        public string roomTitle = "SYRANO VOTING & EVENTS";

        [Tooltip("Seconds each question holds the room displays before the next comes up.")]
        public float rotateSeconds = 8f;

        [Tooltip("The authored polls, shown until the survey feed supplies live ones.")]
        [SerializeField] private List<Poll> polls = new List<Poll>();

        // Live questions from the survey feed; null when there are none. Never saved with the asset.
        private List<Poll> live;

        // Raised when the live questions are set or cleared.
        public event Action LiveChanged;

        public bool HasLive => live != null;

        public List<Poll> Polls => live ?? polls;

        // Replaces the shown polls with the live list; null goes back to the authored polls.
        public void SetLive(List<Poll> pollsOrNull)
        {
            if (live == pollsOrNull) return;
            live = pollsOrNull;
            LiveChanged?.Invoke();
        }

        public List<Poll> InCategory(PollCategory c) => Polls.FindAll(p => p != null && p.category == c);

        public static string CategoryLabel(PollCategory c)
        {
            switch (c)
            {
                case PollCategory.Events:   return "EVENTS";
                case PollCategory.Research: return "RESEARCH";
                default:                    return "COMMUNITY";
            }
        }
    }
}
