// Replacement for PurrNet's NetworkIdentity and the components built on it (NetworkBehaviour, NetworkRigidbody, NetworkTransform).
using System;
using UnityEngine;

namespace PurrNet
{
    public class NetworkIdentity : MonoBehaviour
    {
        // Runtime state: not serialized, so Instantiate leaves a clone unspawned.
        NetworkManager manager;
        PlayerID? ownerId;
        bool spawned, despawning;

        public bool isSpawned => spawned;
        public bool isServer => spawned && manager && manager.isServer;
        public bool isOwner => spawned && ownerId.HasValue && manager && ownerId.Value == manager.localPlayer;
        public PlayerID? owner => ownerId;
        public NetworkManager networkManager => manager;

        /// <summary>Gives this object's identities, and those below it, to the player.</summary>
        public void GiveOwnership(PlayerID player)
        {
            foreach (NetworkIdentity identity in GetComponentsInChildren<NetworkIdentity>(true)) identity.ownerId = player;
        }

        /// <summary>Calls OnDespawned on the identities of this object's hierarchy, then destroys the object.</summary>
        public void Despawn()
        {
            NetworkIdentity[] identities = GetComponentsInChildren<NetworkIdentity>(true);
            foreach (NetworkIdentity identity in identities)
                if (identity.spawned && !identity.despawning) { identity.despawning = true; identity.RaiseDespawned(); }
            foreach (NetworkIdentity identity in identities)
                if (identity.despawning) { identity.spawned = false; identity.despawning = false; }
            Destroy(gameObject);
        }

        protected virtual void OnSpawned() { }
        protected virtual void OnDespawned() { }

        /// <summary>An identity destroyed while spawned is despawned first.</summary>
        protected virtual void OnDestroy()
        {
            if (!spawned || despawning) return;
            despawning = true;
            RaiseDespawned();
            spawned = false;
            despawning = false;
        }

        internal void SetSpawned(NetworkManager by)
        {
            manager = by;
            ownerId = null;
            spawned = true;
        }

        internal void RaiseSpawned()
        {
            try { OnSpawned(); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        void RaiseDespawned()
        {
            try { OnDespawned(); }
            catch (Exception e) { Debug.LogException(e, this); }
        }
    }

    public class NetworkBehaviour : NetworkIdentity { }

    public class NetworkTransform : NetworkIdentity { }

    public class NetworkRigidbody : NetworkIdentity
    {
        public bool isKinematic
        {
            get => TryGetComponent(out Rigidbody body) && body.isKinematic;
            set { if (TryGetComponent(out Rigidbody body)) body.isKinematic = value; }
        }

        /// <summary>Held only: in one process no position is sent, so no error is measured in any frame.</summary>
        public bool useParentFramePositionError { get; set; }

        /// <summary>The identity whose frame this body's position would be sent in; held only, as nothing is sent.</summary>
        public NetworkIdentity softParent { get; private set; }

        public void SetSoftParent(NetworkIdentity parent) => softParent = parent;
    }
}
