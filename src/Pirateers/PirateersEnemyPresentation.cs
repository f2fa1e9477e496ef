/*
 * Drives the enemy's weapon visuals each LateUpdate from replicated attack state, health and
 * ragdoll state. The pistol shows while Firing or FiringCombo and the cutlass otherwise, and both
 * hide when dead, ragdolled or recovering. When CanPose holds, Pose picks a grip and blade
 * rotation from guard or stroke timing through PirateersEnemySwordMotion, and ApplySwordPose
 * solves the arm to reach them. Otherwise the cutlass is pinned to the rigid arm with offsets
 * captured in Awake, so Awake must run while the cutlass sits in its rest pose on the arm. A
 * coloured warning label shows during Windup and Firing within 35 units of the camera, except in
 * directional combat mode.
 */
using Physical;
using PurrNet;
using TMPro;
using UnityEngine;

namespace Pirateers
{
    // Client-side presentation of the enemy's replicated attack state: pistol or cutlass,
    // the sword arm pose and the windup warning.
    [DefaultExecutionOrder(200)]
    public sealed class PirateersEnemyPresentation : MonoBehaviour
    {
        public GameObject pistol, cutlass;
        public TMP_Text warning;
        public Transform swordArm, swordUpperArm, swordForearm, swordArmVisual;
        public Renderer rigidArmVisual;
        // Local shoulder, elbow and wrist positions of the sword arm's rest pose.
        public Vector3 shoulder = new Vector3(0.205f, 1.32f, -0.16f);
        public Vector3 elbow = new Vector3(0.37f, 1.165f, -0.11f);
        public Vector3 wrist = new Vector3(0.558f, 1.057f, -0.08f);
        PirateersDirectionalCombat combat;
        /// <summary>
        /// Rest references captured in Awake: restGrip in the sword arm's parent space, armGrip in
        /// the sword arm's own space, and restSwordRotation as the cutlass rotation relative to the
        /// sword arm's world rotation.
        /// </summary>
        Vector3 restGrip;
        Quaternion restSwordRotation;
        Vector3 armGrip;

        PirateersEnemyActor actor;
        Physical.NetworkHealth health;
        NetworkRagdoll ragdoll;

        void Awake()
        {
            actor = GetComponent<PirateersEnemyActor>();
            health = GetComponent<Physical.NetworkHealth>();
            ragdoll = GetComponent<NetworkRagdoll>();
            combat = GetComponent<PirateersDirectionalCombat>();
            if (swordArm && cutlass)
            {
                restGrip = swordArm.parent.InverseTransformPoint(cutlass.transform.position);
                armGrip = swordArm.InverseTransformPoint(cutlass.transform.position);
                restSwordRotation = Quaternion.Inverse(swordArm.rotation) * cutlass.transform.rotation;
            }
        }

        /// <summary>
        /// Posing also needs combat to be active, not only alive; when false, LateUpdate falls back
        /// to the rigid arm.
        /// </summary>
        bool CanPose => swordArm && cutlass && combat && combat.Active && health && !health.IsDead
                        && (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));

        /// <summary>
        /// A guard takes precedence over a stroke; with neither, the grip is restGrip and the blade
        /// is identity, which ApplySwordPose maps back to the rest orientation.
        /// </summary>
        void Pose(out Vector3 grip, out Quaternion blade)
        {
            if (combat.Guarding)
            {
                PirateersEnemySwordMotion.EvaluateGuard(
                    (PirateersStrikeDirection)combat.guardDirection.value,
                    (float)(PirateersWater.Seconds - combat.guardStarted.value),
                    combat.config.enemyGuardDuration, restGrip, out grip, out blade);
                return;
            }
            if (!combat.ShowingStroke) { grip = restGrip; blade = Quaternion.identity; return; }
            var direction = combat.VisualDirection;
            PirateersEnemySwordMotion.Evaluate(direction,
                (float)(PirateersWater.Seconds - combat.VisualStart),
                combat.Windup, combat.Recovery, restGrip, out grip, out blade);
        }

        // Two-bone solve placing the upper arm, the forearm and the cutlass at the requested grip.
        public void ApplySwordPose(Vector3 requestedGrip, Quaternion blade)
        {
            if (!swordUpperArm || !swordForearm || !swordArm || !cutlass) return;
            // The solver's positions share the space of shoulder, elbow and wrist; the hand
            // position is later placed with swordArm.parent.TransformPoint, so that space is the
            // arm parent's.
            PirateersEnemySwordMotion.SolveArm(shoulder, elbow, wrist, requestedGrip,
                                               out var elbowPosition, out var handPosition);
            swordUpperArm.localPosition = shoulder;
            // Each bone's local rotation is set, not composed, to the rotation that turns its rest
            // segment direction onto the solved one.
            swordUpperArm.localRotation = Quaternion.FromToRotation(elbow - shoulder, elbowPosition - shoulder);
            swordForearm.localPosition = elbowPosition;
            swordForearm.localRotation = Quaternion.FromToRotation(wrist - elbow, handPosition - elbowPosition);
            // The blade rotation turns the captured rest orientation in the arm parent's space,
            // which is the same space as the grip, so an identity blade matches the rigid arm.
            cutlass.transform.SetPositionAndRotation(
                swordArm.parent.TransformPoint(handPosition), swordArm.parent.rotation * blade * swordArm.localRotation * restSwordRotation);
        }

        void LateUpdate()
        {
            if (!actor || !health) return;
            var alive = !health.IsDead && (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));
            // Pistol and cutlass use complementary attack-state tests, so while alive exactly one
            // of them is active.
            if (pistol) pistol.SetActive(alive && (actor.attack.value == (byte)PirateersEnemyActor.AttackState.Firing
                || actor.attack.value == (byte)PirateersEnemyActor.AttackState.FiringCombo));
            if (cutlass) cutlass.SetActive(alive && actor.attack.value != (byte)PirateersEnemyActor.AttackState.Firing
                && actor.attack.value != (byte)PirateersEnemyActor.AttackState.FiringCombo);
            // The posed arm and the rigid arm renderer are toggled oppositely, so one arm shows at
            // a time.
            if (swordArmVisual) swordArmVisual.gameObject.SetActive(alive && CanPose);
            if (rigidArmVisual) rigidArmVisual.enabled = !alive || !CanPose;
            if (CanPose)
            {
                Pose(out var requestedGrip, out var blade);
                ApplySwordPose(requestedGrip, blade);
            }
            else if (cutlass && swordArm)
            {
                // Fallback pose: the cutlass follows the rigid arm using its captured offset and
                // relative rotation.
                cutlass.transform.SetPositionAndRotation(
                    swordArm.TransformPoint(armGrip), swordArm.rotation * restSwordRotation);
            }
            if (!warning) return;
            var camera = Player.NetworkPlayer.LocalViewCamera;
            var show = alive && (actor.attack.value == (byte)PirateersEnemyActor.AttackState.Windup
                                 || actor.attack.value == (byte)PirateersEnemyActor.AttackState.Firing)
                       && camera && Vector3.Distance(camera.transform.position, warning.transform.position) < 35f;
            // Directional combat mode suppresses the label even when every other condition holds.
            if (PirateersCombatMode.Directional) show = false;
            warning.enabled = show;
            if (!show) return;
            warning.transform.rotation = camera.transform.rotation;
            // Orange during Windup, light blue during Firing.
            warning.color = actor.attack.value == (byte)PirateersEnemyActor.AttackState.Windup
                ? new Color(1f, 0.65f, 0.2f) : new Color(0.5f, 0.85f, 1f);
        }
    }
}
