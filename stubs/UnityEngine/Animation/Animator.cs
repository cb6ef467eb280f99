// Stand-in for UnityEngine.Animator and RuntimeAnimatorController: parameter and state names hashed as
// Unity does (a stable hash of the name).
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        /// <summary>A stable 32-bit hash of the name (FNV-1a), the same for the same name in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }
}
