// Stand-in for Unity's Input System package (UnityEngine.InputSystem): one Keyboard with Shift keys the host can
// hold (SetHeld), and InputSystem.DisableDevice/EnableDevice; a disabled device reports no key pressed.
namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        public bool enabled { get; internal set; } = true;
    }

    public class KeyControl
    {
        private readonly InputDevice _device;
        private bool _held;
        internal KeyControl(InputDevice device) { _device = device; }
        public bool isPressed => _held && _device.enabled;
        /// <summary>Host: press (true) or release (false) the key.</summary>
        public void SetHeld(bool held) => _held = held;
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard _current;
        public static Keyboard current => _current ?? (_current = new Keyboard());
        public KeyControl leftShiftKey { get; }
        public KeyControl rightShiftKey { get; }
        private Keyboard() { leftShiftKey = new KeyControl(this); rightShiftKey = new KeyControl(this); }
    }

    public static class InputSystem
    {
        public static void DisableDevice(InputDevice device, bool keepSendingNoiseEvents = false) => device.enabled = false;
        public static void EnableDevice(InputDevice device) => device.enabled = true;
    }
}
