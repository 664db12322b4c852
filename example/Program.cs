/*
 * The example host. It does BepInEx's part (the config folder, then the plug-in component, whose
 * Awake binds the config and applies the patches) and the game's part with the stand-ins in
 * stubs/: an item database, a player with gold and an inventory on the inventory canvas, a save
 * slot, merchants, a town and a dungeon scene with ground, and frames that run Player.Update.
 * Commands come from standard input, one a line; "help" lists them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Cleverous.VaultInventory;
using GarreRel.FateMinecraftAnvil;
using Tableflip;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class Host
{
    public const string Usage = "commands: scene <name> | frames <n> | inv [open|close] | merchant <type> <level> | buy <i> | walk <x> <z> | "
        + "mouse <x> <y> | left|right down|up|click [<x> <y>] | drag <i> <x> <y> | key Esc|R|F9 | wheel <n> | pause | unpause | "
        + "interact [alt] | anvils | window | slot <id> | save | layout | quit";
    private const int InteractableLayer = 9;

    public Player Player { get; private set; }
    public Merchant Merchant { get; private set; }
    public FateDB Db { get; private set; }

    public Host(string root, uint saveSlot = 1001)
    {
        // BepInEx's part: the config folder, then the plug-in component.
        Paths.ConfigPath = Path.Combine(root, "config");
        Application.persistentDataPath = Path.Combine(root, "save");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Application.persistentDataPath);
        SaveData.CurrentSaveSlot = new SaveData.SaveSlot { uniqueId = saveSlot };
        GameState.Paused = false;
        BuildGame();
        Keep(new GameObject("BepInEx_Manager")).AddComponent<Plugin>();
        LoadScene("Town_Village");
    }

    private static GameObject Keep(GameObject go) { UnityEngine.Object.DontDestroyOnLoad(go); return go; }

    private void BuildGame()
    {
        Keep(new GameObject("EventSystem")).AddComponent<EventSystem>();
        Db = Keep(new GameObject("FateDB")).AddComponent<FateDB>();
        GameObject drop = Keep(new GameObject("ItemDrop"));
        drop.SetActive(false);
        drop.layer = InteractableLayer;
        drop.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.5f);
        List<Sprite> sprites = new List<Sprite>();
        AddItem("Tool_Hammer", "Smith Hammer", ItemType.CraftingTool, 100, 1, 2);
        AddItem("Sword_Iron", "Iron Sword", ItemType.Sword, 800, 1, 3, Stat(EffectType.Strength, 5, 0.2f)).damageBonuses.Add(new ElementAmount { type = DamageType.Fire, value = 6 });
        AddItem("Axe_War", "War Axe", ItemType.Axe, 1200, 2, 3, Stat(EffectType.Dexterity, 4, 0.15f), Stat(EffectType.Vitality, 3, 0.1f));
        AddItem("Armor_Chain", "Chain Mail", ItemType.Armor, 900, 2, 3, Stat(EffectType.Armor, 12, 0.1f));
        AddItem("Helm_Iron", "Iron Helm", ItemType.Helm, 500, 2, 2, Stat(EffectType.MaxHP, 20, 0.1f));
        AddItem("Ring_Ruby", "Ruby Ring", ItemType.Ring, 1500, 1, 1, Stat(EffectType.Magic, 3, 0.2f), Stat(EffectType.Strength, 2, 0.1f));
        AddItem("Amulet_Jade", "Jade Amulet", ItemType.Amulet, 2000, 1, 1, Stat(EffectType.MaxMana, 15, 0.2f));
        AddItem("Gem_Ruby", "Ruby", ItemType.Gem, 300, 1, 1, new EffectData { buffType = EffectType.IndividualDamageBonus, name = "Fire", value = 4 });
        AddItem("Potion_Health", "Health Potion", ItemType.Potion, 50, 1, 1);
        AddItem("Herb_Mint", "Mint", ItemType.Herb, 20, 1, 1);
        foreach (ItemData data in Db.AllItems)
        {
            Db.worldDropPrefabs[data.refId] = drop;
            Sprite icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            icon.name = data.refId;
            sprites.Add(icon);
        }
        Db.spriteStash = sprites.ToArray();

        GameObject hud = Keep(new GameObject("HUD", typeof(RectTransform), typeof(Canvas)));
        hud.AddComponent<TooltipUI>();
        RectTransform stats = Panel(hud.transform, "Stats", 60f, 200f, 560f, 700f);
        RectTransform inventory = Panel(hud.transform, "Inventory", 1080f, 200f, 780f, 700f);
        InventoryUI inventoryUi = inventory.gameObject.AddComponent<InventoryUI>();
        inventoryUi.statsParent = stats;
        inventory.gameObject.SetActive(false);
        PlayerUI playerUi = hud.AddComponent<PlayerUI>();
        playerUi.InventoryUI = inventoryUi;
        CursorManager cursor = hud.AddComponent<CursorManager>();
        cursor.VirtualCursor = Panel(hud.transform, "VirtualCursor", 0f, 0f, 24f, 24f);
        cursor.VirtualCursor.gameObject.SetActive(false);

        Keep(new GameObject("MainCamera")).AddComponent<UnityEngine.Camera>().transform.position = new Vector3(0f, 30f, 0f);
        GameObject playerGo = Keep(new GameObject("Player"));
        Player = playerGo.AddComponent<Player>();
        Player.CharacterName = "Hero";
        Player.Level = 20;
        playerGo.AddComponent<InteractableSelector>().InteractableLayer = 1 << InteractableLayer;
        playerGo.AddComponent<PlayerStatus>().gold = 200000;
        foreach (string refId in new[] { "Sword_Iron", "Axe_War", "Ring_Ruby", "Armor_Chain", "Potion_Health" })
        {
            Item item = new Item(Db.Get(refId));
            item.SetIdentified(true);
            if (refId == "Sword_Iron") item.SocketGem(new Item(Db.Get("Gem_Ruby")));
            Player.AddItemToInventory(item, AddItemReason.Pickup, -1, false);
        }
    }

    private static EffectData Stat(EffectType type, int value, float price)
    {
        return new EffectData { buffType = type, name = type.ToString(), value = value, priceMultiplier = price };
    }

    private ItemData AddItem(string refId, string name, ItemType type, int value, int w, int h, params EffectData[] effects)
    {
        ItemData data = ScriptableObject.CreateInstance<ItemData>();
        data.name = "Item_" + refId;
        data.refId = refId;
        data.displayName = name;
        data.itemType = type;
        data.value = value;
        data.identified = true;
        data.merchantMaximum = 100;
        data.iconPath = "icons/" + refId + ".png:0";
        data.preCalcSize = new Vector2Int(w, h);
        data.itemEffects = effects.ToList();
        typeof(ItemData).GetField("iconName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(data, refId);
        Db.AddItem(data);
        return data;
    }

    private static RectTransform Panel(Transform parent, string name, float x, float y, float w, float h)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>The game's scene change: the old scene's objects go, the new scene's ground and town come.</summary>
    public void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        bool dungeon = name.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0;
        SceneLoad.CurrentScene = dungeon ? Tableflip.Scene.Dungeon : Tableflip.Scene.Town;
        GameObject ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        UnityEngine.AI.NavMesh.AddArea(new Rect(-40f, -40f, 80f, 80f), 0f);
        if (!dungeon) new GameObject("Town").AddComponent<Town>();
        Player.transform.position = Vector3.zero;
        Merchant = null;
        Frames(1);
    }

    public void Frames(int n) { for (int i = 0; i < n; i++) StandInLoop.Frame(); }

    private void Mouse(string[] a, int at)
    {
        if (a.Length > at + 1) Input.mousePosition = new Vector3(F(a[at]), F(a[at + 1]), 0f);
    }

    private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    private void Button(int button, string action)
    {
        if (action != "up") { Input.SetMouseButton(button, true); Frames(1); }
        if (action != "down") { Input.SetMouseButton(button, false); Frames(1); }
    }

    public ItemUI ItemUi(int index)
    {
        Item item = Player.inventory[index];
        return UnityEngine.Object.FindObjectsOfType<ItemUI>().FirstOrDefault(u => u.currentItem == item);
    }

    private static Vector2 Centre(RectTransform rt)
    {
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
    }

    private static string Box(RectTransform rt)
    {
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        return string.Format(CultureInfo.InvariantCulture, "x {0:0}..{1:0} y {2:0}..{3:0}", c[0].x, c[2].x, c[0].y, c[2].y);
    }

    private static string Lines(Item item)
    {
        List<string> lines = new List<string>();
        if (item.effects.TryGetValue(ActivationType.Primary, out List<EffectData> primary))
            lines.AddRange(primary.Select(e => e.GenerateTooltipString(EffectData.TooltipSource.Primary, 0, false)));
        lines.AddRange(item.damageBonuses.Select(d => "+" + d.value + " " + d.type + " Damage"));
        lines.AddRange(item.sockedtedItems.Select(g => "gem: " + g.itemBaseName));
        return string.Join(", ", lines);
    }

    private void ShowInventory()
    {
        for (int i = 0; i < Player.inventory.Count; i++)
        {
            Item item = Player.inventory[i];
            ItemUI ui = ItemUi(i);
            Console.WriteLine(i + ": " + item.ItemDisplayName + " [" + Lines(item) + "]" + (ui != null ? " at " + Centre(ui.RectTransform) : ""));
        }
        Console.WriteLine("gold: " + SingletonBehaviour<PlayerStatus>.Instance.gold);
    }

    private void Buy(int index)
    {
        Item item = Merchant.inventory[index];
        uint price = (uint)item.GetPurchaseValueByMerchant(Merchant.merchantType);
        PlayerStatus status = SingletonBehaviour<PlayerStatus>.Instance;
        if (!status.CanAfford(price)) { Console.WriteLine("Not enough gold."); return; }
        if (!Player.AddItemToInventory(item, AddItemReason.Buying, -1, false)) { Console.WriteLine("Your inventory is full."); return; }
        status.RemoveGold(price);
        Merchant.RemoveItemFromInventory(item, RemoveItemReason.Selling, false);
        Console.WriteLine("Bought " + item.ItemDisplayName + " for " + price + " gold.");
    }

    private void OpenMerchant(MerchantType type, int level)
    {
        if (Merchant != null) UnityEngine.Object.Destroy(Merchant.gameObject);
        Merchant = new GameObject("Merchant_" + type).AddComponent<Merchant>();
        Merchant.merchantType = type;
        Merchant.Level = level;
        Merchant.CharacterName = "Trader " + type;
        Merchant.GenerateItemInventory();
        for (int i = 0; i < Merchant.inventory.Count; i++)
        {
            Item item = Merchant.inventory[i];
            Console.WriteLine(i + ": " + item.ItemDisplayName + " [" + Lines(item) + "] " + item.GetPurchaseValueByMerchant(type) + " gold");
        }
    }

    private void ShowWindow()
    {
        RectTransform root = UnityEngine.Object.FindObjectsOfType<RectTransform>().FirstOrDefault(r => r.name == "FATE_AnvilWindow");
        if (root == null) { Console.WriteLine("The anvil window is closed."); return; }
        Console.WriteLine("window: " + Box(root));
        foreach (RectTransform child in root.GetComponentsInChildren<RectTransform>().Where(r => r.transform.parent == root))
        {
            TextMeshProUGUI text = child.GetComponentInChildren<TextMeshProUGUI>();
            string shown = text != null ? text.text.Replace("\n", " / ") : "";
            if (child.name.StartsWith("Title") && child.name != "Title" || child.name.EndsWith("Frame")) continue;
            Console.WriteLine("  " + child.name + ": " + Box(child) + (shown.Length > 0 ? "  \"" + shown + "\"" : ""));
        }
    }

    private static void PrintFiles(string folder, string pattern)
    {
        string[] files = Directory.GetFiles(folder, pattern);
        if (files.Length == 0) Console.WriteLine("(no file)");
        foreach (string f in files) Console.WriteLine(Path.GetFileName(f) + ":\n" + File.ReadAllText(f));
    }

    /// <summary>Runs one command line; false for quit.</summary>
    public bool Run(string line)
    {
        string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        try
        {
            switch (a[0] + (a.Length > 1 && (a[0] == "inv" || a[0] == "interact") ? " " + a[1] : ""))
            {
                case "quit": return false;
                case "scene": LoadScene(a[1]); break;
                case "frames": Frames(int.Parse(a[1])); break;
                case "inv": ShowInventory(); break;
                case "inv open": SingletonBehaviour<PlayerUI>.Instance.ShowInventory(PlayerUI.InventoryStateType.InventoryOnly); Frames(1); ShowInventory(); break;
                case "inv close": SingletonBehaviour<PlayerUI>.Instance.CloseTabs(); Frames(1); break;
                case "merchant": OpenMerchant(Enum.Parse<MerchantType>(a[1], true), int.Parse(a[2])); break;
                case "buy": Buy(int.Parse(a[1])); break;
                case "walk": Player.transform.position = new Vector3(F(a[1]), 0f, F(a[2])); Frames(1); break;
                case "mouse": Mouse(a, 1); Frames(1); break;
                case "left": case "right": Mouse(a, 2); Button(a[0] == "left" ? 0 : 1, a[1]); break;
                case "drag":
                    Input.mousePosition = Centre(ItemUi(int.Parse(a[1])).RectTransform);
                    Input.SetMouseButton(0, true);
                    Frames(1);
                    Mouse(a, 2);
                    Frames(1);
                    Input.SetMouseButton(0, false);
                    Frames(1);
                    break;
                case "key": Input.PressKey(a[1].Equals("Esc", StringComparison.OrdinalIgnoreCase) ? KeyCode.Escape : Enum.Parse<KeyCode>(a[1], true)); Frames(1); break;
                case "wheel": Input.Scroll(F(a[1])); Frames(1); break;
                case "pause": GameState.Paused = true; break;
                case "unpause": GameState.Paused = false; break;
                case "interact": case "interact alt":
                    InteractableSceneObject target = Player.GetComponent<InteractableSelector>().Nearest();
                    if (target == null) { Console.WriteLine("Nothing to interact with nearby."); break; }
                    if (a.Length > 1) target.InteractAlternate(Player); else target.Interact(Player);
                    Frames(1);
                    break;
                case "anvils":
                    foreach (Component c in UnityEngine.Object.FindObjectsOfType<InteractableSceneObject>())
                        Console.WriteLine(c.name + " at " + c.transform.position + " rot " + c.transform.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture));
                    break;
                case "window": ShowWindow(); break;
                case "slot": SaveData.CurrentSaveSlot = new SaveData.SaveSlot { uniqueId = uint.Parse(a[1]) }; break;
                case "save": PrintFiles(Application.persistentDataPath, "FateMinecraftAnvils_*.json"); break;
                case "layout": PrintFiles(Paths.ConfigPath, "FateMinecraftAnvil.layout.txt"); break;
                default: Console.WriteLine(Usage); break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException || ex is FormatException || ex is NullReferenceException)
        {
            Console.WriteLine(Usage);
        }
        return true;
    }

    /// <summary>Ends the game: every object goes and the patches are removed, as on quitting.</summary>
    public void Quit()
    {
        StandInLoop.Quit();
        new HarmonyLib.Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
    }

    public static void Main(string[] args)
    {
        Host host = new Host(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "portable-anvil-example"));
        string line;
        while ((line = Console.ReadLine()) != null && host.Run(line)) { }
        host.Quit();
    }
}
