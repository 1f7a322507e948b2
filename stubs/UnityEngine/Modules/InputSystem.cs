// Stand-in for UnityEngine.InputSystem (Unity Input System package): InputAction with its performed
// callback and the pointer. There is no mouse or touch screen: Pointer.current.Press(position) is a
// tap (the Player calls it) that moves the pointer there and performs every enabled action bound to
// "<Pointer>/press"; on the phone it touches the screen for the old Input manager too (Input.GetTouch), as do
// Drag (one finger moved) and Twist (two fingers turned).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public sealed class InputAction : IDisposable
    {
        static readonly List<InputAction> enabledActions = new List<InputAction>();
        readonly List<string> bindings = new List<string>();

        public struct CallbackContext
        {
            internal InputAction action;
            public InputAction Action => action;
            public InputActionPhase phase => action?.phase ?? InputActionPhase.Disabled;
            public bool performed => phase == InputActionPhase.Performed;
        }

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) bindings.Add(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() { if (enabled) return; enabled = true; phase = InputActionPhase.Waiting; enabledActions.Add(this); }
        public void Disable() { if (!enabled) return; enabled = false; phase = InputActionPhase.Disabled; enabledActions.Remove(this); }
        public void Dispose() => Disable();

        internal static void Trigger(string path)
        {
            foreach (var a in enabledActions.ToArray())
            {
                if (!a.enabled || !a.bindings.Any(b => string.Equals(b, path, StringComparison.OrdinalIgnoreCase))) continue;
                var ctx = new CallbackContext { action = a };
                a.phase = InputActionPhase.Started; a.started?.Invoke(ctx);
                a.phase = InputActionPhase.Performed; a.performed?.Invoke(ctx);
                a.phase = InputActionPhase.Canceled; a.canceled?.Invoke(ctx);
                if (a.enabled) a.phase = InputActionPhase.Waiting;
            }
        }
    }

    public class Pointer
    {
        public static Pointer current { get; } = new Pointer();
        public Vector2Control position { get; } = new Vector2Control();

        // A tap at a screen position.
        public void Press(Vector2 screenPosition)
        {
            position.value = screenPosition;
            Input.Tap(screenPosition);
            InputAction.Trigger("<Pointer>/press");
        }

        // One finger put down at one point and moved to another over ten frames.
        public void Drag(Vector2 from, Vector2 to) => Input.Play(Gesture(t => new[] { Vector2.Lerp(from, to, t) }));

        // Two fingers 400 pixels apart around a point, turned by that many degrees over ten frames.
        public void Twist(Vector2 center, float degrees) => Input.Play(Gesture(t =>
        {
            var arm = new Vector2(Mathf.Cos(degrees * t * Mathf.Deg2Rad), Mathf.Sin(degrees * t * Mathf.Deg2Rad)) * 200f;
            return new[] { center + arm, center - arm };
        }));

        // The frames of touches of fingers at the positions given for 0 to 1 of the way: down, moved ten times, up.
        static Touch[][] Gesture(Func<float, Vector2[]> at) => Enumerable.Range(0, 12).Select(k => at(Mathf.Clamp01((k - 1) / 10f)).Select(p =>
            new Touch { position = p, phase = k == 0 ? TouchPhase.Began : k == 11 ? TouchPhase.Ended : TouchPhase.Moved }).ToArray()).ToArray();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // Imported with `using static` only; none of its members is used.
    public class AxisControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
