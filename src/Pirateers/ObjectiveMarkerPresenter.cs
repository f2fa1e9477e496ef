using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pirateers
{
    /// <summary>
    /// Screen markers cloned from one prototype and reused frame to frame: Begin, Place each marker,
    /// End. The prototype's first text shows the glyph and its second the label.
    /// </summary>
    public sealed class ObjectiveMarkerPresenter
    {
        readonly Transform parent;
        readonly RectTransform prototype;
        readonly List<Marker> markers = new();
        int used;

        sealed class Marker
        {
            public RectTransform rect;
            public TMP_Text glyph, label;
            public Graphic[] graphics;
        }

        public ObjectiveMarkerPresenter(Transform parent, RectTransform prototype)
        {
            this.parent = parent;
            this.prototype = prototype;
        }

        public void Begin() => used = 0;

        /// <summary>Hides every marker that was not placed since Begin.</summary>
        public void End()
        {
            for (int i = used; i < markers.Count; i++)
                if (markers[i].rect && markers[i].rect.gameObject.activeSelf) markers[i].rect.gameObject.SetActive(false);
        }

        /// <summary>Shows the next marker over the world point; a point behind the camera gets none.</summary>
        public void Place(Camera camera, Vector3 worldPosition, string label, float scale, Color colour, string glyph)
        {
            if (!prototype || !camera || !Viewport(camera, worldPosition, out Vector2 point)) return;
            if (used == markers.Count) markers.Add(Create());
            Marker marker = markers[used++];
            // Anchoring both corners to the viewport point and zeroing the offset places the
            // marker there on a parent that covers the screen.
            marker.rect.anchorMin = marker.rect.anchorMax = point;
            marker.rect.anchoredPosition = Vector2.zero;
            marker.rect.localScale = Vector3.one * scale;
            if (!marker.rect.gameObject.activeSelf) marker.rect.gameObject.SetActive(true);
            foreach (Graphic graphic in marker.graphics) graphic.color = colour;
            if (marker.glyph) marker.glyph.text = glyph;
            if (marker.label) marker.label.text = label;
        }

        Marker Create()
        {
            RectTransform rect = Object.Instantiate(prototype, parent);
            TMP_Text[] texts = rect.GetComponentsInChildren<TMP_Text>(true);
            return new Marker
            {
                rect = rect,
                glyph = texts.Length > 0 ? texts[0] : null,
                label = texts.Length > 1 ? texts[1] : null,
                graphics = rect.GetComponentsInChildren<Graphic>(true),
            };
        }

        /// <summary>
        /// The point in viewport coordinates ((0,0) bottom left, (1,1) top right) of a perspective
        /// camera; false when it lies behind the near plane.
        /// </summary>
        static bool Viewport(Camera camera, Vector3 world, out Vector2 point)
        {
            point = default;
            Transform view = camera.transform;
            Vector3 local = view.InverseTransformDirection(world - view.position);
            if (local.z <= camera.nearClipPlane) return false;
            // The rays through the right and top edges give the half width and half height of
            // the view at unit depth.
            Vector3 right = view.InverseTransformDirection(camera.ViewportPointToRay(new Vector3(1, .5f, 0)).direction);
            Vector3 top = view.InverseTransformDirection(camera.ViewportPointToRay(new Vector3(.5f, 1, 0)).direction);
            point = new Vector2(.5f + .5f * (local.x / local.z) / (right.x / right.z), .5f + .5f * (local.y / local.z) / (top.y / top.z));
            return true;
        }
    }
}
