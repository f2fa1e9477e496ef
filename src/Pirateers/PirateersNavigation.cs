/*
 * Drives the local player's HUD for carried navigation tools: the spyglass narrows the view and
 * shows a crosshair, the map shows a chart, and the compass prints distance and bearing. Update
 * runs only on the local player's instance, builds the HUD once, and each frame hides everything
 * unless a tool is held outside a session transition and the player is alive. The tool's setting
 * picks the mode. Compass setting 2 targets the nearest crew member who is swimming or
 * incapacitated. Setting 1 targets the nearest detour, or the voyage world's nearest treasure when
 * one exists. Other settings show a hint.
 */
using UnityEngine;using UnityEngine.UI;using TMPro;using Interaction;using Player;using System.Collections.Generic;
namespace Pirateers
{
public sealed class PirateersNavigation:MonoBehaviour,IPlayerViewPolicy,IStationCameraBlendPolicy
{
    /// <summary>
    /// The inspector minimum keeps the blend time from reaching zero.
    /// </summary>
    [Min(.1f)]public float stationCameraBlendSeconds=.45f;
    public float StationCameraBlendSeconds=>stationCameraBlendSeconds;
    private InteractionController interaction;private NetworkPlayer player;private TMP_Text readout;
    private PirateersNavigationTool HeldTool=>PirateersHands.FindHeld<PirateersNavigationTool>(interaction);
    /// <summary>
    /// Looking needs the held tool at setting 1 and an item definition of kind Spyglass.
    /// </summary>
    private bool Looking=>player&&!player.IsDead&&HeldTool&&HeldTool.setting.value==1&&HeldTool.GetComponent<PirateersItem>().definition.kind==PirateersItemKind.Spyglass;
    private void Awake(){interaction=GetComponent<InteractionController>();player=GetComponent<NetworkPlayer>();}
    /// <summary>
    /// A 22° view while looking. Otherwise the movement field of view passes through unchanged.
    /// </summary>
    public float FieldOfView(float movementFieldOfView)=>Looking?22:movementFieldOfView;
    private void Update()
    {
        // Other players' instances never build the HUD.
        if(!player||player!=NetworkPlayer.Local)return;if(!canvas)CreateHud();
        var session=PirateersSessionState.Current;var tool=HeldTool;var definition=tool?tool.GetComponent<PirateersItem>().definition:null;bool visible=session&&!session.IsTransitioning&&!player.IsDead&&tool&&definition;
        // The text is cleared every frame so a stale reading never lingers once the compass is put
        // away.
        chart.SetActive(visible&&definition.kind==PirateersItemKind.Map&&tool.setting.value==1);scope.SetActive(visible&&Looking);readout.text="";
        if(!visible||definition.kind!=PirateersItemKind.Compass)return;
        Vector3 target;string label;
        if(tool.setting.value==2)
        {
            PirateersSwimmer cast=null;float nearest=float.PositiveInfinity;
            // Squared distances are compared. The local player and dead players are skipped.
            foreach(var p in NetworkPlayer.LivePlayers)if(p&&p!=player&&!p.IsDead){var s=p.GetComponent<PirateersSwimmer>();if(!s||(!s.swimming.value&&!s.Incapacitated))continue;float d=(p.transform.position-transform.position).sqrMagnitude;if(d<nearest){nearest=d;cast=s;}}
            if(!cast){readout.text="RESCUE · No crew in distress";return;}target=cast.transform.position;label="RESCUE";
        }
        else if(tool.setting.value==1)
        {target=new Vector3(PirateersNavigationRules.Detours[0].x,0,PirateersNavigationRules.Detours[0].y);foreach(var detour in PirateersNavigationRules.Detours){var point=new Vector3(detour.x,0,detour.y);if((point-transform.position).sqrMagnitude<(target-transform.position).sqrMagnitude)target=point;}
            // When a voyage world exists, its nearest treasure replaces the detour found above.
            var voyage=session.GetComponent<PirateersVoyageWorld>();if(voyage)target=voyage.NearestTreasure(transform.position);label="TREASURE ISLAND";}
        else{readout.text="DELIVERY · Read the ship chart";return;}
        // The bearing is a heading to the target, and the relative value is that heading measured
        // against the player's yaw.
        float bearing=PirateersNavigationRules.Bearing(transform.position,target),relative=PirateersNavigationRules.RelativeBearing(transform.eulerAngles.y,bearing);
        // Within ±8° reads Ahead, and otherwise the sign picks Port or Starboard. A relative value
        // of −20 shows "Port 20°", a bearing of 45 shows "045°", and the distance ignores height.
        readout.text=label+" · "+Vector2.Distance(new Vector2(transform.position.x,transform.position.z),new Vector2(target.x,target.z)).ToString("0")+" m\n"+bearing.ToString("000")+"° · "+(Mathf.Abs(relative)<8?"Ahead":relative<0?"Port":"Starboard")+" "+Mathf.Abs(relative).ToString("0")+"°";
    }
    public GameObject chartPrefab;private Canvas canvas;private GameObject chart,scope;
    private void CreateHud()
    {
        // An overlay canvas parented to the player, sorted at 16 and scaled against a 1920×1080
        // reference.
        var root=new GameObject("Navigation HUD",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));root.transform.SetParent(transform,false);canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=16;var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);
        readout=Text(root.transform,"Compass",new Vector2(0,350),new Vector2(700,75),22);readout.alignment=TextAlignmentOptions.Center;
        // Without a prefab an empty placeholder is used, so later SetActive calls still have an
        // object. The chart is shown at 0.65 scale.
        chart=chartPrefab?Object.Instantiate(chartPrefab,root.transform):new GameObject("Missing route chart",typeof(RectTransform));chart.transform.SetParent(root.transform,false);chart.transform.localScale=Vector3.one*.65f;
        scope=Panel(root.transform,"Spyglass sight",new Vector2(230,230),Color.clear);DrawLine(scope.transform,new Vector2(-35,0),new Vector2(35,0),Color.white);DrawLine(scope.transform,new Vector2(0,-35),new Vector2(0,35),Color.white);Text(scope.transform,"Zoom",new Vector2(0,-160),new Vector2(300,38),20).text="SPYGLASS · interact to lower";
        chart.SetActive(false);scope.SetActive(false);
    }
    /// <summary>
    /// Disabling raycast targets keeps HUD graphics from catching pointer input.
    /// </summary>
    private static GameObject Panel(Transform parent,string name,Vector2 size,Color color){var g=new GameObject(name,typeof(RectTransform),typeof(Image));g.transform.SetParent(parent,false);g.GetComponent<RectTransform>().sizeDelta=size;var image=g.GetComponent<Image>();image.color=color;image.raycastTarget=false;return g;}
    /// <summary>
    /// Uses the presentation font when a session and font asset exist. Otherwise the component's
    /// default font stays.
    /// </summary>
    private static TMP_Text Text(Transform parent,string name,Vector2 point,Vector2 size,int font){var g=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI));g.transform.SetParent(parent,false);var r=g.GetComponent<RectTransform>();r.sizeDelta=size;r.anchoredPosition=point;var t=g.GetComponent<TextMeshProUGUI>();var p=PirateersSessionState.Current?PirateersSessionState.Current.GetComponent<PirateersPresentation>():null;if(p&&p.fontAsset)t.font=p.fontAsset;t.fontSize=font;t.alignment=TextAlignmentOptions.Center;t.color=new Color(1,.94f,.79f);t.raycastTarget=false;return t;}
    /// <summary>
    /// A line is a panel 2 units thick, as long as the segment, centered on its midpoint and
    /// rotated by atan2. From (−35,0) to (35,0) that gives width 70 at 0°.
    /// </summary>
    private static void DrawLine(Transform parent,Vector2 a,Vector2 b,Color color){var line=Panel(parent,"Chart line",new Vector2(Vector2.Distance(a,b),2),color).GetComponent<RectTransform>();line.anchoredPosition=(a+b)/2;line.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg);}
}
}
