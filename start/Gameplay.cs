using System.Linq;
using Interaction;
using Physical;
using Pirateers;
using Player;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Start
{
    /// <summary>The gameplay scene as the editor holds it, built in code and hosted.</summary>
    public static class Gameplay
    {
        public const string SceneName = "PirateersGameplay";
        public static GameObject LocalPlayer { get; private set; }
        public static Debugging.PauseMenuView PauseMenu { get; private set; }
        static GameObject crew;
        static ushort players;

        /// <summary>Hosts the scene and builds what it holds, anew each time the scene loads again, as on a restart; the voyage scene is filled when it loads.</summary>
        public static void Start()
        {
            Host.Start(SceneName);
            players = 1;
            SceneManager.sceneLoaded += (scene, mode) => { if (scene.name == SceneName) Build(); };
            SceneManager.sceneLoaded += Voyage.Loaded;
            Build();
        }

        /// <summary>
        /// Spawns what the scene holds in order: the water, the ship with its installed sail and
        /// anchor, the HUD, the session, the dock's and the delivery island's fixed points, the
        /// scene flow, the pause menu (closed), and last a crew member on deck for each player.
        /// </summary>
        static void Build()
        {
            var config = ScriptableObject.CreateInstance<PirateersConfig>();
            var economy = ScriptableObject.CreateInstance<PirateersEconomyConfig>();
            var fluid = ScriptableObject.CreateInstance<PirateersFluidConfig>();
            var capstan = ScriptableObject.CreateInstance<PirateersCapstanConfig>();

            Host.Spawn(Water(config), Vector3.zero, Quaternion.identity);
            GameObject sail = Prefabs.Sail(), anchor = Prefabs.Anchor(), expansion = Prefabs.CargoExpansion();
            var ship = Host.Spawn(Prefabs.Ship(config, fluid, capstan, sail, anchor, expansion), config.harbourBerth, Quaternion.identity).GetComponent<PirateersShip>();
            Install(ship, sail, PirateersItemKind.Sail);
            Install(ship, anchor, PirateersItemKind.Anchor);
            var notice = Host.Spawn(Hud(), Vector3.zero, Quaternion.identity).transform.GetComponentInChildren<TMP_Text>();
            var session = Host.Spawn(Session(config, economy, ship, notice, expansion), Vector3.zero, Quaternion.identity).GetComponent<PirateersSessionState>();
            Host.Spawn(Dock(), Vector3.zero, Quaternion.identity);
            Host.Spawn(Weather(), Vector3.zero, Quaternion.identity);
            new GameObject("Scene flow", typeof(Creator.SceneFlow));
            var menu = new GameObject("Pause menu", typeof(Canvas));
            menu.SetActive(false);
            PauseMenu = menu.AddComponent<Debugging.PauseMenuView>();
            crew = Prefabs.Crew(config, session.GetComponent<PirateersCombatMode>().config);
            for (ushort id = 0; id < players; id++) Board(id);
        }

        /// <summary>
        /// Another player joins: the network spawns the crew prefab for the new client on deck,
        /// beside those before; the host plays on as before.
        /// </summary>
        public static GameObject Join() => Board(players++);

        /// <summary>The crew prefab spawned on deck for a player's client and given to that player.</summary>
        static GameObject Board(ushort id)
        {
            Transform ship = PirateersSessionState.Current.ship.transform;
            GameObject player = Host.Spawn(crew, ship.TransformPoint(new Vector3(-.75f + .8f * id, 1.1f, -1f)), Quaternion.identity);
            player.GetComponent<NetworkIdentity>().GiveOwnership(new PlayerID(id));
            if (new PlayerID(id) == NetworkManager.main.localPlayer) LocalPlayer = player;
            return player;
        }

        /// <summary>The host's input drives player number (1 the host, 2 the first to join) from now on; the other players' clients run on idle.</summary>
        public static bool Choose(int number)
        {
            NetworkPlayer chosen = NetworkPlayer.LivePlayers.FirstOrDefault(p => p && p.owner == new PlayerID((ushort)(number - 1)));
            if (!chosen) return false;
            NetworkManager.main.localPlayer = chosen.owner.Value;
            LocalPlayer = chosen.gameObject;
            return true;
        }

        /// <summary>Player number (2 the first to join, ...) leaves the session: the network tells the game so; the host's input plays the host again if it played him.</summary>
        public static bool Leave(int number)
        {
            var id = new PlayerID((ushort)(number - 1));
            if (number < 2 || !NetworkPlayer.LivePlayers.Any(p => p && p.owner == id)) return false;
            NetworkManager.main.Leave(id);
            if (NetworkManager.main.localPlayer == id) Choose(1);
            return true;
        }

        /// <summary>An input action of the local player by name, or one the game made under that name.</summary>
        public static InputAction Action(string name) =>
            (LocalPlayer ? LocalPlayer.GetComponent<PlayerMotor>().GetAction(name) ?? InputAction.Find(name, LocalPlayer) : null) ?? InputAction.Find(name);

        static GameObject Water(PirateersConfig config)
        {
            GameObject root = PlayerLoop.Prefab("Water", typeof(MeshFilter), typeof(MeshRenderer));
            root.AddComponent<PirateersWater>().config = config;
            root.AddComponent<PirateersSeaEffects>();
            return root;
        }

        /// <summary>
        /// The weather over the sea, with a profile for each kind, its presentation around the
        /// viewer, and the sun it dims. The kinds the weather rolls keep their waves under 0.85,
        /// so no crest lifts a hull over a shore 0.9 m above the sea.
        /// </summary>
        static GameObject Weather()
        {
            GameObject root = PlayerLoop.Prefab("Weather");
            PirateersWeather weather = root.AddComponent<PirateersWeather>();
            weather.profiles = new[]
            {
                Profile(PirateersWeatherKind.Clear, .6f, 2, 0, 0, 0, 225, 0, new Color(.55f, .75f, .9f)),
                Profile(PirateersWeatherKind.Rain, .75f, 4, .7f, 0, .1f, 150, .2f, new Color(.45f, .5f, .55f)),
                Profile(PirateersWeatherKind.Storm, .84f, 6, 1, 0, .2f, 90, .3f, new Color(.25f, .28f, .32f)),
                Profile(PirateersWeatherKind.Snow, .7f, 3, 0, .8f, .2f, 120, 1, new Color(.8f, .83f, .88f)),
                Profile(PirateersWeatherKind.Hurricane, 2, 12, 1, 0, .4f, 70, .4f, new Color(.2f, .22f, .25f)),
                Profile(PirateersWeatherKind.Mist, .4f, 1, 0, 0, 1, 60, .1f, new Color(.7f, .75f, .78f))
            };
            root.AddComponent<PirateersWeatherPresentation>();
            Prefabs.Child(root, "Sun", Vector3.zero).AddComponent<Light>().type = LightType.Directional;
            return root;
        }

        static PirateersWeatherProfile Profile(PirateersWeatherKind kind, float waves, float wind, float rain, float snow, float mist, float visibility, float cold, Color sky)
        {
            var profile = ScriptableObject.CreateInstance<PirateersWeatherProfile>();
            profile.name = kind.ToString();
            profile.kind = kind;
            profile.state = new PirateersWeatherState { waves = waves, wind = wind, rain = rain, snow = snow, mist = mist, visibility = visibility, cold = cold, sky = sky };
            return profile;
        }

        /// <summary>Spawns a piece of equipment into the ship's rig socket of its kind.</summary>
        static void Install(PirateersShip ship, GameObject prefab, PirateersItemKind kind)
        {
            ItemSocket socket = ship.GetComponent<PirateersEquipmentRig>().sockets.First(s => s.kind == kind).socket;
            GameObject item = Host.Spawn(prefab, socket.SnapPoint.position, socket.SnapPoint.rotation);
            socket.ServerPlace(item.GetComponent<PhysicalItem>());
        }

        static GameObject Hud()
        {
            GameObject root = PlayerLoop.Prefab("HUD", typeof(RectTransform), typeof(Canvas));
            Prefabs.Ui(root, "Notice").AddComponent<TextMeshProUGUI>();
            root.AddComponent<InteractionPromptView>().text = Prefabs.Ui(root, "Prompt").AddComponent<TextMeshProUGUI>();
            root.AddComponent<PirateersUiBootstrap>();
            GameObject marker = Prefabs.Ui(root, "Objective marker");
            Prefabs.Ui(marker, "Glyph").AddComponent<TextMeshProUGUI>();
            Prefabs.Ui(marker, "Label").AddComponent<TextMeshProUGUI>();
            root.AddComponent<PirateersObjectives>().markerPrototype = marker.GetComponent<RectTransform>();
            return root;
        }

        /// <summary>
        /// The session and everything it keeps beside it: delivery, run calendar, mission board,
        /// shop, treasury, voyage world, combat mode, fire, explosions, the mechanisms' sounds and presentation.
        /// </summary>
        static GameObject Session(PirateersConfig config, PirateersEconomyConfig economy, PirateersShip ship, TMP_Text notice, GameObject expansion)
        {
            GameObject root = PlayerLoop.Prefab("Session");
            PirateersSessionState session = root.AddComponent<PirateersSessionState>();
            session.config = config;
            session.economy = economy;
            session.ship = ship;
            session.winePrefab = Prefabs.Cargo("Wine", PirateersCargoKind.Wine, config);
            session.sugarPrefab = Prefabs.Cargo("Sugar", PirateersCargoKind.Sugar, config);
            root.AddComponent<PirateersDelivery>();
            root.AddComponent<PirateersRunProgress>();
            PirateersMissionBoard board = root.AddComponent<PirateersMissionBoard>();
            board.runSeed.value = 1;
            board.definitions = new[]
            {
                Contract("Wine run", new Color(.7f, .1f, .2f), new PirateersContractLoad { prefab = session.winePrefab, count = 3, value = 10 }),
                Contract("Sugar run", Color.white, new PirateersContractLoad { prefab = session.sugarPrefab, count = 3, value = 10 }),
                Contract("Mixed hold", Color.yellow, new PirateersContractLoad { prefab = session.winePrefab, count = 2, value = 12 },
                    new PirateersContractLoad { prefab = session.sugarPrefab, count = 2, value = 12 },
                    new PirateersContractLoad { prefab = Prefabs.Turkey(config), count = 1, value = 12 },
                    new PirateersContractLoad { prefab = Prefabs.Gunpowder(config), count = 1, value = 12 })
            };
            board.heavyWine = Prefabs.Cargo("Heavy wine", PirateersCargoKind.HeavyWine, config);
            board.heavySugar = Prefabs.Cargo("Heavy sugar", PirateersCargoKind.HeavySugar, config);
            PirateersItemDefinition[] goods = root.AddComponent<PirateersShop>().stock = Prefabs.Goods(ship.GetComponent<PirateersHull>().fluidConfig, expansion);
            root.GetComponent<PirateersShop>().stagingZone = new Bounds(new Vector3(9, 1.5f, 5), new Vector3(9, 3, 3));
            root.AddComponent<PirateersTreasury>();
            PirateersVoyageWorld world = root.AddComponent<PirateersVoyageWorld>();
            world.navigationPrefabs = new[] { Prefabs.NavigationTool("Compass", PirateersItemKind.Compass), Prefabs.NavigationTool("Map", PirateersItemKind.Map), Prefabs.NavigationTool("Spyglass", PirateersItemKind.Spyglass) };
            world.treasurePrefab = Prefabs.Treasure();
            world.powderSupply = goods.First(d => d.kind == PirateersItemKind.PowderCharge);
            world.ballSupply = goods.First(d => d.kind == PirateersItemKind.Cannonball);
            root.AddComponent<PirateersCombatMode>().config = ScriptableObject.CreateInstance<PirateersDirectionalCombatConfig>();
            world.enemyActorPrefab = Prefabs.Pirate(root.GetComponent<PirateersCombatMode>().config);
            world.enemyShipPrefab = Prefabs.EnemyShip(config, ship.GetComponent<PirateersHull>().fluidConfig, ship.GetComponentInChildren<PirateersAnchorRope>().config);
            root.AddComponent<PirateersFire>();
            root.AddComponent<PirateersHazards>();
            PirateersMechanismAudio mechanisms = root.AddComponent<PirateersMechanismAudio>();
            mechanisms.rope = new AudioClip { name = "Rope" };
            mechanisms.knot = new AudioClip { name = "Knot" };
            mechanisms.anchor = new AudioClip { name = "Anchor" };
            root.AddComponent<PirateersPresentation>().noticeText = notice;
            return root;
        }

        /// <summary>One of the board's contracts: its loads, named and coloured.</summary>
        static PirateersContractDefinition Contract(string name, Color color, params PirateersContractLoad[] loads)
        {
            var contract = ScriptableObject.CreateInstance<PirateersContractDefinition>();
            contract.name = contract.contractKey = contract.displayName = name;
            contract.color = color;
            contract.loads = loads;
            return contract;
        }

        /// <summary>
        /// The quay beside the berth, where the board's offers are staged 8 m apart, with a
        /// contract board at each offer, the rope supplies within reach of the starboard side,
        /// behind them the shop's goods and its checkout, and the treasury at the quay's far end.
        /// The PirateersNassau scene loads empty here, so the quay stands in this scene.
        /// </summary>
        static GameObject Dock()
        {
            GameObject root = PlayerLoop.Prefab("Nassau dock");
            BoxCollider quay = Prefabs.Child(root, "Quay", new Vector3(15.2f, .4f, 4)).AddComponent<BoxCollider>();
            quay.size = new Vector3(26, 1, 22);
            for (int offer = 0; offer < 3; offer++)
            {
                PirateersAction board = Prefabs.Action(root, $"Contract board {offer + 1}", PirateersActionKind.Accept, new Vector3(3.5f + offer * 8, 2.4f, -1), new Vector3(.1f, 1.2f, 2));
                PirateersMissionMarker marker = board.gameObject.AddComponent<PirateersMissionMarker>();
                marker.offerIndex = offer;
            }
            Prefabs.Action(root, "Rope supplies", PirateersActionKind.BuyRope, new Vector3(3.5f, 1.6f, 2), new Vector3(.6f, .6f, .6f));
            Shop(root);
            Treasury(root);
            return root;
        }

        /// <summary>The shop's checkout in the buy area, which reaches east from beside the offers into the lane of the first cannon on display.</summary>
        static void Shop(GameObject dock)
        {
            GameObject checkout = Prefabs.Child(dock, "Shop checkout", new Vector3(8.5f, 1.4f, 5));
            checkout.AddComponent<BoxCollider>().size = new Vector3(.6f, 1, .6f);
            checkout.AddComponent<PirateersShopCheckout>();
        }

        /// <summary>
        /// The treasury clerk at the quay's far end, beyond the receiving area where recovered
        /// treasure is set down, who finishes the cashout.
        /// </summary>
        static void Treasury(GameObject dock)
        {
            GameObject clerk = Prefabs.Child(dock, "Treasury clerk", new Vector3(8, 1.8f, 14.6f));
            clerk.AddComponent<BoxCollider>().size = new Vector3(1.2f, 1.8f, .6f);
            clerk.AddComponent<PirateersTreasuryInteraction>();
        }
    }
}
