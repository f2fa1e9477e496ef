/*
 * Drives the overhead combat feedback and the small input and guard helpers around it. Each
 * LateUpdate spins stun stars over a stunned, living character. It then places a camera-facing
 * halo on the side of the coming blow while the combat component is telegraphing, clashing or
 * stunned, using AttackPosition. PirateersDirectionalInput turns left and right button presses
 * into strike directions through a chord window. PirateersEnemyGuardRoll allows one defence roll
 * per attack until it is reset.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    /// <summary>Indicator lights, triple guard state, and stun-star overhead indicator.</summary>
    public sealed class PirateersDirectionalCue : MonoBehaviour
    {
        public LineRenderer halo;
        public Transform stunStars, starHead;
        private PirateersDirectionalCombat combat;
        private Physical.NetworkHealth health;
        private Player.NetworkPlayer player;
        private void Awake() { combat = GetComponent<PirateersDirectionalCombat>(); health = GetComponent<Physical.NetworkHealth>(); player = GetComponent<Player.NetworkPlayer>(); }
        private void LateUpdate()
        {
            // Stunned characters show stars above the head and spin them around.
            if (stunStars)
            {
                // Stars show only while stunned and not dead; a missing combat or health component
                // hides them.
                bool on = combat && combat.IsStunned && health && !health.IsDead;
                stunStars.gameObject.SetActive(on);
                if (on)
                {
                    stunStars.position = (starHead ? starHead.position : transform.position + Vector3.up * 1.6f) + Vector3.up * .28f;
                    // The spin angle is time multiplied by speed, wrapped to a turn: at 150
                    // degrees per second and 2.5 s, 375 wraps to 15 degrees.
                    stunStars.rotation = Quaternion.Euler(0f, (float)(PirateersWater.Seconds * combat.config.stunStarOrbitSpeed % 360d), 0f);
                    for (int i = 0; i < stunStars.childCount; i++)
                    {
                        Transform star = stunStars.GetChild(i);
                        // Stars are spaced evenly around the ring, so three children sit at 0, 120
                        // and 240 degrees.
                        float a = i * Mathf.PI * 2f / stunStars.childCount;
                        star.localPosition = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * combat.config.stunStarOrbitRadius;
                        Camera view = Player.NetworkPlayer.LocalViewCamera;
                        // Each star copies the local camera's rotation so it faces the viewer.
                        if (view) star.rotation = view.transform.rotation;
                    }
                }
            }

            if (!halo || !combat || !combat.config) return;
            Camera camera = Player.NetworkPlayer.LocalViewCamera;
            // The 35 m distance check is hard-coded here. The last clause hides the halo on the
            // local owner's player, while objects without a NetworkPlayer always pass it.
            bool show = combat.Active && health && !health.IsDead && camera && combat.config.showDirectionHalo && PirateersCombatMenu.DirectionHalo && (combat.Telegraphing || combat.Clashing || combat.IsStunned) && (camera.transform.position - transform.position).sqrMagnitude < 35f * 35f && (!player || !combat.isOwner);
            halo.enabled = show;
            if (!show) return;
            halo.transform.position = AttackPosition(transform.position, transform.forward, combat.VisualDirection, combat.config.defenseHaloSideOffset, combat.config.defenseHaloHeight, combat.config.defenseHaloForwardOffset);
            halo.transform.rotation = camera.transform.rotation;
            // Stunned takes priority (light blue), then clashing (white), then the parryable
            // colour.
            Color color = combat.IsStunned ? new Color(.5f, .85f, 1f, .8f) : combat.Clashing ? Color.white : combat.config.parryableColor;
            halo.startColor = halo.endColor = color;
        }
        public static Vector3 AttackPosition(Vector3 origin, Vector3 enemyForward, PirateersStrikeDirection direction, float offset, float height, float forward)
        {
            float side = direction == PirateersStrikeDirection.Left ? -1f : direction == PirateersStrikeDirection.Right ? 1f : 0f;
            // Crossing up with the flattened forward gives the character's right; facing +Z yields
            // +X. For a Left strike from the origin with offsets .45, 1.18 and .65, the result is
            // (-.45, 1.18, .65).
            Vector3 right = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(enemyForward, Vector3.up).normalized);
            return origin + right * side * offset + Vector3.up * height + Vector3.ProjectOnPlane(enemyForward, Vector3.up).normalized * forward;
        }
    }

    /// <summary>Both buttons within the chord window give a centre strike; a single press resolves once the window passes.</summary>
    public sealed class PirateersDirectionalInput
    {
        /// <summary>
        /// pending is -1 when idle, 0 for a held left press and 1 for a held right one; at is that
        /// press time. The index is cast straight to PirateersStrikeDirection when emitted.
        /// </summary>
        private int pending = -1; private double at;
        public void Clear() { pending = -1; }
        public PirateersStrikeDirection? Feed(double now, bool leftPressed, bool rightPressed, float window)
        {
            if (pending >= 0)
            {
                // The other button arriving inside the window upgrades the press to Centre.
                // Example: left at 1.00 and right at 1.04 with a .06 window.
                if (now - at <= window && (pending == 0 ? rightPressed : leftPressed)) { pending = -1; return PirateersStrikeDirection.Centre; }
                // Once the window has passed, the held single direction is returned. A new press
                // in the same call starts the next pending press.
                if (now - at >= window) { var old = (PirateersStrikeDirection)pending; pending = -1; if (leftPressed || rightPressed) { pending = leftPressed ? 0 : 1; at = now; } return old; }
                return null;
            }
            // Both buttons in one call give Centre at once, with no wait.
            if (leftPressed && rightPressed) return PirateersStrikeDirection.Centre;
            if (leftPressed || rightPressed) { pending = leftPressed ? 0 : 1; at = now; }
            return null;
        }
    }

    /// <summary>Replicated private cross-guard outcome for one hittable skeleton attack.</summary>
    public sealed class PirateersEnemyGuardRoll
    {
        private bool checkedHit;
        public bool Checked { get => checkedHit; }

        public void Reset() { checkedHit = false; }

        /// <summary>
        /// Only the first call after Reset rolls; later calls return false, so one attack cannot be
        /// blocked twice.
        /// </summary>
        public bool Try(bool stunned, float chance, float roll)
        {
            if (checkedHit) return false;
            checkedHit = true;
            return PirateersDirectionalRules.EnemyDefends(stunned, chance, roll);
        }
    }
}
