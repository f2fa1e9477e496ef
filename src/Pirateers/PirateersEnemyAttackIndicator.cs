/*
 * Each frame after Awake has cached the actor, combat, health and optional ragdoll components,
 * LateUpdate decides whether the billboard is visible to the local view camera. When it is, the
 * billboard is sized to a fixed share of screen height, faces the camera, and its three arrow
 * sprites are recoloured from a strike mask. The mask is Centre while the actor is Firing, comes
 * from PirateersDirectionalRules.PreviewMask while a combo is being previewed, and is zero
 * otherwise.
 */
using Physical;
using UnityEngine;

namespace Pirateers
{
    // Billboard above the enemy's head with one arrow per strike direction (left, shot, right).
    // The current shot or the previewed combo lights up; the rest stay in the idle colour.
    [DefaultExecutionOrder(250)]
    public sealed class PirateersEnemyAttackIndicator : MonoBehaviour
    {
        public Transform head;
        public Transform billboard;
        public SpriteRenderer left, shot, right;

        PirateersEnemyActor actor;
        PirateersDirectionalCombat combat;
        Physical.NetworkHealth health;
        NetworkRagdoll ragdoll;
        /// <summary>
        /// Last mask and colours written to the sprites, so unchanged frames skip the colour
        /// writes; the -1 start differs from the zero and Centre masks this method produces.
        /// </summary>
        int previousMask = -1;
        Color previousIdle, previousLit;

        void Awake()
        {
            actor = GetComponent<PirateersEnemyActor>();
            combat = GetComponent<PirateersDirectionalCombat>();
            health = GetComponent<Physical.NetworkHealth>();
            ragdoll = GetComponent<NetworkRagdoll>();
        }

        void LateUpdate()
        {
            if (!billboard || !head || !left || !shot || !right || !actor || !combat || !combat.config
                || !health) return;
            var camera = Player.NetworkPlayer.LocalViewCamera;
            var config = combat.config;
            var blockCentre = head.position + Vector3.up * config.indicatorHeadOffset;
            // Distance along the camera's forward axis, negative when the point is behind the
            // camera and 0 with no camera; it feeds both the near-plane check and the size
            // calculation.
            var depth = camera ? Vector3.Dot(blockCentre - camera.transform.position, camera.transform.forward) : 0f;
            // Hidden when unspawned, dead, ragdolled or recovering, behind or inside the near
            // plane, or farther than indicatorVisibleDistance (compared squared to avoid a square
            // root).
            var show = actor.isSpawned && !health.IsDead && camera && depth > camera.nearClipPlane
                       && (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering))
                       && (camera.transform.position - blockCentre).sqrMagnitude
                           <= config.indicatorVisibleDistance * config.indicatorVisibleDistance;
            // Only calls SetActive on a change, so steady frames cost nothing.
            if (billboard.gameObject.activeSelf != show) billboard.gameObject.SetActive(show);
            if (!show) return;
            var height = ScreenHeight(camera.orthographic, camera.orthographicSize,
                                      camera.fieldOfView, depth, config.indicatorScreenHeight);
            // Lifting the centre by half the height puts the billboard's middle half its size
            // above blockCentre, and copying the camera rotation keeps it facing the viewer.
            billboard.SetPositionAndRotation(blockCentre + camera.transform.up * (height * 0.5f),
                                             camera.transform.rotation);
            billboard.localScale = Vector3.one * height;
            var attacking = actor.attack.value == (byte)PirateersEnemyActor.AttackState.Firing;
            var previewing = combat.Active && actor.previewingCombo.value;
            var mask = attacking ? (int)PirateersStrikeMask.Centre
                     : previewing ? PirateersDirectionalRules.PreviewMask(
                           actor.comboPlan.value,
                           PirateersWater.Seconds - actor.comboPreviewStarted.value,
                           config.comboPreviewFlash, config.comboPreviewGap) : 0;
            // Colours are rewritten only when the mask or either config colour changed since the
            // last write.
            if (mask == previousMask && previousIdle == config.indicatorIdleColor &&
                previousLit == config.indicatorLitColor) return;
            previousMask = mask;
            previousIdle = config.indicatorIdleColor;
            previousLit = config.indicatorLitColor;
            left.color = (mask & (int)PirateersStrikeMask.Left) != 0 ? previousLit : previousIdle;
            shot.color = (mask & (int)PirateersStrikeMask.Centre) != 0 ? previousLit : previousIdle;
            right.color = (mask & (int)PirateersStrikeMask.Right) != 0 ? previousLit : previousIdle;
        }

        /// <summary>
        /// Returns the world height visible at the given depth times screenFraction. Perspective
        /// example: fieldOfView 60, depth 10, fraction 0.05 gives 2 × 10 × tan 30° ≈ 11.55, so
        /// 0.577. Orthographic size 5 gives 10 × fraction regardless of depth. Negative depth is
        /// clamped to 0.
        /// </summary>
        public static float ScreenHeight(bool orthographic, float orthographicSize, float fieldOfView,
                                         float depth, float screenFraction)
        {
            var worldHeight = orthographic
                ? 2f * orthographicSize
                : 2f * Mathf.Max(0f, depth) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return worldHeight * screenFraction;
        }
    }
}
