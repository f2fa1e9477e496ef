/*
 * Exercises PirateersBallistics.Sweep, a cast of radius 0.1 along a straight segment, against box
 * colliders laid out on the z axis. The firing ship's transform excludes its own collider and the
 * mast parented under it. A second transform argument excludes one more object, and the hit
 * reported is the nearest collider that remains.
 */
using Pirateers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class BallisticsTests
    {
        /// <summary>
        /// Builds a named box collider of the given size. The position is assigned after parenting
        /// and is a world position whatever the parent.
        /// </summary>
        static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>
        /// The ship box spans z -5 to 5 and contains the mast; the wreck's near face is at z 11.5
        /// and the rock's at 19.5. The expected distance of 11.4 is that face minus the 0.1 radius.
        /// Excluding the wreck as well leaves the rock. A path ending at z 8 reaches no box outside
        /// the ship, and a zero-length path reports nothing.
        /// </summary>
        [Fact]
        public void SweepFindsTheNearestColliderOnTheFlightPathOutsideTheFiringShip()
        {
            PlayerLoop.Reset("Gameplay");
            GameObject ship = Box("Ship", Vector3.zero, new Vector3(4, 2, 10));
            Box("Mast", new Vector3(0, 0, 3), Vector3.one, ship.transform);
            GameObject wreck = Box("Wreck", new Vector3(0, 0, 12), new Vector3(4, 4, 1));
            GameObject rock = Box("Rock", new Vector3(0, 0, 20), new Vector3(4, 4, 1));
            var buffer = new RaycastHit[16];

            Assert.True(PirateersBallistics.Sweep(Vector3.zero, new Vector3(0, 0, 40), .1f, buffer, ship.transform, null, out RaycastHit hit));
            Assert.Same(wreck.transform, hit.transform);
            Assert.Equal(11.4f, hit.distance, 2);

            Assert.True(PirateersBallistics.Sweep(Vector3.zero, new Vector3(0, 0, 40), .1f, buffer, ship.transform, wreck.transform, out hit));
            Assert.Same(rock.transform, hit.transform);

            Assert.False(PirateersBallistics.Sweep(Vector3.zero, new Vector3(0, 0, 8), .1f, buffer, ship.transform, null, out _));
            Assert.False(PirateersBallistics.Sweep(Vector3.zero, Vector3.zero, .1f, buffer, null, null, out _));
        }
    }
}
