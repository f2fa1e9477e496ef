using UnityEngine;

namespace Settings
{
    public class OptionsView : MonoBehaviour
    {
        public static bool Active => false;
    }
}
