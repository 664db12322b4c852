/*
 * Builds and tracks the Portable Anvil item. EnsureRegistered reaches the game's private item
 * array through Harmony field accessors. It either reuses a row that already has the anvil's
 * refId, or clones a template row, overwrites its fields, adds the icon sprite and world drop
 * prefab, and appends the clone. The static registered flag and Data property keep the result, so
 * later calls return early. Create, FindInInventory and ConsumeOne build on that result or on name
 * matching, and IsAnvilMerchant decides by merchant flags which shops stock it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMinecraftAnvil
{
    /// <summary>
    /// The Portable Anvil consumable. It is built at runtime from an existing item row and
    /// appended to the game's global item database.
    /// </summary>
    internal static class AnvilItem
    {
        /// <summary>
        /// An inventory item counts as an anvil when either this name or RefId matches, so both
        /// must stay in step with items already created.
        /// </summary>
        public const string DisplayName = "Portable Anvil";
        public const string RefId = "PortableAnvil";

        /// <summary>
        /// One name serves as the sprite name, texture name, iconName field value and iconPath
        /// file, and EnsureIconSprite finds an existing sprite by it.
        /// </summary>
        private const string IconName = "anvil";

        private static bool registered;
        /// <summary>
        /// Cached for the whole process, so the icon is built at most once even if registration
        /// runs against a new database.
        /// </summary>
        private static Sprite icon;

        public static ItemData Data { get; private set; }

        public static void EnsureRegistered()
        {
            // Both checks are needed: while Data is null, every call scans the database again.
            if (registered && Data != null)
            {
                return;
            }

            // Without a database nothing is registered and Data stays null, so Create returns null
            // until a later call succeeds.
            if (!SingletonBehaviour<FateDB>.InstanceExists())
            {
                return;
            }

            FateDB db = SingletonBehaviour<FateDB>.Instance;
            // The field refs read and write the private fields directly on the database instance.
            AccessTools.FieldRef<FateDB, ItemData[]> allItemsRef =
                AccessTools.FieldRefAccess<FateDB, ItemData[]>("allItems");
            AccessTools.FieldRef<FateDB, int> gameVersionIndexRef =
                AccessTools.FieldRefAccess<FateDB, int>("allItemsGameVersionIndex");

            ItemData[] items = allItemsRef(db);
            if (items == null)
            {
                return;
            }

            // When a row with this refId already exists, it is adopted instead of appending a
            // duplicate.
            foreach (ItemData candidate in items)
            {
                if (candidate != null && candidate.refId == RefId)
                {
                    Data = candidate;
                    registered = true;
                    return;
                }
            }

            // Prefer a tool as the template, then a sword, then any item with an icon.
            ItemData tool = null;
            ItemData sword = null;
            ItemData anyWithIcon = null;
            // A single pass keeps the first match for each slot and skips rows without an icon.
            // For [Sword A, Tool B], the result is tool = B, sword = A and anyWithIcon = A, and
            // the tool wins.
            foreach (ItemData candidate in items)
            {
                if (candidate == null || string.IsNullOrEmpty(candidate.iconPath))
                {
                    continue;
                }

                if (candidate.itemType == ItemType.CraftingTool && tool == null)
                {
                    tool = candidate;
                }

                if (candidate.itemType == ItemType.Sword && sword == null)
                {
                    sword = candidate;
                }

                if (anyWithIcon == null)
                {
                    anyWithIcon = candidate;
                }
            }

            ItemData template = tool ?? sword ?? anyWithIcon;
            // Cloning keeps the template row itself unchanged. When no row has an icon, a blank
            // ItemData is used instead.
            ItemData item = template != null ? UnityEngine.Object.Instantiate(template) : ScriptableObject.CreateInstance<ItemData>();
            item.name = "Item_" + RefId;
            item.displayName = DisplayName;
            item.refId = RefId;
            item.description = "A sturdy anvil folded into a travel case. Right-click it in your inventory to place it in a village. Interact with the placed anvil to move stat enchants from one item to another for gold. It breaks after a few forges.";
            item.itemType = ItemType.Sword;
            item.heroType = HeroType.None;
            item.rarity = 1;
            item.fishingRarity = 0;
            item.minimumDepth = 0;
            item.maximumDepth = 0;
            item.minimumFishingDepth = 0;
            item.maximumFishingDepth = 0;
            // The configured price is clamped at zero, so -5 becomes 0. 45000 applies only when
            // the config entry is absent.
            item.value = Math.Max(0, Plugin.AnvilPrice != null ? Plugin.AnvilPrice.Value : 45000);
            item.merchantMinimum = 0;
            item.merchantMaximum = 0;
            item.itemTarget = ItemTarget.Self;
            item.takeable = true;
            item.autoPickup = false;
            item.forcePickupHold = false;
            item.usable = false;
            item.destructible = false;
            item.uses = -9999;
            item.sockets = 0;
            item.reserved = false;
            item.identified = true;
            item.notPurchasable = false;
            item.notSellable = false;
            item.artifact = false;
            item.expansion = false;
            item.collision = false;
            item.hasShadow = true;
            item.preCalcSize = new Vector2Int(2, 2);
            // Fresh empty lists replace whatever the template carried, so no effects, bonuses,
            // requirements or sounds carry over.
            item.itemEffects = new List<EffectData>();
            item.damageBonuses = new List<ElementAmount>();
            item.requirements = new List<AttributeData>();
            item.sfx = new List<VisualEffect>();
            item.rawData = string.Empty;
            item.iconPath = "icons/" + IconName + ".png:0";

            // The field is looked up by name and written only when ItemData has it, so a missing
            // field is skipped silently.
            FieldInfo iconNameField = AccessTools.Field(typeof(ItemData), "iconName");
            if (iconNameField != null)
            {
                iconNameField.SetValue(item, IconName);
            }

            // The sprite is added to the stash before the item joins the array, so the icon exists
            // by the time the item is listed.
            EnsureIconSprite(db);

            // The placeable anvil needs a world drop prefab for the inventory drop.
            try
            {
                // A failure here is only logged, and the item is still registered.
                AnvilTemplates.EnsureWorldDropPrefab(db);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL: could not add the Portable Anvil world drop prefab: " + ex.Message);
            }

            // The old array is copied with the new item at the end, then replaced as a whole.
            List<ItemData> all = new(items) { item };
            allItemsRef(db) = all.ToArray();
            gameVersionIndexRef(db) = -1;

            // Data and the flag are set only after the array is written, so an early return leaves
            // them unset.
            Data = item;
            registered = true;

            Plugin.Log?.LogInfo("ANVIL_ITEM: registered Portable Anvil item (template="
                + (template != null ? template.name : "none")
                + ", value=" + item.value + ").");
        }

        /// <summary>
        /// Registers another item built from the Portable Anvil row: a copy under its own refId,
        /// name, description, type and value, or the row that already has that refId. Null while
        /// the anvil itself cannot be registered.
        /// </summary>
        internal static ItemData RegisterVariant(string refId, string displayName, string description, ItemType itemType, int value)
        {
            EnsureRegistered();
            if (Data == null)
            {
                return null;
            }
            FateDB db = SingletonBehaviour<FateDB>.Instance;
            AccessTools.FieldRef<FateDB, ItemData[]> allItemsRef = AccessTools.FieldRefAccess<FateDB, ItemData[]>("allItems");
            ItemData[] items = allItemsRef(db);
            foreach (ItemData candidate in items)
            {
                if (candidate != null && candidate.refId == refId)
                {
                    return candidate;
                }
            }
            ItemData item = UnityEngine.Object.Instantiate(Data);
            item.name = "Item_" + refId;
            item.displayName = displayName;
            item.refId = refId;
            item.description = description;
            item.itemType = itemType;
            item.value = value;
            allItemsRef(db) = new List<ItemData>(items) { item }.ToArray();
            AccessTools.FieldRefAccess<FateDB, int>("allItemsGameVersionIndex")(db) = -1;
            return item;
        }

        private static void EnsureIconSprite(FateDB db)
        {
            // If a sprite named like the icon is already stashed, nothing is added, so repeated
            // registrations never duplicate it.
            if (db.spriteStash != null)
            {
                foreach (Sprite sprite in db.spriteStash)
                {
                    if (sprite != null && sprite.name == IconName)
                    {
                        return;
                    }
                }
            }

            if (icon == null)
            {
                icon = BuildIcon();
            }

            // The stash is rebuilt as a new array holding the old sprites plus the icon at the
            // end.
            List<Sprite> sprites = new();
            if (db.spriteStash != null)
            {
                sprites.AddRange(db.spriteStash);
            }

            sprites.Add(icon);
            db.spriteStash = sprites.ToArray();
        }

        /// <summary>
        /// Loads the anvil art embedded in the assembly and turns it into the item icon sprite.
        /// Falls back to a drawn icon when the resource is missing or unreadable.
        /// </summary>
        private static Sprite BuildIcon()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(
                    "GarreRel.FateMinecraftAnvil.Assets.anvil.png"))
                {
                    if (stream != null)
                    {
                        // The buffer is sized to the whole resource and filled with one Read call.
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        // The 2x2 size is a placeholder, because LoadImage resizes the texture to
                        // the decoded image.
                        Texture2D art = new(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(art, bytes, false))
                        {
                            art.name = IconName;
                            // The pivot is at the centre and 100 pixels make one unit.
                            Sprite loaded = Sprite.Create(
                                art,
                                new Rect(0f, 0f, art.width, art.height),
                                new Vector2(0.5f, 0.5f),
                                100f);
                            loaded.name = IconName;
                            Plugin.Log?.LogInfo("ANVIL_ITEM: loaded the embedded anvil icon ("
                                + art.width + "x" + art.height + ").");
                            return loaded;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL_ITEM: could not load the embedded anvil icon: " + ex.Message);
            }

            // Reached when the resource is absent, when the decode fails or when an exception is
            // thrown.
            return BuildFallbackIcon();
        }

        private static Sprite BuildFallbackIcon()
        {
            const int size = 32;
            Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
            {
                name = IconName
            };

            Color32 clear = new(0, 0, 0, 0);
            Color32 body = new(86, 90, 98, 255);
            Color32 top = new(130, 136, 146, 255);
            Color32 shadow = new(48, 50, 56, 255);

            // Every pixel is cleared first, so only the shapes drawn below are opaque.
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    texture.SetPixel(x, y, clear);
                }
            }

            // Standing anvil: a flat top with a horn, a waist and a base block.
            for (int y = 20; y < 26; y++)
            {
                for (int x = 4; x < 28; x++)
                {
                    texture.SetPixel(x, y, y == 25 ? top : body);
                }
            }

            // The horn covers rows 22 to 24 and columns 26 to 30, reaching three pixels past the
            // face on the right.
            for (int y = 22; y < 25; y++)
            {
                for (int x = 26; x < 31; x++)
                {
                    texture.SetPixel(x, y, body);
                }
            }

            // The waist is an 8-pixel-wide dark column under the face's centre, rows 14 to 19.
            for (int y = 14; y < 20; y++)
            {
                for (int x = 12; x < 20; x++)
                {
                    texture.SetPixel(x, y, shadow);
                }
            }

            // The base spans columns 7 to 24 over rows 9 to 13, just under the waist.
            for (int y = 9; y < 14; y++)
            {
                for (int x = 7; x < 25; x++)
                {
                    texture.SetPixel(x, y, body);
                }
            }

            // SetPixel changes show only after Apply uploads them. Here it builds no mipmaps and
            // keeps the texture readable.
            texture.Apply(false, false);
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                32f);
            sprite.name = IconName;
            return sprite;
        }

        public static bool IsPortableAnvil(Item item)
        {
            // The display-name check also catches anvil items whose refId differs.
            return item != null && (item.refId == RefId || item.itemBaseName == DisplayName);
        }

        public static Item Create()
        {
            // Registers on demand, so Create is safe to call before anything else. It returns null
            // while the database is missing.
            EnsureRegistered();
            if (Data == null)
            {
                return null;
            }

            Item item = new(Data);
            item.SetIdentified(true);
            item.slotIndex = -1;
            return item;
        }

        public static Item FindInInventory(Character character)
        {
            if (character == null || character.inventory == null)
            {
                return null;
            }

            // Returns the first anvil found, so ConsumeOne removes exactly one even when several
            // are carried.
            foreach (Item item in character.inventory)
            {
                if (IsPortableAnvil(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes one Portable Anvil from the inventory. Returns false when none is carried.
        /// </summary>
        public static bool ConsumeOne(Character character)
        {
            Item item = FindInInventory(character);
            if (item == null)
            {
                return false;
            }

            character.RemoveItemFromInventory(item, RemoveItemReason.Consumed, true);
            return true;
        }

        public static bool IsAnvilMerchant(MerchantType type)
        {
            // HasFlag is true when the type includes the flag, so a combined merchant type
            // qualifies if it holds any of these five.
            return type.HasFlag(MerchantType.Blacksmith)
                || type.HasFlag(MerchantType.Carpenter)
                || type.HasFlag(MerchantType.JewelryShop)
                || type.HasFlag(MerchantType.BlessingShop)
                || type.HasFlag(MerchantType.ItemShop);
        }
    }
}
