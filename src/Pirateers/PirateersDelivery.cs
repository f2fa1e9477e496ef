/*
 * Runs delivery inspection on the server. BeginContract records how many of each cargo kind are
 * expected. Prepare reserves eligible cargo in the delivery area, freezes it as kinematic,
 * snapshots its integrity and value, builds a quote and publishes the quote through the SyncVars.
 * Sign checks those snapshots and the valuation again, then commits. Cancel releases the
 * reservations and restores kinematic flags. Calls run BeginContract, then Prepare, then Sign or
 * Cancel. Update draws the area outline on every instance during the Delivering phase.
 */
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Preserve]
    public sealed class PirateersDelivery : NetworkBehaviour
    {
        public SyncVar<string> receipt=new("");
        public SyncVar<string> terms=new("");
        /// <summary>
        /// Bit i of completeMask is set when quote line i is complete.
        /// </summary>
        public SyncVar<int> subtotal=new(0),bonus=new(0),
            penalty=new(0),total=new(0),completeMask=new(0);
        public SyncVar<bool> complete=new(false);
        public LineRenderer receivingOutline;
        readonly List<PirateersManifestLine> manifest=new();
        /// <summary>
        /// Per-cargo snapshot taken at Prepare. Sign compares against it, and Cancel uses the
        /// kinematic flag to restore the body.
        /// </summary>
        readonly List<(PirateersCargo cargo,float integrity,int value,
            bool kinematic)> inspected=new();
        PirateersDeliveryQuote quote;
        public bool Reviewing=>quote!=null;
        PirateersSessionState State=>GetComponent<PirateersSessionState>();

        public void BeginContract(IEnumerable<PirateersCargo> cargo)
        {
            if(!isServer)return;
            // Cancel runs first so cargo reserved by an earlier inspection is released before the
            // manifest resets.
            Cancel();
            manifest.Clear();
            receipt.value=terms.value="";
            subtotal.value=bonus.value=penalty.value=total.value=
                completeMask.value=0;
            complete.value=false;
            // Missing cargo is dropped. Example: three barrels and one crate give two lines,
            // barrel expected 3 and crate expected 1.
            manifest.AddRange(cargo.Where(c=>c).GroupBy(c=>c.kind).
                Select(g=>new PirateersManifestLine
                    { kind=g.Key,expected=g.Count() }));
        }

        /// <summary>
        /// Falls back to identity when any link in the layout chain is missing.
        /// </summary>
        Quaternion Rotation=>
            State.GetComponent<PirateersVoyageWorld>()?.Layout?.Delivery?
                .Rotation??Quaternion.identity;

        public float FloorHeight
        {
            get
            {
                var state=State;
                var world=state ?
                    state.GetComponent<PirateersVoyageWorld>() : null;
                var dock=world && world.Layout &&
                    world.Layout.deliveryDock ?
                    world.Layout.deliveryDock.Find("Dock") : null;
                var collider=dock?dock.GetComponent<Collider>():null;
                // Uses the top of the dock collider when one exists. Otherwise it uses 1.4 below
                // the delivery target.
                return collider?collider.bounds.max.y:
                    state.DeliveryTarget(false).y-1.4f;
            }
        }

        public bool Contains(Vector3 point)
        {
            var s=State;
            // The point is moved into the area's frame by subtracting the centre and undoing the
            // rotation. It is then tested against a box centred at the origin, so it lies within
            // half the size in each direction.
            return s && s.economy && new Bounds(Vector3.zero,
                s.economy.deliveryAreaSize).Contains(
                Quaternion.Inverse(Rotation)*(point-s.DeliveryTarget(false)));
        }

        bool Eligible(PirateersCargo c)
        {
            // Eligible cargo is not yet delivered, is accepted, has integrity above 0, has a cleat
            // value below 0, is off the ship, is inside the area, has no holders and is Free.
            if(!c || c.Delivered || !c.accepted.value ||
               c.integrity.value<=0 || c.cleat.value>=0 ||
               State.ship.Contains(c.transform.position) ||
               !Contains(c.transform.position))
                return false;
            var item=c.GetComponent<Physical.PhysicalItem>();
            return (object)item!=null && item.HolderCount==0 &&
                item.State==Physical.PhysicalItemState.Free;
        }

        public bool Prepare()
        {
            var session=State;
            // Refusing while Reviewing keeps a second call from reserving cargo twice.
            if(!isServer || Reviewing || !session || !session.economy ||
                session.phase.value!=PirateersPhase.Delivering ||
                manifest.Count==0) return false;
            foreach(var cargo in session.Cargo.Where(Eligible))
            {
                var body=cargo.GetComponent<PurrNet.NetworkRigidbody>();
                inspected.Add((cargo,cargo.integrity.value,
                    cargo.value.value,body.isKinematic));
                cargo.inspectionReserved.value=true;
                // Freezing holds the cargo still during review. The original flag was saved above
                // so Cancel can restore it.
                body.isKinematic=true;
            }
            quote=PirateersDeliveryQuote.Build(session.economy,manifest,
                inspected.Select(x=>new PirateersDeliveredLoad
                    { kind=x.cargo.kind,value=x.value,
                        health=x.integrity }).ToArray(),
                session.deaths.value,session.config.deathPenalty);
            receipt.value=quote.Rows();
            terms.value=session.economy.ConditionTerms();
            subtotal.value=quote.subtotal;
            bonus.value=quote.bonus;
            penalty.value=quote.penalty;
            total.value=quote.total;
            complete.value=quote.Complete;
            completeMask.value=0;
            for(int i=0;i<quote.lines.Length;i++)
                if(quote.lines[i].Complete)completeMask.value|=1<<i;
            return true;
        }

        public bool Sign()
        {
            var s=State;
            if(!isServer || !Reviewing || s.phase.value!=
                PirateersPhase.Delivering) return false;
            // Cargo that becomes ineligible, or whose integrity or value differs from the
            // snapshot, aborts the signing and releases everything.
            if(inspected.Any(x=>!Eligible(x.cargo) ||
                x.cargo.integrity.value!=x.integrity ||
                x.cargo.value.value!=x.value))
            {
                s.notice.value="Cargo changed during inspection. Please inspect again.";
                Cancel();
                return false;
            }
            // The quote is rebuilt from the same snapshots. A mismatch can then only come from the
            // economy, the death count or the terms changing since Prepare.
            var current=PirateersDeliveryQuote.Build(s.economy,manifest,
                inspected.Select(x=>new PirateersDeliveredLoad
                    { kind=x.cargo.kind,value=x.value,
                        health=x.integrity }).ToArray(),
                s.deaths.value,s.config.deathPenalty);
            if(current.total!=quote.total || current.bonus!=quote.bonus ||
                current.penalty!=quote.penalty ||
                s.economy.ConditionTerms()!=terms.value)
            {
                s.notice.value="Valuation changed. Please inspect again.";
                Cancel();
                return false;
            }
            // These values are read before Cancel because Cancel clears inspected and quote.
            var accepted=inspected.Select(x=>x.cargo).ToArray();
            int bonus=quote.bonus;
            Cancel();
            return s.CommitInspectedDelivery(accepted,bonus);
        }

        public void Cancel()
        {
            if(!isServer)return;
            // Destroyed cargo is skipped. The rest is unreserved and gets its saved kinematic flag
            // back.
            foreach(var x in inspected)
                if(x.cargo)
                {
                    x.cargo.inspectionReserved.value=false;
                    var body=x.cargo.GetComponent<PurrNet.NetworkRigidbody>();
                    if(body)body.isKinematic=x.kinematic;
                }
            inspected.Clear();
            quote=null;
        }

        void Update()
        {
            if(!receivingOutline)return;
            var s=State;
            bool show=s && s.economy &&
                s.phase.value==PirateersPhase.Delivering;
            receivingOutline.enabled=show;
            if(!show)return;
            var center=s.DeliveryTarget(false);
            var half=s.economy.deliveryAreaSize*.5f;
            var rotation=Rotation;
            // Indices 0 to 4 map to corners 0,1,2,3,0, which closes the rectangle. The corners run
            // (-x,-z), (+x,-z), (+x,+z), (-x,+z).
            for(int i=0;i<5;i++)
            {
                int corner=i%4;
                // The outline sits 0.025 above the floor height and is rotated about the target
                // centre.
                receivingOutline.SetPosition(i,new Vector3(center.x,
                    FloorHeight+.025f,center.z)+rotation*new Vector3(
                    corner==0||corner==3?-half.x:half.x,0,
                    corner<2?-half.z:half.z));
            }
        }

        protected override void OnDespawned()
        {
            // Releases reserved cargo and restores its bodies when this object despawns
            // mid-review.
            Cancel();
            base.OnDespawned();
        }
    }
}
