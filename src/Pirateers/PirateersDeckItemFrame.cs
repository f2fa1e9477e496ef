/*
 * Chooses, on the server each physics step, which ship an item moves with as its network soft
 * parent. A free item that is not pose-driven and not a flying harpoon bolt keeps its current ship
 * while it stays inside that ship above local height 0.35. Otherwise it takes the first live ship
 * that contains it above 0.6. Every other item gets no soft parent.
 */
using PurrNet;
using Physical;
using UnityEngine;

namespace Pirateers
{
    [RequireComponent(typeof(PhysicalItem),
        typeof(NetworkRigidbody))]
    public sealed class PirateersDeckItemFrame : MonoBehaviour
    {
        PhysicalItem item;
        NetworkRigidbody networkBody;
        Rigidbody body;

        void Awake()
        {
            item=GetComponent<PhysicalItem>();
            networkBody=GetComponent<NetworkRigidbody>();
            body=GetComponent<Rigidbody>();
            networkBody.useParentFramePositionError=true;
            // Min keeps any existing cap that is already below 1.
            if(body)body.maxDepenetrationVelocity=
                Mathf.Min(body.maxDepenetrationVelocity,1);
        }

        void FixedUpdate()
        {
            if(!networkBody || !networkBody.isSpawned ||
                !networkBody.isServer || !item || !body)
                return;
            PirateersShip ship=null;
            if(item.State==PhysicalItemState.Free && !item.IsPoseDriven)
            {
                var bolt=GetComponent<PirateersHarpoonBolt>();
                // The casts to object test for a real null reference. An item with no bolt, or
                // with no flying value, counts as not flying.
                if((object)bolt==null || (object)bolt.flying==null ||
                    !bolt.flying.value)
                {
                    var current=networkBody.softParent as PirateersShip;
                    // The lower retaining floor (0.35) against the joining floor (0.6) prevents
                    // flapping. Example: an item at local height 0.5 stays on its current ship but
                    // will not join another one.
                    if(CanUseFrame(current,body.position,true))ship=current;
                    else foreach(var candidate in PirateersShip.Live)
                        if(CanUseFrame(candidate,body.position,false))
                        {
                            ship=candidate;
                            break;
                        }
                }
            }
            // The parent is set only when it changes. A null ship clears the parent.
            if(networkBody.softParent!=ship)
                networkBody.SetSoftParent(ship);
        }

        public static bool CanUseFrame(PirateersShip ship,Vector3 position,
            bool retaining)
        {
            // Positions that are missing, non-finite or outside ship.Contains are rejected before
            // the local height is tested.
            if(!ship || !float.IsFinite(position.x) ||
                !float.IsFinite(position.y) || !float.IsFinite(position.z) ||
                !ship.Contains(position))
                return false;
            float floor=retaining ? .35f : .6f;
            return ship.transform.InverseTransformPoint(position).y>=floor;
        }
    }
}
