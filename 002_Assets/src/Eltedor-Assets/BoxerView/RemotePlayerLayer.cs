using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// The layer remote avatars' COLLIDERS sit on. Separate from the local avatar's layer
    /// so queries can ask about "everything EXCEPT remote bodies".
    /// </summary>
    public static class RemotePlayerLayer
    {
        public const string Name = "RemotePlayer";

        private static int index = int.MinValue;

        /// <summary>-1 until the project actually defines the layer.</summary>
        public static int Index
        {
            get
            {
                if (index == int.MinValue) index = UnityEngine.LayerMask.NameToLayer(Name);
                return index;
            }
        }

        /// <summary>0 when the layer doesn't exist, so excluding it excludes NOTHING
        /// instead of producing a wrong mask.</summary>
        public static int Mask => Index < 0 ? 0 : 1 << Index;

        /// <summary>A mask minus the remote-body layer.</summary>
        public static int Exclude(int mask) => mask & ~Mask;

        /// <summary>Everything EXCEPT remote bodies.</summary>
        public static int World => ~Mask;
    }
}
