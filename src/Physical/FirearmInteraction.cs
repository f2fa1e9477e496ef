using Interaction;

namespace Physical
{
    public class FirearmInteraction : HeldItemInteraction
    {
        public bool IsReloading => false;
        public void ServerReload() { }
    }
}
