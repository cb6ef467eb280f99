// Stand-in for Netcode's NetworkTransform (Unity.Netcode.Components): replicates its object's position and
// rotation from the side with authority (AuthorityMode: the server, or the owner's client) to the others,
// who take it on at once (no interpolation: drawing between the updates is presentation).
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public enum AuthorityModes { Server, Owner }

        public AuthorityModes AuthorityMode;

        NetworkVariable<Vector3> position;
        NetworkVariable<Quaternion> rotation;

        bool HasAuthority => AuthorityMode == AuthorityModes.Owner ? IsOwner : IsServer;

        void Awake()
        {
            var writer = AuthorityMode == AuthorityModes.Owner ? NetworkVariableWritePermission.Owner : NetworkVariableWritePermission.Server;
            position = new NetworkVariable<Vector3>(writePerm: writer);
            rotation = new NetworkVariable<Quaternion>(Quaternion.identity, writePerm: writer);
            position.OnValueChanged = (_, value) => { if (!HasAuthority) transform.position = value; };
            rotation.OnValueChanged = (_, value) => { if (!HasAuthority) transform.rotation = value; };
        }

        public override void OnNetworkSpawn()
        {
            if (!HasAuthority) transform.SetPositionAndRotation(position.Value, rotation.Value);
        }

        void LateUpdate()
        {
            if (!IsSpawned || !HasAuthority) return;
            position.Value = transform.position;
            rotation.Value = transform.rotation;
        }
    }
}
