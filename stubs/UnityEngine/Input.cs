// Stand-in for the Unity engine: the Input System's actions, controls and devices (UnityEngine.InputSystem, UnityEngine.InputSystem.UI); an action holds the state that the host sets with Press, Release and Set.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputControl
    {
        internal string controlName;
        internal InputDevice owner;

        internal InputControl() { }
        internal InputControl(string name, InputDevice device) { controlName = name; owner = device; }

        public InputDevice device => owner ?? this as InputDevice;
        public override string ToString() => owner == null ? controlName : owner.controlName + "/" + controlName;
    }

    public class InputDevice : InputControl
    {
        public InputDevice() { controlName = GetType().Name; }
        internal InputDevice(string name) { controlName = name; }
    }

    public class Pointer : InputDevice { }

    public class Mouse : Pointer { }

    public class PlayerInput : MonoBehaviour { }

    public class InputAction
    {
        static readonly InputControl keyboard = new InputControl("anyKey", new InputDevice("Keyboard"));
        static readonly InputControl mouse = new InputControl("delta", new Mouse());

        static readonly List<InputAction> made = new();
        // The object whose component made the action, in a message such as Awake.
        readonly GameObject holder = MonoBehaviour.Running ? MonoBehaviour.Running.gameObject : null;
        readonly InputActionType actionType;
        readonly List<string> bindings = new();
        bool down, valueSet;
        int pressFrame = int.MinValue, releaseFrame = int.MinValue;
        Vector2 value;
        InputControl control;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            actionType = type;
            if (binding != null) bindings.Add(binding);
            made.Add(this);
        }

        public string name { get; }
        /// <summary>Host input: the action last made with that name, wherever the game keeps it; with a holder, the one a component of that object made.</summary>
        public static InputAction Find(string name, GameObject holder = null) => name == null ? null : made.FindLast(a => a.name == name && (!holder || a.holder == holder));
        /// <summary>Host input: every action not disposed that is bound to a control path, such as "&lt;Mouse&gt;/leftButton"; with a holder, those a component of that object made.</summary>
        public static InputAction[] Bound(string path, GameObject holder = null) => made.Where(a => a.bindings.Contains(path) && (!holder || a.holder == holder)).ToArray();
        public bool enabled { get; private set; }
        public InputControl activeControl => control;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose()
        {
            enabled = false;
            made.Remove(this);
        }
        public void AddBinding(string path) => bindings.Add(path);

        /// <summary>Host input: a key goes down; it reads as pressed from the next frame on.</summary>
        public void Press()
        {
            control = keyboard;
            if (down) return;
            down = true;
            pressFrame = Time.frameCount + 1;
        }
        /// <summary>Host input: the key comes up; it reads as released from the next frame on.</summary>
        public void Release()
        {
            control = keyboard;
            if (!down) return;
            down = false;
            releaseFrame = Time.frameCount + 1;
        }
        /// <summary>Host input: a value from the mouse (a pointer delta), held until set again.</summary>
        public void Set(Vector2 value)
        {
            control = mouse;
            this.value = value;
            valueSet = true;
        }
        /// <summary>Host input: a one-axis value from the mouse (the scroll wheel), read as x.</summary>
        public void Set(float value) => Set(new Vector2(value, 0));

        public bool IsPressed()
        {
            int frame = Time.frameCount;
            return enabled && pressFrame <= frame && (down || frame < releaseFrame);
        }
        public bool WasPressedThisFrame() => enabled && pressFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => enabled && releaseFrame == Time.frameCount;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            if (typeof(TValue) == typeof(Vector2)) return valueSet ? (TValue)(object)value : default;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(valueSet ? value.x : IsPressed() ? 1f : 0f);
            return default;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        /// <summary>Nothing to assign: the stand-in's UI takes no pointer or navigation input.</summary>
        public void AssignDefaultActions() { }
    }
}
