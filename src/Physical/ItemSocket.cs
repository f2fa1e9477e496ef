using Interaction;
using UnityEngine;

namespace Physical
{
    public class ItemSocket : NetworkInteraction
    {
        public PhysicalItem Occupant => null;
        public bool IsLocked => false;
        public Transform SnapPoint => null;
        public bool Accepts(PhysicalItem item) => false;
        public bool OffersFocus(InteractionController controller) => false;
        public bool ServerPlace(PhysicalItem item) => false;
        public void ServerRelease(PhysicalItem item) { }
        public void SetLocked(bool locked) { }
        public Pose PlacementPose(PhysicalItem item) => default;
    }
}
