/*
 * Stand-in for the game's own types (namespaces Tableflip and Cleverous.VaultInventory). The game
 * cannot be had here; this keeps only the members that src/ and example/ call and does their plain
 * work: an item database, items with stat lines, damage bonuses and socketed gems, characters with
 * an inventory, merchants that fill a stock, gold, the inventory screen with one ItemUI per item,
 * world drops, scenes and save slots, and interaction with the nearest interactable. The methods
 * that the plug-in patches are real, non-inlined methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cleverous.VaultInventory;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tableflip
{
    public enum ItemType { Sword, Axe, Armor, Helm, Ring, Amulet, Gem, Potion, Herb, CraftingTool }
    public enum ItemCategory { Weapon, Armor, Jewelry, Socketable, Other }
    public enum HeroType { None }
    public enum ItemTarget { Self }
    public enum ActivationType { Primary, Secondary }
    public enum DamageType { Physical, Fire, Ice, Electric, Poison }
    public enum AddItemReason { Buying, Recovered, Pickup }
    public enum RemoveItemReason { Consumed, Selling }
    public enum Scene { Town, Dungeon }

    [Flags]
    public enum MerchantType { None = 0, Blacksmith = 1, Carpenter = 2, JewelryShop = 4, BlessingShop = 8, ItemShop = 16, A_Herbs = 32, A_Potions = 64, Guild = 128 }

    /// <summary>Ids 1..57 are the item stats; the resistances follow the damage types.</summary>
    public enum EffectType
    {
        None = 0, Strength = 1, Dexterity = 2, Vitality = 3, Magic = 4, MaxHP = 5, MaxMana = 6, Armor = 7, AttackSpeed = 8,
        CriticalChance = 9, MoveSpeed = 10, PhysicalResist = 20, FireResist = 21, IceResist = 22, ElectricResist = 23,
        PoisonResist = 24, IndividualDamageBonus = 58, Summon = 59,
    }

    public class AttributeData { }
    public class VisualEffect { }

    public class ElementAmount
    {
        public DamageType type;
        public int value;
    }

    public class EffectData
    {
        public enum TooltipSource { Primary }
        public ActivationType activationType;
        public EffectType buffType;
        public string name = "";
        public int value, value2, value3;
        public float priceMultiplier;

        public EffectData() { }

        public EffectData(EffectData other)
        {
            activationType = other.activationType; buffType = other.buffType; name = other.name;
            value = other.value; value2 = other.value2; value3 = other.value3; priceMultiplier = other.priceMultiplier;
        }

        public string GenerateTooltipString(TooltipSource source, int level, bool compare)
        {
            string label = buffType == EffectType.IndividualDamageBonus ? name + " Damage" : buffType.ToString();
            return (value >= 0 ? "+" : "") + value + " " + label;
        }
    }

    public static class Fate
    {
        public static EffectType ConvertDamageTypeToResistance(DamageType type) { return EffectType.PhysicalResist + (int)type; }
    }

    public class ItemData : ScriptableObject
    {
        public string displayName, refId, description, rawData, iconPath;
        public ItemType itemType;
        public HeroType heroType;
        public int rarity, fishingRarity, minimumDepth, maximumDepth, minimumFishingDepth, maximumFishingDepth, value;
        public int merchantMinimum, merchantMaximum, uses, sockets;
        public ItemTarget itemTarget;
        public bool takeable, autoPickup, forcePickupHold, usable, destructible, reserved, identified, notPurchasable, notSellable;
        public bool artifact, expansion, collision, hasShadow;
        public Vector2Int preCalcSize;
        public List<EffectData> itemEffects = new List<EffectData>();
        public List<ElementAmount> damageBonuses = new List<ElementAmount>();
        public List<AttributeData> requirements = new List<AttributeData>();
        public List<VisualEffect> sfx = new List<VisualEffect>();
        private string iconName;
        internal string IconName { get { return iconName; } }
    }

    public class Item
    {
        private readonly ItemData data;
        private bool identified;
        public string refId, itemBaseName;
        public int slotIndex = -1, value, slotsWide, slotsTall;
        public bool equipped, isUnique, isArtifact;
        public ItemCategory category;
        public Sprite sprite;
        public Dictionary<ActivationType, List<EffectData>> effects = new Dictionary<ActivationType, List<EffectData>>();
        public List<ElementAmount> damageBonuses = new List<ElementAmount>();
        public List<Item> sockedtedItems = new List<Item>();
        public Action<Item> onEffectsChanged;

        public Item(ItemData data)
        {
            this.data = data;
            refId = data.refId;
            itemBaseName = data.displayName;
            value = data.value;
            identified = data.identified;
            isArtifact = data.artifact;
            isUnique = data.rarity >= 3;
            slotsWide = Math.Max(1, data.preCalcSize.x);
            slotsTall = Math.Max(1, data.preCalcSize.y);
            category = data.itemType <= ItemType.Axe ? ItemCategory.Weapon : data.itemType <= ItemType.Helm ? ItemCategory.Armor
                : data.itemType <= ItemType.Amulet ? ItemCategory.Jewelry : data.itemType == ItemType.Gem ? ItemCategory.Socketable : ItemCategory.Other;
            foreach (EffectData e in data.itemEffects ?? new List<EffectData>()) AddEffect(new EffectData(e), 1);
            foreach (ElementAmount a in data.damageBonuses ?? new List<ElementAmount>()) damageBonuses.Add(new ElementAmount { type = a.type, value = a.value });
            if (SingletonBehaviour<FateDB>.InstanceExists() && SingletonBehaviour<FateDB>.Instance.spriteStash != null)
                sprite = SingletonBehaviour<FateDB>.Instance.spriteStash.FirstOrDefault(s => s != null && s.name == data.IconName);
        }

        public string ItemDisplayName { get { return identified ? itemBaseName : "Unidentified " + itemBaseName; } }
        public bool HasSpecialEffects { get { return effects.TryGetValue(ActivationType.Secondary, out List<EffectData> list) && list.Count > 0; } }

        public void SetIdentified(bool value) { identified = value; }

        public void AddEffect(EffectData effect, int count)
        {
            if (!effects.TryGetValue(effect.activationType, out List<EffectData> list)) effects[effect.activationType] = list = new List<EffectData>();
            for (int i = 0; i < count; i++) list.Add(i == 0 ? effect : new EffectData(effect));
        }

        /// <summary>Each stat line raises the price by its multiplier.</summary>
        public int GetPurchaseValueByMerchant(MerchantType merchant)
        {
            float factor = 1f;
            foreach (List<EffectData> list in effects.Values) foreach (EffectData e in list) factor += e.priceMultiplier;
            return (int)(value * factor);
        }

        /// <summary>
        /// Socketing adds the gem's lines to the item: on a weapon its damage bonus adds to the
        /// item's damage of that type, elsewhere it becomes a resistance line of four times the value.
        /// </summary>
        public void SocketGem(Item gem)
        {
            sockedtedItems.Add(gem);
            foreach (EffectData e in GemLines(gem))
            {
                if (e.buffType == EffectType.IndividualDamageBonus && category == ItemCategory.Weapon)
                {
                    DamageType type = Enum.Parse<DamageType>(e.name);
                    ElementAmount amount = damageBonuses.Find(a => a.type == type);
                    if (amount == null) damageBonuses.Add(amount = new ElementAmount { type = type });
                    amount.value += e.value;
                }
                else AddEffect(e, 1);
            }
        }

        public void RemoveContainedEffects()
        {
            foreach (Item gem in sockedtedItems)
            {
                foreach (EffectData e in GemLines(gem))
                {
                    if (e.buffType == EffectType.IndividualDamageBonus && category == ItemCategory.Weapon)
                    {
                        ElementAmount amount = damageBonuses.Find(a => a.type.ToString() == e.name);
                        if (amount != null) amount.value -= e.value;
                    }
                    else if (effects.TryGetValue(ActivationType.Primary, out List<EffectData> list))
                    {
                        int i = list.FindIndex(x => x.buffType == e.buffType && x.value == e.value);
                        if (i >= 0) list.RemoveAt(i);
                    }
                }
            }
        }

        private IEnumerable<EffectData> GemLines(Item gem)
        {
            if (!gem.effects.TryGetValue(ActivationType.Primary, out List<EffectData> list)) yield break;
            foreach (EffectData e in list)
            {
                if (e.buffType != EffectType.IndividualDamageBonus || category == ItemCategory.Weapon) { yield return new EffectData(e); continue; }
                EffectData resist = new EffectData(e) { buffType = Fate.ConvertDamageTypeToResistance(Enum.Parse<DamageType>(e.name)), name = "" };
                resist.value *= 4;
                yield return resist;
            }
        }

        /// <summary>Puts the item on the ground as a copy of its world drop prefab.</summary>
        public ItemDrop Drop(Vector3 position, bool playSound)
        {
            FateDB db = SingletonBehaviour<FateDB>.Instance;
            if (!db.worldDropPrefabs.TryGetValue(refId, out GameObject prefab) || prefab == null)
                throw new InvalidOperationException("no world drop prefab for " + refId);
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            go.name = "Drop_" + refId;
            go.transform.position = position;
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.item = this;
            go.SetActive(true);
            return drop;
        }
    }

    /// <summary>An item lying in the world; interacting picks it up when it fits.</summary>
    public class ItemDrop : InteractableSceneObject
    {
        public Item item;

        public override void Interact(Character user)
        {
            if (!user.AddItemToInventory(item, AddItemReason.Pickup, -1, false)) return;
            UnityEngine.Object.Destroy(gameObject);
            // An open inventory screen shows the picked-up item at once.
            InventoryUI screen = SingletonBehaviour<PlayerUI>.Instance?.InventoryUI;
            if (screen != null && screen.gameObject.activeSelf) screen.UpdateInventory(Player.PlayerChar, false, false);
        }
    }

    public class SimpleSingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() { Instance = this as T; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
        public static bool InstanceExists() { return Instance != null; }
    }

    public class SingletonBehaviour<T> : SimpleSingletonBehaviour<T> where T : MonoBehaviour { }

    public class FateDB : SingletonBehaviour<FateDB>
    {
        private ItemData[] allItems = new ItemData[0];
        private int allItemsGameVersionIndex;
        public Sprite[] spriteStash = new Sprite[0];
        public readonly Dictionary<string, GameObject> worldDropPrefabs = new Dictionary<string, GameObject>();

        public void AddItem(ItemData item) { allItems = allItems.Append(item).ToArray(); allItemsGameVersionIndex = allItems.Length; }
        public ItemData[] AllItems { get { return allItems; } }
        public ItemData Get(string refId) { return allItems.FirstOrDefault(i => i.refId == refId); }
    }

    public class Character : MonoBehaviour
    {
        public List<Item> inventory = new List<Item>();
        public int inventoryCapacity = 20;
        public string CharacterName = "";
        public int Level = 1;

        public bool AddItemToInventory(Item item, AddItemReason reason, int slotIndex, bool notify)
        {
            if (item == null || inventory.Count >= inventoryCapacity) return false;
            inventory.Add(item);
            item.slotIndex = inventory.Count - 1;
            return true;
        }

        public void RemoveItemFromInventory(Item item, RemoveItemReason reason, bool notify) { inventory.Remove(item); }
        public void UnequipItem(Item item) { item.equipped = false; }
    }

    public class Player : Character
    {
        public static Player PlayerChar { get; private set; }

        void Awake() { PlayerChar = this; }
        void OnDestroy() { if (PlayerChar == this) PlayerChar = null; }

        /// <summary>The player's frame; the camera follows the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Camera cam = Camera.main;
            if (cam != null) cam.transform.position = new Vector3(transform.position.x, cam.transform.position.y, transform.position.z);
        }
    }

    public class Merchant : Character
    {
        public MerchantType merchantType;

        /// <summary>Fresh stock: every purchasable item of the kinds this merchant deals in, for its level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateItemInventory()
        {
            inventory.Clear();
            foreach (ItemData data in SingletonBehaviour<FateDB>.Instance.AllItems)
            {
                if (data == null || data.notPurchasable || Level < data.merchantMinimum || Level > data.merchantMaximum || !Deals(data.itemType)) continue;
                Item item = new Item(data);
                item.SetIdentified(true);
                AddItemToInventory(item, AddItemReason.Buying, -1, false);
            }
        }

        private bool Deals(ItemType type)
        {
            switch (type)
            {
                case ItemType.Sword: case ItemType.Axe: case ItemType.Armor: case ItemType.Helm: return merchantType.HasFlag(MerchantType.Blacksmith);
                case ItemType.Ring: case ItemType.Amulet: case ItemType.Gem: return merchantType.HasFlag(MerchantType.JewelryShop);
                case ItemType.Potion: return merchantType.HasFlag(MerchantType.A_Potions) || merchantType.HasFlag(MerchantType.ItemShop);
                case ItemType.Herb: return merchantType.HasFlag(MerchantType.A_Herbs);
                default: return false;
            }
        }
    }

    public class PlayerStatus : SingletonBehaviour<PlayerStatus>
    {
        public uint gold;
        public bool CanAfford(uint amount) { return gold >= amount; }
        public void RemoveGold(uint amount) { gold = amount > gold ? 0u : gold - amount; }
    }

    public class UITabs : MonoBehaviour
    {
        public enum TabType { None, Inventory }
        public TabType CurrentTab;
    }

    /// <summary>The game's screens: opening the inventory shows its panel and makes it the current tab.</summary>
    public class PlayerUI : SingletonBehaviour<PlayerUI>
    {
        public enum InventoryStateType { InventoryOnly }
        public InventoryUI InventoryUI;
        private UITabs uiTabs;

        protected override void Awake() { base.Awake(); uiTabs = gameObject.AddComponent<UITabs>(); }

        public void ShowInventory(InventoryStateType state)
        {
            InventoryUI.gameObject.SetActive(true);
            uiTabs.CurrentTab = UITabs.TabType.Inventory;
            InventoryUI.UpdateInventory(Player.PlayerChar, false, false);
        }

        public void CloseTabs()
        {
            uiTabs.CurrentTab = UITabs.TabType.None;
            InventoryUI.gameObject.SetActive(false);
        }
    }

    /// <summary>The inventory panel: one ItemUI per carried item, laid out left to right in 60-pixel cells.</summary>
    public class InventoryUI : MonoBehaviour
    {
        public const float Cell = 60f;
        public static ItemUI draggedItemUI;
        public static Item heldItem;
        public RectTransform statsParent;

        public void SetLeftSideStats() { statsParent.gameObject.SetActive(true); }

        public void UpdateInventory(Player player, bool keepScroll, bool animate)
        {
            foreach (ItemUI old in GetComponentsInChildren<ItemUI>(true)) Destroy(old.gameObject);
            float x = 0f, y = 0f, rowHeight = 0f;
            RectTransform area = (RectTransform)transform;
            foreach (Item item in player.inventory)
            {
                float w = item.slotsWide * Cell, h = item.slotsTall * Cell;
                if (x + w > area.rect.width) { x = 0f; y += rowHeight; rowHeight = 0f; }
                GameObject go = new GameObject("ItemUI_" + item.itemBaseName, typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
                go.transform.SetParent(transform, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                go.GetComponent<Image>().sprite = item.sprite;
                ItemUI ui = go.AddComponent<ItemUI>();
                ui.currentItem = item;
                ui.Owner = player;
                ui.itemSize = new Vector2Int(item.slotsWide, item.slotsTall);
                x += w;
                rowHeight = Math.Max(rowHeight, h);
            }
        }
    }

    public class ItemUI : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IEndDragHandler
    {
        public Item currentItem;
        public Character Owner;
        public Vector2Int itemSize;
        public CanvasGroup canvasGroup { get { return GetComponent<CanvasGroup>(); } }
        public RectTransform RectTransform { get { return transform as RectTransform; } }

        public void ForceClearCurrentSlots() { currentItem = null; }

        /// <summary>A left-click picks the item up to the cursor, a second left-click puts it back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) InventoryUI.heldItem = InventoryUI.heldItem == currentItem ? null : currentItem;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            InventoryUI.draggedItemUI = this;
            canvasGroup.alpha = 0.6f;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>Dropped back on the inventory: the item stays where it was.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEndDrag(PointerEventData eventData)
        {
            if (InventoryUI.draggedItemUI == this) InventoryUI.draggedItemUI = null;
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
        }
    }

    public class TooltipUI : MonoBehaviour
    {
        public void ShowTooltip(string title, string message) { Console.WriteLine("[" + title + "] " + message); }
    }

    public class CursorManager : SingletonBehaviour<CursorManager>
    {
        public RectTransform VirtualCursor;
        public void SetVirtualCursorActive(bool active) { VirtualCursor.gameObject.SetActive(active); }
    }

    public class Town : SingletonBehaviour<Town> { }

    /// <summary>Set while the game is paused or a menu holds the input.</summary>
    public static class GameState
    {
        public static bool Paused { get; set; }
    }

    public static class SceneLoad
    {
        public static Scene CurrentScene { get; set; }
    }

    public static class SaveData
    {
        public class SaveSlot
        {
            public uint uniqueId;
        }

        public static SaveSlot CurrentSaveSlot { get; set; }
    }
}

namespace Cleverous.VaultInventory
{
    public abstract class InteractableSceneObject : MonoBehaviour
    {
        public virtual void Interact(Tableflip.Character user) { }
        public virtual void InteractAlternate(Tableflip.Character user) { }
    }

    /// <summary>The player's reach: the nearest active interactable on its layers within Range.</summary>
    public class InteractableSelector : MonoBehaviour
    {
        public LayerMask InteractableLayer;
        public float Range = 6f;

        public InteractableSceneObject Nearest()
        {
            Vector3 from = transform.position;
            return FindObjectsOfType<InteractableSceneObject>()
                .Where(o => (InteractableLayer.value & (1 << o.gameObject.layer)) != 0 && Vector3.Distance(o.transform.position, from) <= Range)
                .OrderBy(o => Vector3.Distance(o.transform.position, from)).FirstOrDefault();
        }
    }
}
