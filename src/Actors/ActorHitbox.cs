using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Actors
{
    /// <summary>
    /// A collider that strikes and shots can hit. Each keeps its pose for the recent network ticks,
    /// so the server can test an attack against where the attacker saw its target.
    /// </summary>
    public class ActorHitbox : MonoBehaviour
    {
        const int HistoryLength = 64;
        static readonly List<ActorHitbox> live = new();
        static readonly List<ActorHitbox> rewound = new();
        readonly double[] ticks = new double[HistoryLength];
        readonly Vector3[] positions = new Vector3[HistoryLength];
        readonly Quaternion[] rotations = new Quaternion[HistoryLength];
        int next, count;
        Vector3 presentPosition;
        Quaternion presentRotation;

        void OnEnable() => live.Add(this);
        void OnDisable() => live.Remove(this);

        void LateUpdate()
        {
            var tickModule = NetworkManager.main ? NetworkManager.main.tickModule : null;
            if (tickModule == null) return;
            double tick = tickModule.syncedPreciseTick;
            // One entry per tick: a later frame within the same tick overwrites it.
            int last = (next + HistoryLength - 1) % HistoryLength;
            if (count == 0 || System.Math.Floor(ticks[last]) != System.Math.Floor(tick))
            {
                last = next;
                next = (next + 1) % HistoryLength;
                count = Mathf.Min(count + 1, HistoryLength);
            }
            ticks[last] = tick;
            positions[last] = transform.position;
            rotations[last] = transform.rotation;
        }

        /// <summary>
        /// Moves every hitbox to its pose at the recorded tick nearest viewTick; false when none has
        /// any history. RestoreRewind puts them back.
        /// </summary>
        public static bool RewindTo(double viewTick)
        {
            RestoreRewind();
            foreach (ActorHitbox hitbox in live)
            {
                if (!hitbox || hitbox.count == 0) continue;
                int best = 0;
                for (int i = 1; i < hitbox.count; i++)
                    if (System.Math.Abs(hitbox.ticks[i] - viewTick) < System.Math.Abs(hitbox.ticks[best] - viewTick)) best = i;
                Transform t = hitbox.transform;
                hitbox.presentPosition = t.position;
                hitbox.presentRotation = t.rotation;
                t.SetPositionAndRotation(hitbox.positions[best], hitbox.rotations[best]);
                rewound.Add(hitbox);
            }
            if (rewound.Count == 0) return false;
            Physics.SyncTransforms();
            return true;
        }

        public static void RestoreRewind()
        {
            if (rewound.Count == 0) return;
            // Backwards, so a hitbox nested under another ends where it was.
            for (int i = rewound.Count - 1; i >= 0; i--)
                if (rewound[i]) rewound[i].transform.SetPositionAndRotation(rewound[i].presentPosition, rewound[i].presentRotation);
            rewound.Clear();
            Physics.SyncTransforms();
        }
    }
}
