using System;
using PurrNet;
using UnityEngine;

namespace Physical
{
    public class NetworkHealth : NetworkBehaviour
    {
        public bool IsDead => false;
        public float Health => 0;
        public float MaximumHealth => 0;
        public float Fraction => 0;
        public event Action<float, DamageHit> Damaged;
        public static bool IsPlayerTarget(Transform target) => false;
        public static DismembermentRegion ResolveRegion(Transform target, Rigidbody body, NetworkHealth health) => DismembermentRegion.Torso;
        public float ServerApplyDamage(DamageHit hit) => 0;
        public void ServerConfigureMaximumHealth(float maximum) { }
        public void ServerKill() { }
        public void ServerHeal(float amount) { }
        public void ServerResetHealth() { }
    }
}
