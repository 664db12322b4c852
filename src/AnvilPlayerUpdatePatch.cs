/*
 * As a postfix on Player.Update, it runs the anvil runtime's tick every frame after the player's
 * own update, getting the runtime through EnsureRuntime. Only the first exception is logged and
 * all are swallowed, so the game's update keeps running.
 */
using System;
using HarmonyLib;
using Tableflip;

namespace GarreRel.FateMinecraftAnvil
{
    // Player.Update drives the anvil runtime's per-frame tick.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AnvilPlayerUpdatePatch
    {
        private static bool errorReported;

        private static void Postfix()
        {
            try
            {
                AnvilManager.EnsureRuntime().PluginTick();
            }
            catch (Exception e)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    Plugin.Log?.LogError("ANVIL: Player.Update driver failed: " + e);
                }
            }
        }
    }
}
