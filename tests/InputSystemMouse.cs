/*
 * A test's Input System mouse, in the shape the plug-in looks up by name: Mouse.current, whose
 * position is a control read through ReadValue, and a left button that answers from the stand-in's
 * legacy Input. Null outside the test that sets it.
 */
namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public sealed class Vector2Control
    {
        public Vector2 Value;
        public Vector2 ReadValue() { return Value; }
    }

    public sealed class ButtonControl
    {
        public bool wasPressedThisFrame { get { return Input.GetMouseButtonDown(0); } }
    }
}
