/*
 * One game per test: a fresh folder, the example host started in it (BepInEx's part, the
 * plug-in's Awake and patches, the town scene), the console captured, and on Dispose the game
 * quit and the plug-in's process-wide statics cleared, as a new process would have them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GarreRel.FateMinecraftAnvil;
using Tableflip;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Owns one host, its folder and the console capture for a single test. Construct it with using
    /// so Dispose always runs.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        /// <summary>
        /// Captured on first use of the class, before any game redirects Console, so Dispose can
        /// restore the real console.
        /// </summary>
        private static readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        public readonly string Root;
        public bool Keep;
        public Host Host { get; private set; }

        /// <summary>
        /// The default slot of 1001 is the slot the SaveFile path is built for.
        /// </summary>
        public TestGame(string root = null, uint slot = 1001, Action<string> beforeStart = null)
        {
            // A new unique temp folder is used unless a root is passed in to reuse one.
            Root = root ?? Path.Combine(Path.GetTempPath(), "anvil-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            // beforeStart runs once the config folder exists and before the host starts, so files
            // it writes are read at the plug-in's start.
            beforeStart?.Invoke(Root);
            // The redirect comes before the host starts, so messages printed during start are
            // captured too.
            Console.SetOut(output);
            Host = new Host(Root, slot);
        }

        public string Output { get { return output.ToString(); } }
        public Player Player { get { return Host.Player; } }
        public PlayerStatus Status { get { return SingletonBehaviour<PlayerStatus>.Instance; } }
        public AnvilSaveFile File { get { return AnvilManager.Instance.File; } }
        /// <summary>
        /// The slot number is fixed in the path, so this only fits games on the default slot.
        /// </summary>
        public string SaveFile { get { return Path.Combine(Root, "save", "FateMinecraftAnvils_1001.json"); } }

        public static string CfgFile(string root) { return Path.Combine(root, "config", Plugin.PluginGuid + ".cfg"); }

        public void Run(params string[] commands) { foreach (string c in commands) Host.Run(c); }

        public Item Give(string refId)
        {
            // The anvil is made through AnvilItem.Create. Any other refId is built from its
            // database entry.
            Item item = refId == AnvilItem.RefId ? AnvilItem.Create() : new Item(Host.Db.Get(refId));
            Player.AddItemToInventory(item, AddItemReason.Pickup, -1, false);
            return item;
        }

        public void FillInventory()
        {
            while (Player.inventory.Count < Player.inventoryCapacity) Give("Potion_Health");
        }

        public int Index(Item item) { return Player.inventory.IndexOf(item); }

        /// <summary>
        /// GetWorldCorners gives corner 0 as bottom-left and corner 2 as top-right, so their
        /// midpoint is the centre.
        /// </summary>
        public static Vector2 Centre(RectTransform rt)
        {
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
        }

        public void Click(string button, Vector2 at) { Run(button + " click " + at.x + " " + at.y); }
        /// <summary>
        /// The item's cell is found by its inventory index, so the item must be in the inventory.
        /// </summary>
        public void ClickItem(Item item, string button = "left") { Click(button, Centre(Host.ItemUi(Index(item)).RectTransform)); }

        public void ClickElement(string name) { Click("left", ElementCentre(name)); }
        public RectTransform Element(string name)
        {
            // Finds the window by name and matches only its direct children, so deeper parts with
            // the same name are skipped.
            RectTransform root = UnityEngine.Object.FindObjectsOfType<RectTransform>().First(r => r.name == "FATE_AnvilWindow");
            return root.GetComponentsInChildren<RectTransform>().First(r => r.name == name && r.transform.parent == root);
        }

        public string Text(string name) { return Element(name).GetComponentInChildren<TextMeshProUGUI>().text; }
        public Vector2 ElementCentre(string name) { return Centre(Element(name)); }

        /// <summary>Opens the inventory and right-clicks a Portable Anvil, which starts placement.</summary>
        public Item StartPlacement()
        {
            Item anvil = AnvilItem.FindInInventory(Player) ?? Give(AnvilItem.RefId);
            // The 40 frames let the town's saved anvils load before the inventory opens.
            Run("frames 40", "inv open");
            ClickItem(anvil, "right");
            return anvil;
        }

        /// <summary>Places a Portable Anvil 10 units east of the player.</summary>
        public void PlaceAnvil()
        {
            StartPlacement();
            Run("left click 1160 540");
        }

        public void OpenAnvil()
        {
            PlaceAnvil();
            // The player walks toward the anvil placed at x 10 before interacting. The assert
            // fails the calling test at once if the window stays shut.
            Run("walk 9 0", "interact");
            Assert.True(AnvilUi.IsOpen);
        }

        public void Dispose()
        {
            // An open anvil window is closed before the host quits.
            if (AnvilUi.IsOpen) AnvilUi.ForceClose(false, false);
            Host.Quit();
            // The Input System mouse is cleared so the next test sees none unless it sets one.
            UnityEngine.InputSystem.Mouse.current = null;
            Console.SetOut(console);
            // These statics are reset to the values a new process would have. Reset targets the
            // Data property's static backing field by name for both classes.
            Reset(typeof(AnvilItem), "registered", false);
            Reset(typeof(AnvilItem), "<Data>k__BackingField", null);
            Reset(typeof(EnchantedBook), "<Data>k__BackingField", null);
            Reset(typeof(AnvilUi), "layoutLoaded", false);
            // The folder is deleted unless Keep was set.
            if (!Keep) Directory.Delete(Root, true);
        }

        private static void Reset(Type type, string field, object value)
        {
            // GetField returns null for a renamed or missing field, and SetValue on it then
            // throws, failing the test.
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }
    }
}
