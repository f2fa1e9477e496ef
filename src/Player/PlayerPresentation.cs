using UnityEngine;

namespace Player
{
    /// <summary>How the player's body is shown: whether a rig holds items in the hand, and the head bob of walking.</summary>
    public class PlayerPresentation : MonoBehaviour
    {
        [Tooltip("An animated rig holds items in the hand.")]
        public bool rigDriven;
        [Min(0)] public float bobHeight = .03f;
        [Min(0)] public float bobRoll = .6f;
        [Tooltip("Metres walked for each step.")]
        [Min(.1f)] public float stride = .8f;
        PlayerMotor motor;
        float phase, weight;

        public bool IsRigDriven => rigDriven;
        /// <summary>Head bob in look space; zero at rest.</summary>
        public Vector3 ViewMotionOffset { get; private set; }
        public Quaternion ViewMotionRotation { get; private set; } = Quaternion.identity;

        void Start() => motor = GetComponent<PlayerMotor>();

        void Update()
        {
            float speed = motor && motor.IsGrounded ? motor.StepSpeed : 0f;
            // The bob fades in and out over a quarter second and reaches full height at 4 m/s.
            weight = Mathf.MoveTowards(weight, Mathf.Clamp01(speed / 4f), Time.deltaTime * 4f);
            if (weight <= 0f) phase = 0f;
            else phase = Mathf.Repeat(phase + speed * Time.deltaTime * Mathf.PI / stride, Mathf.PI * 2f);
            // The head dips once per step and sways once per pair of steps.
            ViewMotionOffset = weight * new Vector3(Mathf.Sin(phase) * bobHeight * .5f, (Mathf.Cos(phase * 2f) - 1f) * .5f * bobHeight, 0f);
            ViewMotionRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(phase) * bobRoll * weight);
        }
    }
}
