/*
 * Runs the server-side session loop for a Pirateers crew. At Nassau a contract is accepted and its
 * cargo loaded; at sea that cargo is delivered or lost; settlement then pays the shared wallet
 * before the crew returns to Nassau. Most state lives in SyncVars that only the server writes,
 * while clients read them and report scene readiness through ReadyServerRpc. Scene travel goes
 * through TransitionAsync. It freezes the ship, records cargo, items and crew relative to the
 * ship, swaps additive environment scenes and waits for every peer to acknowledge, then puts
 * everything back on the moved ship. Update drives departure, arrival, automatic delivery and
 * crew-loss checks each frame, and Settle closes a voyage, guarded by the settled flag.
 */
using System.Linq;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PurrNet;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Pirateers
{
        /// <summary>
        /// Preserve keeps Unity's code stripping from removing the class. The class also acts as
        /// the HUD and run-restart policy: the shared run HUD is suppressed and restarts are gated
        /// by this session's state.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public sealed class PirateersSessionState : NetworkBehaviour, Creator.IGameHudPolicy, Gameplay.IRunRestartPolicy
        {
                /// <summary>
                /// Assigned in Awake and cleared on despawn or destroy only while it still points
                /// at this instance, so tearing down an older session never clears a newer one.
                /// </summary>
                public static PirateersSessionState Current { get; private set; }
                public PirateersDelivery Delivery => GetComponent<PirateersDelivery>();
                /// <summary>
                /// The phase values used here are AtNassau, Loading, Transitioning, Sailing,
                /// Delivering, Settled and Returning.
                /// </summary>
                public SyncVar<PirateersPhase> phase = new(PirateersPhase.AtNassau);
                public SyncVar<int> wallet = new();
                /// <summary>
                /// The initial 6 is overwritten on the server in OnSpawned with
                /// config.startingRopes.
                /// </summary>
                public SyncVar<int> ropes = new(6);
                public SyncVar<int> delivered = new();
                public SyncVar<int> destroyed = new();
                public SyncVar<int> deaths = new();
                public SyncVar<int> payment = new();
                /// <summary>
                /// Player-facing status line; most guards that reject an action write their reason
                /// here instead of throwing.
                /// </summary>
                public SyncVar<string> notice = new("Accept the shipment at the dock.");
                /// <summary>
                /// Name of the environment scene currently targeted. It is empty until the first
                /// transition, and peers use it together with transitionId to know which scene to
                /// acknowledge.
                /// </summary>
                public SyncVar<string> environment = new("");
                /// <summary>
                /// Incremented once per transition. A readiness report counts only when it carries
                /// the current value, so late replies for an earlier transition are ignored.
                /// </summary>
                public SyncVar<int> transitionId = new();
                /// <summary>
                /// Number of loads on the accepted contract, used for the delivered and missing
                /// counts shown in notices.
                /// </summary>
                public SyncVar<int> manifestCount = new(6);
                /// <summary>
                /// Earnings from delivered boxes during the voyage, before death penalties; payment
                /// holds the settled amount.
                /// </summary>
                public SyncVar<int> cargoPayment = new();
                public PirateersConfig config;
                public PirateersEconomyConfig economy;
                public PirateersShip ship;
                public GameObject winePrefab, sugarPrefab;
                public bool physicsTest;
                /// <summary>
                /// Boxes of the current offer or contract, filled by CreateShipment or the mission
                /// board and emptied by DiscardMissionCargo.
                /// </summary>
                readonly List<PirateersCargo> cargo = new();
                /// <summary>
                /// cargoId values already delivered or destroyed this voyage. Whichever of the two
                /// happens first, each id is counted once.
                /// </summary>
                readonly HashSet<string> credited = new();
                /// <summary>
                /// deadPlayers makes each player's death count once per voyage. readyPlayers
                /// collects acknowledgements for the current transitionId; it is cleared when a
                /// transition starts and loses a player when that player leaves.
                /// </summary>
                readonly HashSet<PlayerID> deadPlayers = new(), readyPlayers = new();
                /// <summary>
                /// Set when a reload is requested, so CanRestart reports false from then on.
                /// </summary>
                bool restarting;
                public bool SuppressSharedRunHud => true;
                public bool CanRestart => isServer && isSpawned && !IsTransitioning && !restarting;
                /// <summary>
                /// Returns false with no side effects when a restart is not allowed or no SceneFlow
                /// exists. Otherwise it marks the restart before starting the reload, so a second
                /// call made in the meantime is refused.
                /// </summary>
                public bool RequestRestart()
                {
                        var flow = Object.FindFirstObjectByType<Creator.SceneFlow>();
                        if (!CanRestart || !flow) return false;
                        restarting = true;
                        flow.ReloadGameplayAsync(gameObject.scene.name).Forget();
                        return true;
                }
                /// <summary>
                /// acknowledgedTransition starts at -1 so the local peer acknowledges the first
                /// transition. voyage and shipment are counters that make settlement ids and cargo
                /// ids unique.
                /// </summary>
                int acknowledgedTransition = -1, voyage, shipment;
                /// <summary>
                /// starting stops the initial transition from being launched twice; settled records
                /// that Settle has closed the current voyage.
                /// </summary>
                bool starting, settled;
                /// <summary>
                /// Ship position recorded on arrival at Nassau; HarbourExit measures the departure
                /// distance from it.
                /// </summary>
                Vector3 harbourOrigin;
                /// <summary>
                /// Unscaled time of the next readiness check, which throttles CanDepart while
                /// loading.
                /// </summary>
                float nextHarbourCheck;
                bool harbourReady;
                public PirateersRunProgress Run => GetComponent<PirateersRunProgress>();
                public PirateersMissionBoard Board => GetComponent<PirateersMissionBoard>();
                public PirateersShop Shop => GetComponent<PirateersShop>();
                /// <summary>
                /// Result of the last throttled CanDepart check, reported only during the Loading
                /// phase.
                /// </summary>
                public bool HarbourReady => phase.value == PirateersPhase.Loading && harbourReady;
                public bool IsTransitioning => phase.value is PirateersPhase.Transitioning or PirateersPhase.Returning;
                public IReadOnlyList<PirateersCargo> Cargo => cargo;
                void Awake()
                {
                        // Set in Awake, which runs before OnSpawned, so Current is available
                        // before network spawn.
                        Current = this;
                }
                protected override void OnSpawned()
                {
                        // Only the server subscribes to player leaves, seeds the ropes and starts
                        // the first transition; clients mirror the SyncVars.
                        if (isServer)
                        {
                                networkManager.onPlayerLeft += OnCrewLeft;
                                ropes.value = config.startingRopes;
                                // Fire-and-forget: TransitionAsync catches and logs its own
                                // failures.
                                InitializeAsync().Forget();
                        }
                }
                /// <summary>
                /// Tears down every body the leaving player owned. It cancels the body's
                /// interaction, drops what it carried, leaves any station, releases its harpoon and
                /// clears rescuer links to its controller, then despawns it.
                /// </summary>
                void OnCrewLeft(PlayerID id, bool asServer)
                {
                        // Only the server-side callback acts.
                        if (!asServer) return;
                        // Removes the leaver from the ready set so it holds only connected
                        // players.
                        readyPlayers.Remove(id);
                        // Iterates a copied array so despawning bodies does not change the
                        // sequence being enumerated.
                        foreach (var body in Player.NetworkPlayer.LivePlayers.ToArray())
                        {
                                if (!body || body.owner != id) continue;
                                var controller = body.GetComponent<Interaction.InteractionController>();
                                controller.ServerCancelActiveInteraction();
                                controller.ServerDropAllSlots();
                                controller.CurrentStation?.ServerExit(controller);
                                var departed = body.GetComponent<PirateersSwimmer>();
                                if (departed && departed.harpoon.value is PirateersHarpoon departedHarpoon) departedHarpoon.Release();
                                foreach (var other in Player.NetworkPlayer.LivePlayers)
                                {
                                        var swimmer = other ? other.GetComponent<PirateersSwimmer>() : null;
                                        // Clears any swimmer's rescuer reference to the controller
                                        // that is about to be despawned.
                                        if (swimmer && swimmer.rescuer.value == controller) swimmer.rescuer.value = null;
                                }
                                body.Despawn();
                        }
                }
                /// <summary>
                /// Moves the session into the Nassau scene as the initial transition, so no
                /// returning loot is captured. In physics-test mode it then accepts the first offer
                /// automatically.
                /// </summary>
                async UniTaskVoid InitializeAsync()
                {
                        // Guards against a repeated call starting a second initial transition.
                        if (starting) return;
                        starting = true;
                        await TransitionAsync("PirateersNassau", false, true);
                        if (isServer && physicsTest)
                        {
                                AcceptJob();
                                await UniTask.Delay(300);
                        }
                }
                void Update()
                {
                        // Does nothing until the object is network-spawned.
                        if (!isSpawned) return;
                        // Runs on every peer, the host included. Once the targeted environment
                        // scene is loaded and a local player exists, the peer acknowledges that
                        // transition exactly once.
                        if (environment.value.Length > 0 && transitionId.value != acknowledgedTransition)
                        {
                                var loaded = SceneManager.GetSceneByName(environment.value);
                                if (loaded.isLoaded && Player.NetworkPlayer.Local)
                                {
                                        acknowledgedTransition = transitionId.value;
                                        // Sending the transition ordinal proves readiness for the exact destination being consumed.
                                        ReadyServerRpc(transitionId.value);
                                }
                        }
                        // Everything below is server-only and pauses during travel, after
                        // settlement or once the run has failed.
                        if (!isServer || IsTransitioning || settled || Run && Run.failed.value) return;
                        if (phase.value == PirateersPhase.Loading && Time.unscaledTime >= nextHarbourCheck)
                        {
                                // Example: a check at unscaled time 10.00 schedules the next one
                                // at 10.20, so CanDepart runs at most about five times a second.
                                nextHarbourCheck = Time.unscaledTime + .2f;
                                harbourReady = CanDepart(false, out _);
                                // Departure is automatic: once all checks pass and the ship has
                                // moved far enough from harbourOrigin, Depart starts the voyage
                                // transition.
                                if (harbourReady && PirateersRules.HarbourExit(phase.value, harbourOrigin, ship.transform.position, config.harbourDepartureDistance))
                                {
                                        Depart();
                                        return;
                                }
                        }
                        if (phase.value is PirateersPhase.Sailing or PirateersPhase.Delivering)
                        {
                                // Without a voyage world, the fallback compares z with
                                // destinationDistance - 14. For example, with a distance of 300
                                // any z above 286 counts as arriving.
                                if (GetComponent<PirateersVoyageWorld>()?.AtDestination(ship.transform.position) ?? ship.transform.position.z > config.destinationDistance - 14f) phase.value = PirateersPhase.Delivering;
                                // Automatic delivery runs only when no PirateersDelivery component
                                // is attached; with one, this loop is skipped.
                                for (var i = 0; !Delivery && i < cargo.Count; i++)
                                {
                                        var box = cargo[i];
                                        if (!box || box.Delivered) continue;
                                        var item = box.GetComponent<Physical.PhysicalItem>();
                                        // A box is delivered only when it is free, unheld, untied
                                        // (cleat below 0), off the ship, not wrecked and inside
                                        // the delivery area.
                                        if (item.State == Physical.PhysicalItemState.Free && item.HolderCount == 0 && box.cleat.value < 0 && !ship.Contains(box.transform.position) && box.integrity.value > 0 && InDeliveryArea(box.transform.position)) Deliver(box);
                                }
                        }
                        // Counts playable crew and the living among them. Every dead player is
                        // passed to RecordDeath each frame, and RecordDeath ignores repeats.
                        var crew = 0; var alive = 0;
                        var players = Player.NetworkPlayer.LivePlayers;
                        for (var i = 0; i < players.Count; i++)
                        {
                                var player = players[i];
                                if (!player || !player.IsPlayableRole) continue;
                                crew++;
                                if (player.IsDead) RecordDeath(player.owner);
                                else alive++;
                        }
                        // Crew-recovery case decided by PirateersRules. Ropes and loose ship items
                        // are lost and deaths are cleared, then the session returns to Nassau
                        // without settling.
                        if (PirateersRules.NeedsHubCrewRecovery(phase.value, crew, alive))
                        {
                                ropes.value = 0;
                                PirateersItemLifecycle.LoseLooseShipItems(this, true);
                                deadPlayers.Clear(); deaths.value = 0;
                                TransitionAsync("PirateersNassau", false, false).Forget();
                                return;
                        }
                        // A crew wipe at sea settles with zero pay, then returns after the
                        // four-second delay in ReturnAsync.
                        if (phase.value is PirateersPhase.Sailing or PirateersPhase.Delivering && crew > 0 && alive == 0)
                        {
                                Settle(true);
                                ReturnAsync(true).Forget();
                        }
                }
                /// <summary>
                /// Ownership is not required, so any client may report. The report counts only if
                /// it names the current transition and the sender still has a live body.
                /// </summary>
                [ServerRpc(Channel.ReliableOrdered, requireOwnership: false)]
                void ReadyServerRpc(int id, RPCInfo info = default)
                {
                        if (id == transitionId.value && Player.NetworkPlayer.LivePlayers.Any(p => p && p.owner == info.sender)) readyPlayers.Add(info.sender);
                }
                /// <summary>
                /// Acts only on the server, only from AtNassau, and only with no travel in progress
                /// and no failed run.
                /// </summary>
                public void AcceptJob(int offerIndex = 0)
                {
                        if (!isServer || phase.value != PirateersPhase.AtNassau || IsTransitioning || Run && Run.failed.value) return;
                        var treasury = GetComponent<PirateersTreasury>();
                        // A pending treasury cashout blocks any new contract.
                        if (treasury != null && treasury.pending.value) { notice.value = "Unload recovered treasure at Nassau, or finish cashout with the treasury clerk."; return; }
                        // Emergency rope: a crew with no ropes that cannot afford one gets one for
                        // free. For example, wallet 5 with ropePrice 10 receives a rope, while
                        // wallet 10 receives none and the next check rejects the job.
                        if (ropes.value <= 0 && wallet.value < config.ropePrice) { ropes.value = 1; notice.value = "One emergency rope supplied."; }
                        if (ropes.value <= 0) { notice.value = "Buy at least one rope before taking a job."; return; }
                        IReadOnlyList<PirateersCargo> load;
                        // With a mission board, the chosen offer becomes the cargo, and an empty
                        // result aborts before anything changes. Without a board, the cargo
                        // already created by CreateShipment is used as it is.
                        if (Board)
                        {
                                load = Board.Activate(offerIndex);
                                if (load.Count == 0) return;
                                cargo.Clear(); cargo.AddRange(load);
                        }
                        manifestCount.value = cargo.Count;
                        // Delivery, if attached, is told about the contract once the cargo list is
                        // final.
                        Delivery?.BeginContract(cargo);
                        // Starts a new voyage: the voyage id increments, credited ids and all
                        // counters reset, and settled is cleared so Settle can run again.
                        voyage++; credited.Clear(); delivered.value = destroyed.value = deaths.value = payment.value = cargoPayment.value = 0; deadPlayers.Clear(); settled = false;
                        foreach (var box in cargo)
                        {
                                if (!box) continue;
                                // Accepted boxes become dynamic so they can be carried aboard;
                                // CreateShipment spawns them kinematic.
                                box.accepted.value = true;
                                box.GetComponent<NetworkRigidbody>().isKinematic = false;
                        }
                        phase.value = PirateersPhase.Loading;
                        notice.value = $"Load all {manifestCount.value} loads. Tie-downs are optional. Gather aboard to depart.";
                }
                /// <summary>
                /// Replaces the harbour offer: the old mission cargo is despawned first, and a
                /// failed run gets no new cargo.
                /// </summary>
                void CreateShipment()
                {
                        DiscardMissionCargo();
                        if (Run && Run.failed.value) return;
                        if (Board)
                        {
                                // The mission board creates its own offers; the fixed six-box
                                // layout below is used only when there is no board.
                                Board.CreateOffers(this);
                                return;
                        }
                        shipment++;
                        for (var i = 0; i < 6; i++)
                        {
                                // Boxes 0 to 2 use the wine prefab and boxes 3 to 5 use sugar.
                                // They stand in a row at x 7, with z running from -3 to 3 in steps
                                // of 1.2, and each is moved into this object's scene before it
                                // spawns.
                                var go = UnityProxy.Instantiate(i < 3 ? winePrefab : sugarPrefab, new Vector3(7, 1.1f, -3 + i * 1.2f), Quaternion.identity);
                                SceneManager.MoveGameObjectToScene(go, gameObject.scene);
                                go.GetComponent<Rigidbody>().isKinematic = true;
                                networkManager.Spawn(go);
                                var box = go.GetComponent<PirateersCargo>();
                                // Ids such as shipment:2:4 are unique per shipment and index,
                                // which the credited set relies on.
                                box.cargoId.value = $"shipment:{shipment}:{i}";
                                cargo.Add(box);
                        }
                }
                /// <summary>
                /// Despawns every cargo box that still exists, after letting its physical item
                /// prepare, then empties the list.
                /// </summary>
                void DiscardMissionCargo()
                {
                        foreach (var box in cargo) if (box)
                                {
                                        box.GetComponent<Physical.PhysicalItem>().ServerPrepareForDespawn();
                                        box.Despawn();
                                }
                        cargo.Clear();
                }
                /// <summary>
                /// Offers are regenerated only at Nassau, and regenerating also discards the
                /// current cargo.
                /// </summary>
                public void RefreshOffers() { if (isServer && phase.value == PirateersPhase.AtNassau) CreateShipment(); }
                /// <summary>
                /// Checks run in order and the first failure supplies the reason. returning means
                /// the trip from Settled back to Nassau; otherwise it is the trip from Loading out
                /// to the voyage.
                /// </summary>
                public bool CanDepart(bool returning, out string reason)
                {
                        reason = "";
                        // A failed run blocks departure but still allows the return trip.
                        if (Run && Run.failed.value && !returning) { reason = "Blackbeard's Tribute was missed. Restart the run."; return false; }
                        if (IsTransitioning) { reason = "The crew is already travelling."; return false; }
                        if (!returning && phase.value != PirateersPhase.Loading || returning && phase.value != PirateersPhase.Settled) { reason = "No departure available."; return false; }
                        if (!Player.NetworkPlayer.LivePlayers.Any(p => p && p.IsPlayableRole && !p.IsDead)) { reason = "A living crew is required to depart."; return false; }
                        var anchor = ship.GetComponentInChildren<PirateersAnchorRope>();
                        if (anchor != null && !anchor.Ready) { reason = "Recover and stow the anchor before travelling."; return false; }
                        // Any harpoon on this ship with a bolt out or an occupied reel blocks
                        // travel.
                        foreach (var harpoon in PirateersHarpoon.Live) if (harpoon && harpoon.Vessel == ship)
                                {
                                        var reel = harpoon.GetComponentInChildren<PirateersHarpoonReel>();
                                        if (harpoon.activeBolt.value || reel != null && reel.IsOccupied) { reason = "Recover or release the harpoon line before travelling."; return false; }
                                }
                        foreach (var player in Player.NetworkPlayer.LivePlayers)
                        {
                                if (!player || !player.IsPlayableRole || player.IsDead) continue;
                                // Each living crew member must be inside the ship or on the
                                // lookout. To depart they may stay at any station except the
                                // lookout ladder; to return they must have left every station.
                                if ((ship.Contains(player.transform.position) || ship.OnLookout(player.transform.position)) && (returning ? player.GetComponent<Interaction.InteractionController>().CurrentStation == null : player.GetComponent<Interaction.InteractionController>().CurrentStation is not PirateersLookoutLadder)) continue;
                                    reason = "All living crew must be aboard and leave their stations."; return false;
                        }
                        // Boxes with integrity 0 are exempt, so a wrecked box never blocks
                        // departure.
                        if (!returning && cargo.Any(b => b && b.integrity.value > 0 && !ship.Contains(b.transform.position))) { reason = "Load every surviving box aboard."; return false; }
                        // The shop check may overwrite reason with its own message.
                        if (!returning && Shop && !Shop.CanCheckout(this, out reason)) return false;
                        return true;
                }
                public void Depart()
                {
                        if (!isServer) return;
                        // Shop.Prepare runs only after every departure check passes, and either
                        // kind of failure is shown as the notice.
                        if (!CanDepart(false, out var reason) || Shop && !Shop.Prepare(this, out reason)) { notice.value = reason; return; }
                        TransitionAsync("PirateersVoyage", true, false).Forget();
                }
                public void FinishDelivery()
                {
                        // The manual finish applies only without a PirateersDelivery component,
                        // and only once per voyage.
                        if (!isServer || Delivery || phase.value != PirateersPhase.Delivering || settled) return;
                        Settle(false);
                }
                /// <summary>Settles the active voyage once.</summary>
                public void FailVoyage(bool crewWipe)
                {
                        // Only an unsettled voyage that is at sea can fail.
                        if (!isServer || settled || IsTransitioning || phase.value is not (PirateersPhase.Sailing or PirateersPhase.Delivering)) return;
                        // crewWipe is forwarded so LoseLooseShipItems can tell a lost crew from a
                        // lost ship.
                        Settle(true, crewWipe);
                        if (!crewWipe) notice.value = "The ship sank. Loose supplies and cargo were lost. Installed equipment will be restored at Nassau.";
                        // A crew wipe waits four seconds before returning; a sinking with
                        // survivors returns at once.
                        ReturnAsync(crewWipe).Forget();
                }
                void Deliver(PirateersCargo box)
                {
                        // credited.Add returns false for an id already delivered or destroyed, so
                        // no box is paid twice.
                        if (!credited.Add(box.cargoId.value)) return;
                        box.MarkDelivered();
                        delivered.value++;
                        // The economy config values the box from its value and integrity; without
                        // one, the raw value is used. The sum is computed as a long and passed
                        // through ClampMoney.
                        cargoPayment.value = PirateersEconomyConfig.ClampMoney(cargoPayment.value + (long)(economy ? economy.Payment(box.value.value, box.integrity.value) : box.value.value));
                        // A box still tied to a cleat gives its rope back, so 2 ropes become 3.
                        if (box.cleat.value >= 0) { box.cleat.value = -1; ropes.value++; }
                        box.GetComponent<Physical.PhysicalItem>().ServerPrepareForDespawn();
                        box.Despawn();
                        notice.value = $"Delivered {delivered.value}/{manifestCount.value}. Finish delivery with the dockmaster.";
                }

                /// <summary>Single validated inspection transaction.</summary>
                public bool CommitInspectedDelivery(PirateersCargo[] loads, int bonus)
                {
                        // Every load is validated before any is delivered, so the batch is all or
                        // nothing. A null box, a box not in this contract or one already credited
                        // rejects the whole call.
                        if (!isServer || settled || phase.value != PirateersPhase.Delivering || !economy || loads.Any(c => !c || !cargo.Contains(c) || credited.Contains(c.cargoId.value))) return false;
                        foreach (var box in loads) Deliver(box);
                        // A negative bonus counts as 0.
                        cargoPayment.value = PirateersEconomyConfig.ClampMoney(cargoPayment.value + (long)System.Math.Max(0, bonus));
                        // Settles immediately, so no further deliveries are credited after the
                        // inspection.
                        Settle(false);
                        return true;
                }
                public void DestroyCargo(PirateersCargo box)
                {
                        // Skips boxes already delivered or credited, so a box destroyed twice, or
                        // after delivery, is counted once.
                        if (!isServer || !box || box.Delivered || credited.Contains(box.cargoId.value)) return;
                        credited.Add(box.cargoId.value);
                        destroyed.value++;
                        box.GetComponent<Physical.PhysicalItem>().ServerPrepareForDespawn();
                        box.Despawn();
                }
                public void RecordDeath(PlayerID? id)
                {
                        // Counts each player once per voyage; deadPlayers is cleared by AcceptJob
                        // and by crew recovery.
                        if (isServer && id.HasValue && deadPlayers.Add(id.Value)) deaths.value++;
                }
                void Settle(bool wipe, bool crewWipe = true)
                {
                        // Only the first call per voyage changes the wallet.
                        if (settled) return;
                        settled = true;
                        // Example: cargoPayment 300 with 2 deaths and a deathPenalty of 50 gives a
                        // payment of 200; a wipe pays 0.
                        payment.value = wipe ? 0 : PirateersEconomyConfig.ClampMoney(cargoPayment.value - deaths.value * (long)config.deathPenalty);
                        wallet.value = PirateersEconomyConfig.ClampMoney((long)wallet.value + payment.value);
                        phase.value = PirateersPhase.Settled;
                        if (wipe)
                        {
                                // A wipe also loses the ropes and loose items and destroys the
                                // remaining cargo, which then counts toward destroyed.
                                ropes.value = 0;
                                PirateersItemLifecycle.LoseLooseShipItems(this, crewWipe);
                                foreach (var box in cargo.ToArray()) if (box) DestroyCargo(box);
                        }
                        var treasury = GetComponent<PirateersTreasury>();
                        // Without a wipe, a treasury receives the voyage id, the payment and the
                        // uncovered penalty; 2 deaths at 200 against 300 of cargo leaves 100. In
                        // every other case the run records the payment directly, except in physics
                        // tests.
                        if (!wipe && treasury) treasury.Begin($"voyage:{voyage}", payment.value, Mathf.Max(0, deaths.value * config.deathPenalty - cargoPayment.value));
                        else if (!physicsTest && Run) Run.CompleteVoyage($"voyage:{voyage}", payment.value);
                        // After a normal settlement in a failed run, the session returns to Nassau
                        // by itself.
                        if (Run && Run.failed.value && !wipe) ReturnAsync(false).Forget();
                        // The missing count is derived: a manifest of 6 with 4 delivered and 1
                        // destroyed reports 1 missing.
                        notice.value = $"{(wipe ? "Crew lost" : "Shipment settled")}: {delivered.value} delivered, {destroyed.value} destroyed, {manifestCount.value - delivered.value - destroyed.value} missing. Deaths {deaths.value}. Paid {payment.value} coins.";
                }
                public void BuyRope()
                {
                        // Ropes can be bought only at Nassau or while loading.
                        if (!isServer || phase.value is not (PirateersPhase.AtNassau or PirateersPhase.Loading)) return;
                        // The price and count rules live in PirateersRules.BuyRope; on refusal,
                        // only the notice changes.
                        if (!PirateersRules.BuyRope(wallet.value, ropes.value, config.ropePrice, out var money, out var newRopes)) { notice.value = $"A rope costs {config.ropePrice} coins."; return; }
                        wallet.value = money; ropes.value = newRopes;
                }
                public void Return()
                {
                        // Uses the departure checks in returning mode, which requires the Settled
                        // phase.
                        if (isServer && CanDepart(true, out _)) ReturnAsync(false).Forget();
                }
                async UniTaskVoid ReturnAsync(bool wipe)
                {
                        // After a wipe, the return waits four seconds.
                        if (wipe) await UniTask.Delay(4000);
                        // The object may have been destroyed or despawned during the delay.
                        if (this && isSpawned) await TransitionAsync("PirateersNassau", false, false);
                }
                async UniTask TransitionAsync(string target, bool voyageTarget, bool initial)
                {
                        // Only the server performs the scene handoff.
                        if (!isServer) return;
                        var old = environment.value;
                        // Outbound travel uses Transitioning and inbound travel uses Returning;
                        // both make IsTransitioning true, which blocks most other actions.
                        phase.value = voyageTarget ? PirateersPhase.Transitioning : PirateersPhase.Returning;
                        // transitionId is bumped and readyPlayers cleared before environment
                        // changes, so only acknowledgements for this destination count.
                        transitionId.value++; readyPlayers.Clear(); environment.value = target; ship.Frozen = true;
                        var positions = new Dictionary<PirateersCargo, (Vector3, Quaternion, bool)>();
                        var itemPositions = new Dictionary<PirateersItem, (Vector3, Quaternion, bool)>();
                        var crewPoses = new Dictionary<Player.NetworkPlayer, (Vector3, Quaternion)>();
                        // Crew poses are stored relative to the ship, so they can be reapplied
                        // after the ship moves.
                        foreach (var crew in Player.NetworkPlayer.LivePlayers)
                                if (crew && crew.IsPlayableRole)
                                        crewPoses[crew] = (ship.transform.InverseTransformPoint(crew.transform.position), Quaternion.Inverse(ship.transform.rotation) * crew.transform.rotation);
                        // Everyone leaves their station and drops held or dragged items before
                        // cargo and items are recorded.
                        foreach (var player in Player.NetworkPlayer.LivePlayers)
                        {
                                if (!player || !player.IsPlayableRole) continue;
                                var controller = player.GetComponent<Interaction.InteractionController>();
                                controller.CurrentStation?.ServerExit(controller);
                                controller.ServerDropHeldItems();
                                controller.DraggedItem?.ServerDrop(controller);
                        }
                        // Loot is captured only on a normal return; the initial move to Nassau and
                        // departures skip it.
                        if (!voyageTarget && !initial) GetComponent<PirateersTreasury>()?.CaptureReturningLoot(this);
                        foreach (var box in cargo) if (box)
                                {
                                        var body = box.GetComponent<Rigidbody>();
                                        // Each box keeps its ship-local pose and its original
                                        // kinematic flag, and is made kinematic for the move.
                                        positions[box] = (ship.transform.InverseTransformPoint(box.transform.position), Quaternion.Inverse(ship.transform.rotation) * box.transform.rotation, body.isKinematic);
                                        SetNetworkKinematic(body, true);
                                }
                        // Only purchased items resting aboard and unheld are carried over; other
                        // items are not recorded.
                        foreach (var item in PirateersItem.Live) if (item && item.purchased.value && item.Physical && item.Physical.HolderCount == 0 && ship.Contains(item.transform.position))
                                {
                                        var body = item.GetComponent<Rigidbody>();
                                        if (!body) continue;
                                        itemPositions[item] = (ship.transform.InverseTransformPoint(item.transform.position), Quaternion.Inverse(ship.transform.rotation) * item.transform.rotation, body.isKinematic);
                                        SetNetworkKinematic(body, true);
                                }
                        // Playable crew are locked and every observer freezes the ship for the
                        // duration of the handoff.
                        foreach (var p in Player.NetworkPlayer.LivePlayers) if (p && p.IsPlayableRole) p.ServerSetGameplayLocked(true);
                        FreezeObserversRpc(true);
                        try
                        {
                                // The destroy token cancels the waits if this object is destroyed,
                                // and the resulting cancellation lands in the catch block like any
                                // other failure.
                                await UniTask.Delay(700, cancellationToken: destroyCancellationToken);
                                var targetScene = SceneManager.GetSceneByName(target);
                                // Unless it is already loaded, the destination is loaded
                                // additively through the network scene module; a null operation is
                                // treated as a failure.
                                if (!targetScene.isLoaded) { var load = networkManager.sceneModule.LoadSceneAsync(target, LoadSceneMode.Additive) ?? throw new System.InvalidOperationException("Environment could not load."); await load.ToUniTask(cancellationToken: destroyCancellationToken); }
                                var deadline = Time.realtimeSinceStartup + 30f;
                                // Waits until every live player with an owner has acknowledged
                                // this transitionId. It polls every 100 ms and fails after 30
                                // seconds of real time.
                                while (Player.NetworkPlayer.LivePlayers.Any(p => p && p.owner != null && !readyPlayers.Contains(p.owner.Value)))
                                {
                                        if (Time.realtimeSinceStartup > deadline) throw new System.TimeoutException("A peer did not finish loading the environment.");
                                        await UniTask.Delay(100, cancellationToken: destroyCancellationToken);
                                }
                                // The voyage layout is prepared and the shop committed only after
                                // every peer has the scene, and before the old scene is unloaded.
                                if (voyageTarget) GetComponent<PirateersVoyageWorld>()?.PrepareLayout();
                                if (voyageTarget && Shop) Shop.Commit(this);
                                // The previous environment is unloaded only if it differs from the
                                // target; the first transition has none.
                                if (old.Length > 0 && old != target)
                                {
                                        var oldScene = SceneManager.GetSceneByName(old);
                                        if (oldScene.isLoaded)
                                        {
                                                var unload = networkManager.sceneModule.UnloadSceneAsync(old, UnloadSceneOptions.None);
                                                if (unload != null) await unload.ToUniTask(cancellationToken: destroyCancellationToken);
                                        }
                                }
                                // The voyage uses its entry pose; a harbour arrival uses the
                                // configured berth, or the origin in physics tests.
                                ship.Place(voyageTarget ? PirateersVoyageEntry.Position : (physicsTest ? Vector3.zero : config.harbourBerth), voyageTarget ? PirateersVoyageEntry.Rotation : Quaternion.identity);
                                if (voyageTarget && Shop) Shop.ApplyArrival(this);
                                // A ship without a hand-control component arrives anchored, with
                                // sail and steering at zero.
                                if (!ship.GetComponentInChildren<PirateersHandControl>()) { ship.anchor.value = true; ship.sail.value = 0; ship.Steering = 0; }
                                // Each box goes back to its ship-local pose on the moved ship and
                                // gets its original kinematic flag back; dynamic bodies also have
                                // their velocities zeroed.
                                foreach (var pair in positions) if (pair.Key)
                                        {
                                                var body = pair.Key.GetComponent<Rigidbody>();
                                                body.position = ship.transform.TransformPoint(pair.Value.Item1);
                                                body.rotation = ship.transform.rotation * pair.Value.Item2;
                                                SetNetworkKinematic(body, pair.Value.Item3);
                                                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                                                pair.Key.SuppressImpacts(0.75f);
                                        }
                                // Carried-over items are restored the same way, and loot also gets
                                // the impact suppression.
                                foreach (var pair in itemPositions) if (pair.Key)
                                        {
                                                var body = pair.Key.GetComponent<Rigidbody>();
                                                body.position = ship.transform.TransformPoint(pair.Value.Item1);
                                                body.rotation = ship.transform.rotation * pair.Value.Item2;
                                                SetNetworkKinematic(body, pair.Value.Item3);
                                                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                                                pair.Key.GetComponent<PirateersLoot>()?.SuppressImpacts(0.75f);
                                        }
                                foreach (var player in Player.NetworkPlayer.LivePlayers) if (player && player.IsPlayableRole)
                                        {
                                                // On arrival at Nassau, dead crew are revived and
                                                // their swimmer state is reset.
                                                if (!voyageTarget) { player.ServerRevive(); player.GetComponent<PirateersSwimmer>().ServerReset(); }
                                                var active = Player.NetworkPlayer.LivePlayers.ToList();
                                                var index = active.IndexOf(player);
                                                // Departing crew keep their recorded pose. Otherwise
                                                // each player gets a spot from their live-player
                                                // index: index 3 gives x 0.75 and z -1 + 1 * 2 = 1,
                                                // at height 1.1.
                                                var safe = voyageTarget && crewPoses.TryGetValue(player, out var pose) ? pose : (new Vector3(index % 2 == 0 ? -.75f : .75f, 1.1f, -1f + index / 2 * 2f), Quaternion.identity);
                                                var worldRotation = ship.transform.rotation * safe.Item2;
                                                // Only the yaw of the ship-relative rotation is
                                                // kept, so players are placed upright.
                                                player.GetComponent<Interaction.InteractionController>().ServerPlaceAt(ship.transform.TransformPoint(safe.Item1), Quaternion.Euler(0f, worldRotation.eulerAngles.y, 0f), false);
                                        }
                                // Arriving at Nassau resets fire, hazards, hull, anchor, sail
                                // rope, sail and wheel for the harbour.
                                if (!voyageTarget)
                                {
                                        GetComponent<PirateersFire>()?.Clear();
                                        GetComponent<PirateersHazards>()?.Clear();
                                        ship.GetComponent<PirateersHull>()?.Restore();
                                        ship.GetComponentInChildren<PirateersAnchorRope>()?.DeployForHarbour();
                                        ship.GetComponentInChildren<PirateersSailRope>()?.TieForHub();
                                        ship.sail.value = 0;
                                        ship.GetComponentInChildren<PirateersWheel>()?.ResetForHub();
                                        var treasury = GetComponent<PirateersTreasury>();
                                        treasury?.Arrive();
                                        var recovering = treasury && treasury.pending.value;
                                        // With treasure pending, the cargo is discarded and no
                                        // offer appears until cashout; otherwise new offers are
                                        // created.
                                        if (recovering) DiscardMissionCargo(); else CreateShipment();
                                        // The shop restocks unless the run has failed.
                                        if (Shop && (!Run || !Run.failed.value)) Shop.Restock(this);
                                        // harbourOrigin is taken after placement, so the departure
                                        // distance is measured from the berth. settled is cleared
                                        // for the next contract.
                                        harbourOrigin = ship.transform.position; harbourReady = false; nextHarbourCheck = 0; phase.value = PirateersPhase.AtNassau; settled = false;
                                        notice.value = recovering ? "Nassau: unload recovered treasure in the marked treasury receiving area. Finish cashout there before taking a new job." : "Nassau: choose a contract and stage supplies at the dock.";
                                }
                                else
                                {
                                        // Departure finishes the shop's work before sailing
                                        // starts.
                                        if (Shop) Shop.FinishDeparture();
                                        phase.value = PirateersPhase.Sailing;
                                        notice.value = "Read the stern wall chart for the delivery island. Deploy sails and grip the wheel.";
                                }
                        }
                        catch (System.Exception e)
                        {
                                // When a departure fails, its shop changes are rolled back first.
                                if (voyageTarget && Shop) Shop.Rollback(this);
                                // A failed scene handoff can otherwise strand cargo kinematic forever.
                                foreach (var pair in positions) if (pair.Key) SetNetworkKinematic(pair.Key.GetComponent<Rigidbody>(), pair.Value.Item3);
                                foreach (var pair in itemPositions) if (pair.Key) SetNetworkKinematic(pair.Key.GetComponent<Rigidbody>(), pair.Value.Item3);
                                // If the old environment is still loaded, the destination is
                                // unloaded if it loaded and environment points back at the old
                                // scene. If the old scene is gone, environment stays on the
                                // target.
                                if (old.Length > 0 && old != target) { Scene loaded = SceneManager.GetSceneByName(old); if (loaded.isLoaded) { loaded = SceneManager.GetSceneByName(target); if (loaded.isLoaded) { var unload = networkManager.sceneModule.UnloadSceneAsync(target, UnloadSceneOptions.None); if (unload != null) await unload.ToUniTask(); } environment.value = old; } }
                                // Phase falls back to Loading after a failed departure or to
                                // Settled after a failed return, so the same trip can be tried
                                // again. The exception is logged, not rethrown.
                                notice.value = "Travel failed: " + e.Message; phase.value = voyageTarget ? PirateersPhase.Loading : PirateersPhase.Settled; Debug.LogException(e, this);
                        }
                        finally
                        {
                                // Cleanup is skipped if the object no longer exists after the
                                // awaits.
                                if (this)
                                {
                                        // Ship and crew stay frozen and locked only when the run
                                        // has failed; otherwise both are released.
                                        ship.Frozen = Run && Run.failed.value; FreezeObserversRpc(false);
                                        foreach (var p in Player.NetworkPlayer.LivePlayers) if (p) p.ServerSetGameplayLocked(Run && Run.failed.value);
                                }
                        }
                }
                /// <summary>
                /// Sets the flag through NetworkRigidbody when one is present and on the plain body
                /// otherwise; a null body is ignored.
                /// </summary>
                static void SetNetworkKinematic(Rigidbody body, bool value)
                {
                        if (!body) return;
                        var network = body.GetComponent<NetworkRigidbody>();
                        if (network) network.isKinematic = value; else body.isKinematic = value;
                }
                /// <summary>
                /// runLocally means the server applies the freeze as well.
                /// </summary>
                [ObserversRpc(Channel.ReliableOrdered, runLocally: true)]
                void FreezeObserversRpc(bool frozen)
                {
                        // A failed run keeps the ship frozen whatever the argument.
                        ship.Frozen = frozen || Run && Run.failed.value;
                        // On unfreeze, this object's scene becomes the active scene again.
                        if (!frozen) SceneManager.SetActiveScene(gameObject.scene);
                }
                /// <summary>Procedural voyage target after its island is built; harbour and test scenes use the fixed layout.</summary>
                public Vector3 DeliveryTarget(bool aboard)
                {
                        // Without a voyage world, fixed rules based on destinationDistance supply
                        // the target.
                        var world = GetComponent<PirateersVoyageWorld>();
                        if (world == null) return PirateersNavigationRules.DeliveryTarget(config.destinationDistance, aboard);
                        return world.DeliveryTarget(aboard);
                }
                bool InDeliveryArea(Vector3 p)
                {
                        // Without a voyage world, the receiving area comes from the same fixed
                        // rules.
                        var world = GetComponent<PirateersVoyageWorld>();
                        if (world == null) return PirateersNavigationRules.InReceivingArea(p, config.destinationDistance);
                        return world.InDeliveryArea(p);
                }
                protected override void OnDespawned()
                {
                        // Removes the leave handler that OnSpawned added.
                        if (networkManager) networkManager.onPlayerLeft -= OnCrewLeft;
                        if (Current == this) Current = null;
                        base.OnDespawned();
                }
                protected override void OnDestroy()
                {
                        // Current is cleared even if the base OnDestroy throws.
                        try { base.OnDestroy(); } finally { if (Current == this) Current = null; }
                }
        }
}
