/*
 * Drives the player body built by Fixtures through simulated input and PlayerLoop time steps. The
 * tests cover walking and jumping, riding a moving kinematic deck, damage up to death and revival,
 * and policies that turn lethal hits into rescues or absorb knockdowns. They also cover melee and
 * firearm use of held items and the mapping of ragdoll parts to damage regions. Each test builds a
 * fresh Fixtures scene, and the small MonoBehaviours below implement gameplay interfaces so that a
 * test can observe or override what the body does.
 */
using Interaction;
using Physical;
using Player;
using PurrNet;
using Start;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class BodyTests
    {
        /// <summary>
        /// Holding forward for one second must move the body about 4 units along z and leave a
        /// planar speed of about 4; the precision argument rounds both to one decimal place. The
        /// jump is sampled over 40 fixed steps while held and then released. The body must have
        /// risen above 1, and after another second it must be grounded again near y 0.
        /// </summary>
        [Fact]
        public void WalkWithMoveAndJumpWithJump()
        {
            var scene = new Fixtures();
            Assert.True(scene.motor.IsGrounded);
            scene.motor.GetAction("Move").Set(new Vector2(0, 1));
            PlayerLoop.Run(1f);
            scene.motor.GetAction("Move").Set(Vector2.zero);
            Assert.Equal(4f, scene.player.transform.position.z, 1);
            Assert.Equal(4f, scene.motor.PlanarVelocity.magnitude, 1);

            scene.Press("Jump");
            float peak = 0;
            for (int i = 0; i < 40; i++) { PlayerLoop.Step(Time.fixedDeltaTime); peak = Mathf.Max(peak, scene.player.transform.position.y); }
            scene.Release("Jump");
            PlayerLoop.Run(1f);
            Assert.True(peak > 1, $"peak {peak}");
            Assert.True(scene.motor.IsGrounded);
            Assert.True(scene.player.transform.position.y < .1f);
        }

        /// <summary>
        /// A surface that translates at one uniform velocity. Every point reports the same
        /// velocity, and FixedUpdate moves the kinematic body by velocity times the fixed step, so
        /// the motion per step agrees with what PointVelocity reports.
        /// </summary>
        sealed class Deck : MonoBehaviour, IMovingSurface, IMovingSurfaceVelocity
        {
            public Vector3 velocity;
            public Transform SurfaceTransform => transform;
            public Vector3 PointVelocity(Vector3 world) => velocity;
            void FixedUpdate() { Rigidbody body = GetComponent<Rigidbody>(); body.MovePosition(body.position + velocity * Time.fixedDeltaTime); }
        }

        [Fact]
        public void AMovingDeckCarriesThePlayerAlong()
        {
            // The deck is 0.2 thick and centred at y 0.5, so its top is at 0.6, and the body
            // dropped from y 1 must settle between 0.6 and 0.7. At 3 units per second for one
            // second the deck reaches about x 3. The body must stay within 0.2 of it, pass x 2.5
            // and record the deck as its moving surface. Finally, 300 units of horizontal look
            // must give a yaw of 30 degrees.
            var scene = new Fixtures(at: new Vector3(0, 1f, 0));
            GameObject deck = Fixtures.Box("Deck", new Vector3(0, .5f, 0), new Vector3(6, .2f, 6));
            deck.AddComponent<Rigidbody>().isKinematic = true;
            Deck motion = deck.AddComponent<Deck>();
            PlayerLoop.Run(.5f);
            Assert.True(scene.motor.IsGrounded);
            Assert.InRange(scene.player.transform.position.y, .6f, .7f);
            motion.velocity = new Vector3(3, 0, 0);
            PlayerLoop.Run(1f);
            Assert.Same(deck.transform, scene.motor.MovingSurface);
            Assert.True(Mathf.Abs(deck.transform.position.x - scene.player.transform.position.x) < .2f, $"deck {deck.transform.position} player {scene.player.transform.position}");
            Assert.True(scene.player.transform.position.x > 2.5f);
            scene.Look(300, 0);
            Assert.Equal(30f, scene.player.transform.eulerAngles.y, 1);
        }

        /// <summary>
        /// A torso hit of the given amount with point Vector3.up and direction Vector3.forward; the
        /// forward direction is why the Braced test expects an impulse with positive z.
        /// </summary>
        static DamageHit Hit(float amount) => new DamageHit(amount, Vector3.up, Vector3.forward, DismembermentRegion.Torso);

        [Fact]
        public void DamageUntilDeadThenRevive()
        {
            // A hit of 30 leaving a fraction of 0.7 means maximum health is 100. After three hits,
            // 10 remains; the fourth asks for 30 but reports 10 applied, kills, ragdolls the body
            // and disables input. A further hit on the dead body applies 0. ServerRevive must
            // restore full health, end the ragdoll and re-enable input.
            var scene = new Fixtures();
            NetworkHealth health = scene.player.GetComponent<NetworkHealth>();
            NetworkPlayer player = scene.player.GetComponent<NetworkPlayer>();
            Assert.Equal(30f, health.ServerApplyDamage(Hit(30)));
            Assert.Equal(.7f, health.Fraction, 3);
            health.ServerApplyDamage(Hit(30));
            health.ServerApplyDamage(Hit(30));
            Assert.False(player.IsDead);
            Assert.Equal(10f, health.ServerApplyDamage(Hit(30)));
            Assert.True(player.IsDead);
            Assert.True(scene.player.GetComponent<NetworkRagdoll>().IsRagdolled);
            Assert.False(scene.motor.InputActive);
            Assert.Equal(0f, health.ServerApplyDamage(Hit(30)));

            player.ServerRevive();
            Assert.False(player.IsDead);
            Assert.Equal(health.MaximumHealth, health.Health);
            Assert.False(scene.player.GetComponent<NetworkRagdoll>().IsRagdolled);
            Assert.True(scene.motor.InputActive);
        }

        /// <summary>
        /// A lethal-damage policy that counts its calls and always accepts the rescue.
        /// </summary>
        sealed class Rescue : MonoBehaviour, IPlayerLethalDamagePolicy
        {
            public int rescues;
            public bool TryBeginRescue(DamageHit hit) { rescues++; return true; }
        }

        [Fact]
        public void ALethalHitBecomesARescue()
        {
            // After 30 damage, a 500-point hit is lethal, so the policy is asked once. Accepting
            // it must leave the body alive at exactly 1 health. ServerKill must still kill despite
            // the policy.
            var scene = new Fixtures(body => body.AddComponent<Rescue>());
            NetworkHealth health = scene.player.GetComponent<NetworkHealth>();
            health.ServerApplyDamage(Hit(30));
            health.ServerApplyDamage(Hit(500));
            Assert.False(health.IsDead);
            Assert.Equal(1f, health.Health);
            Assert.Equal(1, scene.player.GetComponent<Rescue>().rescues);
            health.ServerKill();
            Assert.True(health.IsDead);
        }

        /// <summary>
        /// A knockdown policy that records the impulse it receives and always handles it.
        /// </summary>
        sealed class Braced : MonoBehaviour, IPlayerKnockdownPolicy
        {
            public Vector3 impulse;
            public bool TryHandleKnockdown(Vector3 impulse) { this.impulse = impulse; return true; }
        }

        [Fact]
        public void AKnockdownPolicyTakesTheKnockback()
        {
            // Without a policy, a 60-point hit ragdolls the body. With Braced on a fresh scene,
            // the same hit must not ragdoll, and the recorded impulse follows the hit's forward
            // direction. A further 20 points, which leaves the body alive at 20, also does not
            // ragdoll.
            var scene = new Fixtures();
            scene.player.GetComponent<NetworkHealth>().ServerApplyDamage(Hit(60));
            Assert.True(scene.player.GetComponent<NetworkRagdoll>().IsRagdolled);

            scene = new Fixtures(body => body.AddComponent<Braced>());
            scene.player.GetComponent<NetworkHealth>().ServerApplyDamage(Hit(60));
            Assert.False(scene.player.GetComponent<NetworkRagdoll>().IsRagdolled);
            Assert.True(scene.player.GetComponent<Braced>().impulse.z > 0);
            scene.player.GetComponent<NetworkHealth>().ServerApplyDamage(Hit(20));
            Assert.False(scene.player.GetComponent<NetworkRagdoll>().IsRagdolled);
        }

        /// <summary>A held item of the given use, lying on a shelf before the player, picked up.</summary>
        static T Hold<T>(Fixtures scene) where T : HeldItemInteraction
        {
            // The shelf top is at y 1.3, and the item starts above it at y 1.5 and 1.2 ahead of
            // the player. After 0.3 seconds it has settled where a single MainInteract tap picks
            // it up.
            Fixtures.Box("Shelf", new Vector3(0, 1.2f, 1.3f), new Vector3(1, .2f, .6f));
            GameObject prefab = PlayerLoop.Prefab(typeof(T).Name);
            prefab.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<PhysicalItem>().definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            prefab.AddComponent<T>();
            T use = Host.Spawn(prefab, new Vector3(0, 1.5f, 1.2f), Quaternion.identity).GetComponent<T>();
            PlayerLoop.Run(.3f);
            scene.Tap("MainInteract");
            Assert.Same(use.GetComponent<PhysicalItem>(), scene.controller.HeldItem);
            return use;
        }

        /// <summary>
        /// A standalone target: a capsule 2 units tall with NetworkHealth, spawned through
        /// NetworkManager.main. The tests expect its health to start at 100.
        /// </summary>
        static NetworkHealth Dummy(Vector3 position)
        {
            GameObject dummy = new GameObject("Dummy");
            dummy.transform.position = position;
            dummy.AddComponent<CapsuleCollider>().height = 2;
            NetworkHealth health = dummy.AddComponent<NetworkHealth>();
            NetworkManager.main.Spawn(dummy);
            return health;
        }

        /// <summary>
        /// A melee policy that refuses damage to every target.
        /// </summary>
        sealed class Truce : MonoBehaviour, IMeleeDamagePolicy
        {
            public bool AllowsDamage(Transform target) => false;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AMeleeSwingHurtsWhatItMeetsUnlessAPolicyForbids(bool truce)
        {
            // The dummy stands 1.6 units ahead. One tap starts the swing, after which the sword
            // reports recovering. Half a second later the dummy must have lost sword.damage, or
            // nothing when Truce is on the player.
            var scene = new Fixtures(body => { if (truce) body.AddComponent<Truce>(); });
            MeleeInteraction sword = Hold<MeleeInteraction>(scene);
            NetworkHealth dummy = Dummy(new Vector3(0, 1, 1.6f));
            PlayerLoop.Run(.1f);
            scene.Tap("MainInteract");
            Assert.True(sword.IsLocallyRecovering);
            PlayerLoop.Run(.5f);
            Assert.Equal(truce ? 100f : 100f - sword.damage, dummy.Health);
        }

        [Fact]
        public void ReloadAFirearm()
        {
            // With the dummy 3 units ahead, one tap must spend one round and deal gun.damage.
            // During a reload, both the gun and the controller report reloading, and a tap leaves
            // the rounds unchanged. After reloadSeconds the magazine is full again.
            var scene = new Fixtures();
            FirearmInteraction gun = Hold<FirearmInteraction>(scene);
            NetworkHealth dummy = Dummy(new Vector3(0, 1, 3));
            PlayerLoop.Run(.1f);
            scene.Tap("MainInteract");
            Assert.Equal(gun.magazineSize - 1, gun.rounds.value);
            Assert.Equal(100f - gun.damage, dummy.Health);

            scene.Tap("Reload");
            Assert.True(gun.IsReloading);
            Assert.True(scene.controller.IsReloading);
            scene.Tap("MainInteract");
            Assert.Equal(gun.magazineSize - 1, gun.rounds.value);
            PlayerLoop.Run(gun.reloadSeconds);
            Assert.False(gun.IsReloading);
            Assert.Equal(gun.magazineSize, gun.rounds.value);
        }

        [Fact]
        public void RegionsComeFromTheStruckPartAndAnchorsTurnWithTheirBody()
        {
            // ResolveRegion must map named children of the pelvis to their regions and the pelvis
            // itself to Torso. IsPlayerTarget must accept a ragdoll part and reject an unrelated
            // crate. For AnchorVelocity, the expected x of 1 + 2·π/2 = 1 + π ≈ 4.142 is the linear
            // 1 plus what a turn of 90 degrees per second about the vertical axis adds 2 units
            // ahead (π/2 × 2), and z stays 0.
            var scene = new Fixtures();
            NetworkHealth health = scene.player.GetComponent<NetworkHealth>();
            Transform pelvis = scene.player.GetComponent<NetworkRagdoll>().Pelvis;
            Assert.Equal(DismembermentRegion.Head, NetworkHealth.ResolveRegion(pelvis.Find("Head"), null, health));
            Assert.Equal(DismembermentRegion.LeftArm, NetworkHealth.ResolveRegion(pelvis.Find("LeftArm"), null, health));
            Assert.Equal(DismembermentRegion.RightLeg, NetworkHealth.ResolveRegion(pelvis.Find("RightLeg"), null, health));
            Assert.Equal(DismembermentRegion.Torso, NetworkHealth.ResolveRegion(pelvis, null, health));
            Assert.True(NetworkHealth.IsPlayerTarget(pelvis.Find("Head")));
            Assert.False(NetworkHealth.IsPlayerTarget(Fixtures.Box("Crate", Vector3.zero, Vector3.one).transform));

            Vector3 v = RagdollHandle.AnchorVelocity(new Vector3(1, 0, 0), 90, new Vector3(0, 0, 2));
            Assert.Equal(1f + 2 * Mathf.PI / 2, v.x, 3);
            Assert.Equal(0f, v.z, 3);
        }
    }
}
