/*
 * Measures how hard a collision hit along its contact normals, relative to what the collider
 * itself was moving with. It ignores a player touching the load they are carrying or dragging, and
 * returns true with zero speed when there are no contacts. Player bodies use their authoritative
 * planar velocity, while moving surfaces, including the socket holding a socketed item, use their
 * point velocity at the first contact. The result is the largest normal speed over all contacts.
 */
using Interaction;
using Physical;
using Player;
using UnityEngine;
namespace Pirateers{
    internal static class PirateersImpactContact{
        public static bool TryNormalSpeed(Collision collision, PhysicalItem load, Vector3 preSimulationVelocity,
            out float speed){
            speed=0f;if(collision==null||!collision.collider)return false;
            var player=collision.collider.GetComponentInParent<InteractionController>();
            if(player&&load)
                if(player.CarriesItem(load)||player.DraggedItem==load)return false;
            if(collision.contactCount==0)return true;
            var velocity=collision.relativeVelocity;
            var body=collision.collider.GetComponentInParent<NetworkPlayer>();
            if(body)velocity=preSimulationVelocity-body.AuthoritativePlanarVelocity;
            else{
                var surface=collision.collider.GetComponentInParent<IMovingSurfaceVelocity>();
                var item=collision.collider.GetComponentInParent<PhysicalItem>();
                if(surface==null&&item&&item.State==PhysicalItemState.Socketed&&item.Socket)
                    surface=item.Socket.GetComponentInParent<IMovingSurfaceVelocity>();
                if(surface!=null)velocity=preSimulationVelocity-surface.PointVelocity(collision.GetContact(0).point);
            }
            for(var i=0;i<collision.contactCount;i++)
                speed=Mathf.Max(speed,PirateersRules.NormalImpactSpeed(velocity,collision.GetContact(i).normal));
            return true;
        }
    }
}
