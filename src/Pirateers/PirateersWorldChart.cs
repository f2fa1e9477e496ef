/*
 * Three pieces of chart and signage. A chart panel polls session state four times a second and
 * moves a delivery marker only when the delivery placement changes. A chart data asset projects
 * world XZ positions into chart coordinates. A world label fades with distance from the viewer.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Pirateers
{
    public sealed class PirateersWorldChart : MonoBehaviour
    {
        public PirateersWorldChartData data;
        public RectTransform deliveryMarker;
        public TMP_Text destination;
        float nextRefresh;
        PirateersVoyageLayout.Placement shown;
        /// <summary>
        /// Clearing shown forces the next poll to re-apply the placement even if it is unchanged
        /// since the panel was disabled.
        /// </summary>
        void OnEnable() { nextRefresh = 0; shown = null; SetDelivery(null); }
        void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .25f;
            var session = PirateersSessionState.Current;
            var world = session ? session.GetComponent<PirateersVoyageWorld>() : null;
            // A delivery is shown only when the layout is prepared, no transition is running, and
            // the phase is Sailing or Delivering.
            var place = world && world.layoutPrepared.value && !session.IsTransitioning
                && session.phase.value is PirateersPhase.Sailing or PirateersPhase.Delivering
                ? world.Layout?.Delivery : null;
            // Reference comparison, so marker and text are rewritten only when the placement
            // object changes.
            if (place == shown) return;
            shown = place;
            SetDelivery(place);
        }
        public void SetDelivery(PirateersVoyageLayout.Placement place)
        {
            // Any missing reference makes this a no-op, leaving marker and text untouched.
            if (!data || !deliveryMarker || !destination) return;
            deliveryMarker.gameObject.SetActive(place != null);
            destination.text = place == null ? "Delivery island\nassigned at departure" : "DELIVERY\n" + place.island.displayName;
            if (place == null) return;
            var p = data.Project(place.Position);
            // The projected point is used directly as both anchors with zero offset, so chart
            // coordinates are read as normalized anchor positions.
            deliveryMarker.anchorMin = deliveryMarker.anchorMax = p; deliveryMarker.anchoredPosition = Vector2.zero;
        }
    }

    [CreateAssetMenu(menuName = "Pirateers/World chart")]
    public sealed class PirateersWorldChartData : ScriptableObject
    {
        public Texture2D geography;
        public Rect worldBounds, chartArea;
        public Vector2 Project(Vector3 world) => Project(world, worldBounds, chartArea);
        /// <summary>
        /// World X maps through bounds.x/width and world Z through bounds.y/height: bounds
        /// (0,0,1000,1000) and area (0,0,1,1) put world (250, y, 750) at (0.25, 0.75).
        /// </summary>
        public static Vector2 Project(Vector3 world, Rect bounds, Rect area) => new(
            area.x + (world.x - bounds.x) / bounds.width * area.width,
            area.y + (world.z - bounds.y) / bounds.height * area.height);
    }

    /// <summary>
    /// World-space island sign. Faces the same way as the local view camera each
    /// frame and fades from full opacity at 5 metres to invisible at 10 metres:
    /// the shore gets progressively more readable as the ship closes.
    /// </summary>
    public sealed class PirateersWorldSign : MonoBehaviour
    {
        TMP_Text label;
        Color ink;
        void Awake() { label = GetComponent<TMP_Text>(); if (label) ink = label.color; }
        void LateUpdate()
        {
            if (!label) return;
            var viewer = Player.NetworkPlayer.LocalViewCamera;
            // With no viewer, emergence is 0 and the label is hidden; at 7.5 m, InverseLerp and
            // SmoothStep both give 0.5, so alpha is halved.
            float emergence = viewer ? 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(5, 10,
                Vector3.Distance(viewer.transform.position, transform.position))) : 0;
            label.enabled = emergence > 0.01f;
            if (!label.enabled) return;
            label.color = new Color(ink.r, ink.g, ink.b, ink.a * emergence);
            // Copies the camera rotation instead of pointing at the camera, so every sign lies
            // parallel to the view plane.
            transform.rotation = viewer.transform.rotation;
        }
    }
}
