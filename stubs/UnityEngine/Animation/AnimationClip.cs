// Stand-in for UnityEngine.AnimationClip and AnimationEvent: a clip is its name, its length in seconds,
// whether it loops and the events on its timeline. There are no curves: nothing is posed. Clips come from
// Resources (<path>.json, see AnimationAssets) or inline in a controller's states.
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

        public SendMessageOptions messageOptions { get; set; } = SendMessageOptions.RequireReceiver;

        /// <summary>The copy a receiver that takes an AnimationEvent gets.</summary>
        internal AnimationEvent Copy() => (AnimationEvent)MemberwiseClone();
    }
}
