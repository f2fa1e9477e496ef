using UnityEngine;

namespace Physical
{
    /// <summary>A severed part lying free in the world; another player may drag it by its handle.</summary>
    public class DetachedBodyPart : MonoBehaviour
    {
        /// <summary>Lying free: still in the world and nobody is dragging it.</summary>
        public bool IsAvailable => isActiveAndEnabled && !(GetComponent<RagdollHandle>() is RagdollHandle handle && handle && handle.ActiveUsers > 0);
    }
}
