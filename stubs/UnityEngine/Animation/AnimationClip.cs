// Stand-in for UnityEngine.AnimationClip and AnimationEvent: a clip is its name, its length in seconds,
// whether it loops, the events on its timeline and its position curves: the local position of a transform
// below the Animator (by path) at key times, in between linearly. Clips come from Resources (<path>.json, see
// AnimationAssets) or inline in a controller's states.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        float lengthValue;
        bool loopValue;
        AnimationEvent[] eventList = new AnimationEvent[0];

        /// <summary>Length in seconds.</summary>
        public float length => lengthValue;

        public bool isLooping => loopValue;

        /// <summary>The events on the clip's timeline (a copy; assign to change them).</summary>
        public AnimationEvent[] events
        {
            get => (AnimationEvent[])eventList.Clone();
            set => eventList = value != null ? (AnimationEvent[])value.Clone() : new AnimationEvent[0];
        }

        internal AnimationEvent[] EventsNoCopy => eventList;

        /// <summary>The position curves: a transform's path below the Animator and its keys in time order.</summary>
        internal (string path, float[] times, Vector3[] values)[] Curves = new (string, float[], Vector3[])[0];

        /// <summary>The curve's local position at <paramref name="time"/> seconds (held before the first key and after the last).</summary>
        internal static Vector3 Sample(float[] times, Vector3[] values, float time)
        {
            int i = 0;
            while (i < times.Length - 1 && times[i + 1] <= time) i++;
            if (i == times.Length - 1 || time <= times[i]) return values[i];
            return Vector3.Lerp(values[i], values[i + 1], (time - times[i]) / (times[i + 1] - times[i]));
        }

        internal AnimationClip Set(float length, bool loop, AnimationEvent[] events)
        {
            lengthValue = Mathf.Max(0f, length);
            loopValue = loop;
            this.events = events;
            return this;
        }

        internal override void AfterClone() => eventList = (AnimationEvent[])eventList.Clone();
    }

    /// <summary>A call to a function of the animated GameObject's scripts at a time of a clip.</summary>
    public sealed class AnimationEvent
    {
        /// <summary>When, in seconds from the clip's start.</summary>
        public float time { get; set; }

        public string functionName { get; set; }

        public string stringParameter { get; set; } = "";

        public float floatParameter { get; set; }

        public int intParameter { get; set; }

        public Object objectReferenceParameter { get; set; }

        /// <summary>The copy a receiver that takes an AnimationEvent gets.</summary>
        internal AnimationEvent Copy() => (AnimationEvent)MemberwiseClone();
    }
}
