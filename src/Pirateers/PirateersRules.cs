/*
 * Stateless Pirateers rules that clamp negative inputs so results never drop below zero.
 */
using UnityEngine;

namespace Pirateers
{
    public static class PirateersRules
    {
        /// <summary>
        /// The harbour is left only during Loading, once the horizontal distance from origin
        /// reaches distance, with 20 as the floor; height is ignored.
        /// </summary>
        public static bool HarbourExit(PirateersPhase phase, Vector3 origin, Vector3 position, float distance)
        {
            var offset = new Vector2(position.x-origin.x,position.z-origin.z);
            return phase == PirateersPhase.Loading && float.IsFinite(offset.x) && float.IsFinite(offset.y)
                && float.IsFinite(distance) && offset.sqrMagnitude >= Mathf.Pow(Mathf.Max(20,distance),2);
        }
        public static bool NeedsHubCrewRecovery(PirateersPhase phase,int connected,int alive)=>
            connected>0 && alive==0 && phase is PirateersPhase.AtNassau or PirateersPhase.Loading;
        /// <summary>
        /// Three boxes and one death at the defaults pay 3*10 - 5 = 25; a penalty larger than the
        /// earnings pays 0.
        /// </summary>
        public static int Payment(int boxes, int deaths, int value = 10, int penalty = 5) =>
            Mathf.Max(0, Mathf.Max(0, boxes) * value - Mathf.Max(0, deaths) * penalty);
        /// <summary>
        /// Only speed above the threshold hurts: speed 4, threshold 2.8 and damage 14 remove 1.2*14
        /// = 16.8 integrity.
        /// </summary>
        public static float ImpactIntegrity(float integrity, float speed, float threshold, float damage) =>
            Mathf.Max(0f, integrity - Mathf.Max(0f, speed - threshold) * Mathf.Max(0f, damage));
        public static float NormalImpactSpeed(Vector3 relativeVelocity,Vector3 normal)
        {
            float speed=Mathf.Abs(Vector3.Dot(relativeVelocity,normal.normalized));
            return float.IsFinite(speed)?speed:0;
        }
        public static bool RopeBreaks(float force,float extension,float limit,float maximumExtension)=>
            force>limit||extension>maximumExtension;
        /// <summary>
        /// Fast swimming drains 1.7 times as fast and carrying 1.5 times, so both together empty
        /// full stamina in seconds/2.55; seconds is floored at 0.1.
        /// </summary>
        public static float SwimmingStamina(float current,float deltaTime,float seconds,bool fast,bool carrying)=>
            Mathf.Clamp01(current-Mathf.Max(0,deltaTime)*(fast?1.7f:1)*(carrying?1.5f:1)/Mathf.Max(.1f,seconds));
        public static float Countdown(float remaining, float deltaTime) =>
            Mathf.Max(0f, remaining - Mathf.Max(0f, deltaTime));
        public static float SeawaterIntegrity(float current,float deltaTime,float rate)=>
            Mathf.Max(0f,current-Mathf.Max(0,deltaTime)*Mathf.Max(0,rate));
        public static bool BuyRope(int wallet,int ropes,int price,out int nextWallet,out int nextRopes)
        {
            nextWallet=wallet;nextRopes=ropes;
            // Refuses at int.MaxValue so ropes+1 cannot overflow; on refusal the outputs equal the
            // inputs.
            if(price<1||wallet<price||ropes<0||ropes==int.MaxValue)return false;
            nextWallet-=price;nextRopes++;return true;
        }
    }
}
