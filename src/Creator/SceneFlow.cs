using Cysharp.Threading.Tasks;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Creator
{
    public class SceneFlow : MonoBehaviour
    {
        /// <summary>
        /// Loads the gameplay scene afresh in place of every open scene: through the network
        /// manager's scene module while it runs, so its identities spawn, else through the engine.
        /// </summary>
        public async UniTask ReloadGameplayAsync(string sceneName)
        {
            NetworkManager manager = NetworkManager.main;
            AsyncOperation load = manager && manager.sceneModule != null
                ? manager.sceneModule.LoadSceneAsync(sceneName, LoadSceneMode.Single)
                : SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
            await load.ToUniTask();
        }
    }
}
