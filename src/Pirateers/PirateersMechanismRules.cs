/*
 * Stateless math for ship mechanisms, each result clamped to a fixed range.
 */
using UnityEngine;
namespace Pirateers
{
public static class PirateersMechanismRules
{
    public const float WheelLimit=540f, StrokeInterval=1f/3, AnchorStroke=0.75f,TieSeconds=0.75f;
    public static float Wheel(float angle,float delta)=>float.IsFinite(delta)?Mathf.Clamp(angle+delta,-WheelLimit,WheelLimit):angle;
    /// <summary>
    /// A stroke counts only for hand 0 or 1, when it differs from the last hand and comes at least
    /// a third of a second after the previous stroke. The 0.0001 margin absorbs rounding.
    /// </summary>
    public static bool Stroke(int hand,int last,double now,double previous)=>(hand==0||hand==1)&&hand!=last&&now-previous>=StrokeInterval-0.0001;
    public static float SailPull(float deployment)=>Mathf.Clamp01(deployment-1f/12);
    public static float Payout(float deployment,float dt)=>Mathf.Clamp01(deployment+Mathf.Max(0,dt)/3);
    public static float AnchorTension(float distance,float length)=>Mathf.Clamp01((distance-length)/1.5f);
    /// <summary>
    /// Example: anchor at local x −2, speed 5 and tension 0.5 give −7.5. Results are capped at ±12.
    /// </summary>
    public static float Pivot(Vector3 localAnchor,float speed,float tension)=>Mathf.Clamp(Mathf.Sign(localAnchor.x)*Mathf.Abs(speed)*tension*3,-12,12);
}
}
