/*
 * Policy and station interfaces through which a project adjusts the player: field of view from the
 * movement value, controller velocity, station pointer, camera blend time, control input, and item
 * hit encoding.
 */
using Gameplay;
using Interaction;
using Physical;
using UnityEngine;

namespace Player
{
    public interface IPlayerViewPolicy
    {
        /// <summary>
        /// Receives the field of view movement would use and returns the one to apply.
        /// </summary>
        float FieldOfView( float movementFieldOfView );
    }

    /// <summary>Lets a project own controller velocity while Physical supplies held-item, capsule and impact physics.</summary>
    public interface IPlayerMovementMode
    {
        /// <summary>
        /// Returns a bool along with an out velocity. Its inputs include a locked flag and the
        /// frame's deltaTime.
        /// </summary>
        bool TryMove( CharacterController controller, Vector2 input, bool sprint, bool jump, bool locked, float deltaTime, out Vector3 velocity );
    }

    /// <summary>A station that takes the occupant's primary input itself.</summary>
    public interface IStationPrimaryInput { }

    public interface IStationPointer
    {
        Vector3 PointerWorldPosition { get; }
    }

    public interface IStationCameraBlendPolicy
    {
        float StationCameraBlendSeconds { get; }
    }

    public interface IStationControlInput
    {
        bool ReservesSecondary { get; }
        string ControlHint { get; }
        /// <summary>
        /// Gets the raw look input and returns the value to use, so a station can reshape or cancel
        /// camera look.
        /// </summary>
        Vector2 FilterLook( Vector2 input );
    }

    public interface IPhysicalItemHitPolicy
    {
        /// <summary>
        /// CreateHit turns a raycast hit into a ushort id and a local point. ResolveHit maps that
        /// pair back to a world point and a Rigidbody, so the compact pair can stand in for the
        /// hit.
        /// </summary>
        bool CreateHit( RaycastHit hit, out ushort id, out Vector3 localPoint );
        bool ResolveHit( ushort id, Vector3 localPoint, out Vector3 worldPoint, out Rigidbody body );
    }
}
