using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersHarpoon : PirateersHandControl
    {
        public static IReadOnlyCollection<PirateersHarpoon> Live => null;
        public SyncVar<bool> loaded = new(), caught = new(), lineFitted = new();
        public SyncVar<PirateersHarpoonBolt> activeBolt = new();
        public SyncVar<PhysicalItem> target = new();
        public Transform leftHand, rightHand;
        public new bool IsOccupied => base.IsOccupied;
        public bool Reeling => false;
        public Vector3 LineOrigin => transform.position;
        public PirateersShip Vessel => null;
        public Transform ReturnAnchor => null;
        public Vector3 ReturnContact => Vector3.zero;
        public override string ControlHint => "";
        protected override void Operate(Player.PlayerMotor motor) { }
        public void Load(PirateersHarpoonBolt bolt) { }
        public void Unload(InteractionController player) { }
        public void TakeReturned(InteractionController player) { }
        public void CollectCatch() { }
        public void Release() { }
        public Vector3 CrewPull(Vector3 position) => Vector3.zero;
    }
}
