/*
 * Holds the inspector tuning for an anchor capstan: rope lengths and payout speed, turning rate
 * and metres per turn, handle orbit geometry, an assumed seabed depth, an underwater payout factor
 * and the handle input timeout. The `Min` and `Range` attributes set floors and bounds on these
 * values in the inspector.
 */
using UnityEngine;

namespace Pirateers
{
[CreateAssetMenu(menuName = "Project S/Pirateers/Anchor capstan")]
public sealed class PirateersCapstanConfig : ScriptableObject
{
    [Min(0.2f)]
    public float recoveredLength = 0.8f;
    [Min(5)]
    public float maximumLength = 60f;
    [Min(0.1f)]
    public float payoutSpeed = 2f;
    [Min(5)]
    public float degreesPerSecond = 45f;
    [Min(0.1f)]
    public float metresPerTurn = 4f;
    [Min(0.8f)]
    public float orbitRadius = 1.05f;
    [Min(0.3f)]
    public float handleStandBack = 0.55f;
    [Min(5)]
    public float assumedSeabedDepth = 20f;
    [Range(0.1f, 1)]
    public float underwaterPayoutMultiplier = 0.65f;
    [Min(0.15f)]
    public float inputTimeout = 0.3f;
}
}
