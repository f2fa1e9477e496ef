/*
 * Drives the harbour shop and the goods it sells through a running scene: each fact builds a
 * harbour session, moves items and the local crew by server teleports, then steps the player loop
 * and clicks or holds inputs as a player would. Checkout, installing equipment, lashing cargo with
 * rope, leading a turkey and a gunpowder fire are each judged by the state they leave on the
 * session, the ship and the items. The FromTheStart helpers supply the session, crew and input
 * steps, and a short loop run follows each teleport so the next click sees the new positions.
 */
using System.Linq;
using Physical;
using Pirateers;
using UnityEngine;
using Xunit;
using static Game.Tests.FromTheStart;

namespace Game.Tests
{
    public class ShopTests
    {
        /// <summary>
        /// Returns the first live item of that kind; First throws if the scene holds none.
        /// </summary>
        static PirateersItem Good(PirateersItemKind kind) => PirateersItem.Live.First(i => i.definition.kind == kind);

        [Fact]
        public void EveryKindOnSaleStandsOnTheQuayAfterRestock()
        {
            PirateersSessionState session = Harbour();
            // Two seconds let the restock place its goods before they are counted.
            PlayerLoop.Run(2);
            PirateersItem[] goods = PirateersItem.Live.Where(i => i.merchandise.value).ToArray();
            Assert.Equal(17, session.Shop.stock.Length);
            // The 17 stock definitions must match exactly the distinct kinds among live
            // merchandise, so every kind on sale has at least one item out.
            Assert.Equal(session.Shop.stock.Select(d => d.kind).OrderBy(k => k), goods.Select(i => i.definition.kind).Distinct().OrderBy(k => k));
            Assert.Equal(4, goods.Count(i => i.definition.kind == PirateersItemKind.Cannon));
            // Every good rests between .85 and 1.5 m high, neither fallen through nor left
            // floating.
            Assert.All(goods, i => Assert.InRange(i.transform.position.y, .85f, 1.5f));
        }

        [Fact]
        public void CheckoutPaysForWhatLiesInTheBuyAreaOrRefusesWithoutTheCoins()
        {
            PirateersSessionState session = Harbour();
            PirateersItem rope = Good(PirateersItemKind.Rope);
            // The rope is placed in the buy area that the checkout charges for, with the crew in
            // reach of the checkout.
            rope.Physical.ServerTeleport(new Vector3(6, 1.1f, 5), Quaternion.identity);
            Crew.ServerPlaceAt(new Vector3(7.1f, 1, 3.8f), Quaternion.identity, false);
            PlayerLoop.Run(.5f);
            GameObject checkout = Object.FindObjectsByType<PirateersShopCheckout>()[0].gameObject;
            Click(checkout.transform.position);
            // With an empty purse the basket of 3 is refused and the rope stays unpaid.
            Assert.Equal("Not enough coins. Basket 3, purse 0.", session.notice.value);
            Assert.True(rope.Unpaid);

            // Ten coins less the 3-coin basket leaves 7.
            session.wallet.value = 10;
            Click(checkout.transform.position);
            Assert.StartsWith("Purchased 1 items for 3 coins.", session.notice.value);
            Assert.Equal(7, session.wallet.value);
            // Once paid, the rope counts as a valid rope supply.
            Assert.True(PirateersSupplies.Valid(rope, PirateersItemKind.Rope));
        }

        [Fact]
        public void ABoughtCargoExpansionInstalledInItsSocketServesItsCleatAndStaysWhileALoadIsTiedThere()
        {
            PirateersSessionState session = Harbour();
            Transform ship = session.ship.transform;
            PirateersEquipmentRig rig = ship.GetComponent<PirateersEquipmentRig>();
            PirateersEquipmentSocket mount = rig.sockets.Single(s => s.kind == PirateersItemKind.CargoExpansion);
            // Buy returns the bought items; index 0 is the single expansion.
            PirateersItem expansion = Buy(session, PirateersItemKind.CargoExpansion)[0];
            session.AcceptJob(0);
            PirateersCargo load = session.Cargo[0];
            // The load is set over the expansion's mount before the expansion is installed, so
            // that cleat is still inactive and refuses the tie.
            load.GetComponent<PhysicalItem>().ServerTeleport(ship.TransformPoint(new Vector3(1.6f, 1.5f, 2.2f)), ship.rotation);
            PlayerLoop.Run(1);
            Assert.False(rig.MountActive(mount.cargoMount));
            Assert.False(load.CanTieToCleat(mount.cargoMount));

            Crew.ServerPlaceAt(ship.TransformPoint(new Vector3(.6f, 1, 4.6f)), ship.rotation, false);
            // The crew holds the expansion beside its socket; clicking the socket installs it.
            expansion.Physical.ServerPickup(Crew);
            PlayerLoop.Run(.5f);
            Click(mount.socket.transform.position);
            Assert.True(expansion.IsInstalled);
            Assert.True(rig.MountActive(mount.cargoMount));
            Assert.True(load.ServerTieToCleat(mount.cargoMount));
            // While a load is tied to its cleat, the expansion refuses pickup and gives the untie
            // reason.
            Assert.False(expansion.CanPickup(out string reason));
            Assert.Equal("Untie cargo from this mounting position first.", reason);
        }

        [Fact]
        public void BoughtGoodsArriveOnDeckAtDepartureAndStayAboard()
        {
            PirateersSessionState session = Harbour();
            Transform ship = session.ship.transform;
            PirateersItem cutlass = Buy(session, PirateersItemKind.Cutlass)[0];
            // Three seconds after departure the cutlass must still lie inside the ship; the
            // message prints its local position when it does not.
            Depart(session);
            PlayerLoop.Run(3);
            Assert.Equal(PirateersPhase.Sailing, session.phase.value);
            Assert.True(session.ship.Contains(cutlass.transform.position), $"the cutlass lies at {ship.InverseTransformPoint(cutlass.transform.position)}");
        }

        [Fact]
        public void BoughtRopeLashesALoadToTheGridItsLabelCountingDownTheMetresAndABoughtCutlassCutsItFree()
        {
            PirateersSessionState session = Harbour();
            session.AcceptJob(0);
            PirateersItem rope = Good(PirateersItemKind.Rope), cutlass = Good(PirateersItemKind.Cutlass);
            rope.Physical.ServerTeleport(new Vector3(6, 1.1f, 5), Quaternion.identity);
            cutlass.Physical.ServerTeleport(new Vector3(6.5f, 1.1f, 5), Quaternion.identity);
            // Twenty coins pay for both rope and cutlass at checkout, so both become bought goods.
            session.wallet.value = 20;
            PlayerLoop.Run(.5f);
            Assert.True(session.Shop.Checkout(session, out _));
            PirateersCargoGrid grid = session.ship.GetComponentInChildren<PirateersCargoGrid>();
            // The crew stands at the grid with the rope in hand before any hook is clicked.
            Crew.ServerPlaceAt(grid.transform.TransformPoint(new Vector3(.775f, 0, -1.55f)), Quaternion.identity, false);
            rope.Physical.ServerPickup(Crew);
            PlayerLoop.Run(.5f);

            // The far hooks first, while no load stands between them and the sailor.
            Click(grid.nodes[4].transform.position);
            Click(grid.nodes[5].transform.position);
            PhysicalItem load = session.Cargo[0].GetComponent<PhysicalItem>();
            // The load sits on the grid in the grid's own rotation, between the hooks clicked
            // before and after it.
            load.ServerTeleport(grid.transform.TransformPoint(new Vector3(.775f, .45f, -.775f)), grid.transform.rotation);
            Click(grid.nodes[2].transform.position);
            Click(grid.nodes[1].transform.position);
            // Only bit 1 is set, so only square 1 is occupied, and the load is socketed there.
            Assert.Equal(1 << 1, grid.occupied.value);
            Assert.Equal(PhysicalItemState.Socketed, load.State);
            // Lashing used rope from the coil, leaving 4, and the label shows the same count.
            Assert.Equal(4, rope.units.value);
            Assert.Equal("Rope\n4 m", rope.GetComponent<PirateersRopeLabel>().label.text);

            Hold("Slot1", .1f, .6f);
            cutlass.Physical.ServerPickup(Crew);
            PlayerLoop.Run(.3f);
            // Clicking the cut marker for square 1 clears the bitmask and frees the load.
            Click(grid.GetComponentsInChildren<PirateersLashingCut>().First(c => c.square == 1).transform.position);
            Assert.Equal(0, grid.occupied.value);
            Assert.Equal(PhysicalItemState.Free, load.State);
        }

        [Fact]
        public void ATurkeyLedAboardAndMooredAtACleatStaysOnItsLeash()
        {
            PirateersSessionState session = Harbour();
            session.AcceptJob(2);
            PlayerLoop.Run(1);
            // Unity's bool conversion of a component picks the first load that carries a turkey.
            PirateersTurkey turkey = session.Cargo.Select(c => c.GetComponent<PirateersTurkey>()).First(t => t);
            // The crew stands one metre west of the bird and 0.2 m lower, turned by 90 degrees of
            // yaw so it faces the bird along +x.
            Crew.ServerPlaceAt(turkey.transform.position + new Vector3(-1, -.2f, 0), Quaternion.Euler(0, 90, 0), false);
            PlayerLoop.Run(.5f);
            Aim(turkey.transform.position);
            // A half-second left-hand hold leaves the bird as the dragged item.
            Start.Gameplay.Action("PirateersLeftHand").Press();
            PlayerLoop.Run(.5f);
            Start.Gameplay.Action("PirateersLeftHand").Release();
            PlayerLoop.Run(.3f);
            Assert.Same(turkey.gameObject, Crew.DraggedItem.gameObject);

            // Backs aboard with the bird on its rope, then steps up to the starboard nail.
            Set("Look", 0, 300, Time.fixedDeltaTime);
            // Backing up in 0.1 s steps stops once the bird is aboard; the 100-step cap ends the
            // loop if it never is.
            for (int step = 0; step < 100 && !turkey.OnShip(session.ship); step++) Set("Move", 0, -1, .1f);
            Transform nail = session.ship.cleats[5];
            // The crew closes to within 1.3 m of cleat 5, re-aiming each step, for at most 20
            // steps.
            for (int step = 0; step < 20 && Vector3.Distance(Crew.transform.position, nail.position) > 1.3f; step++)
            {
                Aim(nail.position);
                Set("Move", 0, 1, .1f);
            }
            PlayerLoop.Run(.3f);
            // Clicking the nail while dragging moors the bird to cleat 5 and empties the hand.
            Click(nail.position);
            PirateersCargo cargo = turkey.GetComponent<PirateersCargo>();
            Assert.Equal(5, cargo.cleat.value);
            Assert.Null(Crew.DraggedItem);

            // The crew turns away and walks; each of the next five seconds checks the bird's rope
            // end stays within leash length of the mooring point.
            Set("Look", 1800, 0, Time.fixedDeltaTime);
            Set("Move", 0, 1, .5f);
            for (int second = 0; second < 5; second++)
            {
                PlayerLoop.Run(1);
                Assert.InRange(Vector3.Distance(turkey.RopeAttachment, nail.GetComponent<PirateersTurkeyMooring>().RopePosition), 0, turkey.leashLength);
            }
        }

        [Fact]
        public void ABurningGunpowderLoadBlowsUpAndHolesTheHullSectionUnderIt()
        {
            PirateersSessionState session = Harbour();
            session.AcceptJob(2);
            PlayerLoop.Run(1);
            PirateersCargo keg = session.Cargo.First(c => c.GetComponent<PirateersExplosiveCargo>());
            PirateersHull hull = session.ship.GetComponent<PirateersHull>();
            // The keg goes to a bow point on deck, over the section the asserts expect to be
            // holed.
            Vector3 bow = session.ship.transform.TransformPoint(new Vector3(1.2f, 1.5f, 3.5f));
            keg.GetComponent<PhysicalItem>().ServerTeleport(bow, session.ship.transform.rotation);
            PlayerLoop.Run(.5f);
            // Spilling fire at the keg with true starts its burn; one second later a fuse end time
            // has been set.
            session.GetComponent<PirateersFire>().Spill(keg.transform.position, true);
            PlayerLoop.Run(1);
            Assert.True(keg.GetComponent<PirateersExplosiveCargo>().fuseEnds.value > 0);
            PlayerLoop.Run(6);
            // Unity's bool is false once the keg object is destroyed, so the blast removed it.
            Assert.False(keg);
            // Section 3 drops below 80 while sections 0 to 2 stay at 100, so the damage stays
            // local.
            Assert.InRange(hull.sections[3], 0, 79);
            Assert.Equal(new[] { 100f, 100f, 100f }, new[] { hull.sections[0], hull.sections[1], hull.sections[2] });
        }
    }
}
