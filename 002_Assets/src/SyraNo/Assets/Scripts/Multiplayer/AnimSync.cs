using Unity.Netcode;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>The wire format for a synced animation trigger.</summary>
    public struct AnimState : INetworkSerializeByMemcpy, System.IEquatable<AnimState>
    {
        public int Hash;            // Animator.StringToHash of the trigger the host fired
        public int StartTick;       // tick when the clip started

        public bool Equals(AnimState other) => Hash == other.Hash && StartTick == other.StartTick;
    }

    /// <summary>The wire format for the animation rate scalars; equality tolerates small drift.</summary>
    public struct AnimParams : INetworkSerializeByMemcpy, System.IEquatable<AnimParams>
    {
        public float Speed;
        public float SpeedBagRate;
        public float JumpRopeRate;
        public byte  Flags;         // which scalars apply

        public const byte JumpRoping   = 1 << 0;
        public const byte SpeedBagging = 1 << 1;
        public const byte PushingUp    = 1 << 2;

        public bool Equals(AnimParams o) =>
            Mathf.Abs(Speed - o.Speed)                < 0.05f &&
            Mathf.Abs(SpeedBagRate - o.SpeedBagRate)  < 0.02f &&
            Mathf.Abs(JumpRopeRate - o.JumpRopeRate)  < 0.02f &&
            Flags == o.Flags;
    }
}
