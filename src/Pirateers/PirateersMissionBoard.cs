/*
 * Runs the server-side contract board. Each call to CreateOffers spawns three offers of kinematic
 * cargo, and Activate keeps the chosen offer's cargo and despawns the rest. Offer contents come
 * from a System.Random seeded from the run seed and the day, so the same seed and inputs reproduce
 * the same choices. Synced seed and selected values carry the board state, and Description and
 * OfferColor build the board text from live cargo in the scene. PirateersMissionMarker keeps a
 * static set of the markers that are enabled.
 */
using PurrNet;
using Physical;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Player;
namespace Pirateers
{
[UnityEngine.Scripting.PreserveAttribute]
public sealed class PirateersMissionBoard:NetworkBehaviour
{
    /// <summary>
    /// A value of 0 means unset. The first CreateOffers call replaces it with a random hash.
    /// </summary>
    public SyncVar<int> runSeed = new SyncVar<int>(0);
    public PirateersContractDefinition[] definitions;
    public GameObject heavyWine, heavySugar;
    /// <summary>
    /// −1 means no offer has been chosen. Activate refuses once this is 0 or more.
    /// </summary>
    public SyncVar<int> selected = new SyncVar<int>(-1);
    public SyncVar<int> seed = new SyncVar<int>(0);
    private readonly List<PirateersCargo> offers = new List<PirateersCargo>();
    /// <summary>
    /// Incremented on each CreateOffers call, so cargo IDs stay distinct when the board is rebuilt
    /// on the same day.
    /// </summary>
    private int generation;
    /// <summary>
    /// Evaluates as (run*397) ^ (day*7919). Run 1, day 1 gives 397 ^ 7919 = 8034.
    /// </summary>
    public static int DaySeed(int run, int day) => run * 397 ^ day * 7919;
    public Color OfferColor(int index) => definitions != null && index >= 0 && index < definitions.Length ? definitions[index].color : Color.cyan;
    /// <summary>
    /// Counts undelivered cargo tagged with this offer and sums its value plus the
    /// complete-delivery bonus, clamped by ClampMoney.
    /// </summary>
    public string Description(int index) { if(definitions==null||index<0||index>=definitions.Length)return "Offer unavailable";var loads=FindObjectsByType<PirateersCargo>().Where(c=>c.offerIndex.value==index&&!c.Delivered).ToArray();return definitions[index].displayName+" · "+loads.Length+" loads · "+PirateersEconomyConfig.ClampMoney(loads.Sum(b=>b.value.value)+(PirateersSessionState.Current&&PirateersSessionState.Current.economy?PirateersSessionState.Current.economy.completeDeliveryBonus:0))+" coins maximum (complete delivery)"; }
    public void CreateOffers(PirateersSessionState session)
    {
        if(!isServer)return;
        // Exactly three definitions are required, each with at least one load.
        if(definitions==null||definitions.Length!=3||definitions.Any(d=>!d||d.loads==null||d.loads.Length==0))throw new InvalidOperationException("Three authored Pirateers contract definitions are required.");
        foreach(var c in offers)if(c&&c.isSpawned){c.GetComponent<PhysicalItem>().ServerPrepareForDespawn();c.Despawn();}
        offers.Clear();selected.value=-1;if(runSeed.value==0)runSeed.value=Guid.NewGuid().GetHashCode();
        seed.value=DaySeed(runSeed.value,session.Run?session.Run.day.value:1);generation++;int period=session.Run?session.Run.period.value:0;
        for(int offer=0;offer<3;offer++)
        {
            // Each offer gets its own generator, seeded with seed + offer*101. Its draws depend on
            // the seed, not on the generation.
            var random=new System.Random(seed.value+offer*101);var loads=new List<PirateersContractLoad>(definitions[offer].loads);
            // The heavy swap applies only to offer 0, from period 1 on, with at least two playable
            // live players, on a 50% draw. The draw is taken only when the earlier conditions
            // hold, which shifts every later draw.
            bool heavy=offer==0&&period>=1&&NetworkPlayer.LivePlayers.Count(p=>p&&p.IsPlayableRole)>=2&&random.Next(2)==0;
            if(heavy)
            {
                if(!heavyWine||!heavySugar)throw new InvalidOperationException("Heavy cargo prefabs are missing.");loads.Clear();loads.Add(new PirateersContractLoad{prefab=heavyWine,count=1,value=45});loads.Add(new PirateersContractLoad{prefab=heavySugar,count=1,value=45});
            }
            // From period 2 on, there is a 35% chance to add one unit of the next offer's first
            // load, where offer 2 wraps to offer 0.
            if(period>=2&&random.NextDouble()<.35){var extra=definitions[(offer+1)%3].loads[0];extra.count=1;loads.Add(extra);}
            int lane=0;
            foreach(var spec in loads)
            {
                if(!spec.prefab)throw new InvalidOperationException("Contract cargo prefab missing: "+definitions[offer].name);
                // Offer 1, outside period 0 and when not heavy, may gain one extra unit. The total
                // is held between 1 and 8, so a count of 0 becomes 1 and a count of 3 becomes 3 or
                // 4.
                for(int count=Mathf.Clamp(spec.count+(period>0&&!heavy&&offer==1?random.Next(2):0),1,8),unit=0;unit<count;unit++)
                {
                    // Units are laid out in a row per offer, at x = 7 + 8·offer, advancing 1.2 m
                    // in z per lane. Each is spawned kinematic so it stays on the board until
                    // accepted. The ID joins run seed, day, generation, offer and lane. Value
                    // scales with period unless the economy turns that off.
                    var instance=UnityProxy.Instantiate(spec.prefab,new Vector3(7+offer*8,1.1f,-3+lane*1.2f),Quaternion.identity);SceneManager.MoveGameObjectToScene(instance,session.gameObject.scene);var c=instance.GetComponent<PirateersCargo>();var body=instance.GetComponent<Rigidbody>();if(!c||!body)throw new InvalidOperationException("Cargo requires PirateersCargo and Rigidbody: "+spec.prefab.name);c.cargoId.value=runSeed.value+":"+(session.Run?.day.value??1)+":"+generation+":"+offer+":"+lane++;c.offerIndex.value=offer;c.value.value=PirateersTributeRules.ContractValue(session.economy?session.economy.CargoValue(c.kind,spec.value):spec.value,session.economy&&!session.economy.scaleContractValuesWithPeriod?0:period);body.isKinematic=true;networkManager.Spawn(instance);offers.Add(c);if(instance.TryGetComponent(out PirateersTurkey turkey))turkey.ServerMoorAtShore(instance.transform.position+Vector3.back*0.9f+Vector3.up*0.45f);
                }
            }
        }
    }
    public IReadOnlyList<PirateersCargo> Activate(int index)
    {
        // Returns an empty result when not on the server, when an offer is already chosen, when
        // the index is outside 0–2, or when that offer has no cargo. In those cases selected is
        // left unchanged.
        if(!isServer||selected.value>=0||index<0||index>2)return Array.Empty<PirateersCargo>();var accepted=offers.Where(c=>c&&c.offerIndex.value==index).ToArray();if(accepted.Length==0)return accepted;selected.value=index;
        // Accepted cargo becomes dynamic with impacts briefly suppressed. Every other spawned
        // offer is prepared and despawned.
        foreach(var c in offers.ToArray()){if(c&&c.offerIndex.value==index){c.accepted.value=true;c.GetComponent<NetworkRigidbody>().isKinematic=false;c.SuppressImpacts(1);}else if(c&&c.isSpawned){c.GetComponent<PhysicalItem>().ServerPrepareForDespawn();c.Despawn();}}
        offers.Clear();offers.AddRange(accepted);return accepted;
    }
}
public sealed class PirateersMissionMarker:UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Filled in OnEnable and emptied in OnDisable, so it holds only enabled markers.
    /// </summary>
    public static readonly HashSet<PirateersMissionMarker> Live=new HashSet<PirateersMissionMarker>();
    public bool departure,offer=true;
    public int offerIndex;
    private void OnEnable(){Live.Add(this);}
    private void OnDisable(){Live.Remove(this);}
}
}
