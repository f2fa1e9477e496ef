using System.Linq;
using UnityEngine;

namespace Debugging
{
    public class PauseMenuView : MonoBehaviour
    {
        /// <summary>True while the pause menu is open; gameplay input stays off meanwhile.</summary>
        public static bool IsOpen { get; private set; }

        void OnEnable() => IsOpen = true;
        void OnDisable() => IsOpen = false;

        /// <summary>The menu's restart: the run starts over where the scene's run restart policy allows it.</summary>
        public void Restart()
        {
            foreach (Gameplay.IRunRestartPolicy policy in FindObjectsByType<MonoBehaviour>().OfType<Gameplay.IRunRestartPolicy>())
                if (policy.CanRestart && policy.RequestRestart()) return;
        }
    }
}
