using System;
using Player;
using PurrNet;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// Health of a body. Damage is dealt on the server; a player's policies may refuse it, turn a
    /// lethal hit into a rescue, or clean up before the final death. A dead body lets go of what it
    /// holds and falls into its ragdoll.
    /// </summary>
    public class NetworkHealth : NetworkBehaviour
    {
        public SyncVar<float> health = new(100f);
        public SyncVar<float> maximumHealth = new(100f);
        [Tooltip("Health a player keeps when a lethal hit is turned into a rescue.")]
        [Min(0)] public float rescueHealth = 1f;

        public bool IsDead => health.value <= 0f;
        public float Health => health.value;
        public float MaximumHealth => maximumHealth.value;
        public float Fraction => maximumHealth.value > 0f ? Mathf.Clamp01(health.value / maximumHealth.value) : 0f;
        /// <summary>Raised on the server with the damage dealt and the hit that dealt it.</summary>
        public event Action<float, DamageHit> Damaged;

        public static bool IsPlayerTarget(Transform target) => target && target.GetComponentInParent<NetworkPlayer>();

        /// <summary>The region a hit body part stands for, from the names of its transforms; else Torso.</summary>
        public static DismembermentRegion ResolveRegion(Transform target, Rigidbody body, NetworkHealth health)
        {
            Transform root = health ? health.transform : null;
            DismembermentRegion region = RegionAbove(target, root);
            if (region == DismembermentRegion.None && body) region = RegionAbove(body.transform, root);
            return region == DismembermentRegion.None ? DismembermentRegion.Torso : region;
        }

        static DismembermentRegion RegionAbove(Transform part, Transform root)
        {
            for (Transform t = part; t && t != root; t = t.parent)
            {
                DismembermentRegion region = RegionOf(t.name);
                if (region != DismembermentRegion.None) return region;
            }
            return DismembermentRegion.None;
        }

        static DismembermentRegion RegionOf(string name)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("head") || n.Contains("neck")) return DismembermentRegion.Head;
            bool arm = n.Contains("arm") || n.Contains("hand"), leg = n.Contains("leg") || n.Contains("foot") || n.Contains("thigh");
            if (!arm && !leg) return DismembermentRegion.None;
            bool left = n.Contains("left") || n.StartsWith("l_") || n.EndsWith("_l") || n.EndsWith(".l");
            bool right = n.Contains("right") || n.StartsWith("r_") || n.EndsWith("_r") || n.EndsWith(".r");
            if (left == right) return DismembermentRegion.None;
            return arm ? left ? DismembermentRegion.LeftArm : DismembermentRegion.RightArm
                : left ? DismembermentRegion.LeftLeg : DismembermentRegion.RightLeg;
        }

        /// <summary>
        /// Deals the hit and returns the damage dealt. A player's health policy may refuse it. A
        /// lethal hit on a player first asks for a rescue, which leaves the player alive at
        /// rescueHealth; otherwise the final-death policy runs and the body dies. A hard hit knocks
        /// the body down.
        /// </summary>
        public float ServerApplyDamage(DamageHit hit)
        {
            if (!isServer || IsDead || !(hit.amount > 0f)) return 0f;
            bool player = GetComponent<NetworkPlayer>();
            if (player && GetComponent<IPlayerHealthPolicy>() is IPlayerHealthPolicy policy && !policy.AllowsPlayerDamage) return 0f;
            float before = health.value;
            if (before - hit.amount > 0f) health.value = before - hit.amount;
            else if (player && GetComponent<IPlayerLethalDamagePolicy>() is IPlayerLethalDamagePolicy lethal && lethal.TryBeginRescue(hit))
                health.value = Mathf.Min(before, rescueHealth);
            else ServerDie();
            float dealt = before - health.value;
            if (dealt > 0f) Damaged?.Invoke(dealt, hit);
            if (GetComponent<NetworkRagdoll>() is NetworkRagdoll ragdoll && ragdoll) ragdoll.ServerTakeHit(hit);
            return dealt;
        }

        public void ServerConfigureMaximumHealth(float maximum)
        {
            if (!isServer) return;
            maximumHealth.value = maximum;
            health.value = maximum;
        }

        public void ServerKill()
        {
            if (isServer && !IsDead) ServerDie();
        }

        public void ServerHeal(float amount)
        {
            if (isServer && !IsDead && amount > 0f) health.value = Mathf.Min(maximumHealth.value, health.value + amount);
        }

        /// <summary>Full health again; a dead body lives again.</summary>
        public void ServerResetHealth()
        {
            if (isServer) health.value = maximumHealth.value;
        }

        void ServerDie()
        {
            GetComponent<IPlayerFinalDeathPolicy>()?.BeforeFinalDeath();
            health.value = 0f;
            NetworkRagdoll.ServerDropBelongings(gameObject);
            if (GetComponent<NetworkRagdoll>() is NetworkRagdoll ragdoll && ragdoll) ragdoll.SetRagdolled(true);
        }
    }
}
