using Actors;
using Interaction;
using Physical;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Player
{
    public enum PlayerVisualAction : byte
    {
        None,
        Throw,
        Stab,
        PunchLeft,
        PunchRight,
        Push
    }

    public enum PlayerEmote : byte
    {
        None, Wave, Cheer, Point, Dance, Like, Dislike
    }

    public enum SpectatorView : byte
    {
        Free,
        ThirdPerson,
        FirstPerson
    }

    public enum SpectatorVoiceMode : byte
    {
        Global,
        Spatial
    }

    public interface IPlayerRecoveryPolicy { bool AllowsRecovery { get; } }

    /// <summary>Lets a domain transform a fatal hit into survivable gameplay state (for example rescue).</summary>
    public interface IPlayerLethalDamagePolicy { bool TryBeginRescue( Physical.DamageHit hit ); }

    /// <summary>Lets a domain run cleanup when a lethal hit can no longer be diverted.</summary>
    public interface IPlayerFinalDeathPolicy { void BeforeFinalDeath(); }

    /// <summary>Lets a domain preserve pocketed tools while physical handling remains intact.</summary>
    public interface IPlayerRescueInventoryPolicy { bool PreservePocketItems { get; } }

    /// <summary>Lets a project decide how much official knockback a player body receives.</summary>
    public interface IPlayerKnockdownPolicy { bool TryHandleKnockdown( Vector3 impulse ); }

    /// <summary>Lets a project accept ordinary object collisions as a thrown body's landing impact.</summary>
    public interface IPhysicalThrownImpactPolicy { bool ResolveThrownImpact( Collision collision ); }

    /// <summary>Lets a project expose an authoritative moving collider as ground support.</summary>
    public interface IMovingSurface
    {
        /// <summary>
        /// Ground support is read relative to this transform as it moves.
        /// </summary>
        Transform SurfaceTransform { get; }
    }

    /// <summary>Allows a moving surface to support a Character Controller through its sloped edge.</summary>
    public interface IMovingSurfaceSupport { float MaximumGroundGap { get; } }

    /// <summary>Allows a moving surface to supply its world-space velocity to a grounded controller.</summary>
    public interface IMovingSurfaceVelocity { Vector3 PointVelocity( Vector3 world ); }

    /// <summary>Supplies a transient slope direction for a moving surface.</summary>
    public interface IMovingSurfaceGrounding { Vector3 GroundNormal { get; } }

    /// <summary>Allows a project to decide whether a physical item can be picked up.</summary>
    public interface IPhysicalItemPolicy
    {
        /// <summary>
        /// When it returns false, reason holds text to explain the refusal.
        /// </summary>
        bool CanPickup( out string reason );
        bool RecoverSupport { get; }
        /// <summary>
        /// Gives the velocity to apply to the item when it is let go at that position.
        /// </summary>
        Vector3 ReleaseVelocity( Vector3 position );
    }

    /// <summary>Allows a project to decide whether an item carried by a player may be thrown.</summary>
    public interface IPhysicalThrowPolicy { bool AllowsThrow { get; } }

    /// <summary>Allows a project to decide whether physical damage may contact a player body.</summary>
    public interface IPlayerHealthPolicy { bool AllowsPlayerDamage { get; } }

    public interface IPhysicalAttachmentPolicy
    {
        bool IsAttached { get; }
        void ServerDetach();
    }

    public interface IPlayerInteractionAimPolicy
    {
        float InteractionAimAssistRadius { get; }
        bool PreferDirectInteractionHits { get; }
    }

    public interface IPlayerInteractionPolicy
    {
        bool AllowsInteraction { get; }
        /// <summary>
        /// Only matters while AllowsInteraction is true; decides target by target.
        /// </summary>
        bool ShouldOffer( NetworkInteraction target );
    }

    public interface IPlayerWorldToolPolicy
    {
        bool AllowsWorldTool( PhysicalItem held, NetworkInteraction target );
    }
}
