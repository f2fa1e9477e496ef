using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace Pirateers
{
    /// <summary>Ensures one UI event path exists, also after a scene is unloaded.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class PirateersUiBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Checked on enable as well, in case the scene started without an event system.
        /// </summary>
        void OnEnable()
        {
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            EnsureInput();
        }
        void OnDisable() => SceneManager.sceneUnloaded -= OnSceneUnloaded;
        /// <summary>
        /// An unloaded scene may have taken its event system with it, so one is recreated if none
        /// remains.
        /// </summary>
        void OnSceneUnloaded(Scene scene) => EnsureInput();
        void EnsureInput()
        {
            // Any existing event system is kept, so at most one is added here.
            if (FindFirstObjectByType<EventSystem>()) return;
            // Parented to this bootstrap so it lives as long as the bootstrap does.
            var go = new GameObject("Pirateers UI input", typeof(EventSystem), typeof(InputSystemUIInputModule));
            go.transform.SetParent(transform, false);
            // Default actions give the module working navigation and pointer input without a
            // custom asset.
            go.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();
        }
    }
}
