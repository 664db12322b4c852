/*
 * One-frame key presses for placement, read through AnvilManager's input helpers.
 */
using UnityEngine;

namespace GarreRel.FateMinecraftAnvil
{
    internal static class KeyState
    {
        /// <summary>
        /// True when the key went down this frame. The Input System keyboard control name (for
        /// example "escapeKey") is turned into its key name ("escape") for AnvilManager.KeyDown,
        /// and the legacy KeyCode is tried as well.
        /// </summary>
        public static bool Pressed(KeyCode key, string inputSystemKeyName)
        {
            string keyName = inputSystemKeyName != null && inputSystemKeyName.EndsWith("Key")
                ? inputSystemKeyName.Substring(0, inputSystemKeyName.Length - 3)
                : inputSystemKeyName;
            return AnvilManager.KeyDown(keyName) || AnvilManager.KeyDown(key.ToString());
        }
    }
}
