using UnityEngine;

namespace Physical
{
    public class DetachedBodyPart : MonoBehaviour
    {
        public bool IsAvailable => false;
    }
}
