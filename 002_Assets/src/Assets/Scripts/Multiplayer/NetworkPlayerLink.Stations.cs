using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    public sealed partial class NetworkPlayerLink
    {
        /// <summary>
        /// Admit a boxer to a station if they are close enough to it and no other body
        /// holds it; otherwise tell the owner the station was denied.
        /// </summary>
        [Rpc(SendTo.Server)]
        void ClaimStationRpc(FixedString128Bytes key)
        {
            var station = StationAccess.Resolve(key.ToString());
            bool allow = false;
            if (station != null)
            {
                // Measured on the ground plane, from where this body was last replicated.
                var flat = station.position - transform.position;
                flat.y = 0f;
                allow = flat.magnitude <= StationReachMetres;
                foreach (var other in all)
                    if (other != this && other.Station.Value == key) allow = false;
            }

            if (!allow)
            {
                StationDeniedRpc(key);
                return;
            }

            Station.Value = key;
        }
    }
}
