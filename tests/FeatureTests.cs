/*
 * One test per feature of the plug-in, each through the example host: the plug-in's Awake and
 * patches, frames through Player.Update, clicks and drags through the EventSystem.
 */
using System.IO;
using System.Linq;
using GarreRel.FateMinecraftAnvil;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds its own TestGame and disposes it. Every feature therefore starts from a
    /// fresh folder, the town scene and the plug-in's default config, unless a test writes its own
    /// config before start.
    /// </summary>
    public class FeatureTests
    {
        /// <summary>
        /// Returns the first inventory item with that base name. First throws when no item matches,
        /// so a missing starting item fails the test rather than yielding null.
        /// </summary>
        internal static Item Named(TestGame game, string name) { return game.Player.inventory.First(i => i.itemBaseName == name); }
        /// <summary>
        /// Sums every primary-activation line of one effect type. Two lines of the same stat count
        /// as one total, and an absent stat gives 0.
        /// </summary>
        internal static int Lines(Item item, EffectType type) { return item.effects[ActivationType.Primary].Where(e => e.buffType == type).Sum(e => e.value); }

        /// <summary>
        /// Clicks the slot element first and the item's inventory cell second. Slots 1 and 2 take
        /// the inputs; clicking Slot3, as the tests do, forges.
        /// </summary>
        internal static void Put(TestGame game, int slot, Item item)
        {
            game.ClickElement("Slot" + slot);
            game.ClickItem(item);
        }

        [Fact]
        public void Start_BindsConfigWritesCfgAppliesPatchesAndUsesChangedValues()
        {
            // Root and cfg outlive the first game, so the second game can start in the same folder
            // after the config has been edited.
            string root, cfg;
            using (TestGame game = new TestGame())
            {
                // Keep stops Dispose from deleting the folder that the second game reopens.
                game.Keep = true;
                root = game.Root;
                cfg = TestGame.CfgFile(root);
                // ANVIL_START in the captured console shows the plug-in's Awake ran while the host
                // started.
                Assert.Contains("ANVIL_START", game.Output);
                string text = File.ReadAllText(cfg);
                // Each default is matched as exact text, so another value or other spacing around
                // the equals sign fails the test.
                foreach (string entry in new[] { "AnvilPrice = 45000", "BookStock = 2", "BaseCost = 2500", "PerStatCost = 1000", "PerPointCost = 100",
                    "MovedValuePercent = 50", "ExistingValuePercent = 40", "CostPercent = 75", "MaxUses = 5", "MaxPlaceDistance = 45", "LayoutEditKey = F9" })
                {
                    Assert.Contains(entry, text);
                }
                // All four patched methods must list the plug-in's GUID among their Harmony
                // owners, so a missing patch on any of them fails the test.
                Assert.All(new[] { AccessTools.Method(typeof(Player), "Update"), AccessTools.Method(typeof(ItemUI), "OnPointerClick"),
                    AccessTools.Method(typeof(ItemUI), "OnEndDrag"), AccessTools.Method(typeof(Merchant), "GenerateItemInventory") },
                    m => Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(m).Owners));
                // The price is edited in the written file. The second game, started on the same
                // root, must load 1234 instead of the 45000 default.
                File.WriteAllText(cfg, text.Replace("AnvilPrice = 45000", "AnvilPrice = 1234"));
            }
            using (TestGame game = new TestGame(root))
            {
                // A newly created anvil carries the price loaded from the edited file.
                Assert.Equal(1234, AnvilItem.Create().value);
            }
        }

        [Fact]
        public void AnvilItem_IsRegisteredWithIconAndWorldDrop()
        {
            using TestGame game = new TestGame();
            // Single fails if the anvil's refId is registered more than once or not at all.
            ItemData data = game.Host.Db.AllItems.Single(d => d.refId == AnvilItem.RefId);
            Assert.Equal(AnvilItem.DisplayName, data.displayName);
            Assert.Equal(45000, data.value);
            // This console line shows the anvil was built with the hammer tool item as its
            // template.
            Assert.Contains("template=Item_Tool_Hammer", game.Output);
            // The icon is checked on an Item built from the registered data.
            Assert.Equal("anvil", new Item(data).sprite.name);
            Assert.True(game.Host.Db.worldDropPrefabs.ContainsKey(AnvilItem.RefId));
        }

        [Fact]
        public void Merchants_SellTheAnvilAndHerbOrPotionSellersBooks()
        {
            using TestGame game = new TestGame();
            // A Guild merchant gets no anvil. An ItemShop with potions gets one, plus exactly two
            // books, the BookStock default.
            game.Run("merchant Guild 10");
            Assert.DoesNotContain(game.Host.Merchant.inventory, AnvilItem.IsPortableAnvil);
            game.Run("merchant ItemShop,A_Potions 10");
            Assert.Equal(2, game.Host.Merchant.inventory.Count(EnchantedBook.IsBook));
            // FindIndex gives the merchant-inventory position that the buy command takes.
            int anvil = game.Host.Merchant.inventory.FindIndex(AnvilItem.IsPortableAnvil);
            // The ItemShop purchase price must equal the configured AnvilPrice of 45000.
            Assert.Equal(45000, game.Host.Merchant.inventory[anvil].GetPurchaseValueByMerchant(MerchantType.ItemShop));
            game.Run("buy " + anvil);
            Assert.NotNull(AnvilItem.FindInInventory(game.Player));
            // The remaining gold is the starting balance less the 45000 paid.
            Assert.Equal(155000u, game.Status.gold);
        }

        [Fact]
        public void EnchantedBook_HasDistinctStatLinesGrowingWithLevelAndMovesThemAsSecondItem()
        {
            using TestGame game = new TestGame();
            // Going by the asserts below, the first argument is the level and the second the line
            // count, here three distinct stats.
            Item book = EnchantedBook.CreateRandom(30, 3);
            var lines = book.effects[ActivationType.Primary];
            Assert.Equal(3, lines.Select(l => l.buffType).Distinct().Count());
            Assert.All(lines, l => Assert.True(AnvilUi.IsStatEffect(l.buffType)));
            // Both books are random, so this holds only because a level-100 line's value range
            // lies wholly above a level-1 line's.
            Assert.True(EnchantedBook.CreateRandom(100, 1).effects[ActivationType.Primary][0].value > EnchantedBook.CreateRandom(1, 1).effects[ActivationType.Primary][0].value);

            // The book is added as if bought, so it can be clicked in the inventory like any other
            // item.
            game.Player.AddItemToInventory(book, AddItemReason.Buying, -1, false);
            game.OpenAnvil();
            Item axe = Named(game, "War Axe");
            Put(game, 1, axe);
            Put(game, 2, book);
            // With a book in the second slot, forging keeps the axe in the inventory and consumes
            // the book.
            game.ClickElement("Slot3");
            Assert.Contains(axe, game.Player.inventory);
            Assert.DoesNotContain(book, game.Player.inventory);
            // The check uses >= rather than ==, because the axe may already carry some of these
            // stats and Lines sums all its lines of a type.
            Assert.All(lines, l => Assert.True(Lines(axe, l.buffType) >= l.value));
        }

        [Fact]
        public void Placement_RefusesTooFarThenPlacesRotatedAndUsesTheItem()
        {
            using TestGame game = new TestGame();
            // StartPlacement runs 40 frames, opens the inventory and right-clicks the anvil item.
            game.StartPlacement();
            Assert.True(AnvilManager.Instance.IsPlacing);
            // R turns the preview before the click. The click at x 1950 is beyond the allowed
            // distance, so placement goes on and a hint is printed.
            game.Run("key R", "left click 1950 540");
            Assert.True(AnvilManager.Instance.IsPlacing);
            Assert.Contains("Aim at the ground closer", game.Output);
            // A click at x 1160 on the middle row lands 10 units east of the player, the spot
            // every placement helper uses.
            game.Run("left click 1160 540");
            Assert.False(AnvilManager.Instance.IsPlacing);
            AnvilRecord record = game.File.anvils.Single();
            // One R press gives rotY 90.
            Assert.Equal(new[] { 10f, 0f, 90f }, new[] { record.x, record.z, record.rotY });
            // Once placed, the anvil item leaves the inventory and exactly one
            // PlacedAnvilInteractable exists.
            Assert.Null(AnvilItem.FindInInventory(game.Player));
            Assert.Single(Object.FindObjectsOfType<PlacedAnvilInteractable>());
        }

        [Fact]
        public void Placement_FollowsTheInputSystemMouse()
        {
            using TestGame game = new TestGame();
            game.StartPlacement();
            // A new Mouse set as Mouse.current gives the plug-in an Input System mouse. Dispose
            // sets it back to null for later tests.
            UnityEngine.InputSystem.Mouse.current = new UnityEngine.InputSystem.Mouse();
            UnityEngine.InputSystem.Mouse.current.position.Value = new Vector2(1160f, 540f);
            // The click is sent at 1950, yet the anvil lands at x 10, the spot for 1160. Placement
            // therefore aims with the Input System mouse position, not the click's.
            game.Run("left click 1950 540");
            Assert.False(AnvilManager.Instance.IsPlacing);
            Assert.Equal(10f, game.File.anvils.Single().x);
        }

        [Fact]
        public void Placement_IgnoresClicksWhilePausedAndEscCancelsKeepingTheItem()
        {
            using TestGame game = new TestGame();
            Item anvil = game.StartPlacement();
            // A click at a valid spot while paused places nothing. File may still be null when no
            // anvil has ever been saved.
            game.Run("pause", "left click 1160 540");
            Assert.True(AnvilManager.Instance.IsPlacing);
            Assert.True(game.File == null || game.File.anvils.Count == 0);
            // Esc after unpausing ends placement, keeps the item in the inventory and spawns
            // nothing.
            game.Run("unpause", "key Esc");
            Assert.False(AnvilManager.Instance.IsPlacing);
            Assert.Contains(anvil, game.Player.inventory);
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
        }

        [Fact]
        public void Placement_IsRefusedOutsideATown()
        {
            using TestGame game = new TestGame();
            Item anvil = game.Give(AnvilItem.RefId);
            // In the dungeon scene the right-click prints a refusal instead of starting placement.
            game.Run("scene Dungeon_1", "inv open");
            game.ClickItem(anvil, "right");
            Assert.False(AnvilManager.Instance.IsPlacing);
            Assert.Contains("cannot be placed in the dungeon", game.Output);
        }

        [Fact]
        public void SavedAnvils_SpawnFortyFramesAfterEnteringTheTown()
        {
            using TestGame game = new TestGame();
            game.PlaceAnvil();
            // Leaving the town removes the spawned anvil.
            game.Run("scene Dungeon_1");
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            // After 38 frames in the town the saved anvil is still missing, and one more frame
            // spawns it. Spawning waits a fixed frame count after the scene change.
            game.Run("scene Town_Village", "frames 38");
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            game.Run("frames 1");
            PlacedAnvilInteractable placed = Object.FindObjectsOfType<PlacedAnvilInteractable>().Single();
            Assert.Equal(10f, placed.transform.position.x);
            // Assert.Same proves the spawned anvil holds the very record object from the save
            // file, not a copy.
            Assert.Same(game.File.anvils.Single(), placed.Record);
        }

        [Fact]
        public void PlacedAnvil_OpensTheWindowAndItsAlternateInteractionMovesIt()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            // A new anvil shows the full MaxUses default of 5.
            Assert.Equal("Uses left: 5 / 5", game.Text("Uses"));
            // The alternate interaction closes the window and starts repositioning rather than a
            // new placement.
            game.Run("interact alt");
            Assert.False(AnvilUi.IsOpen);
            Assert.True(AnvilManager.Instance.IsRepositioning);
            // This click lands at x 14, z 5. The record, the save file on disk and the spawned
            // object all show the new position at once.
            game.Run("left click 1060 640");
            AnvilRecord record = game.File.anvils.Single();
            Assert.Equal(new[] { 14f, 5f }, new[] { record.x, record.z });
            Assert.Contains("\"x\":14", File.ReadAllText(game.SaveFile));
            Assert.Equal(14f, Object.FindObjectsOfType<PlacedAnvilInteractable>().Single().transform.position.x);
        }

        [Fact]
        public void Slots_TakeItemsByClickAndDragMoveBetweenSlotsAndGiveThemBack()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            Item sword = Named(game, "Iron Sword"), ring = Named(game, "Ruby Ring");
            Put(game, 1, sword);
            Assert.Equal("Iron Sword", game.Text("Name1"));
            Assert.DoesNotContain(sword, game.Player.inventory);
            // Centres are taken in the same screen space that the click, drag and mouse commands
            // use.
            Vector2 slot1 = game.ElementCentre("Slot1"), slot2 = game.ElementCentre("Slot2");
            // drag takes an inventory index and a drop point, here the centre of Slot2.
            game.Run("drag " + game.Index(ring) + " " + slot2.x + " " + slot2.y);
            Assert.Equal("Ruby Ring", game.Text("Name2"));
            // Dragging from Slot2 onto the filled Slot1 puts the ring there and sends the sword
            // back to the inventory.
            game.Run("left down " + slot2.x + " " + slot2.y, "mouse " + slot1.x + " " + slot1.y, "left up");
            Assert.Equal("Ruby Ring", game.Text("Name1"));
            Assert.Contains(sword, game.Player.inventory);
            // Clicking a filled slot empties it and gives its item back.
            game.ClickElement("Slot1");
            Assert.Equal("empty", game.Text("Name1"));
            Assert.Contains(ring, game.Player.inventory);
        }

        [Fact]
        public void Forge_ChargesTheCostMergesStatsReturnsGemsAndSpendsAUse()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            Item ring = Named(game, "Ruby Ring"), sword = Named(game, "Iron Sword");
            Put(game, 1, ring);
            Put(game, 2, sword);
            // The cost is read from the Info text, taking the number after "Cost: " up to the next
            // space. The test then holds whatever the forge formula gives.
            uint cost = uint.Parse(game.Text("Info").Split("Cost: ")[1].Split(' ')[0]);
            uint gold = game.Status.gold;
            game.ClickElement("Slot3");
            // Exactly the shown cost is charged.
            Assert.Equal(gold - cost, game.Status.gold);
            // The first-slot ring stays the same object and, after forging, has 7 Strength in
            // total and a Fire damage bonus of 6.
            Assert.Equal(7, Lines(ring, EffectType.Strength));
            Assert.Equal(6, ring.damageBonuses.Single(d => d.type == DamageType.Fire).value);
            // A Ruby is back in the inventory, while the second-slot sword is consumed.
            Assert.Contains(game.Player.inventory, i => i.itemBaseName == "Ruby");
            Assert.DoesNotContain(sword, game.Player.inventory);
            // One of the five uses is spent, both in the record and in the save file.
            Assert.Equal(4, game.File.anvils.Single().usesLeft);
            Assert.Contains("\"usesLeft\":4", File.ReadAllText(game.SaveFile));
        }

        [Fact]
        public void Forge_TheLastUseBreaksTheAnvilWhenTheWindowCloses()
        {
            using TestGame game = new TestGame(beforeStart: root => File.WriteAllText(TestGame.CfgFile(root), "[Anvil]\nMaxUses = 1\n"));
            game.OpenAnvil();
            Put(game, 1, Named(game, "War Axe"));
            Put(game, 2, Named(game, "Ruby Ring"));
            game.ClickElement("Slot3");
            // With no uses left, pick-up leaves the window open. The anvil and its record go only
            // when the inventory closes.
            game.ClickElement("PickUpButton");
            Assert.True(AnvilUi.IsOpen);
            game.Run("inv close");
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            Assert.Empty(game.File.anvils);
        }

        [Fact]
        public void Result_StaysWhileTheInventoryIsFullAndIsTakenOnceThereIsRoom()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            Item axe = Named(game, "War Axe");
            Put(game, 1, axe);
            Put(game, 2, Named(game, "Ruby Ring"));
            // Filling the inventory before forging leaves no room for the result.
            game.FillInventory();
            game.ClickElement("Slot3");
            // The forged axe waits in Slot3 and is not lost.
            Assert.Equal("War Axe", game.Text("Name3"));
            Assert.DoesNotContain(axe, game.Player.inventory);
            // Removing one item makes room, so the next click on Slot3 moves the axe into the
            // inventory.
            game.Player.RemoveItemFromInventory(game.Player.inventory.Last(), RemoveItemReason.Consumed, false);
            game.ClickElement("Slot3");
            Assert.Equal("empty", game.Text("Name3"));
            Assert.Contains(axe, game.Player.inventory);
        }

        [Fact]
        public void PickUp_RemovesTheAnvilAndDropsTheItemToPickUpAgain()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            // Pick-up closes the window, deletes the record and the spawned anvil, and drops the
            // item. The interact command then picks it up.
            game.ClickElement("PickUpButton");
            Assert.False(AnvilUi.IsOpen);
            Assert.Empty(game.File.anvils);
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            game.Run("interact");
            Assert.NotNull(AnvilItem.FindInInventory(game.Player));
        }

        [Fact]
        public void Persistence_KeepsAnvilsPerSaveSlotAndLoadsThemOnReturn()
        {
            using TestGame game = new TestGame();
            game.PlaceAnvil();
            // Saves go under root/save, one file per slot, named with the slot number.
            string save = Path.Combine(game.Root, "save");
            Assert.Equal(new[] { "FateMinecraftAnvils_1001.json" }, Directory.GetFiles(save).Select(Path.GetFileName));
            // On slot 2002, re-entering the town loads that slot's empty list, so slot 1001's
            // anvil does not appear.
            game.Run("slot 2002", "scene Dungeon_1", "frames 1", "scene Town_Village", "frames 40");
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            Assert.Contains("loaded 0 saved anvil(s) for slot 2002", game.Output);
            // Back on slot 1001, the same anvil returns, identified by its record id.
            game.Run("slot 1001", "scene Dungeon_1", "frames 1", "scene Town_Village", "frames 40");
            Assert.Equal("anvil_1", Object.FindObjectsOfType<PlacedAnvilInteractable>().Single().Record.id);
        }

        [Fact]
        public void LayoutEdit_MovesAndResizesPartsSavesTheFileAndLoadsIt()
        {
            string root;
            using (TestGame game = new TestGame())
            {
                // The folder is kept so the second game can load the saved layout.
                game.Keep = true;
                root = game.Root;
                game.OpenAnvil();
                Vector2 slot = game.ElementCentre("Slot1"), title = game.ElementCentre("Title");
                // F9 starts layout edit mode, and the wheel over Slot1 resizes that part.
                game.Run("key F9", "mouse " + slot.x + " " + slot.y, "wheel 1");
                // Dragging the title 30 to the right moves it. The second F9 ends edit mode, and
                // by then the layout file must be written.
                game.Run("left down " + title.x + " " + title.y, "mouse " + (title.x + 30) + " " + title.y, "left up", "key F9");
                string layout = File.ReadAllText(Path.Combine(root, "config", "FateMinecraftAnvil.layout.txt"));
                // Each part is written as a name and five numbers. Only Title's first value is
                // checked again after the reload.
                Assert.Contains("Slot1=96,62,110.24,318,0", layout);
                Assert.Contains("Title=190,12,400,42,25", layout);
            }
            // The second game starts in the kept folder, so opening the window loads the saved
            // layout.
            using (TestGame game = new TestGame(root))
            {
                game.OpenAnvil();
                Vector3[] window = new Vector3[4], title = new Vector3[4];
                game.Element("Title").GetWorldCorners(title);
                // Slot1's parent is the window itself, so its corners give the window's origin.
                game.Element("Slot1").parent.GetComponent<RectTransform>().GetWorldCorners(window);
                // The title's left edge must sit 190 from the window's left edge, the first value
                // saved for Title, to two decimal places.
                Assert.Equal(190f, title[0].x - window[0].x, 2);
            }
        }

        [Fact]
        public void Closing_TheInventoryOrChangingSceneReturnsHeldItems()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            Item sword = Named(game, "Iron Sword");
            Put(game, 1, sword);
            // Closing the inventory closes the window and returns the sword held in the slot.
            game.Run("inv close");
            Assert.False(AnvilUi.IsOpen);
            Assert.Contains(sword, game.Player.inventory);
            game.Run("interact");
            Put(game, 2, sword);
            // A scene change with a held item returns it in the same way.
            game.Run("scene Dungeon_1");
            Assert.False(AnvilUi.IsOpen);
            Assert.Contains(sword, game.Player.inventory);
        }
    }
}
