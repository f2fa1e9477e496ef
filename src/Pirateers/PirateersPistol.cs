/*
 * Runs a one-handed pistol that fires in a single press when loaded and otherwise reloads in three
 * held steps, with the server holding all ammo state in the synced reloadStage and loaded values.
 * On completion the server checks CanInteractWith again, then either advances the reload (taking a
 * cartridge only at the first step) or fires. Firing resets the ammo state and starts a short
 * cooldown. It then spawns a networked PirateersPistolBullet that carries the shooter, the weapon,
 * the damage and a launch velocity adjusted for a moving ship. Finally an observers RPC plays the
 * muzzle burst and sound.
 */
using System.Runtime.CompilerServices;
using Physical;
using Player;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Modules;
using PurrNet.Transports;
using Interaction;
using UnityEngine;
using UnityEngine.SceneManagement;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using Mosaic.Audios.Runtime;
namespace Pirateers
{
    public sealed class PirateersPistol : HeldItemInteraction
    {
        /// <summary>
        /// Counts completed reload steps from 0 to 3. Stage 3 goes with loaded being true, and
        /// Prompt maps stage 0, stage 1 and anything higher to the three reload labels.
        /// </summary>
        public SyncVar<int> reloadStage = new SyncVar<int>(0, 0f, false);
        public SyncVar<bool> loaded = new SyncVar<bool>(false, 0f, false);
        public AudioClip[] shotClips;
        public GameObject projectilePrefab;
        public Transform muzzle;
        public float damage = 40f;
        public float range = 80f;
        public bool startsLoaded = true;
        public bool unlimitedAmmo = true;
        /// <summary>
        /// Cooldown deadline on the PirateersWater.Seconds clock, written only in server code
        /// paths.
        /// </summary>
        private double readyAt;
        /// <summary>
        /// With unlimitedAmmo set this is always true, so the reload branch and the cartridge
        /// checks are never reached.
        /// </summary>
        private bool ReadyToFire => unlimitedAmmo || loaded.value;

        protected override void OnSpawned()
        {
            base.OnSpawned();
            if (isServer)
            {
                // Stage 3 matches a loaded pistol and stage 0 an empty one, so the first reload
                // step after spawn starts by taking a cartridge.
                loaded.value = unlimitedAmmo || startsLoaded;
                reloadStage.value = loaded.value ? 3 : 0;
                readyAt = 0.0;
            }
        }

        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        /// <summary>
        /// Each reload step is a hold lasting Duration (1.2 s). A loaded pistol fires instantly.
        /// </summary>
        public override Interaction.InteractionMode Mode => ReadyToFire ? Interaction.InteractionMode.Instant : Interaction.InteractionMode.Hold;
        public override float Duration => 1.2f;
        public override int RequiredHands => 1;
        public override string Prompt => ReadyToFire ? "Fire pistol" : ((reloadStage.value != 0) ? ((reloadStage.value == 1) ? "Reload 2/3 · seat shot" : "Reload 3/3 · ram and cock") : "Reload 1/3 · charge cartridge");

        protected override bool CanInteractWith(global::Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason))
            {
                return false;
            }
            // Refuses any action until the 0.4 s shot cooldown set on firing has elapsed.
            if (PirateersWater.Seconds < readyAt)
            {
                reason = "Pistol settling.";
                return false;
            }
            if (ReadyToFire)
            {
                // The bullet prefab and the global cap of 64 live bullets are checked before
                // anything is consumed, so a refused shot keeps the pistol loaded.
                if (!(projectilePrefab) || !projectilePrefab.GetComponent<PirateersPistolBullet>() || PirateersPistolBullet.Active >= 64)
                {
                    reason = "Shot unavailable; ammunition retained.";
                    return false;
                }
            }
            else if (reloadStage.value == 0 && !PirateersSupplies.Find(player, PirateersItemKind.Cartridge))
            {
                // Only stage 0 needs a cartridge in stock. Stages 1 and 2 proceed without one.
                reason = "Stow cartridges to reload.";
                return false;
            }
            return true;
        }

        protected override void OnInteractionCompleted(global::Interaction.InteractionController player)
        {
            // Runs only on the server and re-checks the conditions, since the cooldown, the
            // supplies or the bullet count may have changed during the hold.
            if (!isServer || !CanInteractWith(player, out var _))
            {
                return;
            }
            if (!ReadyToFire)
            {
                // A failed Consume leaves the stage unchanged, so the step can be retried.
                if (reloadStage.value == 0 && !PirateersSupplies.Consume(player, PirateersItemKind.Cartridge))
                {
                    return;
                }
                // Example: stage 2 becomes 3, which sets loaded, and the next interaction fires.
                reloadStage.value++;
                if (reloadStage.value == 3)
                {
                    loaded.value = true;
                }
                return;
            }
            // Unlimited ammo stays loaded at stage 3. Otherwise the pistol empties to stage 0 and
            // needs all three reload steps again.
            loaded.value = unlimitedAmmo;
            reloadStage.value = (unlimitedAmmo ? 3 : 0);
            // Sets the cooldown that CanInteractWith checks against.
            readyAt = PirateersWater.Seconds + 0.4;
            // Without a muzzle transform, the shot starts from the player's action origin.
            Vector3 origin = (muzzle ? muzzle.position : player.ActionOrigin);
            Vector3 direction = player.ActionDirection.normalized;
            PirateersTurkey.FrightenNearby(origin, 25f, 0.35f);
            GameObject instance = global::PurrNet.UnityProxy.Instantiate(projectilePrefab, origin, Quaternion.LookRotation(direction));
            // Keeps the bullet in the pistol's scene rather than whichever scene is active.
            SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
            PirateersPistolBullet bullet = instance.GetComponent<PirateersPistolBullet>();
            bullet.shooter = player.GetComponent<NetworkPlayer>();
            bullet.sourceWeapon = transform;
            bullet.damage = damage;
            PirateersShip ship = PirateersShip.SurfaceAt(player.transform.position);
            // Adds the ship's velocity at the muzzle point so a shot from a moving deck carries
            // the deck's motion. Example: aim (0,0,1) and ship point velocity (2,0,0) give
            // (2,0,160).
            bullet.launchVelocity = direction * PirateersPistolBullet.Speed + (ship ? ship.PointVelocity(origin) : Vector3.zero);
            // All bullet fields are assigned before Spawn because the bullet's server OnSpawned
            // reads launchVelocity, shooter and sourceWeapon.
            networkManager.Spawn(instance);
            ShotObserversRpc(origin, direction);
        }

        /// <summary>
        /// runLocally makes the server instance play the effects too, not only remote observers.
        /// </summary>
        [ObserversRpc(global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: true)]
		public void ShotObserversRpc(Vector3 origin, Vector3 direction)
        {
            PirateersProjectileEffects.Burst(origin, direction, 0.4f, new Color(0.85f, 0.8f, 0.65f, 1f));
            // A random clip is chosen on each receiver, so clients may hear different clips for
            // the same shot.
            if (shotClips != null && 0 < shotClips.Length && AudioSystem.Service != null)
            {
                AudioSystem.Service.Play(new AudioRequest
                {
                    Key = "Pirateers/Pistol",
                    ChannelKey = "SFX",
                    Clip = shotClips[Random.Range(0, shotClips.Length)],
                    SourceData = new AudioSourceData
                    {
                        Position = origin,
                        SpatialBlend = 1f,
                        BaseVolume = 0.4f,
                        MinDistance = 3f,
                        MaxDistance = 100f
                    }
                });
            }
        }
    }
}
