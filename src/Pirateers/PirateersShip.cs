/*
 * Simulates a networked ship on the server as a kinematic rigidbody, and has clients ease toward
 * the pose the server publishes. Each server physics step works out speed from sail, anchor and
 * session phase, turns in proportion to speed, and adds drift, tow, anchor pull and wind. It then
 * box-casts the move against land and other ships, sets the result on the water surface and writes
 * it to the snapshot SyncVar. Place teleports the ship through a reliable RPC, and its sequence
 * number makes older snapshots be ignored. Apply derives point and angular velocity so riders can
 * follow the deck.
 */
using System.Collections.Generic;
using UnityEngine;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;

namespace Pirateers {
/// <summary>
/// Equality compares all five fields, so a new timestamp or placement sequence alone makes two
/// snapshots differ.
/// </summary>
public struct ShipSnapshot : IPurrEquatable<ShipSnapshot> { public Vector3 position; public Quaternion rotation; public float speed; public double seconds; public uint placementSequence; public bool PurrEquals(ShipSnapshot other)=>other.position==position&&PurrEquality<Quaternion>.Equals(other.rotation,rotation)&&other.speed==speed&&other.seconds==seconds&&other.placementSequence==placementSequence; }
[RequireComponent(typeof(Rigidbody))]
public sealed class PirateersShip : NetworkBehaviour, Player.IMovingSurface, Player.IMovingSurfaceSupport, Player.IMovingSurfaceVelocity, Player.IMovingSurfaceGrounding {
    /// <summary>
    /// Ships enter this set on spawn and leave it on despawn or destroy, and SurfaceAt searches it.
    /// </summary>
    public static readonly HashSet<PirateersShip> Live=new();
    public Bounds loadingBounds=new(new Vector3(0,1.4f,0),new Vector3(5,4,10));
    public Bounds lookoutBounds=new(new Vector3(0,9.15f,2.05f),new Vector3(3.6f,2.7f,4.7f));
    private bool initialized;
    public PirateersConfig config; public Transform[] cleats; public Transform boardingPoint;
    private Vector3 drift, tow;
    private PirateersIslandMooredShip islandApproach;
    private float speed,yaw; private Vector3 position,previousPosition; private Quaternion previousRotation; private Vector3 pointVelocity,angularVelocity;
    public SyncVar<float> sail=new(0); public SyncVar<bool> anchor=new(true); public SyncVar<ShipSnapshot> snapshot=new();
    public Collider[] walkableDecks;
    private uint placementSequence;
    protected override void OnSpawned(){Live.Add(this);base.OnSpawned();if(isServer)Place(transform.position,transform.rotation);initialized=true;}
    protected override void OnDespawned(){Live.Remove(this);base.OnDespawned();} protected override void OnDestroy(){Live.Remove(this);base.OnDestroy();}
    /// <summary>
    /// Among ships whose loading bounds hold the point, the one where the point's local height is
    /// nearest 1 wins. For local heights 1.3 and 2.5 the gaps are 0.3 and 1.5, so the first ship is
    /// picked. Returns null when no ship contains the point.
    /// </summary>
    public static PirateersShip SurfaceAt(Vector3 point){PirateersShip best=null;float d=float.PositiveInfinity;foreach(var s in Live)if(s&&s.Contains(point)){float h=Mathf.Abs(s.transform.InverseTransformPoint(point).y-1);if(h<d){best=s;d=h;}}return best;}
    public bool HasAuthoredDeck=>walkableDecks!=null&&walkableDecks.Length>0;
    public bool TryDeckHeight(Vector3 local,out float height)
    {
        height=float.NegativeInfinity;if(!HasAuthoredDeck)return false;
        // The ray starts 12 local units up and is cast 16 units down the ship's up axis. Only hits
        // whose normal is within about 53° of up (dot above 0.6) count, and the highest of those
        // sets the height.
        var ray=new Ray(transform.TransformPoint(new Vector3(local.x,12,local.z)),-transform.up);
        foreach(var c in walkableDecks)
            if(c&&c.enabled&&c.Raycast(ray,out var hit,16)&&Vector3.Dot(hit.normal,transform.up)>.6f)
                height=Mathf.Max(height,transform.InverseTransformPoint(hit.point).y);
        return !float.IsNegativeInfinity(height);
    }
    public Transform SurfaceTransform=>transform;
    public float MaximumGroundGap=>.25f; public Vector3 GroundNormal=>transform.up;
    public float Steering {get;set;}
    public bool Frozen {get;set;}
    public float SinkDepth {get;set;}
    /// <summary>
    /// Tow adds up over calls within a step, capped at magnitude 4, and the server step uses it
    /// once and then clears it.
    /// </summary>
    public void AddTow(Vector3 velocity){if(isServer)tow=Vector3.ClampMagnitude(tow+velocity,4);}
    public Rigidbody Body {get;private set;} public Vector3 AngularVelocity=>angularVelocity;
    private void Awake()
    {
        islandApproach=GetComponent<PirateersIslandMooredShip>();
        // Kinematic with no gravity, so the body moves only through Apply's MovePosition and
        // MoveRotation.
        Body=GetComponent<Rigidbody>(); Body.isKinematic=true; Body.useGravity=false; Body.interpolation=RigidbodyInterpolation.None;
        position=transform.position; yaw=transform.eulerAngles.y; previousPosition=position; previousRotation=transform.rotation;
    }
    public bool Contains(Vector3 world)=>loadingBounds.Contains(transform.InverseTransformPoint(world));
    public bool OnLookout(Vector3 world)=>lookoutBounds.Contains(transform.InverseTransformPoint(world));
    /// <summary>
    /// Rigid-body velocity at a point: the linear velocity plus angular velocity crossed with the
    /// offset from the ship's origin.
    /// </summary>
    public Vector3 PointVelocity(Vector3 world)=>pointVelocity+Vector3.Cross(angularVelocity,world-transform.position);

    public void Place(Vector3 p,Quaternion r){if(!isServer)return;yaw=r.eulerAngles.y;r=WaterPose(ref p);placementSequence++;snapshot.value=new ShipSnapshot{position=p,rotation=r,seconds=PirateersWater.Seconds,placementSequence=placementSequence};PlaceObserversRpc(p,r,placementSequence);}    
    [ObserversRpc(channel:Channel.ReliableOrdered,runLocally:true,requireServer:true)]
    private void PlaceObserversRpc(Vector3 p,Quaternion r,uint sequence){if(sequence<placementSequence)return;placementSequence=sequence;position=p;yaw=r.eulerAngles.y;speed=0;pointVelocity=angularVelocity=drift=Vector3.zero;previousPosition=p;previousRotation=r;Body.position=p;Body.rotation=r;transform.SetPositionAndRotation(p,r);foreach(var remote in Player.NetworkPlayer.LivePlayers)if(remote&&remote.isOwner&&remote.GetComponent<PirateersSwimmer>())remote.GetComponent<Player.PlayerMotor>().ResetMovingSurfaceTracking();}
    private Quaternion WaterPose(ref Vector3 p)
    { var q=Quaternion.Euler(0,yaw,0); var water=PirateersWater.Current; if(!water)return q;
      // The sink depth is clamped to 0..20 below the water height. Pitch uses the height
      // difference 4 units fore and aft over 8 units, and roll uses 2 units to each side over 4. A
      // bow 0.4 higher gives a pitch of −atan2(0.4, 8), about −2.9°.
      p.y=water.Height(p)-Mathf.Clamp(SinkDepth,0,20);
      var forward=q*Vector3.forward*4; var side=q*Vector3.right*2;
      float pitch=-Mathf.Atan2(water.Height(p+forward)-water.Height(p-forward),8)*Mathf.Rad2Deg;
      float roll=Mathf.Atan2(water.Height(p+side)-water.Height(p-side),4)*Mathf.Rad2Deg;
      return Quaternion.Euler(pitch,yaw,roll);}
    private void FixedUpdate()
    { if(!isSpawned||!initialized||!config||Frozen)return;
      if(isServer)
      { var state=PirateersSessionState.Current; bool sailing=state&&(state.physicsTest||CanNavigate(state.phase.value))||islandApproach&&islandApproach.CanSail;
        var rig=GetComponent<PirateersEquipmentRig>(); float maxSpeed=rig?rig.SailSpeed:config.shipSpeed,acceleration=rig?rig.SailAcceleration:config.acceleration,deceleration=rig?rig.AnchorDeceleration:4f;
        if(islandApproach&&islandApproach.CanSail)maxSpeed=Mathf.Min(maxSpeed,islandApproach.SpeedLimit);
        // A ship counts as anchored when the anchor flag is set and the rig, if there is one, has
        // an anchor. An anchor rope overrides this with its grounded state.
        var anchored=anchor.value&&(!rig||rig.HasAnchor); var anchorRope=GetComponentInChildren<PirateersAnchorRope>();
        float anchorBrake=0,anchorYawRate=0;Vector3 anchorTension=Vector3.zero;
        if(anchorRope)
        {
            anchored=anchorRope.grounded.value;
            anchorRope.Resistance(speed,out anchorBrake,out anchorYawRate,out anchorTension);
        }
        // When anchored or not sailing, speed eases to zero at the deceleration rate; otherwise it
        // moves toward maxSpeed × sail at the acceleration rate. With max 6, sail 0.5,
        // acceleration 2 and dt 0.02, the target is 3 and speed rises 0.04 per step.
        speed=Mathf.MoveTowards(speed,anchored||!sailing?0:maxSpeed*sail.value,Time.fixedDeltaTime*(anchored||!sailing?deceleration:acceleration));
        if(sailing&&anchorBrake>0)speed=Mathf.MoveTowards(speed,0f,anchorBrake*Time.fixedDeltaTime);
        float steering=SteeringTurn(speed,maxSpeed,Steering,config.turnSpeed,Time.fixedDeltaTime,false);
        float before=yaw; yaw+=steering;
        if(sailing)yaw+=anchorYawRate*Time.fixedDeltaTime;
        var forward=Quaternion.Euler(0,yaw,0)*Vector3.forward;
        var water=PirateersWater.Current;
        var passive=PassiveDrift(anchored,water?water.Amplitude(position):0,config.calmAmplitude,config.passiveDriftSpeed);
        // Drift eases toward the target at 0.5 per second when anchored (the target is then zero)
        // and 0.1 when free.
        drift=Vector3.MoveTowards(drift,passive,Time.fixedDeltaTime*(anchored?.5f:.1f));
        var weather=PirateersWeather.Current;
        // This is a displacement for this step, not a velocity.
        var requestedWorld=(forward*speed+drift+tow+(sailing?anchorTension:Vector3.zero)+((weather&&!anchored&&sailing)?weather.WindAt(position)*.035f:Vector3.zero))*Time.fixedDeltaTime;
        var accepted=ConstrainTravel(position,Quaternion.Euler(0,yaw,0),requestedWorld);
        float acceptedForward=Mathf.Max(0,Vector3.Dot(accepted,forward)/Time.fixedDeltaTime);
        // The share of intended forward speed that got past obstacles, used to scale the turn
        // below.
        float sailPower=speed>.0001f?Mathf.Clamp01(acceptedForward/speed):0;
        speed=SpeedAfterContact(speed,requestedWorld,accepted,forward,Time.fixedDeltaTime);
        // The turn is recomputed and scaled by how much forward travel got through. A ship pinned
        // against land or another ship therefore can't spin in place, but the anchor's pull still turns it.
        yaw=before+steering*sailPower+(sailing?anchorYawRate*Time.fixedDeltaTime:0);
        position+=accepted;
        tow=Vector3.zero; var rotation=WaterPose(ref position);
        snapshot.value=new ShipSnapshot{position=position,rotation=rotation,speed=speed,seconds=PirateersWater.Seconds,placementSequence=placementSequence};
        Apply(position,rotation); return; }
      var s=snapshot.value;
      // Wait for the first server snapshot, and skip snapshots made before the latest placement.
      if(s.seconds<=0||s.placementSequence<placementSequence)return;
      // Extrapolation along the heading is capped at 0.1 s of lag.
      float age=Mathf.Clamp((float)(PirateersWater.Seconds-s.seconds),0,.1f);
      var target=s.position+s.rotation*Vector3.forward*(s.speed*age);
      // Exponential easing: at dt 0.02 the factor 1−e^(−0.36) closes about 30% of the gap each
      // step, whatever the frame rate.
      Apply(Vector3.Lerp(Body.position,target,1-Mathf.Exp(-18*Time.fixedDeltaTime)),Quaternion.Slerp(Body.rotation,s.rotation,1-Mathf.Exp(-18*Time.fixedDeltaTime)));
    }
    /// <summary>
    /// Removes the blocked forward share from the speed. With speed 5, dt 0.02 and forward travel
    /// of 0.1 requested but 0.04 accepted, 3 is lost and speed becomes 2.
    /// </summary>
    public static float SpeedAfterContact(float speed,Vector3 requested,Vector3 accepted,Vector3 forward,float dt)=>Mathf.Max(0,speed-Mathf.Max(0,Vector3.Dot(requested-accepted,forward)/Mathf.Max(.0001f,dt)));
    public string LastMotionBlocker {get;private set;}=""; private readonly RaycastHit[] hits=new RaycastHit[20];
    public Vector3 ConstrainTravel(Vector3 origin,Quaternion orientation,Vector3 travel)
    {
        LastMotionBlocker="";
        // Up to three slide passes. Travel still blocked after the third is dropped and zero is
        // returned.
        for(int pass=0;pass<3&&travel.sqrMagnitude>1e-8f;pass++)
        { var dir=travel.normalized; float width=Mathf.Max(2.1f,loadingBounds.extents.x-.65f); int n=Physics.BoxCastNonAlloc(origin+Vector3.up*.5f,new Vector3(width,.35f,4.7f),dir,hits,orientation,travel.magnitude+.1f,~0,QueryTriggerInteraction.Ignore);
          int block=-1;float nearest=float.PositiveInfinity;
          for(int i=0;i<n;i++)
          { var collider=hits[i].collider; if(!collider||collider.transform.IsChildOf(transform))continue;
            // The ship's own colliders and anything not under land or a ship never block.
            if(!collider.GetComponentInParent<PirateersLand>()&&!collider.GetComponentInParent<PirateersShip>())continue;
            // A collider the box already overlaps at the start reports the normal against the
            // motion; the side of it that the box's centre stands off from counts instead.
            if(hits[i].distance<=0&&hits[i].point==Vector3.zero){var away=origin+Vector3.up*.5f-collider.ClosestPoint(origin+Vector3.up*.5f);hits[i].normal=away.sqrMagnitude>1e-8f?away.normalized:Vector3.zero;}
            // Only surfaces facing against the motion block, and the nearest of them is chosen.
            if(Vector3.Dot(dir,hits[i].normal)<-.0001f&&hits[i].distance<nearest){nearest=hits[i].distance;block=i;} }
          if(block<0)return travel; LastMotionBlocker=hits[block].collider.name+"@"+hits[block].collider.gameObject.scene.name;
          // Projecting onto the blocking plane leaves the part of the move that slides along it.
          travel=Vector3.ProjectOnPlane(travel,hits[block].normal); }
        return Vector3.zero;
    }
    public static bool CanNavigate(PirateersPhase phase)=>phase==PirateersPhase.Loading||phase==PirateersPhase.Sailing||phase==PirateersPhase.Delivering||phase==PirateersPhase.Settled;
    /// <summary>
    /// Turning scales with the fraction of top speed, so a stopped ship cannot turn, and a negative
    /// speed reverses the steering.
    /// </summary>
    public static float SteeringTurn(float speed,float maximum,float steering,float turnSpeed,float dt,bool blocked)=>blocked?0:Mathf.Clamp(speed/Mathf.Max(.1f,maximum),-1,1)*Mathf.Clamp(steering,-1,1)*turnSpeed*Mathf.Max(0,dt);
    /// <summary>
    /// The wave ratio is clamped to 0..2. An amplitude of 1.5 against a calm value of 0.5 gives 3,
    /// which is clamped to 2, so drift is twice the base speed.
    /// </summary>
    public static Vector3 PassiveDrift(bool anchored,float amplitude,float calmAmplitude,float speed)=>anchored?Vector3.zero:PirateersWater.DriftDirection*Mathf.Max(0,speed)*Mathf.Clamp(amplitude/Mathf.Max(.01f,calmAmplitude),0,2);
    private void Apply(Vector3 p,Quaternion r)
    { pointVelocity=(p-previousPosition)/Time.fixedDeltaTime; var delta=r*Quaternion.Inverse(previousRotation); delta.ToAngleAxis(out float angle,out Vector3 axis); if(angle>180)angle-=360; angularVelocity=angle==0?Vector3.zero:axis*(angle*Mathf.Deg2Rad/Time.fixedDeltaTime); previousPosition=p; previousRotation=r; Body.MovePosition(p); Body.MoveRotation(r); }
    /// <summary>
    /// On the server, dynamic bodies touching the ship are woken so they keep reacting to the
    /// moving kinematic hull.
    /// </summary>
    private void OnCollisionStay(Collision collision){if(isServer&&collision.rigidbody&&!collision.rigidbody.isKinematic)collision.rigidbody.WakeUp();}
}}
