using UnityEngine;

namespace Debugging
{
    public class PauseMenuView : MonoBehaviour
    {
        public static bool IsOpen => false;
    }
}
