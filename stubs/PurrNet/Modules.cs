// Replacement for PurrNet's network modules: ticks counted from the player loop's time, scenes loaded through the engine's SceneManager.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet.Modules
{
    public class TickManager
    {
        readonly double startTime;
        const int tickRate = 50;

        internal TickManager(double startTime) => this.startTime = startTime;

        public float tickDelta => 1f / tickRate;
        public double tickDeltaDouble => 1.0 / tickRate;
        /// <summary>Ticks since the host started, with the fraction of the current one.</summary>
        public double syncedPreciseTick => (Time.timeAsDouble - startTime) * tickRate;
    }

    public class ScenesModule
    {
        readonly NetworkManager manager;

        internal ScenesModule(NetworkManager manager) => this.manager = manager;

        /// <summary>Loads the scene; once it is loaded, a server spawns the identities in it.</summary>
        public AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, mode);
            if (operation != null)
                operation.completed += _ => { if (manager && manager.isServer) manager.SpawnScene(SceneManager.GetSceneByName(sceneName)); };
            return operation;
        }

        public AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options) => SceneManager.UnloadSceneAsync(sceneName, options);
    }
}
