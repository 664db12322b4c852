/*
 * Catches inventory item clicks and drag releases with Harmony prefixes, so the portable anvil and
 * its open window can take them before the game does. Each prefix returns false to skip the game's
 * own ItemUI handler and true to let it run. Any exception also falls back to true, so the
 * inventory keeps working. A right-click on the player's own anvil item starts placement. While
 * the anvil window is open, left-clicks and drag releases go to AnvilUi first.
 */
using System;
using HarmonyLib;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMinecraftAnvil
{
    // ItemUI.OnPointerClick(PointerEventData). Two jobs:
    //   1. right-click the player's own Portable Anvil -> begin placement
    //   2. left-click while the anvil window is open -> let the anvil window handle it
    [HarmonyPatch(typeof(ItemUI), "OnPointerClick")]
    internal static class ItemUiClickPatch
    {
        /// <summary>
        /// Only the first failure is logged, so a fault that repeats on every click writes one
        /// error instead of flooding the log.
        /// </summary>
        private static bool errorReported;

        private static bool Prefix(ItemUI __instance, UnityEngine.EventSystems.PointerEventData eventData)
        {
            try
            {
                // With no event data, slot or item, nothing anvil-related can apply, so the
                // original handler runs.
                if (eventData == null || __instance == null || __instance.currentItem == null)
                {
                    return true;
                }

                if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
                {
                    // Only the player's own anvil starts placement; any other right-click
                    // runs the original handler.
                    if (AnvilItem.IsPortableAnvil(__instance.currentItem) && __instance.Owner == Player.PlayerChar)
                    {
                        // The click is consumed whatever TryBeginPlacementFromItem returns.
                        AnvilManager.EnsureRuntime().TryBeginPlacementFromItem("ui");
                        return false;
                    }
                    return true;
                }

                if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                {
                    // With the window closed, left-clicks fall through to the original handler.
                    // Middle and other buttons skip both branches and always reach the final
                    // return true.
                    if (AnvilUi.IsOpen)
                    {
                        // Once the cursor is over the anvil window, no item slot reaches the
                        // game's inventory handler.
                        if (AnvilUi.IsMouseOverWindow(AnvilManager.MousePosition()))
                        {
                            return false;
                        }
                        // The anvil window already claimed this frame's click.
                        if (AnvilUi.InventoryClickHandledThisFrame)
                        {
                            return false;
                        }
                        // AnvilUi decides whether it takes this slot's item; false leaves the
                        // click to the game.
                        if (AnvilUi.HandleInventoryClick(__instance))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    Plugin.Log?.LogError("ANVIL: inventory click patch failed: " + e);
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Tableflip.ItemUI), "OnEndDrag")]
    internal static class ItemUiEndDragPatch
    {
        private static bool errorReported;

        private static bool Prefix(ItemUI __instance, UnityEngine.EventSystems.PointerEventData eventData)
        {
            try
            {
                if (!AnvilUi.IsOpen)
                {
                    return true;
                }

                // Uses the drop event's own screen position with z set to 0, or the current mouse
                // position when the event is missing.
                Vector3 mouse = eventData != null
                    ? new Vector3(eventData.position.x, eventData.position.y, 0f)
                    : AnvilManager.MousePosition();
                // True means the anvil window took the dropped item, so the game's end-drag
                // handling is skipped; otherwise the original runs.
                if (AnvilUi.HandleDragRelease(__instance, mouse))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    Plugin.Log?.LogError("ANVIL: drag drop failed: " + e);
                }
            }
            return true;
        }
    }
}
