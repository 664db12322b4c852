/*
 * Says whether the game has the input for itself, so anvil placement leaves its clicks alone.
 */
using System;
using Tableflip;

namespace GarreRel.FateMinecraftAnvil
{
    internal static class InputBlocker
    {
        /// <summary>
        /// True while the game is paused or one of its menus is open; false when that state
        /// cannot be read.
        /// </summary>
        public static bool Blocked
        {
            get
            {
                try { return GameState.Paused; }
                catch (Exception) { return false; }
            }
        }
    }
}
