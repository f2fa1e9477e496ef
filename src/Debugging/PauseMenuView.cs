using UnityEngine;

namespace Debugging
{
    public class PauseMenuView : MonoBehaviour
    {
        /// <summary>True while the pause menu is open; gameplay input stays off meanwhile.</summary>
        public static bool IsOpen { get; private set; }

        void OnEnable() => IsOpen = true;
        void OnDisable() => IsOpen = false;
    }
}
