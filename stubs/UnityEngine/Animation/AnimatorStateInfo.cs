// Stand-in for UnityEngine.AnimatorStateInfo: what an Animator reports about a playing state. A default
// value (all zero) is what Unity returns for "no state", e.g. the next state when not in a transition.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        readonly int fullPath;
        readonly int shortName;
        readonly float normalized;
        readonly float stateSpeed;
        readonly float multiplier;

        internal AnimatorStateInfo(int fullPathHash, int shortNameHash, float normalizedTime, float speed, float speedMultiplier)
        {
            fullPath = fullPathHash;
            shortName = shortNameHash;
            normalized = normalizedTime;
            stateSpeed = speed;
            multiplier = speedMultiplier;
        }

        /// <summary>Animator.StringToHash("Layer Name.State Name").</summary>
        public int fullPathHash => fullPath;

        /// <summary>Animator.StringToHash("State Name").</summary>
        public int shortNameHash => shortName;

        /// <summary>Time in the state in loops of its clip: the integer part counts the loops done (for a clip
        /// that does not loop too, which holds its last frame), the fraction is the progress in this one.</summary>
        public float normalizedTime => normalized;

        /// <summary>The state's speed.</summary>
        public float speed => stateSpeed;

        /// <summary>The value of the state's speed parameter (1 when it has none).</summary>
        public float speedMultiplier => multiplier;

        /// <summary>True for the state's name or its "Layer Name.State Name" path.</summary>
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return (hash == fullPath || hash == shortName) && (fullPath != 0 || shortName != 0);
        }
    }
}
