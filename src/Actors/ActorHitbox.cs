using UnityEngine;

namespace Actors
{
    public class ActorHitbox : MonoBehaviour
    {
        public static bool RewindTo(double viewTick) => false;
        public static void RestoreRewind() { }
    }
}
