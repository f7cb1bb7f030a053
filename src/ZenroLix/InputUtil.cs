/*
 * Keys read straight off the keyboard, so they still work while a window has taken the game's
 * input.
 */
using UnityEngine;

namespace ZenroLix
{
    public static class InputUtil
    {
        /// <summary>True only on the frame the key goes down.</summary>
        public static bool RawDown(KeyCode k) => Input.GetKeyDown(k);
    }
}
