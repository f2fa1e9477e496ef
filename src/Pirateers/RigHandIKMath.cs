using UnityEngine;

namespace Pirateers
{
    public static class RigHandIKMath
    {
        /// <summary>
        /// Two-bone IK: turns the upper and lower arm so the hand reaches the target (or points at
        /// it when out of reach), with the elbow bending toward the hint. Weight 0 leaves the pose
        /// as it is, 1 applies the solve fully.
        /// </summary>
        public static void Solve(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 hint, float weight)
        {
            weight = Mathf.Clamp01(weight);
            if (!upper || !lower || !hand || weight <= 0) return;
            Vector3 shoulder = upper.position, elbow = lower.position, wrist = hand.position;
            float upperLength = Vector3.Distance(shoulder, elbow), lowerLength = Vector3.Distance(elbow, wrist);
            Vector3 toTarget = target - shoulder;
            if (upperLength < 1e-5f || lowerLength < 1e-5f || toTarget.sqrMagnitude < 1e-10f) return;
            Vector3 direction = toTarget.normalized;
            // The reach is kept just inside what the two bones can span, so the arm never snaps
            // fully straight or folds flat.
            float reach = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + 1e-4f, upperLength + lowerLength - 1e-4f);
            // The bend goes toward the hint; without one off the line it keeps the current bend.
            Vector3 bend = Vector3.ProjectOnPlane(hint - shoulder, direction);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(elbow - shoulder, direction);
            bend.Normalize();
            // Law of cosines: the angle at the shoulder between the reach and the upper arm.
            float cosine = Mathf.Clamp((upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2 * upperLength * reach), -1, 1);
            Vector3 solvedElbow = shoulder + (direction * cosine + bend * Mathf.Sqrt(1 - cosine * cosine)) * upperLength;
            Quaternion upperTurn = Quaternion.FromToRotation(elbow - shoulder, solvedElbow - shoulder);
            // The forearm and hand follow the upper arm's turn before the forearm turns to the target.
            Vector3 movedWrist = shoulder + upperTurn * (wrist - shoulder);
            Quaternion lowerTurn = Quaternion.FromToRotation(movedWrist - solvedElbow, shoulder + direction * reach - solvedElbow);
            Quaternion upperStart = upper.rotation, lowerStart = lower.rotation;
            upper.rotation = Quaternion.Slerp(upperStart, upperTurn * upperStart, weight);
            lower.rotation = Quaternion.Slerp(lowerStart, lowerTurn * upperTurn * lowerStart, weight);
        }
    }
}
