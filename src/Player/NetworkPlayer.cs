using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Player
{
    public class NetworkPlayer : NetworkBehaviour
    {
        public static NetworkPlayer Local => null;
        public static Camera LocalViewCamera => null;
        public static IReadOnlyList<NetworkPlayer> LivePlayers => new List<NetworkPlayer>();
        public bool IsDead => false;
        public string Username => null;
        public bool IsPlayableRole => true;
        public Vector3 LookDirection => transform.forward;
        public Vector3 AuthoritativePlanarVelocity => Vector3.zero;
        public float AuthoritativeYawDegreesPerSecond => 0;
        public void ServerHitConfirm() { }
        public void ServerCancelEmote() { }
        public void ServerRevive() { }
        public void ServerSetGameplayLocked(bool locked) { }
    }
}
