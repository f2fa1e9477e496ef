using Interaction;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// The harpoon's line reel, a child of the gun. Holding LMB winds the line in; the server
    /// counts it as winding while pulses keep arriving.
    /// </summary>
    public sealed class PirateersHarpoonReel : PirateersHandControl
    {
        public Transform leftHand, rightHand;
        SyncVar<bool> winding = new();
        PirateersHarpoon gun;
        double lastPulse = -10;
        float nextSend;
        bool pulling;

        internal bool Winding => winding.value && IsOccupied;
        public override string LeaveNoun => "harpoon reel";
        public override string Prompt => "Grip harpoon reel";
        public override string ControlHint => "Hold LMB: wind in the line · RMB or X: leave";
        public override bool ReservesSecondary => false;
        protected override bool ClaimsVesselControl => false;
        protected override bool Available => gun && gun.activeBolt.value && gun.lineFitted.value && !gun.caught.value;

        void Awake() => gun = GetComponentInParent<PirateersHarpoon>();

        protected override void OnInteractionCompleted(InteractionController player)
        {
            ship = gun ? gun.Vessel : null;
            base.OnInteractionCompleted(player);
        }

        protected override void Operate(Player.PlayerMotor motor)
        {
            bool hold = motor.GetAction("MainInteract").IsPressed();
            // Pulses go out every 0.1 s while held; letting go is sent once.
            if (hold && Time.unscaledTime >= nextSend)
            {
                nextSend = Time.unscaledTime + .1f;
                PulseServerRpc();
            }
            else if (!hold && pulling) StopServerRpc();
            pulling = hold;
        }

        [ServerRpc(requireOwnership: false)]
        void PulseServerRpc(RPCInfo info = default)
        {
            if (!Authorized(info)) return;
            lastPulse = PirateersWater.Seconds; winding.value = true;
        }

        [ServerRpc(requireOwnership: false)]
        void StopServerRpc(RPCInfo info = default)
        {
            if (Authorized(info)) winding.value = false;
        }

        protected override void Released() { winding.value = false; pulling = false; }

        protected override void Update()
        {
            base.Update();
            if (!isServer || !isSpawned) return;
            // Winding stops when pulses have been missing for 0.3 s, so a silent client does not
            // keep reeling.
            if (winding.value && (!IsOccupied || PirateersWater.Seconds - lastPulse > .3)) winding.value = false;
            // The reel lets its occupant go once the line is home or gone.
            if (IsOccupied && !Available && Controller) ServerExit(Controller);
        }
    }
}
