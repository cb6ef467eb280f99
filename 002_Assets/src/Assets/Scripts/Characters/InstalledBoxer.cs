using UnityEngine;

namespace Eltedor.Characters
{
    /// <summary>Tags a character with the roster id of the boxer rig installed on it.</summary>
    public sealed class InstalledBoxer : MonoBehaviour
    {
        public string boxerId;
    }
}
