/*
 * The rules the features rest on, where they can go wrong: the forge's cost and stat merge, the
 * gold check, the save's slot key and a damaged save file, and a pick-up with a full inventory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreRel.FateMinecraftAnvil;
using Tableflip;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules are driven through FeatureTests' Named, Put and Lines helpers, each on its own
    /// TestGame.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Forge_CostFollowsTheConfigValues()
        {
            // War Axe takes Ruby Ring's 2 lines and 5 points: (1000 + 2*200 + 5*10) * 50% = 725.
            using TestGame game = new TestGame(beforeStart: root => File.WriteAllText(TestGame.CfgFile(root),
                "[Forge]\nBaseCost = 1000\nPerStatCost = 200\nPerPointCost = 10\nMovedValuePercent = 0\nExistingValuePercent = 0\nCostPercent = 50\n"));
            // The config is written before the host starts, so the plug-in reads these forge
            // values instead of the defaults.
            game.OpenAnvil();
            FeatureTests.Put(game, 1, FeatureTests.Named(game, "War Axe"));
            FeatureTests.Put(game, 2, FeatureTests.Named(game, "Ruby Ring"));
            // StartsWith with a trailing space keeps a longer number such as 7250 from matching.
            Assert.StartsWith("725 ", game.Text("Info").Split("Cost: ")[1]);
        }

        [Fact]
        public void Forge_FoldsDuplicateLinesIntoOneAndRemovesALineThatCancels()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            Item sword = FeatureTests.Named(game, "Iron Sword"), helm = game.Give("Helm_Iron");
            // The sword gains a second Strength line, and the helm's only line is a negative
            // Strength.
            sword.effects[ActivationType.Primary].Add(new EffectData { buffType = EffectType.Strength, value = 2, activationType = ActivationType.Primary });
            helm.effects[ActivationType.Primary] = new List<EffectData> { new EffectData { buffType = EffectType.Strength, value = -7, activationType = ActivationType.Primary } };
            FeatureTests.Put(game, 1, sword);
            FeatureTests.Put(game, 2, helm);
            game.ClickElement("Slot3");
            // After forging the sword has no Strength line left: duplicate lines fold into one,
            // and a total that comes to nothing is dropped.
            Assert.DoesNotContain(sword.effects[ActivationType.Primary], e => e.buffType == EffectType.Strength);
            Assert.Contains(sword, game.Player.inventory);
        }

        [Fact]
        public void Forge_IsRefusedWithoutEnoughGoldAndChangesNothing()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            Item axe = FeatureTests.Named(game, "War Axe");
            FeatureTests.Put(game, 1, axe);
            FeatureTests.Put(game, 2, FeatureTests.Named(game, "Ruby Ring"));
            // Gold is cut after both slots are filled, so the shown cost already exceeds it.
            game.Status.gold = 100;
            game.ClickElement("Slot3");
            // A refused forge leaves the gold, the uses, the axe's lines and the filled slot as
            // they were.
            Assert.Contains("ANVIL_FORGE: refused", game.Output);
            Assert.Equal(100u, game.Status.gold);
            Assert.Equal(5, game.File.anvils.Single().usesLeft);
            Assert.Equal(0, FeatureTests.Lines(axe, EffectType.Magic));
            Assert.Equal("War Axe", game.Text("Name1"));
        }

        [Fact]
        public void Save_IsRefusedWithoutASaveSlotAndTheAnvilItemIsKept()
        {
            using TestGame game = new TestGame(slot: 0);
            game.PlaceAnvil();
            Assert.Contains("could not be saved", game.Output);
            Assert.NotNull(AnvilItem.FindInInventory(game.Player));
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            // Passes when the save folder is missing or empty.
            Assert.False(Directory.Exists(Path.Combine(game.Root, "save")) && Directory.GetFiles(Path.Combine(game.Root, "save")).Length > 0);
        }

        [Fact]
        public void Load_OfADamagedFileSpawnsNothingAndPlacingStillSaves()
        {
            using TestGame game = new TestGame(beforeStart: root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "save"));
                // A truncated JSON file for slot 1001 is written before start, so the town load
                // meets it.
                File.WriteAllText(Path.Combine(root, "save", "FateMinecraftAnvils_1001.json"), "{\"anvils\":[{\"x\":");
            });
            // 40 frames are enough for the saved anvils to load in the town.
            game.Run("frames 40");
            Assert.Contains("ANVIL_LOAD_FAILED", game.Output);
            Assert.Empty(Object.FindObjectsOfType<PlacedAnvilInteractable>());
            // A later placement still writes a new, readable file over the damaged one.
            game.PlaceAnvil();
            Assert.Single(game.File.anvils);
            Assert.Contains("\"x\":10", File.ReadAllText(game.SaveFile));
        }

        [Fact]
        public void PickUp_WithAFullInventoryLeavesTheAnvilItemOnTheGround()
        {
            using TestGame game = new TestGame();
            game.OpenAnvil();
            // With the inventory full, pick-up removes the record but leaves the item lying as an
            // ItemDrop.
            game.FillInventory();
            game.ClickElement("PickUpButton");
            Assert.Null(AnvilItem.FindInInventory(game.Player));
            Assert.Empty(game.File.anvils);
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => AnvilItem.IsPortableAnvil(d.item));
        }
    }
}
