/*
 * The Enchanted Book: an item that only carries stat lines, sold by herb and potion sellers and
 * put on the anvil as the Second item so its lines move to the First. It is registered as a
 * variant of the Portable Anvil row, and each book is minted with random, distinct stat lines.
 */
using System;
using System.Collections.Generic;
using Tableflip;

namespace GarreRel.FateMinecraftAnvil
{
    internal static class EnchantedBook
    {
        public const string DisplayName = "Enchanted Book";
        public const string RefId = "EnchantedBook";

        public static ItemData Data { get; private set; }

        public static void EnsureRegistered()
        {
            if (Data != null)
            {
                return;
            }
            Data = AnvilItem.RegisterVariant(RefId, DisplayName,
                "An old tome humming with enchantments. Put it on an anvil as the Second item to move its stats onto the First item.",
                ItemType.CraftingTool, 2000);
            if (Data != null)
            {
                Plugin.Log?.LogInfo("ANVIL_BOOK: registered Enchanted Book item (value=" + Data.value + ").");
            }
        }

        /// <summary>
        /// A book with count different stat lines that the forge moves (AnvilUi.IsStatEffect). An
        /// amount is 1 + level / 5 plus up to level / 5 more, so higher levels give larger lines.
        /// The lines carry no price multiplier, so the forge values a book as a whole item.
        /// </summary>
        public static Item CreateRandom(int level, int count)
        {
            EnsureRegistered();
            if (Data == null)
            {
                return null;
            }
            List<EffectType> stats = new List<EffectType>();
            foreach (EffectType type in Enum.GetValues(typeof(EffectType)))
            {
                if (AnvilUi.IsStatEffect(type) && !stats.Contains(type))
                {
                    stats.Add(type);
                }
            }
            Item book = new Item(Data);
            book.SetIdentified(true);
            book.slotIndex = -1;
            int power = Math.Max(1, level);
            for (int i = 0; i < count && stats.Count > 0; i++)
            {
                int pick = UnityEngine.Random.Range(0, stats.Count);
                book.AddEffect(new EffectData
                {
                    activationType = ActivationType.Primary,
                    buffType = stats[pick],
                    name = stats[pick].ToString(),
                    value = 1 + power / 5 + UnityEngine.Random.Range(0, power / 5 + 1)
                }, 1);
                stats.RemoveAt(pick);
            }
            return book;
        }

        public static bool IsBook(Item item)
        {
            return item != null && (item.refId == RefId || item.itemBaseName == DisplayName);
        }
    }
}
