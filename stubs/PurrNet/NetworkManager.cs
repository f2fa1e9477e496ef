// Replacement for PurrNet's NetworkManager: the local player hosts, so this one manager is server, client and the local player at once.
using System;
using System.Collections.Generic;
using System.Linq;
using PurrNet.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet
{
    public class NetworkManager : MonoBehaviour
    {
        static NetworkManager current;
        bool server;
        PlayerID played;

        /// <summary>The manager that started last.</summary>
        public static NetworkManager main => current;
        public bool isServer => server;
        /// <summary>
        /// The player whose client runs now. Every joined player's client runs its own objects each
        /// frame: while a message of an object that a player owns runs, it is that player's; else it
        /// is the one the host's input plays, the host, default(PlayerID), until the input chooses another.
        /// </summary>
        public PlayerID localPlayer
        {
            get => Running && Running.GetComponentInParent<NetworkIdentity>() is { owner: PlayerID running } ? running : played;
            set => played = value;
        }
        public TickManager tickModule { get; private set; }
        public ScenesModule sceneModule { get; private set; }
        public event Action<PlayerID, bool> onPlayerLeft;

        /// <summary>The manager lives on through scene loads, as PurrNet's does by default.</summary>
        void Awake()
        {
            current = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            if (ReferenceEquals(current, this)) current = null;
        }

        /// <summary>Starts as host: server and local client at once; spawns every identity already in the loaded scenes.</summary>
        public void StartHost()
        {
            current = this;
            if (server) return;
            server = true;
            tickModule = new TickManager(Time.timeAsDouble);
            sceneModule = new ScenesModule(this);
            foreach (Scene scene in FindObjectsByType<GameObject>().Select(g => g.scene).Distinct().ToArray())
                SpawnScene(scene);
        }

        public void Spawn(GameObject gameObject)
        {
            if (!gameObject) return;
            var fresh = new List<NetworkIdentity>();
            foreach (NetworkIdentity identity in gameObject.GetComponentsInChildren<NetworkIdentity>(true))
                if (!identity.isSpawned) { identity.SetSpawned(this); fresh.Add(identity); }
            foreach (NetworkIdentity identity in fresh) if (identity) identity.RaiseSpawned();
        }

        /// <summary>A player's connection ends: the server and the host's own client hear that the player left, as on a disconnect.</summary>
        public void Leave(PlayerID player)
        {
            onPlayerLeft?.Invoke(player, true);
            onPlayerLeft?.Invoke(player, false);
        }

        internal void SpawnScene(Scene scene)
        {
            if (!scene.isLoaded) return;
            foreach (GameObject root in scene.GetRootGameObjects()) Spawn(root);
        }
    }
}
