using UnityEngine;

namespace Pirateers
{
    public sealed class ObjectiveMarkerPresenter
    {
        public ObjectiveMarkerPresenter(Transform parent, RectTransform prototype) { }
        public void Begin() { }
        public void End() { }
        public void Place(Camera camera, Vector3 worldPosition, string label, float scale, Color colour, string glyph) { }
    }
}
