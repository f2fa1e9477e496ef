using UnityEngine;

namespace Settings
{
    public class OptionsView : MonoBehaviour
    {
        /// <summary>True while an options view is open; gameplay input stays off meanwhile.</summary>
        public static bool Active { get; private set; }

        void OnEnable() => Active = true;
        void OnDisable() => Active = false;
    }
}
