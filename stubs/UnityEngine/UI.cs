// Stand-in for the Unity engine: canvases, UI graphics, toggles, events and TextMesh Pro text (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events, TMPro); they hold their values, and a text that changes prints once what the screen shows.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        RenderMode mode;

        public RenderMode renderMode { get => mode; set => mode = value; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> calls = new();

        public void AddListener(Action<T0> call) => calls.Add(call);
        public void RemoveListener(Action<T0> call) => calls.RemoveAll(c => c.Equals(call));
        public void Invoke(T0 arg)
        {
            foreach (Action<T0> call in calls.ToArray()) call(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour { }

    public abstract class BaseInputModule : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color graphicColor = Color.white;

        public virtual Color color { get => graphicColor; set => graphicColor = value; }
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        float fill = 1;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Toggle : Selectable
    {
        bool on = true;

        public UnityEvent<bool> onValueChanged { get; set; } = new();
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        ScaleMode mode;
        Vector2 resolution = new Vector2(800, 600);

        public ScaleMode uiScaleMode { get => mode; set => mode = value; }
        public Vector2 referenceResolution { get => resolution; set => resolution = value; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string shown = "", printed;
        int cleared = -1;

        /// <summary>
        /// A new value prints one line, "[screen] text", while the text is active and enabled; a
        /// text cleared and set again to what it showed within one frame never left the screen.
        /// </summary>
        public string text
        {
            get => shown;
            set
            {
                if (value == shown) return;
                shown = value;
                if (string.IsNullOrEmpty(value)) { cleared = UnityEngine.Time.frameCount; return; }
                if (value == printed && cleared == UnityEngine.Time.frameCount) return;
                if (gameObject && isActiveAndEnabled) { printed = value; UnityEngine.Debug.Log("[screen] " + value); }
            }
        }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
