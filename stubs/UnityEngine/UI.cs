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
        static readonly List<TMP_Text> changed = new();
        string shown = "", printed;

        /// <summary>A new value shows when the frame is drawn: then it prints one line, "[screen] text", if the text is active and enabled.</summary>
        public string text
        {
            get => shown;
            set
            {
                if (value == shown) return;
                shown = value;
                if (!changed.Contains(this)) changed.Add(this);
            }
        }

        /// <summary>The frame is drawn: each text that changed and is on screen prints what it shows now; one that changed while hidden prints once it shows.</summary>
        internal static void Draw() => changed.RemoveAll(t =>
        {
            if (string.IsNullOrEmpty(t.shown)) t.printed = null;
            else if (t && !t.isActiveAndEnabled) return false;
            else if (t && t.shown != t.printed) { t.printed = t.shown; UnityEngine.Debug.Log("[screen] " + t.shown); }
            return true;
        });
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
