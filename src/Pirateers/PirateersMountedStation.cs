/*
 * Mounted stations accept rays that hit their own child colliders and store the hit as a local
 * point under sub-target 1. On resolve the point is converted back to world space and accepted
 * only when an enabled, active collider lies within 3 cm of it.
 */
using Interaction;
using UnityEngine;
namespace Pirateers
{
[UnityEngine.Scripting.PreserveAttribute]
public abstract class PirateersMountedStation:OccupiedStation
    {
        public override bool TryCreateInteractionHit(RaycastHit hit,out ushort subTargetId,out Vector3 localHitPoint){subTargetId=1;localHitPoint=transform.InverseTransformPoint(hit.point);return hit.collider&&hit.collider.transform.IsChildOf(transform);}
        public override bool TryResolveInteractionHit(ushort subTargetId,Vector3 localHitPoint,Vector3 requestedWorldPoint,out Vector3 worldPoint,out Rigidbody hitBody)
        {
            worldPoint=default;hitBody=null;if(subTargetId!=1||!float.IsFinite(localHitPoint.x)||!float.IsFinite(localHitPoint.y)||!float.IsFinite(localHitPoint.z))return false;
            worldPoint=transform.TransformPoint(localHitPoint);
            // 0.0009 is a squared distance, i.e. 0.03 m. Trigger colliders count only when
            // AcceptsTriggerHits is set.
            foreach(var c in GetComponentsInChildren<Collider>()){if(!c.enabled||(c.isTrigger&&!AcceptsTriggerHits)||!c.gameObject.activeInHierarchy)continue;if((c.ClosestPoint(worldPoint)-worldPoint).sqrMagnitude<=0.0009f){hitBody=c.attachedRigidbody;return true;}}
            return false;
        }
    }
}
