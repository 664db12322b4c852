/*
 * Adds items to a merchant after it regenerates its stock, using a Harmony postfix. A merchant
 * whose type AnvilItem accepts gets one new portable anvil. Herb or potion sellers among them then
 * also get a configurable number of enchanted books. Each item type is registered before items are
 * created, and every item is added with slotIndex -1 and the Buying reason, with a log line saying
 * whether it fit. An exception stops the remaining additions and is logged only the first time.
 */
using System;
using HarmonyLib;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMinecraftAnvil
{
    // Every merchant regenerates its stock here. Anvil-vending merchants get one
    // freshly-minted anvil added, which their buy window shows like any other item.
    [HarmonyPatch(typeof(Merchant), "GenerateItemInventory")]
    internal static class MerchantStockPatch
    {
        private static bool errorReported;

        private static void Postfix(Merchant __instance)
        {
            try
            {
                if (__instance == null || !AnvilItem.IsAnvilMerchant(__instance.merchantType))
                {
                    return;
                }

                AnvilItem.EnsureRegistered();
                Item anvil = AnvilItem.Create();
                // A null anvil ends the postfix here, so this merchant gets no books either.
                if (anvil == null)
                {
                    return;
                }

                anvil.slotIndex = -1;
                bool added = __instance.AddItemToInventory(anvil, AddItemReason.Buying, -1, false);
                Plugin.Log?.LogInfo("ANVIL_MERCHANT: " + __instance.merchantType + " merchant "
                    + __instance.CharacterName + (added ? " now stocks a Portable Anvil." : " could not fit a Portable Anvil in its inventory."));

                // Herb and potion sellers also stock Enchanted Books. Each stock
                // generation mints fresh books; the count is configurable.
                MerchantType type = __instance.merchantType;
                // Bitwise flag test: a merchant flagged with herbs, potions or both qualifies.
                if ((type & (MerchantType.A_Herbs | MerchantType.A_Potions)) != 0)
                {
                    EnchantedBook.EnsureRegistered();
                    // Without the config entry the count is 2. Negative settings clamp to 0, which
                    // adds no books.
                    int wanted = Plugin.BookStock != null ? Math.Max(0, Plugin.BookStock.Value) : 2;
                    // Book levels are centred on the player's level.
                    int bookMax = 30;
                    try
                    {
                        if (Player.PlayerChar != null)
                        {
                            // Clamped to 5..100: a level 3 player gives 5 and a level 140 player
                            // gives 100. If there is no player, or reading the level throws, 30 is
                            // kept.
                            bookMax = Mathf.Clamp(Player.PlayerChar.Level, 5, 100);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    for (int b = 0; b < wanted; b++)
                    {
                        // Integer Random.Range excludes its upper bound, so the level offset is
                        // -10..10 and the second argument is 1..3. For example, bookMax 5 passes
                        // levels from -5 to 15, unclamped here.
                        Item book = EnchantedBook.CreateRandom(bookMax + UnityEngine.Random.Range(-10, 11),
                            UnityEngine.Random.Range(1, 4));
                        if (book == null)
                        {
                            // A failed book is skipped and the loop still tries the rest.
                            continue;
                        }
                        book.slotIndex = -1;
                        bool bookAdded = __instance.AddItemToInventory(book, AddItemReason.Buying, -1, false);
                        Plugin.Log?.LogInfo("ANVIL_BOOK_MERCHANT: " + type + " merchant "
                            + __instance.CharacterName + (bookAdded ? " stocks an Enchanted Book." : " could not fit an Enchanted Book in its inventory."));
                    }
                }
            }
            catch (Exception e)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    Plugin.Log?.LogError("ANVIL: merchant stock patch failed: " + e);
                }
            }
        }
    }
}
