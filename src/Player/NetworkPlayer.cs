/*
 * Keeps every spawned player in one static list, added on spawn and removed on despawn, which
 * Local and LocalViewCamera search for the player this process owns. Each LateUpdate first
 * measures planar speed and turn rate from how the transform moved since the last frame. Then,
 * only on the owner, it poses the view: at the eye with pitch, head drop and sway, replaced by a
 * chase view while ragdolled, and finally blended toward a station's camera anchor. The Server
 * methods do nothing when not on the server.
 */
using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A player's body in the session: who it is, whether it lives, where it looks, and, for the
    /// player this process owns, the view camera that sits at its head.
    /// </summary>
    public class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Kept in insertion order, so Local returns the first owned entry; destroyed entries fail
        /// the null check there until OnDespawned removes them.
        /// </summary>
        static readonly List<NetworkPlayer> live = new();
        public SyncVar<string> username = new("Player");
        public SyncVar<bool> playableRole = new(true);
        public SyncVar<bool> gameplayLocked = new();
        public SyncVar<PlayerEmote> emote = new();
        /// <summary>Hits this player landed that the server confirmed; the owner's view marks each.</summary>
        public SyncVar<int> confirmedHits = new();
        [Tooltip("The eye point in the player's space, used when the view camera is not the player's own.")]
        public Vector3 eye = new Vector3(0f, 1.6f, 0f);
        NetworkHealth health;
        NetworkRagdoll ragdoll;
        PlayerMotor motor;
        InteractionController interactions;
        PlayerPresentation presentation;
        Camera ownCamera;
        /// <summary>
        /// baseFieldOfView stays the value read at spawn, so the view policy gets the same base
        /// every frame and its changes never compound; stationBlend runs from 0 (head view) to 1
        /// (station anchor).
        /// </summary>
        float baseFieldOfView = 60f, stationBlend;
        /// <summary>
        /// The anchor pose is kept after the station is left, so blending back out still has a pose
        /// to come from.
        /// </summary>
        Vector3 anchorPosition, lastPosition;
        Quaternion anchorRotation = Quaternion.identity;
        float lastYaw;
        bool sampled;

        public static IReadOnlyList<NetworkPlayer> LivePlayers => live;
        /// <summary>The player this process owns.</summary>
        public static NetworkPlayer Local
        {
            get
            {
                foreach (NetworkPlayer player in live) if (player && player.isOwner) return player;
                return null;
            }
        }
        /// <summary>The local player's view: the camera it holds, else the main camera.</summary>
        public static Camera LocalViewCamera
        {
            get
            {
                NetworkPlayer local = Local;
                return local && local.ownCamera ? local.ownCamera : Camera.main;
            }
        }
        public bool IsDead => health && health.IsDead;
        public string Username => username.value;
        public bool IsPlayableRole => playableRole.value;
        /// <summary>
        /// Pitch comes from the motor (0 without one) and yaw from the body; in Unity a positive
        /// pitch tilts down, so a pitch of 90 gives (0, -1, 0).
        /// </summary>
        public Vector3 LookDirection => Quaternion.Euler(motor ? motor.pitch.value : 0f, transform.eulerAngles.y, 0f) * Vector3.forward;
        public Vector3 AuthoritativePlanarVelocity { get; private set; }
        public float AuthoritativeYawDegreesPerSecond { get; private set; }

        protected override void OnSpawned()
        {
            base.OnSpawned();
            health = GetComponent<NetworkHealth>();
            ragdoll = GetComponent<NetworkRagdoll>();
            motor = GetComponent<PlayerMotor>();
            interactions = GetComponent<InteractionController>();
            presentation = GetComponent<PlayerPresentation>();
            ownCamera = GetComponentInChildren<Camera>(true);
            if (ownCamera)
            {
                // PlaceView moves this camera every frame, so its authored head point is captured
                // here as the eye before it is overwritten.
                eye = transform.InverseTransformPoint(ownCamera.transform.position);
                baseFieldOfView = ownCamera.fieldOfView;
            }
            else if (Camera.main) baseFieldOfView = Camera.main.fieldOfView;
            // The Contains check keeps a repeated OnSpawned from adding the same player twice.
            if (!live.Contains(this)) live.Add(this);
            // Clearing the sample keeps the first measurement from using a position left over from
            // before this spawn.
            ResetMotionSample();
        }

        protected override void OnDespawned()
        {
            live.Remove(this);
            base.OnDespawned();
        }

        void LateUpdate()
        {
            if (!isSpawned) return;
            MeasureMotion();
            // Only the owner's own camera renders.
            if (ownCamera) ownCamera.enabled = isOwner;
            if (isOwner) PlaceView();
        }

        void MeasureMotion()
        {
            float dt = Time.deltaTime;
            Vector3 position = transform.position;
            float yaw = transform.eulerAngles.y;
            // Velocity is the frame's displacement over dt with height dropped; yaw goes through
            // DeltaAngle so wrapping works: 350 to 10 degrees in 0.02 s gives 20 / 0.02 = 1000
            // deg/s, not -17000. A frame with dt 0 keeps the old values but still stores the new
            // sample.
            if (sampled && dt > 0f)
            {
                Vector3 moved = (position - lastPosition) / dt;
                AuthoritativePlanarVelocity = new Vector3(moved.x, 0f, moved.z);
                AuthoritativeYawDegreesPerSecond = Mathf.DeltaAngle(lastYaw, yaw) / dt;
            }
            lastPosition = position;
            lastYaw = yaw;
            sampled = true;
        }

        /// <summary>Starts measuring anew, so a placement does not read as speed.</summary>
        internal void ResetMotionSample()
        {
            sampled = false;
            AuthoritativePlanarVelocity = Vector3.zero;
            AuthoritativeYawDegreesPerSecond = 0f;
        }

        /// <summary>
        /// The view sits at the head, pitched by the look and bobbing with the steps; it blends to the
        /// camera anchor of a station, and watches the body while it lies in its ragdoll.
        /// </summary>
        void PlaceView()
        {
            Camera view = ownCamera ? ownCamera : Camera.main;
            if (!view) return;
            Quaternion look = Quaternion.Euler(motor ? motor.pitch.value : 0f, transform.eulerAngles.y, 0f);
            Vector3 position = transform.TransformPoint(eye) - Vector3.up * (motor ? motor.HeadDrop : 0f);
            Quaternion rotation = look;
            if (presentation)
            {
                // The presentation offset is in look space, so the sway turns with the view.
                position += look * presentation.ViewMotionOffset;
                rotation = look * presentation.ViewMotionRotation;
            }
            // A ragdoll replaces the head pose with a point 1.4 above and 1.8 behind the pelvis,
            // along the body's flattened facing, looking at the pelvis.
            if (ragdoll && ragdoll.IsRagdolled && ragdoll.Pelvis)
            {
                Vector3 focus = ragdoll.Pelvis.position;
                Vector3 back = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                position = focus + Vector3.up * 1.4f - back * 1.8f;
                rotation = Quaternion.LookRotation(focus - position, Vector3.up);
            }
            Transform anchor = interactions && interactions.CurrentStation ? interactions.CurrentStation.CameraAnchor : null;
            if (anchor)
            {
                anchorPosition = anchor.position;
                anchorRotation = anchor.rotation;
            }
            float seconds = GetComponent<IStationCameraBlendPolicy>() is IStationCameraBlendPolicy blend ? blend.StationCameraBlendSeconds : 0f;
            // With seconds above 0 the weight moves dt/seconds per frame: for 0.5 s at 60 fps that
            // is about 0.033, reaching 1 after 30 frames. Without the policy, or with seconds at
            // or below 0, it snaps to 0 or 1.
            stationBlend = seconds > 0f ? Mathf.MoveTowards(stationBlend, anchor ? 1f : 0f, Time.deltaTime / seconds) : anchor ? 1f : 0f;
            if (stationBlend > 0f)
            {
                position = Vector3.Lerp(position, anchorPosition, stationBlend);
                rotation = Quaternion.Slerp(rotation, anchorRotation, stationBlend);
            }
            view.transform.SetPositionAndRotation(position, rotation);
            view.fieldOfView = GetComponent<IPlayerViewPolicy>() is IPlayerViewPolicy policy ? policy.FieldOfView(baseFieldOfView) : baseFieldOfView;
        }

        public void ServerHitConfirm()
        {
            if (isServer) confirmedHits.value++;
        }

        public void ServerCancelEmote()
        {
            if (isServer) emote.value = PlayerEmote.None;
        }

        /// <summary>Back to full health, up from the ragdoll, and free to play.</summary>
        public void ServerRevive()
        {
            if (!isServer) return;
            if (health) health.ServerResetHealth();
            if (ragdoll) ragdoll.SetRagdolled(false);
            gameplayLocked.value = false;
        }

        public void ServerSetGameplayLocked(bool locked)
        {
            if (isServer) gameplayLocked.value = locked;
        }
    }
}
