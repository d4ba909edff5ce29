// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), written from the plug-in's calls:
// network objects with their ids, behaviours that read them, and references that resolve back.
// There is no network: every object lives on this one machine, as on a host playing alone.
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// An object the network knows by its id. Spawn gives it the next free id; a host may also
    /// set NetworkObjectId itself.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Ids count up from 1 past the highest id of a live spawned object, so a fresh scene
        /// numbers its objects 1, 2, 3... again.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            ulong highest = FindObjectsOfType<NetworkObject>(true)
                .Where(o => o != this && o.IsSpawned)
                .Select(o => o.NetworkObjectId)
                .DefaultIfEmpty(0UL)
                .Max();
            NetworkObjectId = highest + 1;
            IsSpawned = true;
        }
    }

    /// <summary>
    /// A behaviour on a network object: its NetworkObject is the one on its object or a parent.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);

        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
    }

    /// <summary>
    /// A network object carried by id, as a message carries it; TryGet finds the live spawned
    /// object again.
    /// </summary>
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject)
        {
            ulong id = NetworkObjectId;
            networkObject = Object.FindObjectsOfType<NetworkObject>(true)
                .FirstOrDefault(o => o.IsSpawned && o.NetworkObjectId == id);
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
            => new NetworkObjectReference(networkObject);
    }
}
