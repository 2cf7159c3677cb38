// Stand-in for Unity's Input System (UnityEngine.InputSystem): actions bound to a keyboard key path,
// and a keyboard whose key presses the host part makes; a press lasts exactly one frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private readonly string binding; // a key path such as "<Keyboard>/e"

        public InputAction(string name = null, string binding = null) => this.binding = binding;

        private string Key => binding.Substring(binding.LastIndexOf('/') + 1);

        public bool WasPressedThisFrame() => Keyboard.current[Key].wasPressedThisFrame;
        public string GetBindingDisplayString() => Key.ToUpperInvariant();
    }

    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> keys = new();
        public static Keyboard current { get; } = new();

        public KeyControl this[string key] => keys.TryGetValue(key, out KeyControl k) ? k : keys[key] = new KeyControl();
        public KeyControl eKey => this["e"];

        /// <summary>Host part: the key is down for the next frame only.</summary>
        public void Press(string key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}
