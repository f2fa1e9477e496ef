using Physical;
using Pirateers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Start
{
    /// <summary>The PirateersVoyage scene as the editor holds it, built in code once the scene has loaded.</summary>
    public static class Voyage
    {
        public const string SceneName = "PirateersVoyage";

        /// <summary>
        /// Fills the voyage scene when it loads: the layout with its three islands, one site each
        /// for the treasure on Gull Rock off the harbour mouth, the island raid on Palm Key and
        /// the delivery on Salt Cay, whose long west shore and breakwater lead a ship into the
        /// slip beside the dock; and the delivery dock that the layout moves to its site.
        /// </summary>
        public static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != SceneName) return;
            PirateersSessionState session = PirateersSessionState.Current;
            PirateersVoyageWorld world = session.GetComponent<PirateersVoyageWorld>();
            GameObject treasure = world.treasurePrefab;
            var root = new GameObject("Voyage layout");
            PirateersVoyageLayout layout = root.AddComponent<PirateersVoyageLayout>();
            PirateersVoyageContent delivery = Content("Delivery", PirateersVoyageContentKind.Delivery, null);
            PirateersVoyageContent chest = Content("Treasure", PirateersVoyageContentKind.Treasure, treasure);
            PirateersVoyageContent cafe = Content("Cafe", PirateersVoyageContentKind.Cafe, Cafe(treasure, world.enemyActorPrefab));
            layout.contents = new[] { delivery, chest, cafe };

            PirateersVoyageIsland.Site dock = Island(root, "salt-cay", "Salt Cay", new Vector3(65, 0, 610), new Vector3(30, 4, 420), delivery, new Vector3(-10, 0, 190), new Vector3(-6, 2.5f, 186));
            dock.berth = Prefabs.Child(dock.point.gameObject, "Berth", new Vector3(-7.2f, 0, 2.2f)).transform;
            Prefabs.Child(dock.point.parent.gameObject, "Breakwater", new Vector3(-55, -1.1f, 199.5f)).AddComponent<BoxCollider>().size = new Vector3(80, 4, 5);
            Island(root, "gull-rock", "Gull Rock", new Vector3(-6, 0, 115), new Vector3(28, 4, 30), chest, new Vector3(10.5f, 1.5f, -12.5f), new Vector3(8, 2.5f, -14.5f));
            Island(root, "palm-key", "Palm Key", new Vector3(-105, 0, 245), new Vector3(40, 4, 40), cafe, new Vector3(0, 1, 0), new Vector3(0, 2.5f, -19));
            layout.deliveryDock = DeliveryDock(root, session.Delivery).transform;
            SceneManager.MoveGameObjectToScene(root, scene);
        }

        static PirateersVoyageContent Content(string id, PirateersVoyageContentKind kind, GameObject prefab)
        {
            var content = ScriptableObject.CreateInstance<PirateersVoyageContent>();
            content.name = content.id = id;
            content.kind = kind;
            content.prefab = prefab;
            return content;
        }

        /// <summary>An island of land 0.9 m above the sea, with one site for a content at a point on it and the island's sign on the shore by it.</summary>
        static PirateersVoyageIsland.Site Island(GameObject layout, string id, string name, Vector3 position, Vector3 size, PirateersVoyageContent content, Vector3 site, Vector3 sign)
        {
            GameObject root = Prefabs.Child(layout, name, position);
            root.AddComponent<PirateersLand>();
            BoxCollider land = Prefabs.Child(root, "Land", new Vector3(0, .9f - size.y / 2, 0)).AddComponent<BoxCollider>();
            land.size = size;
            PirateersVoyageIsland island = root.AddComponent<PirateersVoyageIsland>();
            island.id = id;
            island.displayName = name;
            var point = new PirateersVoyageIsland.Site { content = content, point = Prefabs.Child(root, content.id, site).transform };
            island.sites = new[] { point };
            GameObject label = Prefabs.Ui(root, "Sign");
            label.transform.localPosition = sign;
            label.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            label.AddComponent<TextMeshProUGUI>().text = name;
            label.AddComponent<PirateersWorldSign>();
            return point;
        }

        /// <summary>
        /// The dock at the delivery site, its Dock floor level with the island, the dockmaster and
        /// the delivery clerk, who moves along the dock himself and shows the receipt on his paper
        /// while delivering.
        /// </summary>
        static GameObject DeliveryDock(GameObject layout, PirateersDelivery delivery)
        {
            GameObject root = Prefabs.Child(layout, "Delivery dock", Vector3.zero);
            GameObject floor = Prefabs.Child(root, "Dock", new Vector3(0, .4f, 0));
            floor.AddComponent<BoxCollider>().size = new Vector3(10, 1, 14);
            floor.AddComponent<PirateersLand>();
            Prefabs.Action(root, "Dockmaster", PirateersActionKind.Finish, new Vector3(0, 1.8f, 3), new Vector3(.6f, 1.8f, .6f));
            GameObject body = Prefabs.Child(root, "Delivery clerk", Vector3.zero);
            BoxCollider desk = body.AddComponent<BoxCollider>();
            desk.center = new Vector3(0, .6f, 0);
            desk.size = new Vector3(1.2f, 1.2f, .6f);
            PirateersDeliveryClerk clerk = body.AddComponent<PirateersDeliveryClerk>();
            clerk.delivery = delivery;
            clerk.seatAnchor = Prefabs.Child(body, "Reader", Vector3.zero).transform;
            clerk.cameraAnchor = Prefabs.Child(body, "Reader view", Vector3.zero).transform;
            GameObject paper = Prefabs.Ui(body, "Receipt");
            paper.transform.localPosition = new Vector3(0, 1.3f, .2f);
            paper.transform.localRotation = Quaternion.Euler(0, 180, 0);
            paper.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            clerk.paper = paper.transform;
            clerk.rulesText = Prefabs.Ui(paper, "Terms").AddComponent<TextMeshProUGUI>();
            clerk.rowsText = Prefabs.Ui(paper, "Rows").AddComponent<TextMeshProUGUI>();
            clerk.totalText = Prefabs.Ui(paper, "Total").AddComponent<TextMeshProUGUI>();
            clerk.signature = Prefabs.Child(paper, "Signature", Vector3.zero).AddComponent<LineRenderer>();
            return root;
        }

        /// <summary>
        /// The island raid: a tower standing on four supports, laid out so that support i
        /// neighbours support i + 1, with landing points around it where its pirates land; the
        /// treasure drops when it falls.
        /// </summary>
        static GameObject Cafe(GameObject treasure, GameObject pirate)
        {
            GameObject root = PlayerLoop.Prefab("Island raid");
            PirateersIslandEncounter encounter = root.AddComponent<PirateersIslandEncounter>();
            encounter.standalone = false;
            encounter.config = ScriptableObject.CreateInstance<PirateersIslandConfig>();
            encounter.treasurePrefab = treasure;
            encounter.enemyPrefab = pirate;
            encounter.towerVisual = Prefabs.Child(root, "Tower", Vector3.zero).transform;
            Prefabs.Child(encounter.towerVisual.gameObject, "Tower body", new Vector3(0, 5.3f, 0)).AddComponent<BoxCollider>().size = new Vector3(3.5f, 6, 3.5f);
            encounter.landingPoints = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(i == 0 || i == 3 ? -1.5f : 1.5f, 1.1f, i < 2 ? -1.5f : 1.5f);
                GameObject support = Prefabs.Child(root, "Support", corner);
                support.AddComponent<BoxCollider>().size = new Vector3(.5f, 2.4f, .5f);
                support.AddComponent<NetworkHealth>();
                PirateersTowerSupport tower = support.AddComponent<PirateersTowerSupport>();
                tower.encounter = encounter;
                tower.index = i;
                tower.visual = Prefabs.Child(support, "Post", Vector3.zero);
                encounter.landingPoints[i] = Prefabs.Child(root, "Landing", new Vector3(corner.x * 4, 0, corner.z * 4)).transform;
            }
            return root;
        }
    }
}
