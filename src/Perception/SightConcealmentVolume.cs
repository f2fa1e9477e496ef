using System.Collections.Generic;
using UnityEngine;

namespace Perception
{
    /// <summary>A box, its collider's bounds, in which whoever stands is hidden from sight.</summary>
    public class SightConcealmentVolume : MonoBehaviour
    {
        static readonly List<SightConcealmentVolume> live = new();
        void OnEnable() => live.Add(this);
        void OnDisable() => live.Remove(this);

        public static bool ContainsAny(Vector3 position)
        {
            foreach (SightConcealmentVolume volume in live)
                if (volume && volume.GetComponent<Collider>() is Collider area && area.bounds.Contains(position)) return true;
            return false;
        }
    }
}
