/*
 * Runs an anvil window inside the game's inventory screen, with two ingredient slots and a result
 * slot built from Unity UI objects on the inventory's canvas. Open resets the per-session state
 * and builds the window. Tick returns at once unless the window is open; otherwise it reads the
 * mouse, handles presses, slot drags and drops of inventory drags, then applies any pending
 * inventory rebuild, reapplies the layout and redraws. Items placed in the slots are taken out of
 * the player's inventory and held only in static fields until they are forged, returned, or given
 * back by ForceClose. Forging builds a MergePlan from the Second item's stat lines and damage
 * bonuses, less what its gems granted, charges gold, merges the plan into the First item,
 * separates the gems and spends one anvil use. The window's element rectangles are loaded from a
 * text file in the config folder and can be moved and resized live in a layout edit mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using Tableflip;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarreRel.FateMinecraftAnvil
{
    /// <summary>
    /// All state is static, so at most one anvil window exists at a time; Open closes a window that
    /// is already open before it starts a new session.
    /// </summary>
    internal static class AnvilUi
    {
        // Anvil forging window: two stat-bearing source slots and one result slot.
        private static AnvilManager manager;
        /// <summary>
        /// The anvil in use. Each forge lowers its usesLeft, and Refresh shows that count in the
        /// uses label. ForceClose clears it.
        /// </summary>
        private static AnvilRecord record;
        /// <summary>
        /// Set when a forge spends the last use. ForceClose reads it after tearing the window down
        /// and asks the manager to break that anvil, so the break waits until the window closes.
        /// </summary>
        private static AnvilRecord brokenRecord;
        /// <summary>
        /// PutItemInSlot removes slot items from the player's inventory, so while held here they
        /// exist only in these fields until they are returned, forged or dropped.
        /// </summary>
        private static Item firstItem;
        private static Item secondItem;
        /// <summary>
        /// The forged First item after a successful forge. While it is set, neither ingredient slot
        /// accepts a new item.
        /// </summary>
        private static Item resultItem;
        private static int armedSlot;                 // 0 none, 1 First, 2 Second. Click an inventory item to place it.
        private static ItemUI pendingGameDrag;        // the item UI grabbed by regular inventory dragging
        /// <summary>
        /// Frame number of the last inventory click this window consumed. HandleInventoryClick uses
        /// it to ignore a second call in the same frame, and InventoryClickHandledThisFrame exposes
        /// it.
        /// </summary>
        private static int clickHandledFrame = -1;
        private static int pressSlot = -1;            // slot pressed on the panel (press-drag-release)
        private static int dragFromSlot = -1;         // slot being dragged off the panel
        /// <summary>
        /// Screen position of the press. The press becomes a drag only after the mouse moves more
        /// than 12 pixels from here.
        /// </summary>
        private static Vector3 pressMouse;
        /// <summary>
        /// True from the moment a press turns into a drag until FinishSlotDrag runs on release.
        /// </summary>
        private static bool slotDragging;
        /// <summary>
        /// Set by RefreshInventory and consumed by ApplyInventoryRefresh during Tick, so several
        /// changes in one frame cause a single inventory rebuild; ForceClose consumes it at once.
        /// </summary>
        private static bool inventoryDirty;
        /// <summary>
        /// Kept outside the UI so the message survives a rebuild of the window; Refresh copies it
        /// into the status text on every call.
        /// </summary>
        private static string statusTextValue = "";
        private static bool statusIsError;
        /// <summary>
        /// Set by the first failure in pointer handling or inventory refresh. Later failures of
        /// either kind are not logged, and nothing in this code resets it.
        /// </summary>
        private static bool errorReported;

        /// <summary>
        /// Window size in unscaled units. Every layout rectangle uses these units and is multiplied
        /// by uiScale when it is placed.
        /// </summary>
        private const float PanelW = 720f;
        private const float PanelH = 800f;
        /// <summary>
        /// Default slot tile size. The glow image is also created at this size before SetSlotIcon
        /// resizes it.
        /// </summary>
        private const float SlotW = 104f;
        private const float SlotH = 300f;
        private const int LayoutVersion = 3;          // a file from an older layout is replaced by the defaults below
        /// <summary>
        /// Indices into layout and layoutNames. ElCount is the array length, and ElPanel holds only
        /// the window offset in x and y rather than a rectangle.
        /// </summary>
        private const int ElTitle = 0, ElUses = 1, ElSlot1 = 2, ElSlot2 = 3, ElSlot3 = 4, ElCap1 = 5, ElCap2 = 6, ElCap3 = 7, ElName1 = 8, ElName2 = 9, ElName3 = 10, ElInfo = 11, ElPlan = 12, ElStatus = 13, ElButton = 14, ElPanel = 15, ElCount = 16;
        /// <summary>
        /// Names written to and read from the layout file, in the same order as the El constants,
        /// so the index of a name is its element index.
        /// </summary>
        private static readonly string[] layoutNames = new string[]
        {
            "Title", "Uses", "Slot1", "Slot2", "Slot3", "Caption1", "Caption2", "Caption3", "Name1", "Name2", "Name3",
            "Info", "Plan", "Status", "Button", "Panel",
        };
        /// <summary>
        /// One rectangle per element in unscaled window units. ResetLayout fills it with defaults
        /// and LoadLayout then overrides entries from the file.
        /// </summary>
        private static LayoutRect[] layout = new LayoutRect[ElCount];
        /// <summary>
        /// Set before the file is read, so LoadLayout runs once per session even when the file is
        /// missing or unreadable.
        /// </summary>
        private static bool layoutLoaded;
        private static bool layoutEditMode;           // toggled by the layout edit key: drag-and-resize elements, written to the config folder
        /// <summary>
        /// Element being dragged in layout edit mode, ElPanel for a whole-window drag, or -1 when
        /// nothing is being dragged.
        /// </summary>
        private static int editDragIndex = -1;
        /// <summary>
        /// Offset from the element's top-left corner to the press point, so the element keeps that
        /// offset under the cursor instead of jumping to it.
        /// </summary>
        private static Vector2 editGrab;
        private static Vector3 editPanelMouse;        // mouse position when a whole-window drag started
        private static Vector2 editPanelStart;        // Panel offset when that drag started

        /// <summary>
        /// Number of gem images created per slot. Gems past this count are not drawn.
        /// </summary>
        private const int MaxGemsPerSlot = 8;
        /// <summary>
        /// At most this many moved lines are listed in the plan preview; the rest are summed up as
        /// a count.
        /// </summary>
        private const int MaxPreviewStats = 4;
        /// <summary>
        /// Factor from window units to canvas units, recomputed by ApplyLayout from the host's size
        /// on every call.
        /// </summary>
        private static float uiScale = 1f;
        /// <summary>
        /// The window's root object. Null means the window is not built, and EnsureBuilt then
        /// builds it.
        /// </summary>
        private static RectTransform root;
        /// <summary>
        /// The host transform as a RectTransform, used by ApplyLayout to read the available area;
        /// null when the host is not a RectTransform.
        /// </summary>
        private static RectTransform uiParent;
        private static bool hidStatsPanel;            // the game's left stats panel is hidden while the anvil window is open
        private static AnvilSlotUi[] slotUi = new AnvilSlotUi[2];   // the two drop-target boards (Slot3 is a plain result slot)
        /// <summary>
        /// Index 0 and 1 are the ingredient tiles and index 2 is the result tile;
        /// SlotIndexAtScreenPoint returns these same indices.
        /// </summary>
        private static RectTransform[] slotRect = new RectTransform[3];
        private static Image[] slotIcon = new Image[3];
        private static Image[] slotBg = new Image[3];
        private static TextMeshProUGUI[] slotPlus = new TextMeshProUGUI[3];
        private static TextMeshProUGUI[] slotCaption = new TextMeshProUGUI[3];
        private static TextMeshProUGUI[] slotName = new TextMeshProUGUI[3];
        private static float[] captionBaseSize = new float[3];
        private static float[] nameBaseSize = new float[3];
        /// <summary>
        /// Placeholder font sizes before scaling; ApplyLayout multiplies them by the current scale
        /// each time.
        /// </summary>
        private static float[] plusBaseSize = new float[3];
        private static Image resultIcon;              // the Result slot's icon
        private static Image dragGhost;               // an item icon that follows the cursor during a slot drag
        private static Image[] slotGlow = new Image[3];       // glow behind a special, unique or artifact item
        private static Image[][] slotGems = new Image[3][];   // a column of socketed-gem icons on an item card
        private static Sprite glowSprite;
        private static int cellDesignFrame = -1;      // cellDesign is only measured once per frame
        private static float cellDesign;              // the game inventory's storage-cell size, in unscaled window units

        /// <summary>
        /// Window palette. Hover and armed colours are handed to AnvilSlotUi, and ErrorColor marks
        /// error status lines, unaffordable costs and a count of zero uses.
        /// </summary>
        private static readonly Color PanelColor = new Color32(26, 19, 14, 252);
        private static readonly Color BorderColor = new Color32(168, 126, 62, 255);
        private static readonly Color InnerBorderColor = new Color32(92, 69, 38, 255);
        private static readonly Color SlotColor = new Color32(58, 48, 35, 255);
        private static readonly Color HoverColor = new Color32(84, 69, 47, 255);
        private static readonly Color ArmedColor = new Color32(112, 86, 40, 255);
        private static readonly Color ResultColor = new Color32(58, 50, 36, 255);
        private static readonly Color ButtonColor = new Color32(70, 56, 37, 255);
        private static readonly Color SlotBorderColor = new Color32(150, 116, 60, 255);
        private static readonly Color SlotBorderHover = new Color32(214, 170, 88, 255);
        private static readonly Color ButtonBorderColor = new Color32(150, 112, 52, 255);
        private static readonly Color TitleColor = new Color32(242, 204, 115, 255);
        private static readonly Color CaptionColor = new Color32(219, 184, 115, 255);
        private static readonly Color BodyColor = new Color32(235, 224, 194, 255);
        private static readonly Color ErrorColor = new Color32(255, 148, 115, 255);
        private static readonly Color StatusColor = new Color32(217, 212, 189, 255);
        private static readonly Color PlusColor = new Color32(191, 163, 107, 255);
        private static Image innerFrame;
        private static Image[] titleOrnaments;
        private static Sprite roundedFill;            // white rounded-rect with rounded corners
        private static Sprite roundedRing;            // the same rounded rect as a hairline border, for borders
        /// <summary>
        /// Parameters of the generated rounded sprites, in texture pixels: texture size, corner
        /// radius and ring thickness, all read by EnsureRoundedSprites.
        /// </summary>
        private const int RoundedTexSize = 32;
        private const int RoundedTexRadius = 9;
        private const float RoundedRingThickness = 2.2f;
        private static TextMeshProUGUI titleText;
        private static TextMeshProUGUI infoText;
        private static TextMeshProUGUI planText;
        private static TextMeshProUGUI statusText;
        private static TextMeshProUGUI usesText;
        private static TextMeshProUGUI pickupLabel;
        private static Button pickupButton;
        private static TMP_FontAsset gameFont;

        /// <summary>
        /// Set by Open before the window is built and cleared by ForceClose. Most public entry
        /// points return at once while it is false.
        /// </summary>
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// True while an empty slot waits for an inventory click, which HandleInventoryClick then
        /// consumes.
        /// </summary>
        public static bool HasArmedSlot => IsOpen && armedSlot != 0;
        /// <summary>
        /// True during the frame in which HandleInventoryClick consumed a click.
        /// </summary>
        public static bool InventoryClickHandledThisFrame => clickHandledFrame == Time.frameCount;

        // True while the screen position is over the anvil window.
        public static bool IsMouseOverWindow(Vector3 mouse)
        {
            // Returns false while closed or not built, so it is safe to call from outside at any
            // time.
            if (!IsOpen || root == null)
            {
                return false;
            }
            try
            {
                // Corner 0 is the bottom-left and corner 2 the top-right in world space. Both are
                // turned into screen points and the box is rebuilt from their minimum and maximum,
                // so the comparison does not depend on which converted corner came out larger.
                Vector3[] corners = new Vector3[4];
                root.GetWorldCorners(corners);
                Canvas canvas = root.GetComponentInParent<Canvas>();
                // A screen-space overlay canvas needs a null camera for the conversion; other
                // render modes use the canvas's world camera. The same pattern recurs wherever a
                // screen point is converted below.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                float left = Mathf.Min(min.x, max.x);
                float right = Mathf.Max(min.x, max.x);
                float bottom = Mathf.Min(min.y, max.y);
                float top = Mathf.Max(min.y, max.y);
                return mouse.x >= left && mouse.x <= right && mouse.y >= bottom && mouse.y <= top;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a session for one anvil. Any open session is closed first with its held items
        /// returned, then all per-session fields are reset, the inventory is shown and the window
        /// is built and drawn.
        /// </summary>
        public static void Open(AnvilManager owner, AnvilRecord anvilRecord)
        {
            if (IsOpen)
            {
                ForceClose(true, false);
            }
            // Every per-session field is reset before IsOpen is set, so nothing from an earlier
            // anvil survives into this one.
            manager = owner;
            record = anvilRecord;
            brokenRecord = null;
            firstItem = null;
            secondItem = null;
            resultItem = null;
            pendingGameDrag = null;
            pressSlot = -1;
            dragFromSlot = -1;
            slotDragging = false;
            inventoryDirty = false;
            armedSlot = 0;
            SetStatus("Drag an item onto the First slot, then drag the Second item onto the Second slot.", false);
            // IsOpen is set before EnsureBuilt and Refresh because Refresh returns early while the
            // window is closed.
            IsOpen = true;
            try
            {
                // Show the inventory beside the window and hide the stats panel.
                if (SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    SingletonBehaviour<PlayerUI>.Instance.ShowInventory(PlayerUI.InventoryStateType.InventoryOnly);
                    HideStatsPanel();
                }
            }
            catch (Exception ex)
            {
                // If showing the inventory fails, the window is still built; Tick closes it on its
                // first frame if the inventory tab is not the current tab.
                Plugin.Log?.LogWarning("ANVIL: could not open the inventory beside the anvil window: " + ex.Message);
            }
            // EnsureBuilt returns early without a PlayerUI instance, leaving root null; Refresh
            // then does nothing until a later Tick builds the window.
            EnsureBuilt();
            Refresh();
            Plugin.Log?.LogInfo("ANVIL_OPEN: id=" + (record != null ? record.id : "?"));
        }

        // The game's stats panel on the left is hidden while the anvil window is open.
        private static void HideStatsPanel()
        {
            // The flag makes repeated calls harmless and tells RestoreStatsPanel whether there is
            // anything to restore.
            if (hidStatsPanel)
            {
                return;
            }
            try
            {
                if (!SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    return;
                }
                InventoryUI inventory = SingletonBehaviour<PlayerUI>.Instance.InventoryUI;
                if (inventory != null && inventory.statsParent != null)
                {
                    // The flag is set only after the panel was actually turned off, so a missing
                    // inventory or panel leaves nothing to restore.
                    inventory.statsParent.gameObject.SetActive(false);
                    hidStatsPanel = true;
                }
            }
            catch (Exception) { }
        }

        private static void RestoreStatsPanel()
        {
            if (!hidStatsPanel)
            {
                return;
            }
            // The flag is cleared before the restore is tried, so a failing restore is not
            // attempted again on a later close.
            hidStatsPanel = false;
            try
            {
                if (SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    InventoryUI inventory = SingletonBehaviour<PlayerUI>.Instance.InventoryUI;
                    if (inventory != null)
                    {
                        // The panel is brought back through SetLeftSideStats rather than by
                        // reactivating the object HideStatsPanel turned off.
                        inventory.SetLeftSideStats();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Per-frame update. The order matters: pointer input may change the slots and flag the
        /// inventory, then the inventory is rebuilt, the layout reapplied and finally the window
        /// redrawn from the new state.
        /// </summary>
        public static void Tick(AnvilManager owner)
        {
            if (!IsOpen)
            {
                return;
            }
            // Closing the inventory, or switching to any other tab, returns the held items and
            // closes the window; the inventory itself is not closed here.
            if (!IsInventoryTabOpen())
            {
                ForceClose(true, false);
                Plugin.Log?.LogInfo("ANVIL_CLOSE: the inventory was closed.");
                return;
            }
            // In Unity a destroyed root compares equal to null, so a window torn down from outside
            // is rebuilt here.
            EnsureBuilt();
            if (root == null)
            {
                return;
            }
            try
            {
                TickPointerAndDrag();
            }
            catch (Exception ex)
            {
                // Only the first pointer failure is logged. The rest of the tick still runs, so
                // the window keeps refreshing even when input handling throws.
                if (!errorReported)
                {
                    errorReported = true;
                    Plugin.Log?.LogWarning("ANVIL: pointer handling failed: " + ex.Message);
                }
            }
            ApplyInventoryRefresh();
            ApplyLayout();
            KeepCursorOnTop();
            Refresh();
        }

        // Keeps the window on top unless an inventory item is being dragged, then handles slot presses and drags.
        private static void TickPointerAndDrag()
        {
            // Raising the window makes it draw above its siblings, which can include the item
            // being dragged, so the raise is skipped while the game drags or holds an item.
            bool inventoryDraggingActive = InventoryUI.draggedItemUI != null || InventoryUI.heldItem != null;
            if (!inventoryDraggingActive &&
                root.parent != null && root.GetSiblingIndex() != root.parent.childCount - 1)
            {
                root.SetAsLastSibling();
            }

            // pendingGameDrag remembers the item UI last seen being dragged. When the game's
            // dragged item becomes null on a later frame, that remembered drag is treated as just
            // released and offered to TryDropFromInventoryDrag below.
            ItemUI gameDrag = InventoryUI.draggedItemUI;
            if (gameDrag != null && gameDrag.RectTransform != null)
            {
                Vector3 gameScale = gameDrag.RectTransform.localScale;
                if (Mathf.Abs(gameScale.x - 1f) > 0.01f || Mathf.Abs(gameScale.y - 1f) > 0.01f)
                {
                    // A dragged item keeps its normal scale.
                    gameDrag.RectTransform.localScale = Vector3.one;
                }
                pendingGameDrag = gameDrag;
            }

            Vector3 mouse = AnvilManager.MousePosition();
            bool down = AnvilManager.MouseButtonDown(0);
            bool held = AnvilManager.MouseButtonHeld(0);
            // A button that is no longer held also counts as released, so a release event missed
            // between frames still ends a press or a drag.
            bool up = AnvilManager.MouseButtonUp(0) || !held;

            string editKeyName = Plugin.LayoutEditKey != null ? Plugin.LayoutEditKey.Value : "F9";
            // The key toggles layout editing, and leaving edit mode saves the layout. While edit
            // mode is on it takes over the pointer for the rest of the tick, so slot clicks and
            // drags are ignored.
            if (AnvilManager.KeyDown(editKeyName))
            {
                layoutEditMode = !layoutEditMode;
                editDragIndex = -1;
                if (layoutEditMode)
                {
                    SetStatus("Layout edit: drag an element to move it, use the mouse wheel to resize it. Press " + editKeyName + " to finish.", false);
                }
                else
                {
                    SaveLayout();
                    SetStatus("Layout saved.", false);
                    Plugin.Log?.LogInfo("ANVIL_LAYOUT: saved.");
                }
                Refresh();
            }
            if (layoutEditMode)
            {
                TickLayoutEdit(mouse, down, held, up);
                return;
            }

            // -1 when the mouse is over no slot, 0 or 1 for the ingredient slots and 2 for the
            // result slot.
            int panelSlot = SlotIndexAtScreenPoint(mouse);
            bool overWindow = IsMouseOverWindow(mouse);
            // Hover feedback covers only the two ingredient tiles and is suppressed during a slot
            // drag.
            if (slotUi[0] != null) slotUi[0].SetHover(panelSlot == 0 && !slotDragging);
            if (slotUi[1] != null) slotUi[1].SetHover(panelSlot == 1 && !slotDragging);

            // Start remembering a press that lands on a slot; only a real drag lifts the item off the panel.
            if (down && pressSlot < 0 && !slotDragging && panelSlot >= 0 && overWindow)
            {
                pressSlot = panelSlot;
                pressMouse = mouse;
            }
            if (pressSlot >= 0 && !slotDragging && held)
            {
                // Squared distance avoids a square root; more than 12 pixels of movement turns the
                // press into a drag. For example a move of (9, 9) gives 162, above 144, and starts
                // the drag, while (8, 8) gives 128 and does not.
                float dist = (mouse - pressMouse).sqrMagnitude;
                if (dist > 12f * 12f)
                {
                    Item dragItem = pressSlot == 0 ? firstItem : (pressSlot == 1 ? secondItem : resultItem);
                    // Only an occupied slot starts a drag. A press on an empty slot stays a click
                    // and is handled on release.
                    if (dragItem != null && !(pressSlot == 2 && resultItem == null))
                    {
                        slotDragging = true;
                        dragFromSlot = pressSlot;
                        ShowGhost(dragItem);
                    }
                }
            }
            if (slotDragging)
            {
                UpdateGhost(mouse);
                // A slot is highlighted as a drop target only when it is not the slot the drag
                // came from.
                if (slotUi[0] != null) slotUi[0].SetDropHighlight(dragFromSlot != 0 && panelSlot == 0);
                if (slotUi[1] != null) slotUi[1].SetDropHighlight(dragFromSlot != 1 && panelSlot == 1);
                if (up)
                {
                    FinishSlotDrag(mouse, panelSlot, overWindow);
                }
            }
            else
            {
                // While the game drags an inventory item, highlight the slot under the cursor.
                if (slotUi[0] != null) slotUi[0].SetDropHighlight(gameDrag != null && panelSlot == 0);
                if (slotUi[1] != null) slotUi[1].SetDropHighlight(gameDrag != null && panelSlot == 1);
                // A release without a drag counts as a click only if the mouse is still over the
                // pressed slot, so pressing one slot and releasing on another does nothing.
                if (pressSlot >= 0 && up)
                {
                    int cleared = pressSlot;
                    pressSlot = -1;
                    if (panelSlot == cleared && overWindow)     // a plain click returns the slot's item
                    {
                        OnSlotClicked(cleared + 1);
                    }
                }
            }
            // A game drag that ended this frame is dropped into the slot under the cursor.
            if (gameDrag == null && pendingGameDrag != null)
            {
                ItemUI released = pendingGameDrag;
                pendingGameDrag = null;
                TryDropFromInventoryDrag(released, mouse);
            }
        }

        /// <summary>
        /// Ends the session. With returnItems true the two ingredients and the result go back to
        /// the inventory or to the ground; with false the slot fields are simply cleared.
        /// closeInventory also closes the game's tabs.
        /// </summary>
        public static void ForceClose(bool returnItems, bool closeInventory)
        {
            if (!IsOpen)
            {
                return;
            }
            if (returnItems)
            {
                // Each ingredient is returned in its own try so one failure does not stop the
                // other. dropIfFull is true, so an item that does not fit is dropped at the
                // player's feet.
                try { ReturnHeldItem(0, true); } catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL: could not return the First item: " + ex.Message); }
                try { ReturnHeldItem(1, true); } catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL: could not return the Second item: " + ex.Message); }
                // The result uses ReturnItem, which also drops the item at the player's feet when
                // the inventory is full.
                ReturnItem(ref resultItem);
            }
            firstItem = null;
            secondItem = null;
            resultItem = null;
            pendingGameDrag = null;
            pressSlot = -1;
            dragFromSlot = -1;
            slotDragging = false;
            layoutEditMode = false;
            editDragIndex = -1;
            inventoryDirty = false;
            HideGhost();
            // The manager and the spent record are copied before the fields are cleared, because
            // the break runs after the window has been torn down.
            AnvilManager owner = manager;
            AnvilRecord used = brokenRecord;
            brokenRecord = null;
            armedSlot = 0;
            IsOpen = false;
            manager = null;
            record = null;
            DestroyWindow();
            RestoreStatsPanel();
            if (closeInventory)
            {
                CloseInventoryTabs();
            }
            // The anvil breaks only here on close, and only for a record that a forge marked as
            // spent.
            if (used != null && owner != null)
            {
                try
                {
                    Toast("Anvil", "The anvil broke after its last use.");
                    owner.BreakAnvil(used);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("ANVIL: could not break the anvil: " + ex.Message);
                }
            }
            RefreshInventory();
            ApplyInventoryRefresh();
            Plugin.Log?.LogInfo("ANVIL_CLOSE: returnedItems=" + returnItems + " closeInventory=" + closeInventory + ".");
        }

        /// <summary>
        /// Deactivating before Destroy hides the window at once, since Unity destroys objects at
        /// the end of the frame. The ghost lives under the window's parent rather than under root,
        /// so it is destroyed separately.
        /// </summary>
        private static void DestroyWindow()
        {
            if (root != null)
            {
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }
            if (dragGhost != null)
            {
                dragGhost.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(dragGhost.gameObject);
                dragGhost = null;
            }
            // Clearing the references makes EnsureBuilt build a fresh window the next time it is
            // called; the remaining element references are reassigned during that build.
            root = null;
            uiParent = null;
            innerFrame = null;
            titleOrnaments = null;
            slotUi[0] = null;
            slotUi[1] = null;
            slotRect[0] = null;
            slotRect[1] = null;
            slotRect[2] = null;
            slotIcon[0] = null;
            slotIcon[1] = null;
            slotIcon[2] = null;
            for (int i = 0; i < 3; i++)
            {
                slotGlow[i] = null;
                slotGems[i] = null;
            }
            pickupButton = null;
            pickupLabel = null;
            resultIcon = null;
        }

        // Closes the game's open UI tabs as well.
        private static void CloseInventoryTabs()
        {
            try
            {
                if (SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    // Closes all of the game's open tabs, not just the inventory.
                    SingletonBehaviour<PlayerUI>.Instance.CloseTabs();
                }
            }
            catch (Exception) { }
        }

        // True while the game's inventory tab is open.
        private static bool IsInventoryTabOpen()
        {
            try
            {
                if (!SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    return false;
                }
                PlayerUI playerUi = SingletonBehaviour<PlayerUI>.Instance;
                if (playerUi == null)
                {
                    return false;
                }
                // The tab state is read by reflection from a field named uiTabs, public or not. If
                // that field is missing or of another type, the result is false and Tick closes
                // the window.
                FieldInfo tabsField = typeof(PlayerUI).GetField("uiTabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                UITabs tabs = tabsField != null ? tabsField.GetValue(playerUi) as UITabs : null;
                return tabs != null && tabs.CurrentTab == UITabs.TabType.Inventory;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only marks the inventory view as stale; the rebuild waits for ApplyInventoryRefresh
        /// inside Tick or ForceClose.
        /// </summary>
        private static void RefreshInventory()
        {
            inventoryDirty = true;
        }

        // Rebuilds the game's inventory view after a change, only while the inventory tab is open.
        private static void ApplyInventoryRefresh()
        {
            if (!inventoryDirty)
            {
                return;
            }
            // The flag is cleared before the rebuild is tried, so a failing rebuild is not retried
            // every frame.
            inventoryDirty = false;
            try
            {
                if (!IsInventoryTabOpen())
                {
                    return;
                }
                PlayerUI playerUi = SingletonBehaviour<PlayerUI>.Instance;
                if (playerUi != null && playerUi.InventoryUI != null && Player.PlayerChar != null)
                {
                    playerUi.InventoryUI.UpdateInventory(Player.PlayerChar, false, false);
                }
            }
            catch (Exception ex)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    Plugin.Log?.LogWarning("ANVIL: inventory refresh failed: " + ex.Message);
                }
            }
        }

        // Move an item the player removed for the window back into the inventory; if it does not fit, drop it at their feet.
        private static void ReturnItem(ref Item item)
        {
            if (item == null)
            {
                return;
            }
            Player player = Player.PlayerChar;
            if (player == null)
            {
                Plugin.Log?.LogWarning("ANVIL: no player is loaded; an item held by the anvil window could not be returned.");
                item = null;
                return;
            }
            // The old slotIndex is reset before the item is added back, as every path that returns
            // an item in this window does.
            item.slotIndex = -1;
            bool added = false;
            try { added = player.AddItemToInventory(item, AddItemReason.Recovered, -1, false); }
            catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL: could not return an item to the inventory: " + ex.Message); }
            if (!added)
            {
                try { item.Drop(player.transform.position, false); }
                catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL: could not drop an item that did not fit: " + ex.Message); }
            }
            item = null;
        }

        /// <summary>
        /// Shows the message in the window's status line while open, in the first TooltipUI found,
        /// inactive ones included, and in the log. Empty or whitespace messages are ignored
        /// entirely.
        /// </summary>
        public static void Toast(string title, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            if (IsOpen)
            {
                SetStatus(message, false);
            }
            try
            {
                TooltipUI[] tooltips = UnityEngine.Object.FindObjectsOfType<TooltipUI>(true);
                if (tooltips != null && tooltips.Length > 0 && tooltips[0] != null)
                {
                    tooltips[0].ShowTooltip(title, message);
                }
            }
            catch (Exception) { }
            Plugin.Log?.LogInfo("ANVIL_HINT: " + message);
        }

        private static void SetStatus(string message, bool error)
        {
            // A null message becomes an empty string, so the status text never receives null.
            statusTextValue = message ?? "";
            statusIsError = error;
        }

        /// <summary>
        /// Read-only views of the two ingredient fields, used by the forge and the redraw.
        /// </summary>
        private static Item FirstItem => firstItem;
        private static Item SecondItem => secondItem;

        /// <summary>
        /// Returns the first slot index whose rectangle contains the point, looking only at slots
        /// active in the hierarchy; a slot whose test throws is skipped.
        /// </summary>
        private static int SlotIndexAtScreenPoint(Vector3 mouse)
        {
            if (!IsOpen || slotRect == null)
            {
                return -1;
            }
            Vector2 screenPoint = new Vector2(mouse.x, mouse.y);
            // Checks all three slots, the Result slot included.
            for (int i = 0; i < slotRect.Length; i++)
            {
                RectTransform slot = slotRect[i];
                if (slot == null || !slot.gameObject.activeInHierarchy)
                {
                    continue;
                }
                try
                {
                    Canvas canvas = slot.GetComponentInParent<Canvas>();
                    Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    if (RectTransformUtility.RectangleContainsScreenPoint(slot, screenPoint, cam))
                    {
                        return i;
                    }
                }
                catch (Exception) { }
            }
            return -1;
        }

        /// <summary>
        /// Ends the game's drag for an item UI whose item has just been moved into a slot: clears
        /// the global dragged reference, restores its alpha and raycasts, detaches it from its
        /// inventory cells and hides it.
        /// </summary>
        private static void ReleaseDraggedItemUi(ItemUI itemUi)
        {
            FinishDrag(itemUi);
            if (itemUi == null)
            {
                return;
            }
            try
            {
                itemUi.ForceClearCurrentSlots();
                if (itemUi.gameObject.activeSelf)
                {
                    itemUi.gameObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL: could not release a dragged item: " + ex.Message);
            }
        }

        /// <summary>
        /// A portable anvil is refused even if its category would qualify; otherwise weapons,
        /// armor, jewelry and Enchanted Books are accepted.
        /// </summary>
        private static bool IsValidIngredient(Item item)
        {
            return item != null && !AnvilItem.IsPortableAnvil(item) && (IsStatItem(item) || EnchantedBook.IsBook(item));
        }

        /// <summary>
        /// Index 0, 1 and 2 map to First, Second and Result; any other index reads null and writes
        /// nothing.
        /// </summary>
        private static Item ItemInSlot(int index) { if (index == 0) return firstItem; if (index == 1) return secondItem; if (index == 2) return resultItem; return null; }
        private static void SetSlotItem(int index, Item item) { if (index == 0) firstItem = item; else if (index == 1) secondItem = item; else if (index == 2) resultItem = item; }

        /// <summary>
        /// Clears the global dragged reference only if it still points at this item UI, and makes
        /// the UI opaque and clickable again.
        /// </summary>
        private static void FinishDrag(ItemUI itemUi)
        {
            try
            {
                if (itemUi == null)
                {
                    return;
                }
                if (InventoryUI.draggedItemUI == itemUi) InventoryUI.draggedItemUI = null;
                if (itemUi.canvasGroup != null)
                {
                    itemUi.canvasGroup.alpha = 1f;
                    itemUi.canvasGroup.blocksRaycasts = true;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves an item from the player into slot 0 or 1: unequips it if worn, removes it from the
        /// inventory if it is there, and stores it in the slot field. Callers empty or refuse an
        /// occupied slot first, because the stored reference is simply overwritten.
        /// </summary>
        private static bool PutItemInSlot(int index, Item item)
        {
            if (item == null || index < 0 || index > 1 || !IsValidIngredient(item))
            {
                return false;
            }
            Player player = Player.PlayerChar;
            if (player == null)
            {
                return false;
            }
            try
            {
                if (item.equipped)
                {
                    player.UnequipItem(item);
                }
                if (player.inventory != null && player.inventory.Contains(item))
                {
                    player.RemoveItemFromInventory(item, RemoveItemReason.Consumed, true);
                }
                // With the item out of the inventory, its grid position no longer applies, so it
                // is reset to -1.
                item.slotIndex = -1;
                SetSlotItem(index, item);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL: could not move an item into an anvil slot: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the slot was empty or its item left the window, by inventory or, if
        /// dropIfFull, by dropping. False means the item stays in the slot: no player, a full
        /// inventory with dropIfFull off, or a failed drop.
        /// </summary>
        private static bool ReturnHeldItem(int index, bool dropIfFull)
        {
            Item held = ItemInSlot(index);
            if (held == null)
            {
                return true;
            }
            Player player = Player.PlayerChar;
            if (player == null)
            {
                return false;
            }
            bool added = false;
            try
            {
                held.slotIndex = -1;
                added = player.AddItemToInventory(held, AddItemReason.Recovered, -1, false);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL: could not return an item to the inventory: " + ex.Message);
            }
            if (!added)
            {
                if (!dropIfFull)
                {
                    return false;
                }
                try
                {
                    held.Drop(player.transform.position, false);
                    added = true;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("ANVIL: could not drop an item that did not fit: " + ex.Message);
                    return false;
                }
            }
            // The slot is cleared only once the item is confirmed added or dropped.
            SetSlotItem(index, null);
            return true;
        }

        /// <summary>
        /// Only slots 0 and 1 are returned; any other index and an empty slot count as success. A
        /// successful return flags the inventory for a rebuild.
        /// </summary>
        private static bool ReturnSlotItem(int index, bool dropIfFull)
        {
            if (index < 0 || index > 1 || ItemInSlot(index) == null)
            {
                return true;
            }
            bool returned = ReturnHeldItem(index, dropIfFull);
            if (returned)
            {
                RefreshInventory();
            }
            return returned;
        }

        /// <summary>
        /// Moves an ingredient to the other slot. An item already in the target goes back to the
        /// inventory rather than into the source slot; if it does not fit, nothing changes and
        /// false is returned. Invalid or equal indices and an empty source count as success.
        /// </summary>
        private static bool MoveBetweenSlots(int from, int to)
        {
            if (from < 0 || from > 1 || to < 0 || to > 1 || from == to)
            {
                return true;
            }
            Item moving = ItemInSlot(from);
            if (moving == null)
            {
                return true;
            }
            Item displaced = ItemInSlot(to);
            if (displaced != null)
            {
                Player player = Player.PlayerChar;
                if (player == null)
                {
                    return false;
                }
                try
                {
                    displaced.slotIndex = -1;
                    if (!player.AddItemToInventory(displaced, AddItemReason.Recovered, -1, false))
                    {
                        SetStatus("Your inventory is full. Make room to swap the items.", true);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("ANVIL: could not return the swapped item: " + ex.Message);
                    return false;
                }
                SetSlotItem(to, null);
            }
            SetSlotItem(from, null);
            SetSlotItem(to, moving);
            return true;
        }

        /// <summary>
        /// Offers a released inventory drag to the window and returns true only when the item was
        /// moved into a slot. Refusals over a slot set an error status and return false.
        /// </summary>
        public static bool HandleDragRelease(ItemUI itemUi, Vector3 mouse)
        {
            if (!IsOpen || itemUi == null || itemUi.currentItem == null)
            {
                return false;
            }
            // Only a drag the game still tracks is taken.
            try
            {
                // Only an item UI the game still lists as dragged is accepted.
                if (InventoryUI.draggedItemUI != itemUi)
                {
                    return false;
                }
            }
            catch (Exception) { return false; }
            int slotIndex = SlotIndexAtScreenPoint(mouse);
            Item item = itemUi.currentItem;
            Plugin.Log?.LogInfo("ANVIL_DRAG: released " + SafeName(item) + " at (" + Mathf.RoundToInt(mouse.x) + "," + Mathf.RoundToInt(mouse.y) + ") overSlot=" + slotIndex + ".");
            // Drops over the result slot, over no slot, or from an item UI not owned by the player
            // are declined without a message.
            if ((slotIndex != 0 && slotIndex != 1) || itemUi.Owner != Player.PlayerChar)
            {
                return false;
            }
            Player player = Player.PlayerChar;
            if (player == null || player.inventory == null || !player.inventory.Contains(item))
            {
                return false;
            }
            // It is cleared before the checks below, so a refused drop is not retried by
            // TryDropFromInventoryDrag and its error message is not set twice.
            pendingGameDrag = null;       // this drop must not be handled again after the drag ends
            if (resultItem != null)
            {
                SetStatus("Take the result item from the Result slot first.", true);
                return false;
            }
            if (!IsValidIngredient(item))
            {
                SetStatus("An anvil slot accepts a weapon, armor, jewelry item or Enchanted Book.", true);
                return false;
            }
            return DropInventoryItemInSlot(itemUi, item, slotIndex);
        }

        /// <summary>
        /// Same checks as HandleDragRelease, without requiring the UI to still be the game's
        /// dragged item, because the drag has already ended when Tick calls this.
        /// </summary>
        private static void TryDropFromInventoryDrag(ItemUI itemUi, Vector3 mouse)
        {
            if (!IsOpen || itemUi == null || itemUi.currentItem == null)
            {
                return;
            }
            int slotIndex = SlotIndexAtScreenPoint(mouse);
            if (slotIndex != 0 && slotIndex != 1)
            {
                return;
            }
            Item item = itemUi.currentItem;
            Player player = Player.PlayerChar;
            if (player == null || itemUi.Owner != player || player.inventory == null || !player.inventory.Contains(item))
            {
                return;
            }
            if (resultItem != null)
            {
                SetStatus("Take the result item from the Result slot first.", true);
                return;
            }
            if (!IsValidIngredient(item))
            {
                SetStatus("An anvil slot accepts a weapon, armor, jewelry item or Enchanted Book.", true);
                return;
            }
            DropInventoryItemInSlot(itemUi, item, slotIndex);
        }

        /// <summary>
        /// Puts a dragged inventory item into slot 0 or 1. An item already there goes back to the
        /// inventory first; if it does not fit, the drop is refused and both items stay where they
        /// were.
        /// </summary>
        private static bool DropInventoryItemInSlot(ItemUI itemUi, Item item, int slotIndex)
        {
            if (slotIndex < 0 || slotIndex > 1)
            {
                return false;
            }
            Item existing = ItemInSlot(slotIndex);
            if (existing != null)
            {
                Player player = Player.PlayerChar;
                if (player == null)
                {
                    return false;
                }
                try
                {
                    existing.slotIndex = -1;
                    if (!player.AddItemToInventory(existing, AddItemReason.Recovered, -1, false))
                    {
                        SetStatus("Your inventory is full. Make room to swap the item in that slot.", true);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("ANVIL: could not return the swapped item: " + ex.Message);
                    return false;
                }
                SetSlotItem(slotIndex, null);
            }
            // If placing fails after the old item was returned, the slot is left empty.
            if (!PutItemInSlot(slotIndex, item))
            {
                SetStatus("Could not move the item into the anvil slot.", true);
                return false;
            }
            // The dragged UI is released only after the item is in the slot, so a failed placement
            // leaves the game's drag untouched.
            ReleaseDraggedItemUi(itemUi);
            string itemName = SafeName(item);
            SetStatus((slotIndex == 0 ? "First" : "Second") + " item set: " + itemName + (slotIndex == 0 ? ". Now drag the Second item into the Second slot." : ". Click Forge to move its stats to the First item."), false);
            RefreshInventory();
            Refresh();
            Plugin.Log?.LogInfo("ANVIL_DRAG: dropped " + itemName + " into the " + (slotIndex == 0 ? "First" : "Second") + " slot.");
            return true;
        }

        /// <summary>
        /// Resolves a drag that started on a panel slot. The drag state is cleared first so every
        /// return path leaves the pointer idle, and the outcome depends on the source slot and
        /// where the mouse was released.
        /// </summary>
        private static void FinishSlotDrag(Vector3 mouse, int target, bool overWindow)
        {
            int source = dragFromSlot;
            dragFromSlot = -1;
            slotDragging = false;
            pressSlot = -1;
            HideGhost();
            if (slotUi[0] != null) slotUi[0].SetDropHighlight(false);
            if (slotUi[1] != null) slotUi[1].SetDropHighlight(false);

            // The result can only be taken by dragging it off the window; dropping it anywhere on
            // the window does nothing.
            if (source == 2)
            {
                // Dragging the Result slot off the window takes the result.
                if (target < 0 && !overWindow)
                {
                    TakeResult();
                }
                return;
            }
            if (source < 0 || source > 1)
            {
                return;
            }
            // Released outside the window entirely: the ingredient goes back to the inventory, but
            // is never dropped on the ground if it does not fit.
            if (target < 0 && !overWindow)
            {
                if (ReturnSlotItem(source, false))
                {
                    SetStatus(source == 0 ? "First item returned to your inventory." : "Second item returned to your inventory.", false);
                }
                else
                {
                    SetStatus("Your inventory is full. Make room to take the item back.", true);
                }
                Refresh();
                return;
            }
            // A release inside the window but over no slot, or back on the source slot, does
            // nothing.
            if (target < 0 || target == source)
            {
                return;
            }
            if (target == 2)
            {
                SetStatus("The Result slot only holds the forged result.", false);
            }
            else if (resultItem != null)
            {
                SetStatus("Take the result item from the Result slot first.", true);
            }
            else if (MoveBetweenSlots(source, target))
            {
                SetStatus("Moved the item to the " + (target == 0 ? "First" : "Second") + " slot.", false);
                RefreshInventory();
                Refresh();
            }
        }

        /// <summary>
        /// The ghost shows the item's sprite. An item without a sprite leaves the ghost disabled,
        /// and UpdateGhost then does nothing.
        /// </summary>
        private static void ShowGhost(Item item)
        {
            if (dragGhost == null || item == null)
            {
                return;
            }
            dragGhost.sprite = item.sprite;
            dragGhost.enabled = item.sprite != null;
            // Moved to the last sibling so it draws above the window, which shares its parent.
            dragGhost.rectTransform.SetAsLastSibling();
        }

        private static void UpdateGhost(Vector3 mouse)
        {
            if (dragGhost == null || !dragGhost.enabled || root == null)
            {
                return;
            }
            try
            {
                RectTransform parent = dragGhost.transform.parent as RectTransform;
                if (parent == null)
                {
                    return;
                }
                Canvas canvas = dragGhost.GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector2 localPoint;
                // The screen point is converted into the parent's local space and used as the
                // ghost's anchored position, so the ghost follows the cursor.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(mouse.x, mouse.y), cam, out localPoint))
                {
                    dragGhost.rectTransform.anchoredPosition = localPoint;
                }
            }
            catch (Exception) { }
        }

        private static void HideGhost()
        {
            if (dragGhost != null)
            {
                dragGhost.enabled = false;
            }
        }

        /// <summary>
        /// Consumes an inventory item click while a slot is armed. Returns true whenever the click
        /// was handled, refusals with an error status included, and false when no slot is armed,
        /// the item is not the player's, or a click was already handled this frame.
        /// </summary>
        public static bool HandleInventoryClick(ItemUI itemUi)
        {
            if (!IsOpen || armedSlot == 0 || itemUi == null || itemUi.currentItem == null)
            {
                return false;
            }
            if (itemUi.Owner != Player.PlayerChar)
            {
                return false;
            }
            if (clickHandledFrame == Time.frameCount)
            {
                return false;
            }
            // Recorded before the checks below, so even a refused click counts as handled for this
            // frame.
            clickHandledFrame = Time.frameCount;

            if (resultItem != null)
            {
                SetStatus("Take the result item from the Result slot first.", true);
                return true;
            }
            Item item = itemUi.currentItem;
            if (AnvilItem.IsPortableAnvil(item))
            {
                SetStatus("A Portable Anvil cannot be used as an anvil ingredient.", true);
                return true;
            }
            bool book = EnchantedBook.IsBook(item);
            if (!IsStatItem(item) && !book)
            {
                SetStatus(armedSlot == 1 ? "The First slot needs a weapon, armor, jewelry item or Enchanted Book."
                                         : "The Second slot needs a weapon, armor, jewelry item or Enchanted Book.", true);
                return true;
            }
            int index = armedSlot - 1;
            // index is 0 or 1 here, because only OnSlotClicked arms a slot and it sets armedSlot
            // to 1 or 2.
            if (index < 0 || index >= 2 || ItemInSlot(index) != null)
            {
                SetStatus("That slot already has an item. Return the item first.", true);
                return true;
            }
            if (!PutItemInSlot(index, item))
            {
                SetStatus("Could not move the item into the anvil slot.", true);
                return true;
            }
            // The slot is disarmed only after a successful placement, so a refused click leaves it
            // armed for another try.
            armedSlot = 0;
            string itemName = SafeName(item);
            SetStatus(index == 0 ? "First item set: " + itemName + ". Now drag the Second item into the Second slot." : "Second item set: " + itemName + ". Click Forge to move its stats to the First item.", false);
            RefreshInventory();
            Refresh();
            Plugin.Log?.LogInfo("ANVIL_SLOT: " + (index == 0 ? "first=" : "second=") + itemName + " book=" + book + ".");
            return true;
        }

        // Weapons, armor and jewelry.
        internal static bool IsStatItem(Item item)
        {
            if (item == null)
            {
                return false;
            }
            return item.category == ItemCategory.Weapon || item.category == ItemCategory.Armor || item.category == ItemCategory.Jewelry;
        }

        /// <summary>
        /// slot is 1-based: 1 and 2 are the ingredients and 3 the result. An occupied ingredient
        /// slot is emptied back into the inventory without dropping; an empty one is armed or
        /// disarmed.
        /// </summary>
        private static void OnSlotClicked(int slot)
        {
            if (slot == 1 || slot == 2)
            {
                // Slot card clicked: return its item, or arm the empty slot for an inventory click.
                int index = slot - 1;
                // While a result waits, an empty slot cannot be armed, though an occupied one can
                // still be emptied.
                if (resultItem != null && ItemInSlot(index) == null)
                {
                    SetStatus("Take the result item from the Result slot first.", true);
                    return;
                }
                if (ItemInSlot(index) != null)
                {
                    if (ReturnSlotItem(index, false))
                    {
                        SetStatus(slot == 1 ? "First item returned to your inventory." : "Second item returned to your inventory.", false);
                        Refresh();
                    }
                    else
                    {
                        SetStatus("Your inventory is full. Make room to take the item back.", true);
                    }
                    return;
                }
                armedSlot = armedSlot == slot ? 0 : slot;       // click again to cancel
                SetStatus(armedSlot == 0 ? "Selection cancelled."
                          : (slot == 1 ? "Drag a weapon, armor, jewelry item or Enchanted Book into the First slot, or click the item in your inventory."
                                       : "Drag a weapon, armor, jewelry item or Enchanted Book into the Second slot, or click the item in your inventory."), false);
            }
            else if (slot == 3)
            {
                OnResultClicked();
            }
        }

        /// <summary>
        /// Moves the result into the inventory. Unlike the ingredients it is never dropped on the
        /// ground here, so a full inventory keeps it in the result slot and reports an error.
        /// </summary>
        private static void TakeResult()
        {
            if (resultItem == null)
            {
                return;
            }
            Player player = Player.PlayerChar;
            if (player == null)
            {
                return;
            }
            string name = SafeName(resultItem);
            bool added;
            try
            {
                resultItem.slotIndex = -1;
                added = player.AddItemToInventory(resultItem, AddItemReason.Recovered, -1, false);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL: could not take the result item: " + ex.Message);
                added = false;
            }
            if (added)
            {
                resultItem = null;
                SetStatus("Took " + name + " from the Result slot.", false);
                RefreshInventory();
                Refresh();
                Plugin.Log?.LogInfo("ANVIL_TAKE: " + name + ".");
            }
            else
            {
                SetStatus("Your inventory is full. Make room, then click the Result slot again.", true);
            }
        }

        /// <summary>
        /// Refused once no uses are left, because that anvil breaks on close instead. record and
        /// manager are read into locals first, because ForceClose clears both before the manager
        /// picks the anvil up.
        /// </summary>
        private static void OnPickUpClicked()
        {
            AnvilRecord used = record;
            AnvilManager owner = manager;
            if (used == null || owner == null)
            {
                return;
            }
            if (used.usesLeft <= 0)
            {
                SetStatus("This anvil has no uses left and will break when you close the window.", true);
                return;
            }
            ForceClose(true, false);
            owner.PickUpAnvil(used);
        }

        /// <summary>
        /// A click on the result slot either takes a waiting result or forges and then tries to
        /// take the new result in the same click; with a full inventory the result stays in the
        /// slot.
        /// </summary>
        private static void OnResultClicked()
        {
            if (resultItem != null)
            {
                TakeResult();
            }
            else if (FirstItem == null || SecondItem == null)
            {
                SetStatus("Place a First item and a Second item before forging.", true);
            }
            else
            {
                OnForgeClicked();
                if (resultItem != null)
                {
                    TakeResult();
                }
            }
        }

        /// <summary>
        /// All checks run before anything changes: both slots filled, no waiting result, something
        /// to move or gems to separate, a PlayerStatus, uses left and enough gold. Then gold is
        /// paid, the plan merged into the First item, the gems detached from the Second, both
        /// ingredients consumed and the First item set as the result.
        /// </summary>
        private static void OnForgeClicked()
        {
            Item target = FirstItem;
            Item sacrifice = SecondItem;
            if (target == null || sacrifice == null)
            {
                SetStatus("Place a First item and a Second item before forging.", true);
                return;
            }
            if (resultItem != null)
            {
                SetStatus("Take the result item from the Result slot first.", true);
                return;
            }
            MergePlan plan = BuildPlan(target, sacrifice);
            // With no stat lines to move, the forge still goes ahead when the Second item has
            // gems; it then costs nothing and only separates the gems. The message set here is
            // overwritten if the forge succeeds.
            if (plan.count == 0)
            {
                SetStatus(plan.gems.Count > 0 && target != null
                    ? "The Second item has no stat enchants that can move. Its gems will still be separated back into your inventory."
                    : "The Second item has no stat enchants that can move to the First item.", true);
                if (plan.gems.Count == 0)
                {
                    return;
                }
            }
            // Without a PlayerStatus the forge stops with no new message, leaving the current
            // status in place.
            PlayerStatus status = SingletonBehaviour<PlayerStatus>.InstanceExists() ? SingletonBehaviour<PlayerStatus>.Instance : null;
            if (status == null)
            {
                return;
            }
            if (record != null && record.usesLeft <= 0)
            {
                SetStatus("This anvil has no uses left and is about to break.", true);
                return;
            }
            // Gold is charged only when at least one line moves. For example a gems-only forge has
            // plan.count 0 and costs 0, so the affordability check is skipped.
            uint cost = plan.count > 0 ? plan.cost : 0;
            if (cost > 0u && !status.CanAfford(cost))
            {
                SetStatus("Not enough gold. This forge costs " + cost + " gold.", true);
                Plugin.Log?.LogInfo("ANVIL_FORGE: refused, cost=" + cost + " gold=" + status.gold + ".");
                return;
            }

            string targetName = SafeName(target);
            string sacrificeName = SafeName(sacrifice);
            List<Item> gems = new List<Item>();
            // The First item itself becomes the result.
            Player owner = Player.PlayerChar;
            try
            {
                if (cost != 0u)
                {
                    status.RemoveGold(cost);
                }
                ApplyPlan(target, plan);
                target.SetIdentified(true);
                // The Second item is consumed: its gems are detached here and it is then only
                // removed from the inventory if present and dropped from its slot field.
                gems = DetachSocketedGems(sacrifice);
                if (owner != null)
                {
                    // Both ingredients are normally already out of the inventory, held by the slot
                    // fields; these removals apply only if one is still found there.
                    target.slotIndex = -1;
                    if (owner.inventory != null && owner.inventory.Contains(target))
                    {
                        owner.RemoveItemFromInventory(target, RemoveItemReason.Consumed, true);
                    }
                    sacrifice.slotIndex = -1;
                    if (owner.inventory != null && owner.inventory.Contains(sacrifice))
                    {
                        owner.RemoveItemFromInventory(sacrifice, RemoveItemReason.Consumed, true);
                    }
                }
                firstItem = null;
                secondItem = null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("ANVIL_FORGE: failed: " + ex);
                SetStatus("The forge failed. Nothing was changed.", true);
                return;
            }

            // Gems are returned after the item changes; a gem that does not fit is dropped at the
            // player's feet, and dropped gems are included in the count.
            int gemsReturned = ReturnGems(gems);
            armedSlot = 0;
            resultItem = target;

            // Anvils wear out: each forge spends one use, and the anvil breaks when its last use is spent.
            int usesLeft = -1;
            bool anvilBroke = false;
            if (record != null)
            {
                // Uses never go below zero. For example usesLeft 1 becomes 0, the anvil is marked
                // as broken and brokenRecord set, and the actual break waits for ForceClose.
                record.usesLeft = Math.Max(0, record.usesLeft - 1);
                usesLeft = record.usesLeft;
                anvilBroke = usesLeft <= 0;
                if (anvilBroke)
                {
                    brokenRecord = record;
                }
                bool anvilSaved = false;
                // The new use count is saved through the manager right after the forge rather than
                // at close.
                try { anvilSaved = manager != null && manager.SaveAnvils(); }
                catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL: could not save the anvil uses: " + ex.Message); }
                Plugin.Log?.LogInfo("ANVIL_USES: id=" + record.id + " usesLeft=" + record.usesLeft + " saved=" + anvilSaved + ".");
            }

            string gemMessage = gemsReturned > 0 ? " Separated " + gemsReturned + " gem(s) back into your inventory." : "";
            string moveMessage = plan.count > 0 ? " moved " + plan.count + " stat line(s) for " + cost + " gold." : " separated its gems.";
            string usesMessage = anvilBroke ? " This anvil has no uses left and will break when you close the window."
                : (usesLeft >= 0 ? " Anvil uses left: " + usesLeft + "." : "");
            SetStatus("Forged " + targetName + ":" + moveMessage + gemMessage + " Click the Result slot to take it." + usesMessage, false);
            RefreshInventory();
            Refresh();
            Plugin.Log?.LogInfo("ANVIL_FORGE: target=" + targetName + " sacrifice=" + sacrificeName
                + " moved=" + plan.count + " points=" + plan.points + " prior=" + plan.priorPoints
                + " firstValue=" + plan.firstValue + " movedWorth=" + plan.movedWorth
                + " cost=" + plan.cost + " gems=" + gemsReturned + " usesLeft=" + usesLeft + ".");
        }

        /// <summary>
        /// Result of BuildPlan: which stat lines and damage bonuses move, the gems that come out,
        /// and the cost with its parts for the preview. Every Refresh and every forge builds a new
        /// one, so it carries no state between frames.
        /// </summary>
        private sealed class MergePlan
        {
            public int points;                                    // total |stat points| of the stats to move
            public int count;                                     // how many stat lines move
            public int priorPoints;                               // how many stat points the First item already has
            /// <summary>
            /// Copies of the Second item's stat effects, so merging them never shares an effect
            /// object between the two items.
            /// </summary>
            public readonly List<EffectData> effects = new List<EffectData>();
            public readonly List<ElementBonus> bonuses = new List<ElementBonus>();
            public readonly List<Item> gems = new List<Item>();   // gems socketed in the Second item
            // The parts of the cost in gold, and the percentage applied to their sum.
            public int baseCost, lineCost, pointCost, movedValueCost, priorValueCost;
            /// <summary>
            /// Worth figures capped at int.MaxValue, kept for the log line.
            /// </summary>
            public int movedWorth, firstValue;
            public uint cost;
            /// <summary>
            /// Stays 100 for a plan with nothing to move, since the cost is only computed when at
            /// least one line moves.
            /// </summary>
            public int totalPercent = 100;
        }

        /// <summary>
        /// A damage bonus amount to add for one damage type. It can be negative when the Second
        /// item's bonus is smaller than what its gems granted.
        /// </summary>
        private sealed class ElementBonus
        {
            public DamageType type;
            public int value;
        }

        // EffectType values, by id, that count as item stats.
        internal static bool IsStatEffect(EffectType type)
        {
            // Effects outside these ids stay on the Second item and are neither moved nor counted
            // in stat points.
            int id = (int)type;
            if (id >= 1 && id <= 57)
            {
                return true;
            }
            switch (id)
            {
                case 61:
                case 75:
                case 76:
                case 82:
                case 83:
                case 84:
                case 88:
                case 89:
                case 90:
                case 92:
                case 93:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A present entry is clamped to zero or more, and only a missing entry uses the fallback.
        /// For example an entry of -50 gives 0, not the fallback.
        /// </summary>
        private static int ConfigInt(ConfigEntry<int> entry, int fallback)
        {
            return entry != null ? Math.Max(0, entry.Value) : fallback;
        }

        /// <summary>
        /// Matches an item effect to a gem effect by type and all three values, and for
        /// IndividualDamageBonus also by name.
        /// </summary>
        private static bool IsGemEffectEntry(EffectData itemEffect, EffectData gemEffect)
        {
            if (itemEffect == null || gemEffect == null || itemEffect.buffType != gemEffect.buffType)
            {
                return false;
            }
            // Damage bonuses keep their damage type in the name.
            if (itemEffect.buffType == EffectType.IndividualDamageBonus && itemEffect.name != gemEffect.name)
            {
                return false;
            }
            return itemEffect.value == gemEffect.value && itemEffect.value2 == gemEffect.value2 && itemEffect.value3 == gemEffect.value3;
        }

        /// <summary>
        /// Works out what leaves the Second item. It first collects every effect the socketed gems
        /// grant, then lists the item's own stat effects, removes one matching line per gem effect
        /// so gem stats stay with the gems, subtracts gem damage from the damage bonuses, and
        /// computes the cost if anything moves.
        /// </summary>
        private static MergePlan BuildPlan(Item target, Item sacrifice)
        {
            MergePlan plan = new MergePlan();
            if (sacrifice == null)
            {
                return plan;
            }
            // Collect what the socketed gems granted, so those stat lines stay with the gems.
            List<EffectData> socketedEffects = new List<EffectData>();
            Dictionary<DamageType, int> socketDamageCounted = new Dictionary<DamageType, int>();
            // Non-null gems are recorded even when they grant no primary effects, so they are
            // still separated by the forge.
            if (sacrifice.sockedtedItems != null && sacrifice.sockedtedItems.Count > 0)
            {
                foreach (Item gem in sacrifice.sockedtedItems)
                {
                    if (gem == null)
                    {
                        continue;
                    }
                    plan.gems.Add(gem);
                    List<EffectData> gemSocketEffects;
                    if (gem.effects == null || !gem.effects.TryGetValue(ActivationType.Primary, out gemSocketEffects) || gemSocketEffects == null)
                    {
                        continue;
                    }
                    foreach (EffectData gemEffect in gemSocketEffects)
                    {
                        if (gemEffect == null)
                        {
                            continue;
                        }
                        if (gemEffect.buffType == EffectType.IndividualDamageBonus)
                        {
                            DamageType gemType;
                            // The damage type comes from the effect's name. A name that does not
                            // parse as a DamageType is skipped, so that gem effect is neither
                            // subtracted nor matched.
                            if (!Enum.TryParse(gemEffect.name, out gemType))
                            {
                                continue;
                            }
                            // On a weapon the gem's damage is summed per type, to be subtracted
                            // from the item's damage bonuses further down.
                            if (sacrifice.category == ItemCategory.Weapon)
                            {
                                if (gemEffect.value != 0)
                                {
                                    int counted;
                                    socketDamageCounted.TryGetValue(gemType, out counted);
                                    socketDamageCounted[gemType] = counted + gemEffect.value;
                                }
                            }
                            else
                            {
                                // On armor and jewelry a gem's damage bonus counts as a resistance of four times its value.
                                EffectData rewritten = new EffectData(gemEffect);
                                rewritten.buffType = Fate.ConvertDamageTypeToResistance(gemType);
                                // For example a gem granting 5 damage on a piece of armor is
                                // matched against a resistance line of 20.
                                rewritten.value *= 4;
                                socketedEffects.Add(rewritten);
                            }
                        }
                        else
                        {
                            socketedEffects.Add(gemEffect);
                        }
                    }
                }
            }

            // The Second item's own stat effects.
            List<EffectData> statEffects = new List<EffectData>();
            List<EffectData> primary;
            if (sacrifice.effects != null && sacrifice.effects.TryGetValue(ActivationType.Primary, out primary) && primary != null)
            {
                foreach (EffectData effect in primary)
                {
                    if (effect == null || !IsStatEffect(effect.buffType))
                    {
                        continue;
                    }
                    statEffects.Add(effect);
                }
            }
            // Drop one matching stat line for each effect a gem granted.
            foreach (EffectData gemEffect in socketedEffects)
            {
                // Only the first match is removed, so two gems with the same effect remove two
                // lines, and one more identical line of the item's own still moves.
                int index = statEffects.FindIndex(e => IsGemEffectEntry(e, gemEffect));
                if (index >= 0)
                {
                    statEffects.RemoveAt(index);
                }
            }

            foreach (EffectData effect in statEffects)
            {
                plan.effects.Add(new EffectData(effect));
                // Points add the absolute values of all three values. For example values 10, -3
                // and 0 give 13 points.
                plan.points += Mathf.Abs(effect.value) + Mathf.Abs(effect.value2) + Mathf.Abs(effect.value3);
            }
            // The Second item's damage bonuses, less what its gems granted, go to the First item on top of its own.
            if (sacrifice.damageBonuses != null)
            {
                foreach (ElementAmount amount in sacrifice.damageBonuses)
                {
                    if (amount == null)
                    {
                        continue;
                    }
                    int countedValue;
                    socketDamageCounted.TryGetValue(amount.type, out countedValue);
                    // For example a weapon with 12 damage of one type whose gems granted 8 of it
                    // moves 4; if the gems granted all 12, nothing moves for that type.
                    int remainingValue = amount.value - countedValue;
                    if (remainingValue == 0)
                    {
                        continue;
                    }
                    plan.bonuses.Add(new ElementBonus { type = amount.type, value = remainingValue });
                    plan.points += Mathf.Abs(remainingValue);
                }
            }
            // Each moved effect and each moved damage bonus counts as one line.
            plan.count = plan.effects.Count + plan.bonuses.Count;
            if (plan.count > 0)
            {
                // The cost: a base fee, a fee per line and per point, a share of the moved stats' worth and of the
                // First item's worth, all scaled by a percentage and capped.
                int baseCost = ConfigInt(Plugin.BaseCost, 2500);
                int perStatCost = ConfigInt(Plugin.PerStatCost, 1000);
                int perPointCost = ConfigInt(Plugin.PerPointCost, 100);
                int movedPercent = ConfigInt(Plugin.MovedValuePercent, 50);
                int existingPercent = ConfigInt(Plugin.ExistingValuePercent, 40);
                // priorPoints is only written to the log; it does not enter the cost.
                plan.priorPoints = CountStatPoints(target);
                long firstWorth = ItemWorth(target);
                long movedWorth = MovedStatWorth(sacrifice, plan);
                plan.firstValue = (int)Math.Min(int.MaxValue, firstWorth);
                plan.movedWorth = (int)Math.Min(int.MaxValue, movedWorth);
                plan.baseCost = baseCost;
                plan.lineCost = perStatCost * plan.count;
                plan.pointCost = perPointCost * plan.points;
                plan.movedValueCost = (int)Math.Min(int.MaxValue, movedWorth * movedPercent / 100L);
                plan.priorValueCost = (int)Math.Min(int.MaxValue, firstWorth * existingPercent / 100L);
                int totalPercent = ConfigInt(Plugin.CostPercent, 75);
                plan.totalPercent = totalPercent;
                long total = (long)plan.baseCost + plan.lineCost + plan.pointCost + plan.movedValueCost + plan.priorValueCost;
                // Integer division rounds down, so a sum of 8801 at 75% also gives 6600.
                total = total * totalPercent / 100;
                if (total < 0)
                {
                    total = 0;
                }
                // The total is kept between 0 and 10,000,000 before it becomes a uint.
                if (total > 10000000)
                {
                    total = 10000000;
                }
                plan.cost = (uint)total;
            }
            return plan;
        }

        /// <summary>
        /// Uses the guild merchant's purchase value; if that throws, the item's own value, at least
        /// zero.
        /// </summary>
        private static long ItemWorth(Item item)
        {
            if (item == null)
            {
                return 0L;
            }
            try
            {
                return item.GetPurchaseValueByMerchant(MerchantType.Guild);
            }
            catch (Exception)
            {
                return Math.Max(0, item.value);
            }
        }

        // Worth of only the stat lines that leave the Second item. A book whose lines are worth nothing
        // is valued as a whole item.
        private static long MovedStatWorth(Item sacrifice, MergePlan plan)
        {
            if (sacrifice == null || plan == null)
            {
                return 0L;
            }
            long rawWorth = 0L;
            int value = Math.Max(0, sacrifice.value);
            foreach (EffectData effect in plan.effects)
            {
                if (effect != null)
                {
                    // Each moved effect adds the Second item's value times the effect's price
                    // multiplier, floored. For example a value of 400 and a multiplier of 0.25 add
                    // 100.
                    rawWorth += Mathf.FloorToInt(value * effect.priceMultiplier);
                }
            }
            foreach (ElementBonus bonus in plan.bonuses)
            {
                if (bonus != null)
                {
                    // Each moved bonus adds the item's value times the bonus over 10, floored. For
                    // example value 400 and bonus 5 add 200, and a negative bonus subtracts.
                    rawWorth += Mathf.FloorToInt(value * bonus.value / 10f);
                }
            }
            if (rawWorth <= 0L && EnchantedBook.IsBook(sacrifice))
            {
                rawWorth = ItemWorth(sacrifice);
            }
            // The moved worth is never negative, even when negative bonuses outweigh the rest.
            return Math.Max(0L, rawWorth);
        }

        /// <summary>
        /// Used for priorPoints. Here all damage bonuses are counted whole, those granted by gems
        /// included.
        /// </summary>
        internal static int CountStatPoints(Item item)
        {
            // |points| of the item's stat effects plus its damage bonuses.
            int points = 0;
            if (item == null)
            {
                return 0;
            }
            List<EffectData> primary;
            if (item.effects != null && item.effects.TryGetValue(ActivationType.Primary, out primary) && primary != null)
            {
                foreach (EffectData effect in primary)
                {
                    if (effect != null && IsStatEffect(effect.buffType))
                    {
                        points += Mathf.Abs(effect.value) + Mathf.Abs(effect.value2) + Mathf.Abs(effect.value3);
                    }
                }
            }
            if (item.damageBonuses != null)
            {
                foreach (ElementAmount amount in item.damageBonuses)
                {
                    if (amount != null)
                    {
                        points += Mathf.Abs(amount.value);
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Two effects are the same stat when their types match, and for IndividualDamageBonus also
        /// their names, which carry the damage type.
        /// </summary>
        private static bool IsSameStat(EffectData a, EffectData b)
        {
            if (a == null || b == null || a.buffType != b.buffType)
            {
                return false;
            }
            return a.buffType != EffectType.IndividualDamageBonus || a.name == b.name;   // damage bonuses differ by damage type
        }

        /// <summary>
        /// Merges the plan into the target. A moved effect with no matching line is added as a new
        /// line; one with a match is folded into the first match after every other duplicate has
        /// been merged into it, and a line whose values all sum to zero is removed. Damage bonuses
        /// add to the first bonus of the same type or become a new entry.
        /// </summary>
        private static void ApplyPlan(Item target, MergePlan plan)
        {
            if (target.effects == null)
            {
                target.effects = new Dictionary<ActivationType, List<EffectData>>();
            }
            List<EffectData> primary;
            if (!target.effects.TryGetValue(ActivationType.Primary, out primary) || primary == null)
            {
                primary = new List<EffectData>();
                target.effects[ActivationType.Primary] = primary;
            }
            foreach (EffectData effect in plan.effects)
            {
                if (effect == null)
                {
                    continue;
                }
                EffectData existing = primary.Find(e => e != null && e.activationType == ActivationType.Primary && IsSameStat(e, effect));
                if (existing == null)
                {
                    // A fresh copy is added, so the plan's own copy is never attached to the item.
                    target.AddEffect(new EffectData(effect), 1);
                }
                else
                {
                    // Collapse every duplicate of the stat into one line, then add the moved values.
                    for (int i = primary.Count - 1; i >= 0; i--)
                    {
                        EffectData duplicate = primary[i];
                        if (duplicate == null || duplicate == existing || duplicate.activationType != ActivationType.Primary || !IsSameStat(duplicate, effect))
                        {
                            continue;
                        }
                        existing.value += duplicate.value;
                        existing.value2 += duplicate.value2;
                        existing.value3 += duplicate.value3;
                        primary.RemoveAt(i);
                    }
                    existing.value += effect.value;
                    existing.value2 += effect.value2;
                    existing.value3 += effect.value3;
                    // For example an existing +5 and a moved -5 cancel, and the line is removed.
                    if (existing.value == 0 && existing.value2 == 0 && existing.value3 == 0)
                    {
                        primary.Remove(existing);
                    }
                }
            }
            if (target.damageBonuses == null)
            {
                target.damageBonuses = new List<ElementAmount>();
            }
            foreach (ElementBonus bonus in plan.bonuses)
            {
                ElementAmount existing = target.damageBonuses.Find(x => x != null && x.type == bonus.type);
                if (existing != null)
                {
                    // A bonus that sums to zero stays in the list as a zero entry.
                    existing.value += bonus.value;
                }
                else
                {
                    target.damageBonuses.Add(new ElementAmount { type = bonus.type, value = bonus.value });
                }
            }
            // Listeners are told the effects changed; any exception they throw is ignored.
            try { target.onEffectsChanged?.Invoke(target); } catch (Exception) { }
        }

        /// <summary>
        /// Copies the non-null gems out, asks the item to remove the effects they granted, then
        /// empties its socket list. The gems are handed back even if removing the effects fails.
        /// </summary>
        private static List<Item> DetachSocketedGems(Item item)
        {
            List<Item> gems = new List<Item>();
            if (item == null || item.sockedtedItems == null || item.sockedtedItems.Count == 0)
            {
                return gems;
            }
            foreach (Item gem in item.sockedtedItems)
            {
                if (gem != null)
                {
                    gems.Add(gem);
                }
            }
            try { item.RemoveContainedEffects(); }
            catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL_GEMS: could not remove the gem effects from the Second item: " + ex.Message); }
            item.sockedtedItems.Clear();
            return gems;
        }

        /// <summary>
        /// Each gem is unequipped and added to the inventory, or dropped at the player's feet if it
        /// does not fit. With no player loaded, gems are neither added nor dropped and are not
        /// counted.
        /// </summary>
        private static int ReturnGems(List<Item> gems)
        {
            if (gems == null || gems.Count == 0)
            {
                return 0;
            }
            int returned = 0;
            Player player = Player.PlayerChar;
            foreach (Item gem in gems)
            {
                if (gem == null)
                {
                    continue;
                }
                gem.slotIndex = -1;
                gem.equipped = false;
                bool added = false;
                try
                {
                    if (player != null)
                    {
                        added = player.AddItemToInventory(gem, AddItemReason.Recovered, -1, false);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("ANVIL_GEMS: could not return a gem to the inventory: " + ex.Message);
                }
                if (added)
                {
                    returned++;
                }
                else if (player != null)
                {
                    try
                    {
                        gem.Drop(player.transform.position, false);
                        returned++;
                    }
                    catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL_GEMS: could not drop a gem that did not fit: " + ex.Message); }
                }
            }
            Plugin.Log?.LogInfo("ANVIL_GEMS: separated " + returned + " gem(s) into the inventory.");
            return returned;
        }

        /// <summary>
        /// Falls back to itemBaseName, then to "Item", when the display name throws; a null item
        /// gives an empty string.
        /// </summary>
        private static string SafeName(Item item)
        {
            if (item == null)
            {
                return "";
            }
            try { return item.ItemDisplayName; }
            catch (Exception) { return item.itemBaseName ?? "Item"; }
        }

        /// <summary>
        /// Builds the preview text: up to MaxPreviewStats lines, effects first and then bonuses, a
        /// count of the rest, and the cost breakdown. For example 6 moved lines show 4 and then +2
        /// more stat line(s).
        /// </summary>
        private static string DescribePlan(MergePlan plan)
        {
            List<string> lines = new List<string>();
            int shown = 0;
            foreach (EffectData effect in plan.effects)
            {
                if (shown >= MaxPreviewStats)
                {
                    break;
                }
                string text = null;
                // If the game's tooltip text fails, the raw value and effect type are shown
                // instead.
                try { text = effect.GenerateTooltipString(EffectData.TooltipSource.Primary, 0, false); }
                catch (Exception) { text = effect.value + " " + effect.buffType; }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    lines.Add("<color=#ECD8A6>" + text.Trim() + "</color>");
                    shown++;
                }
            }
            foreach (ElementBonus bonus in plan.bonuses)
            {
                if (shown >= MaxPreviewStats)
                {
                    break;
                }
                lines.Add("<color=#ECD8A6>+" + bonus.value + " " + bonus.type + " Damage</color>");
                shown++;
            }
            if (plan.count > shown)
            {
                lines.Add("<color=#A8977A>+" + (plan.count - shown) + " more stat line(s)</color>");
            }
            if (plan.count > 0)
            {
                lines.Add("<color=#C9A45C>Cost = " + plan.baseCost + " base + " + plan.lineCost + " lines + " + plan.pointCost + " points + " + plan.movedValueCost + " moved stats + " + plan.priorValueCost + " item value = " + plan.cost + " (" + plan.totalPercent + "%)</color>");
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Cached after the first success: the font of the first TextMeshPro text under PlayerUI,
        /// inactive ones included, otherwise TMP's default font asset. It can stay null, and
        /// MakeText then leaves TMP's own font in place.
        /// </summary>
        private static TMP_FontAsset GameFont()
        {
            if (gameFont != null)
            {
                return gameFont;
            }
            try
            {
                if (SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    TextMeshProUGUI gameText = SingletonBehaviour<PlayerUI>.Instance.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (gameText != null && gameText.font != null)
                    {
                        gameFont = gameText.font;
                        return gameFont;
                    }
                }
            }
            catch (Exception) { }
            try { gameFont = TMP_Settings.defaultFontAsset; }
            catch (Exception) { }
            return gameFont;
        }

        /// <summary>
        /// The child takes the parent's layer and is parented without keeping its world position,
        /// so it lives in the parent's local space.
        /// </summary>
        private static RectTransform MakeRect(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static Image MakeImage(RectTransform parent, string name, Color color, bool raycast)
        {
            RectTransform rt = MakeRect(parent, name);
            Image image = rt.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// Builds two 32-pixel textures once per session and reuses them: a filled rounded
        /// rectangle and its outline ring. Both become sliced sprites with fixed corner borders.
        /// </summary>
        private static void EnsureRoundedSprites()
        {
            if (roundedFill != null && roundedRing != null)
            {
                return;
            }
            int size = RoundedTexSize;
            Texture2D fill = new Texture2D(size, size, TextureFormat.RGBA32, false);
            fill.wrapMode = TextureWrapMode.Clamp;
            fill.filterMode = FilterMode.Bilinear;
            Texture2D ring = new Texture2D(size, size, TextureFormat.RGBA32, false);
            ring.wrapMode = TextureWrapMode.Clamp;
            ring.filterMode = FilterMode.Bilinear;
            Color32[] fillPixels = new Color32[size * size];
            Color32[] ringPixels = new Color32[size * size];
            float half = size * 0.5f;
            float r = RoundedTexRadius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f - half;
                    float py = y + 0.5f - half;
                    // Signed distance from the rounded-rect edge (negative inside).
                    float dx = Mathf.Abs(px) - (half - r);
                    float dy = Mathf.Abs(py) - (half - r);
                    float ax = Mathf.Max(dx, 0f);
                    float ay = Mathf.Max(dy, 0f);
                    // The distance to the rounded edge, negative inside: in a corner region it is
                    // the distance from the corner circle's centre minus the radius. For example
                    // the centre pixel has dx = dy = 0.5 - 7 = -6.5 and dist = -6.5 - 9 = -15.5,
                    // deep inside.
                    float dist = Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                    // Anti-aliased outer coverage, and ring coverage for stroking the border.
                    float outer = Mathf.Clamp01(0.5f - dist);
                    float ringCov = outer * Mathf.Clamp01(0.5f + (dist + RoundedRingThickness));
                    int idx = y * size + x;
                    fillPixels[idx] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(outer * 255f));
                    ringPixels[idx] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(ringCov * 255f));
                }
            }
            fill.SetPixels32(fillPixels);
            fill.Apply();
            ring.SetPixels32(ringPixels);
            ring.Apply();
            // The four corners stay a constant, crisp size (they are never stretched) while the flat edges do.
            float border = 11f;
            Vector4 corners = new Vector4(border, border, border, border);
            roundedFill = Sprite.Create(fill, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, corners);
            roundedRing = Sprite.Create(ring, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, corners);
        }

        /// <summary>
        /// A 64-pixel radial falloff built once: alpha is (1 - d) squared, where d is the distance
        /// from the centre scaled so the edge midpoints are at 1. For example halfway out, d = 0.5
        /// gives alpha 0.25, which rounds to 64 of 255.
        /// </summary>
        private static Sprite EnsureGlowSprite()
        {
            if (glowSprite != null)
            {
                return glowSprite;
            }
            int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f - size * 0.5f) / (size * 0.5f);
                    float dy = (y + 0.5f - size * 0.5f) / (size * 0.5f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            glowSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return glowSprite;
        }

        // A rounded-rect image using the sliced fill sprite, so corners stay crisp.
        private static Image MakeRoundedImage(RectTransform parent, string name, Color color, bool raycast)
        {
            Image image = MakeImage(parent, name, color, raycast);
            EnsureRoundedSprites();
            image.sprite = roundedFill;
            image.type = Image.Type.Sliced;
            return image;
        }

        /// <summary>
        /// The ring stretches over its whole parent, so it keeps following the parent's size when
        /// the layout changes.
        /// </summary>
        private static Image AddRing(RectTransform parent, string name, Color color)
        {
            EnsureRoundedSprites();
            Image ring = MakeImage(parent, name, color, false);
            ring.sprite = roundedRing;
            ring.type = Image.Type.Sliced;
            ring.rectTransform.anchorMin = Vector2.zero;
            ring.rectTransform.anchorMax = Vector2.one;
            ring.rectTransform.offsetMin = Vector2.zero;
            ring.rectTransform.offsetMax = Vector2.zero;
            return ring;
        }

        /// <summary>
        /// Texts ignore raycasts so clicks pass through to the slot or panel image underneath.
        /// </summary>
        private static TextMeshProUGUI MakeText(Transform parent, string name, float fontSize, Color color, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = GameFont();
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = align;
            text.raycastTarget = false;
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            // Extra line spacing keeps wrapped lines readable.
            text.lineSpacing = 8f;
            return text;
        }

        /// <summary>
        /// Tint colours multiply the image's own colour, so the highlighted tint's components above
        /// 1 brighten it. Keyboard and controller navigation is turned off, and the click action
        /// runs inside a try so a failure is logged rather than thrown out of the UI event.
        /// </summary>
        private static Button MakeButton(RectTransform parent, string name, string label, float baseFontSize, Action onClick, out TextMeshProUGUI labelText)
        {
            RectTransform rt = MakeRect(parent, name);
            EnsureRoundedSprites();
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = roundedFill;
            image.type = Image.Type.Sliced;
            image.color = ButtonColor;
            image.raycastTarget = true;
            AddRing(rt, "Ring", ButtonBorderColor);
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock cb = button.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.3f, 1.22f, 1.1f, 1f);
            cb.pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f);
            cb.selectedColor = Color.white;
            cb.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.55f);
            cb.colorMultiplier = 1f;
            cb.fadeDuration = 0.05f;
            button.colors = cb;
            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;

            labelText = MakeText(rt, "Label", baseFontSize, TitleColor, TextAlignmentOptions.Center);
            labelText.text = label;
            labelText.lineSpacing = 0f;
            labelText.rectTransform.anchorMin = Vector2.zero;
            labelText.rectTransform.anchorMax = Vector2.one;
            labelText.rectTransform.offsetMin = new Vector2(4f, 2f);
            labelText.rectTransform.offsetMax = new Vector2(-4f, -2f);

            button.onClick.AddListener(delegate
            {
                try { onClick(); }
                catch (Exception ex) { Plugin.Log?.LogWarning("ANVIL: button action failed: " + ex.Message); }
            });
            return button;
        }

        /// <summary>
        /// Positions from the parent's top-left corner with y growing downward in layout units;
        /// both position and size are multiplied by uiScale, and the size is kept at least 1. For
        /// example at scale 1.5, x 100 and y 60 put the top-left at (150, -90).
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            if (rt == null)
            {
                return;
            }
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x * uiScale, -y * uiScale);
            rt.sizeDelta = new Vector2(Mathf.Max(1f, w * uiScale), Mathf.Max(1f, h * uiScale));
        }

        /// <summary>
        /// Like Place, but the given point is the element's centre, as used for the title diamonds.
        /// </summary>
        private static void PlaceCentered(RectTransform rt, float cx, float cy, float w, float h)
        {
            if (rt == null)
            {
                return;
            }
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(cx * uiScale, -cy * uiScale);
            rt.sizeDelta = new Vector2(Mathf.Max(1f, w * uiScale), Mathf.Max(1f, h * uiScale));
        }

        // A forge slot: a rounded tile with a hairline border ring and an item icon.
        private static AnvilSlotUi MakeAnvilSlot(RectTransform parent, int slotNumber)
        {
            RectTransform rt = MakeRect(parent, "Slot" + slotNumber);
            EnsureRoundedSprites();
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = roundedFill;
            image.type = Image.Type.Sliced;
            image.color = SlotColor;
            image.raycastTarget = true;
            // Clip the card's contents to the tile.
            rt.gameObject.AddComponent<RectMask2D>();
            AnvilSlotUi slot = rt.gameObject.AddComponent<AnvilSlotUi>();
            slot.slotNumber = slotNumber;
            slot.bgImage = image;
            slot.normalColor = SlotColor;
            slot.hoverColor = HoverColor;
            slot.armedColor = ArmedColor;
            slot.normalBorder = SlotBorderColor;
            slot.hoverBorder = SlotBorderHover;
            slot.armedBorder = TitleColor;
            Image icon = MakeImage(rt, "Icon", Color.white, false);
            icon.preserveAspect = true;
            icon.enabled = false;            // shown when an item occupies it
            icon.rectTransform.anchorMin = Vector2.zero;
            icon.rectTransform.anchorMax = Vector2.one;
            icon.rectTransform.offsetMin = new Vector2(5f, 5f);
            icon.rectTransform.offsetMax = new Vector2(-5f, -5f);
            slot.iconImage = icon;
            slot.borderImage = AddRing(rt, "Ring", SlotBorderColor);
            return slot;
        }

        // Builds the window once, on the inventory's canvas.
        private static void EnsureBuilt()
        {
            if (root != null)
            {
                return;
            }
            if (!SingletonBehaviour<PlayerUI>.InstanceExists())
            {
                return;
            }
            PlayerUI playerUi = SingletonBehaviour<PlayerUI>.Instance;
            Transform host = null;
            Canvas canvas = null;
            try
            {
                if (playerUi.InventoryUI != null)
                {
                    canvas = playerUi.InventoryUI.GetComponentInParent<Canvas>();
                }
            }
            catch (Exception) { }
            if (canvas != null)
            {
                host = canvas.transform;
            }
            if (host == null)
            {
                try
                {
                    if (playerUi.InventoryUI != null)
                    {
                        host = playerUi.InventoryUI.transform;
                    }
                }
                catch (Exception) { }
            }
            if (host == null)
            {
                host = playerUi.transform;
            }
            if (host == null)
            {
                return;
            }
            GameObject go = new GameObject("FATE_AnvilWindow", typeof(RectTransform));
            go.layer = host.gameObject.layer;
            go.transform.SetParent(host, false);
            root = go.GetComponent<RectTransform>();
            uiParent = host as RectTransform;
            EnsureRoundedSprites();
            Image panel = go.AddComponent<Image>();
            panel.sprite = roundedFill;
            panel.type = Image.Type.Sliced;
            panel.color = PanelColor;
            panel.raycastTarget = true;
            AddRing(root, "Frame", BorderColor);
            innerFrame = AddRing(root, "InnerFrame", InnerBorderColor);

            // Four ornaments: two lines at index 0 and 1 and two diamonds at 2 and 3, which
            // ApplyLayout places beside the title. The diamonds are rounded squares turned 45
            // degrees.
            titleOrnaments = new Image[4];
            for (int i = 0; i < 2; i++)
            {
                titleOrnaments[i] = MakeImage(root, "TitleLine" + i, BorderColor, false);
                Image diamond = MakeRoundedImage(root, "TitleDiamond" + i, TitleColor, false);
                diamond.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                titleOrnaments[2 + i] = diamond;
            }
            titleText = MakeText(root, "Title", 26f, TitleColor, TextAlignmentOptions.Center);
            titleText.fontStyle = FontStyles.Bold;
            titleText.characterSpacing = 10f;
            titleText.lineSpacing = 0f;
            titleText.text = "ANVIL";

            string[] captions = new string[] { "First item", "Second item", "Result" };
            // Slots 1 and 2 are AnvilSlotUi tiles stored in slotUi as drop targets. Slot 3 is
            // built by hand with a dash placeholder and is not stored in slotUi, so Tick gives it
            // no hover or drop highlight.
            for (int i = 0; i < 3; i++)
            {
                int number = i + 1;
                if (i < 2)
                {
                    AnvilSlotUi slot = MakeAnvilSlot(root, number);
                    slotUi[i] = slot;
                    RectTransform slotTransform = slot.GetComponent<RectTransform>();
                    slotRect[i] = slotTransform;
                    slotBg[i] = slot.bgImage;
                    slotIcon[i] = slot.iconImage;
                    TextMeshProUGUI plus = MakeText(slotTransform, "Placeholder", 30f, PlusColor, TextAlignmentOptions.Center);
                    plus.fontStyle = FontStyles.Bold;
                    plus.lineSpacing = 0f;
                    plus.text = "+";
                    plus.rectTransform.anchorMin = Vector2.zero;
                    plus.rectTransform.anchorMax = Vector2.one;
                    plus.rectTransform.offsetMin = Vector2.zero;
                    plus.rectTransform.offsetMax = Vector2.zero;
                    slotPlus[i] = plus;
                    plusBaseSize[i] = 30f;
                }
                else
                {
                    RectTransform resultRect = MakeRect(root, "Slot3");
                    EnsureRoundedSprites();
                    Image resultBg = resultRect.gameObject.AddComponent<Image>();
                    resultBg.sprite = roundedFill;
                    resultBg.type = Image.Type.Sliced;
                    resultBg.color = ResultColor;
                    resultBg.raycastTarget = true;
                    resultRect.gameObject.AddComponent<RectMask2D>();
                    AddRing(resultRect, "Ring", SlotBorderColor);
                    AnvilSlotUi resultSlot = resultRect.gameObject.AddComponent<AnvilSlotUi>();
                    resultSlot.slotNumber = 3;
                    resultSlot.bgImage = resultBg;
                    resultSlot.normalColor = ResultColor;
                    resultSlot.hoverColor = HoverColor;
                    resultSlot.armedColor = ArmedColor;
                    slotRect[i] = resultRect;
                    slotBg[i] = resultBg;
                    Image icon = MakeImage(resultRect, "Icon", Color.white, false);
                    icon.preserveAspect = true;
                    icon.enabled = false;
                    icon.rectTransform.anchorMin = Vector2.zero;
                    icon.rectTransform.anchorMax = Vector2.one;
                    icon.rectTransform.offsetMin = new Vector2(8f, 8f);
                    icon.rectTransform.offsetMax = new Vector2(-8f, -8f);
                    slotIcon[i] = icon;
                    resultIcon = icon;
                    TextMeshProUGUI dash = MakeText(resultRect, "Placeholder", 30f, PlusColor, TextAlignmentOptions.Center);
                    dash.fontStyle = FontStyles.Bold;
                    dash.lineSpacing = 0f;
                    dash.text = "—";
                    dash.rectTransform.anchorMin = Vector2.zero;
                    dash.rectTransform.anchorMax = Vector2.one;
                    dash.rectTransform.offsetMin = Vector2.zero;
                    dash.rectTransform.offsetMax = Vector2.zero;
                    slotPlus[i] = dash;
                    plusBaseSize[i] = 30f;
                }
                TextMeshProUGUI caption = MakeText(root, "Caption" + number, 17f, CaptionColor, TextAlignmentOptions.Center);
                caption.fontStyle = FontStyles.Bold;
                caption.lineSpacing = 0f;
                caption.text = captions[i];
                slotCaption[i] = caption;
                captionBaseSize[i] = 17f;
                TextMeshProUGUI itemName = MakeText(root, "Name" + number, 15f, BodyColor, TextAlignmentOptions.Top);
                itemName.lineSpacing = 0f;
                itemName.text = "empty";
                slotName[i] = itemName;
                nameBaseSize[i] = 15f;
            }

            // Every tile gets a glow at sibling index 0, so it draws behind the tile's other
            // children, and a column of gem images created disabled and shown later by
            // SetSlotIcon.
            for (int i = 0; i < 3; i++)
            {
                RectTransform slotTransform = slotRect[i];
                if (slotTransform == null)
                {
                    continue;
                }
                Image glow = MakeImage(slotTransform, "Glow", Color.white, false);
                glow.sprite = EnsureGlowSprite();
                glow.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                glow.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                glow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                glow.rectTransform.anchoredPosition = Vector2.zero;
                glow.rectTransform.sizeDelta = new Vector2(SlotW, SlotH);
                glow.transform.SetSiblingIndex(0);
                glow.enabled = false;
                slotGlow[i] = glow;
                Image[] gems = new Image[MaxGemsPerSlot];
                for (int j = 0; j < MaxGemsPerSlot; j++)
                {
                    Image gem = MakeImage(slotTransform, "Gem" + j, Color.white, false);
                    gem.preserveAspect = true;
                    gem.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                    gem.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    gem.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    gem.enabled = false;
                    gems[j] = gem;
                }
                slotGems[i] = gems;
            }

            infoText = MakeText(root, "Info", 16f, BodyColor, TextAlignmentOptions.TopLeft);
            planText = MakeText(root, "Plan", 15f, BodyColor, TextAlignmentOptions.TopLeft);
            planText.lineSpacing = 2f;
            statusText = MakeText(root, "Status", 15f, StatusColor, TextAlignmentOptions.TopLeft);
            usesText = MakeText(root, "Uses", 17f, CaptionColor, TextAlignmentOptions.TopRight);
            usesText.fontStyle = FontStyles.Bold;
            usesText.lineSpacing = 0f;
            usesText.text = "";
            pickupButton = MakeButton(root, "PickUpButton", "Pick Up Anvil", 14f, OnPickUpClicked, out pickupLabel);
            if (pickupLabel != null)
            {
                pickupLabel.fontStyle = FontStyles.Bold;
            }

            // The ghost is a sibling of the window rather than a child, so it can follow the
            // cursor outside the window; DestroyWindow removes it separately.
            RectTransform ghostParent = root.parent as RectTransform;
            if (ghostParent != null)
            {
                dragGhost = MakeImage(ghostParent, "FATE_AnvilDragGhost", Color.white, false);
                dragGhost.preserveAspect = true;
                dragGhost.raycastTarget = false;
                dragGhost.enabled = false;
                RectTransform ghostRect = dragGhost.rectTransform;
                ghostRect.anchorMin = new Vector2(0.5f, 0.5f);
                ghostRect.anchorMax = new Vector2(0.5f, 0.5f);
                ghostRect.pivot = new Vector2(0.5f, 0.5f);
                ghostRect.sizeDelta = new Vector2(88f, 88f);
            }
            // The window is moved to the end of the host's children so it draws on top, then laid
            // out once before its first Refresh.
            root.SetAsLastSibling();
            ApplyLayout();
            KeepCursorOnTop();
        }

        // The game's virtual cursor stays drawn above the anvil window.
        private static void KeepCursorOnTop()
        {
            try
            {
                if (!SingletonBehaviour<CursorManager>.InstanceExists())
                {
                    return;
                }
                RectTransform cursor = SingletonBehaviour<CursorManager>.Instance.VirtualCursor;
                if (cursor == null)
                {
                    return;
                }
                Canvas cursorCanvas = cursor.GetComponentInParent<Canvas>();
                Canvas windowCanvas = root != null ? root.GetComponentInParent<Canvas>() : null;
                if (cursorCanvas == null || windowCanvas == null)
                {
                    return;
                }
                // On a shared canvas the cursor is moved to the end only when it is a sibling of
                // the window. On separate canvases the cursor's root canvas sorting order is
                // raised to one above the window's.
                if (cursorCanvas == windowCanvas)
                {
                    if (cursor.parent == root.parent && cursor.GetSiblingIndex() != root.parent.childCount - 1)
                    {
                        cursor.SetAsLastSibling();
                    }
                    return;
                }
                Canvas windowRoot = windowCanvas.rootCanvas != null ? windowCanvas.rootCanvas : windowCanvas;
                Canvas cursorRoot = cursorCanvas.rootCanvas != null ? cursorCanvas.rootCanvas : cursorCanvas;
                if (cursorRoot.sortingOrder <= windowRoot.sortingOrder)
                {
                    cursorRoot.sortingOrder = windowRoot.sortingOrder + 1;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A file in the BepInEx config folder. Null when the path cannot be built, which makes
        /// loading and saving do nothing.
        /// </summary>
        private static string LayoutPath()
        {
            try
            {
                return Path.Combine(Paths.ConfigPath, "FateMinecraftAnvil.layout.txt");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void SetDefaultLayout(int index, float x, float y, float w, float h, float font)
        {
            LayoutRect rect;
            rect.x = x;
            rect.y = y;
            rect.w = w;
            rect.h = h;
            rect.font = font;
            layout[index] = rect;
        }

        /// <summary>
        /// Defaults in window units. The slots sit 212 apart at x 96, 308 and 520, and the 200-wide
        /// captions and names below them share their centres. A font of 0 marks an element without
        /// its own font size.
        /// </summary>
        private static void ResetLayout()
        {
            SetDefaultLayout(ElTitle, 160f, 12f, 400f, 42f, 25f);
            SetDefaultLayout(ElUses, 470f, 24f, 226f, 26f, 15f);
            SetDefaultLayout(ElSlot1, 96f, 62f, SlotW, SlotH, 0f);
            SetDefaultLayout(ElSlot2, 308f, 62f, SlotW, SlotH, 0f);
            SetDefaultLayout(ElSlot3, 520f, 62f, SlotW, SlotH, 0f);
            SetDefaultLayout(ElCap1, 48f, 368f, 200f, 26f, 17f);
            SetDefaultLayout(ElCap2, 260f, 368f, 200f, 26f, 17f);
            SetDefaultLayout(ElCap3, 472f, 368f, 200f, 26f, 17f);
            SetDefaultLayout(ElName1, 48f, 396f, 200f, 48f, 15f);
            SetDefaultLayout(ElName2, 260f, 396f, 200f, 48f, 15f);
            SetDefaultLayout(ElName3, 472f, 396f, 200f, 48f, 15f);
            SetDefaultLayout(ElInfo, 50f, 450f, 620f, 44f, 16f);
            SetDefaultLayout(ElPlan, 50f, 498f, 620f, 150f, 15f);
            SetDefaultLayout(ElStatus, 70f, 650f, 580f, 76f, 15f);
            SetDefaultLayout(ElButton, 265f, 744f, 190f, 34f, 14f);
            // Panel holds the window's offset from its default position, starting at zero.
            SetDefaultLayout(ElPanel, 0f, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Resets to defaults, then applies the file only if it contains the current LayoutVersion
        /// line; any other file is ignored in full. Each valid name=x,y,w,h,font line overrides one
        /// element, clamped to the window, while unknown names, short lines and unparsable numbers
        /// are skipped.
        /// </summary>
        private static void LoadLayout()
        {
            layoutLoaded = true;
            ResetLayout();
            try
            {
                string path = LayoutPath();
                if (path == null || !File.Exists(path))
                {
                    return;
                }
                // Invariant culture reads a decimal point the same way on every system locale,
                // matching what SaveLayout writes.
                CultureInfo inv = CultureInfo.InvariantCulture;
                string[] lines = File.ReadAllLines(path);
                bool versionOk = false;
                foreach (string line in lines)
                {
                    string trimmed = line != null ? line.Trim() : "";
                    // The version line has only one value after the equals sign, so the main loop
                    // skips it as a short line.
                    if (trimmed == "LayoutVersion=" + LayoutVersion)
                    {
                        versionOk = true;
                        break;
                    }
                }
                if (!versionOk)
                {
                    return;     // old layout: keep the new defaults (saved again when layout editing ends)
                }
                foreach (string line in lines)
                {
                    string trimmed = line != null ? line.Trim() : "";
                    if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    {
                        continue;
                    }
                    int eq = trimmed.IndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }
                    string name = trimmed.Substring(0, eq).Trim();
                    string[] parts = trimmed.Substring(eq + 1).Split(',');
                    if (parts.Length < 5)
                    {
                        continue;
                    }
                    int index = Array.IndexOf(layoutNames, name);
                    if (index < 0)
                    {
                        continue;
                    }
                    float x, y, w, h, font;
                    if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, inv, out x)
                        || !float.TryParse(parts[1].Trim(), NumberStyles.Float, inv, out y)
                        || !float.TryParse(parts[2].Trim(), NumberStyles.Float, inv, out w)
                        || !float.TryParse(parts[3].Trim(), NumberStyles.Float, inv, out h)
                        || !float.TryParse(parts[4].Trim(), NumberStyles.Float, inv, out font))
                    {
                        continue;
                    }
                    LayoutRect rect;
                    if (index == ElPanel)
                    {
                        // The window offset may lie outside the panel and is only bounded to plus
                        // or minus 2000 here; ApplyLayout clamps it to the screen.
                        rect.x = Mathf.Clamp(x, -2000f, 2000f);
                        rect.y = Mathf.Clamp(y, -2000f, 2000f);
                        rect.w = 0f;
                        rect.h = 0f;
                        rect.font = 0f;
                    }
                    else
                    {
                        // An element keeps at least 12 units of its left and top edges inside the
                        // window, and its size stays between 12 and the whole window. For example
                        // x 900 becomes 708. A font of 0 or less stays 0, otherwise it is held
                        // between 6 and 72.
                        rect.x = Mathf.Clamp(x, 0f, PanelW - 12f);
                        rect.y = Mathf.Clamp(y, 0f, PanelH - 12f);
                        rect.w = Mathf.Clamp(w, 12f, PanelW);
                        rect.h = Mathf.Clamp(h, 12f, PanelH);
                        rect.font = font > 0f ? Mathf.Clamp(font, 6f, 72f) : 0f;
                    }
                    layout[index] = rect;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL_LAYOUT: could not read the layout file: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes every element, Panel included, with up to two decimals in invariant culture. The
        /// header lines begin with # and are skipped by LoadLayout.
        /// </summary>
        private static void SaveLayout()
        {
            try
            {
                string path = LayoutPath();
                if (path == null)
                {
                    return;
                }
                CultureInfo inv = CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# FATE Minecraft Anvil window layout. Edit in game: press F9 in the Anvil window, drag and scroll, press F9 again.");
                sb.AppendLine("# Drag the empty panel background to move the whole window. Panel=x,y is the window offset.");
                sb.AppendLine("# name=x,y,w,h,fontSize");
                sb.AppendLine("LayoutVersion=" + LayoutVersion);
                for (int i = 0; i < ElCount; i++)
                {
                    LayoutRect rect = layout[i];
                    sb.Append(layoutNames[i]).Append('=')
                        .Append(rect.x.ToString("0.##", inv)).Append(',')
                        .Append(rect.y.ToString("0.##", inv)).Append(',')
                        .Append(rect.w.ToString("0.##", inv)).Append(',')
                        .Append(rect.h.ToString("0.##", inv)).Append(',')
                        .Append(rect.font.ToString("0.##", inv)).AppendLine();
                }
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL_LAYOUT: could not save the layout file: " + ex.Message);
            }
        }

        // Screen position to unscaled window units, measured from the window's top-left corner.
        private static Vector2 MouseToPanel(Vector3 mouse)
        {
            if (root == null)
            {
                return new Vector2(-9999f, -9999f);
            }
            Canvas canvas = root.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 localPoint;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, new Vector2(mouse.x, mouse.y), cam, out localPoint))
            {
                return new Vector2(-9999f, -9999f);
            }
            float scale = uiScale > 0.0001f ? uiScale : 1f;
            return new Vector2(localPoint.x / scale, (root.rect.height * 0.5f - localPoint.y) / scale);
        }

        /// <summary>
        /// Tests elements in a fixed priority, button and slots before text blocks, and returns the
        /// first whose rectangle contains the point, so overlaps resolve in that order. Panel is
        /// not in the list, and a miss returns -1.
        /// </summary>
        private static int LayoutElementAt(Vector2 point)
        {
            int[] order = new int[] { ElButton, ElSlot1, ElSlot2, ElSlot3, ElTitle, ElUses, ElCap1, ElCap2, ElCap3, ElName1, ElName2, ElName3, ElStatus, ElPlan, ElInfo };
            for (int i = 0; i < order.Length; i++)
            {
                int index = order[i];
                LayoutRect rect = layout[index];
                if (point.x >= rect.x && point.x <= rect.x + rect.w && point.y >= rect.y && point.y <= rect.y + rect.h)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// A press on an element starts moving it, and a press on empty panel space moves the whole
        /// window. Release saves the layout. The mouse wheel resizes the hovered element only while
        /// nothing is being dragged.
        /// </summary>
        private static void TickLayoutEdit(Vector3 mouse, bool down, bool held, bool up)
        {
            Vector2 panelPoint = MouseToPanel(mouse);
            int hit = LayoutElementAt(panelPoint);
            bool insidePanel = panelPoint.x >= 0f && panelPoint.x <= PanelW && panelPoint.y >= 0f && panelPoint.y <= PanelH;
            string editKeyName = Plugin.LayoutEditKey != null ? Plugin.LayoutEditKey.Value : "F9";
            float scroll = AnvilManager.MouseScroll();
            if (down && editDragIndex < 0)
            {
                if (hit >= 0)
                {
                    editDragIndex = hit;
                    editGrab = new Vector2(panelPoint.x - layout[hit].x, panelPoint.y - layout[hit].y);
                    SetStatus("Editing " + layoutNames[hit] + ": drag to move, mouse wheel to resize. Press " + editKeyName + " to finish.", false);
                    Refresh();
                }
                else if (insidePanel)
                {
                    editDragIndex = ElPanel;
                    editPanelMouse = mouse;
                    editPanelStart = new Vector2(layout[ElPanel].x, layout[ElPanel].y);
                    SetStatus("Moving the whole window: drag to move, use the mouse wheel to resize an element. Press " + editKeyName + " to finish.", false);
                    Refresh();
                }
            }
            if (editDragIndex == ElPanel && held)
            {
                float scale = uiScale > 0.0001f ? uiScale : 1f;
                // The offset is in window units and ApplyLayout adds it to the anchored position,
                // where y grows upward just like screen y, so the window follows the mouse on both
                // axes.
                layout[ElPanel].x = editPanelStart.x + (mouse.x - editPanelMouse.x) / scale;
                layout[ElPanel].y = editPanelStart.y + (mouse.y - editPanelMouse.y) / scale;
                ApplyLayout();
            }
            else if (editDragIndex >= 0 && held)
            {
                LayoutRect rect = layout[editDragIndex];
                // The clamp keeps the whole element inside the window. For example a 200-wide
                // element can sit anywhere from x 0 to x 520.
                rect.x = Mathf.Clamp(panelPoint.x - editGrab.x, 0f, Mathf.Max(0f, PanelW - rect.w));
                rect.y = Mathf.Clamp(panelPoint.y - editGrab.y, 0f, Mathf.Max(0f, PanelH - rect.h));
                layout[editDragIndex] = rect;
                ApplyLayout();
            }
            if (editDragIndex >= 0 && up)
            {
                editDragIndex = -1;
                SaveLayout();
                Plugin.Log?.LogInfo("ANVIL_LAYOUT: moved an element and saved.");
            }
            if (scroll != 0f && hit >= 0 && editDragIndex < 0)
            {
                // Each wheel step scales by 1 + 0.06 times the scroll value, held between 0.8 and
                // 1.25. For example a scroll of 1 grows a 200 by 26 caption to 212 by 27.56 and
                // its font of 17 to 18.02.
                float factor = Mathf.Clamp(1f + scroll * 0.06f, 0.8f, 1.25f);
                LayoutRect rect = layout[hit];
                rect.w = Mathf.Clamp(rect.w * factor, 12f, PanelW);
                rect.h = Mathf.Clamp(rect.h * factor, 12f, PanelH);
                if (rect.font > 0f)
                {
                    rect.font = Mathf.Clamp(rect.font * factor, 6f, 72f);
                }
                // Position is clamped again after resizing so the larger element still fits inside
                // the window.
                rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, PanelW - rect.w));
                rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, PanelH - rect.h));
                layout[hit] = rect;
                ApplyLayout();
                // A slot resize also needs Refresh, because SetSlotIcon sizes icons, glow and gems
                // from the tile's current size.
                if (hit == ElSlot1 || hit == ElSlot2 || hit == ElSlot3)
                {
                    Refresh();
                }
                // The layout is saved on every wheel step, not only when edit mode ends.
                SaveLayout();
            }
        }

        // Sizes and places the window beside the inventory, then every element from the layout.
        private static void ApplyLayout()
        {
            if (root == null)
            {
                return;
            }
            if (!layoutLoaded)
            {
                LoadLayout();
            }
            // 1920 by 1080 is assumed until the host reports a size over 100 in both directions.
            float screenW = 1920f;
            float screenH = 1080f;
            if (uiParent != null)
            {
                float parentW = uiParent.rect.width;
                float parentH = uiParent.rect.height;
                if (parentW > 100f && parentH > 100f)
                {
                    screenW = parentW;
                    screenH = parentH;
                }
            }
            // Scale follows the host height relative to 1080, held between 0.7 and 2.2, then
            // shrinks so the window takes at most 46% of the width and 95% of the height, but
            // never below 0.4. For example a 1920 by 1080 host gives 1.0, and the limits 883.2 /
            // 720 = 1.227 and 1026 / 800 = 1.2825 leave it at 1.0.
            float scale = Mathf.Clamp(screenH / 1080f, 0.7f, 2.2f);
            scale = Mathf.Min(scale, screenW * 0.46f / PanelW);
            scale = Mathf.Min(scale, screenH * 0.95f / PanelH);
            if (scale < 0.4f)
            {
                scale = 0.4f;
            }
            uiScale = scale;
            root.anchorMin = new Vector2(0f, 0.5f);
            root.anchorMax = new Vector2(0f, 0.5f);
            root.pivot = new Vector2(0f, 0.5f);
            float panelWidth = PanelW * scale;
            float panelHeight = PanelH * scale;
            root.sizeDelta = new Vector2(panelWidth, panelHeight);
            // At 1920 by 1080 and scale 1, baseX = 1046.4 - 720 - 8 = 318.4 and baseY = 459 - 400
            // = 59 above the host's vertical centre, before the saved offset is added.
            float areaRight = screenW * 0.545f;
            float baseX = areaRight - panelWidth - 8f * scale;
            float baseY = screenH * 0.425f - panelHeight * 0.5f;
            // minY and maxY keep the window 6 units inside the host's bottom and top. When the
            // window is too tall for both, maxY is raised to minY and the window pins to that
            // position.
            float minY = panelHeight * 0.5f - screenH * 0.5f + 6f * scale;
            float maxY = screenH * 0.5f - panelHeight * 0.5f - 6f * scale;
            if (maxY < minY)
            {
                maxY = minY;
            }
            // Horizontally the window stays between the host's left edge and host width minus
            // window width.
            float posX = Mathf.Clamp(baseX + layout[ElPanel].x * scale, 0f, Mathf.Max(0f, screenW - panelWidth));
            float posY = Mathf.Clamp(baseY + layout[ElPanel].y * scale, minY, maxY);
            root.anchoredPosition = new Vector2(posX, posY);
            if (innerFrame != null)
            {
                float inset = 5f * scale;
                innerFrame.rectTransform.offsetMin = new Vector2(inset, inset);
                innerFrame.rectTransform.offsetMax = new Vector2(-inset, -inset);
            }

            LayoutRect title = layout[ElTitle];
            if (titleText != null)
            {
                Place(titleText.rectTransform, title.x, title.y, title.w, title.h);
                titleText.fontSize = title.font * scale;
            }
            if (titleOrnaments != null && titleOrnaments.Length == 4)
            {
                float midY = title.y + title.h * 0.5f;
                float midX = title.x + title.w * 0.5f;
                // The diamonds sit gap units from the title's centre: at least 40 units, growing
                // with the title font. For example font 25 gives max(34, 52.5) + 6 = 58.5. Each
                // 126-unit line starts 6 units beyond its diamond.
                float gap = Mathf.Max(34f, title.font * 2.1f) + 6f;
                float lineLength = 126f;
                Place(titleOrnaments[0].rectTransform, midX - gap - lineLength - 6f, midY - 0.8f, lineLength, 1.6f);
                Place(titleOrnaments[1].rectTransform, midX + gap + 6f, midY - 0.8f, lineLength, 1.6f);
                PlaceCentered(titleOrnaments[2].rectTransform, midX - gap, midY, 10f, 10f);
                PlaceCentered(titleOrnaments[3].rectTransform, midX + gap, midY, 10f, 10f);
            }
            LayoutRect uses = layout[ElUses];
            if (usesText != null)
            {
                Place(usesText.rectTransform, uses.x, uses.y, uses.w, uses.h);
                usesText.fontSize = uses.font * scale;
            }
            for (int i = 0; i < 3; i++)
            {
                LayoutRect slot = layout[ElSlot1 + i];
                if (slotBg[i] != null)
                {
                    Place(slotBg[i].rectTransform, slot.x, slot.y, slot.w, slot.h);
                    if (slotPlus[i] != null)
                    {
                        // The placeholder size is not in the layout; it scales only with the
                        // window.
                        slotPlus[i].fontSize = plusBaseSize[i] * scale;
                    }
                }
                LayoutRect caption = layout[ElCap1 + i];
                if (slotCaption[i] != null)
                {
                    Place(slotCaption[i].rectTransform, caption.x, caption.y, caption.w, caption.h);
                    slotCaption[i].fontSize = caption.font * scale;
                }
                LayoutRect name = layout[ElName1 + i];
                if (slotName[i] != null)
                {
                    Place(slotName[i].rectTransform, name.x, name.y, name.w, name.h);
                    slotName[i].fontSize = name.font * scale;
                }
            }
            LayoutRect info = layout[ElInfo];
            if (infoText != null)
            {
                Place(infoText.rectTransform, info.x, info.y, info.w, info.h);
                infoText.fontSize = info.font * scale;
            }
            LayoutRect planRect = layout[ElPlan];
            if (planText != null)
            {
                Place(planText.rectTransform, planRect.x, planRect.y, planRect.w, planRect.h);
                planText.fontSize = planRect.font * scale;
            }
            LayoutRect status = layout[ElStatus];
            if (statusText != null)
            {
                Place(statusText.rectTransform, status.x, status.y, status.w, status.h);
                statusText.fontSize = status.font * scale;
            }
            LayoutRect button = layout[ElButton];
            if (pickupButton != null)
            {
                // The button's rectangle and label font both come from the Button layout entry.
                Place(pickupButton.GetComponent<RectTransform>(), button.x, button.y, button.w, button.h);
            }
            if (pickupLabel != null)
            {
                pickupLabel.fontSize = button.font * scale;
            }
        }

        /// <summary>
        /// Hides a tile's glow and gem images, used when the tile shows no item.
        /// </summary>
        private static void ClearSlotDecor(int index)
        {
            if (slotGlow[index] != null)
            {
                slotGlow[index].enabled = false;
            }
            Image[] gems = slotGems[index];
            if (gems != null)
            {
                for (int i = 0; i < gems.Length; i++)
                {
                    if (gems[i] != null)
                    {
                        gems[i].enabled = false;
                    }
                }
            }
        }

        // Measures a storage cell of the game's inventory from a visible item, at most once per frame.
        private static float MeasureInventoryCell()
        {
            if (cellDesignFrame == Time.frameCount && cellDesign > 0f)
            {
                return cellDesign;
            }
            try
            {
                if (SingletonBehaviour<PlayerUI>.InstanceExists())
                {
                    InventoryUI inventory = SingletonBehaviour<PlayerUI>.Instance.InventoryUI;
                    if (inventory != null)
                    {
                        ItemUI[] items = inventory.GetComponentsInChildren<ItemUI>(false);
                        if (items != null)
                        {
                            float scale = uiScale > 0.0001f ? uiScale : 1f;
                            for (int i = 0; i < items.Length; i++)
                            {
                                ItemUI itemUi = items[i];
                                if (itemUi == null || itemUi.currentItem == null || itemUi.itemSize.x <= 0 || itemUi.itemSize.y <= 0)
                                {
                                    continue;
                                }
                                RectTransform rt = itemUi.RectTransform;
                                if (rt == null)
                                {
                                    continue;
                                }
                                float cellW = rt.rect.width / itemUi.itemSize.x;
                                float cellH = rt.rect.height / itemUi.itemSize.y;
                                float cell = Mathf.Min(cellW, cellH) / scale;
                                if (cell > 4f && cell < 500f)
                                {
                                    cellDesign = cell;
                                    cellDesignFrame = Time.frameCount;
                                    return cell;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return cellDesign;
        }

        // Shows an item in a slot at its inventory size, with its glow and socketed gems.
        private static void SetSlotIcon(int index, Item item)
        {
            Image icon = slotIcon[index];
            if (icon == null)
            {
                return;
            }
            Sprite sprite = item != null ? item.sprite : null;
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            RectTransform slot = slotRect[index];
            if (sprite == null || slot == null)
            {
                ClearSlotDecor(index);
                return;
            }
            RectTransform iconRect = icon.rectTransform;
            float slotWidth = slot.rect.width;
            float slotHeight = slot.rect.height;
            if (slotWidth < 1f || slotHeight < 1f)
            {
                // A tile not yet laid out returns here, leaving its previous glow and gems as they
                // were.
                return;
            }
            // Padding is 8% of the tile's smaller side, at least 3. For example a 104 by 300 tile
            // gets 8.32, leaving 87.36 by 283.36 to fit into.
            float pad = Mathf.Max(3f, Mathf.Min(slotWidth, slotHeight) * 0.08f);
            float fitW = Mathf.Max(1f, slotWidth - pad * 2f);
            float fitH = Mathf.Max(1f, slotHeight - pad * 2f);
            float spriteW = Mathf.Max(1f, sprite.rect.width);
            float spriteH = Mathf.Max(1f, sprite.rect.height);
            float iconW, iconH;
            float cell = MeasureInventoryCell();
            if (cell > 0f && item != null)
            {
                iconW = Mathf.Max(1f, item.slotsWide) * cell;
                iconH = Mathf.Max(1f, item.slotsTall) * cell;
                // For example a 2-by-4 item with a 40-unit cell is 80 by 160 and fits unchanged;
                // with a 60-unit cell it is 120 by 240 and shrinks by 87.36 / 120 = 0.728.
                float shrink = Mathf.Min(1f, Mathf.Min(fitW / iconW, fitH / iconH));
                iconW *= shrink;
                iconH *= shrink;
            }
            else
            {
                float fit = Mathf.Min(fitW / spriteW, fitH / spriteH) * 0.95f;
                iconW = spriteW * fit;
                iconH = spriteH * fit;
            }
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(iconW, iconH);
            iconRect.anchoredPosition = Vector2.zero;

            Image glow = slotGlow[index];
            if (glow != null)
            {
                // Artifacts and unique items get a gold glow, other items with special effects a
                // green one.
                bool showGlow = item != null && (item.HasSpecialEffects || item.isUnique || item.isArtifact);
                glow.enabled = showGlow;
                if (showGlow)
                {
                    glow.color = item.isArtifact || item.isUnique ? new Color(0.95f, 0.76f, 0.36f, 0.75f) : new Color(0.36f, 0.86f, 0.44f, 0.62f);
                    // The glow is wider and taller than the icon but stays inside the tile:
                    // between 80% and 92% of its width and between 55% and 95% of its height.
                    float glowW = Mathf.Min(slotWidth * 0.92f, Mathf.Max(slotWidth * 0.8f, iconW * 1.7f));
                    float glowH = Mathf.Min(slotHeight * 0.95f, Mathf.Max(slotHeight * 0.55f, iconH * 1.08f));
                    glow.rectTransform.sizeDelta = new Vector2(glowW, glowH);
                    glow.rectTransform.anchoredPosition = Vector2.zero;
                }
            }

            Image[] gems = slotGems[index];
            if (gems != null)
            {
                int shown = 0;
                if (item != null && item.sockedtedItems != null)
                {
                    int count = Mathf.Min(item.sockedtedItems.Count, MaxGemsPerSlot);
                    float gemSize = Mathf.Clamp(iconW * 0.36f, 9f, Mathf.Max(9f, slotWidth * 0.3f));
                    for (int i = 0; i < count; i++)
                    {
                        Item gem = item.sockedtedItems[i];
                        Sprite gemSprite = gem != null ? gem.sprite : null;
                        if (gemSprite == null)
                        {
                            continue;
                        }
                        Image gemImage = gems[shown];
                        gemImage.sprite = gemSprite;
                        gemImage.color = Color.white;
                        gemImage.enabled = true;
                        gemImage.rectTransform.sizeDelta = new Vector2(gemSize, gemSize);
                        // Gems are spaced evenly down the icon's height, centred on the tile. For
                        // example with 3 gems t is 0.25, 0.5 and 0.75, placing them at a quarter
                        // of the icon height above centre, at centre, and a quarter below.
                        float t = (shown + 1f) / (count + 1f);
                        gemImage.rectTransform.anchoredPosition = new Vector2(0f, iconH * (0.5f - t));
                        shown++;
                    }
                }
                // Unused gem images are hidden, so a tile that held more gems earlier shows only
                // the current ones.
                for (int i = shown; i < gems.Length; i++)
                {
                    gems[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Redraws the whole window from the static state and changes no items. The plan is rebuilt
        /// on every call, so the preview follows the current slots and gold.
        /// </summary>
        private static void Refresh()
        {
            if (root == null || !IsOpen)
            {
                return;
            }
            Item first = FirstItem;
            Item second = SecondItem;
            MergePlan plan = first != null && second != null ? BuildPlan(first, second) : null;
            if (slotUi[0] != null) slotUi[0].SetArmed(armedSlot == 1);
            if (slotUi[1] != null) slotUi[1].SetArmed(armedSlot == 2);
            // Before forging, the result tile previews the First item when there is something to
            // move or gems to separate.
            bool preview = resultItem == null && first != null && second != null && plan != null && (plan.count > 0 || plan.gems.Count > 0);
            Item[] shownItems = new Item[] { first, second, resultItem != null ? resultItem : (preview ? first : null) };
            for (int i = 0; i < 3; i++)
            {
                Item item = shownItems[i];
                if (i == 2 && slotBg[2] != null)
                {
                    slotBg[2].color = armedSlot == 3 ? ArmedColor : (preview ? HoverColor : ResultColor);
                }
                SetSlotIcon(i, item);
                if (slotPlus[i] != null)
                {
                    slotPlus[i].text = item == null ? (i == 2 ? "—" : "+") : "";
                }
                if (slotName[i] != null)
                {
                    slotName[i].text = item != null ? SafeName(item) : "empty";
                    slotName[i].color = item != null ? BodyColor : new Color(0.55f, 0.5f, 0.42f, 1f);
                }
            }

            // -1 means there is no record; the label is then empty and Pick Up is disabled.
            int usesLeft = record != null ? Math.Max(0, record.usesLeft) : -1;
            if (usesText != null)
            {
                usesText.text = usesLeft >= 0 ? "Uses left: " + usesLeft + " / " + Plugin.MaxUses() : "";
                usesText.color = usesLeft == 0 ? ErrorColor : CaptionColor;
            }
            PlayerStatus status = SingletonBehaviour<PlayerStatus>.InstanceExists() ? SingletonBehaviour<PlayerStatus>.Instance : null;
            if (plan == null)
            {
                if (infoText != null)
                {
                    infoText.text = "Drag an item or Enchanted Book onto the First and Second slots. Every purple stat on the Second item moves to the First item.";
                    infoText.color = BodyColor;
                }
                if (planText != null) planText.text = "";
            }
            else if (plan.count == 0)
            {
                if (infoText != null)
                {
                    infoText.text = plan.gems.Count > 0
                        ? "The Second item has no stat enchants to move. Its " + plan.gems.Count + " gem(s) will be separated back into your inventory."
                        : "The Second item has no stat enchants that can move to the First item.";
                    infoText.color = plan.gems.Count > 0 ? BodyColor : ErrorColor;
                }
                if (planText != null) planText.text = "";
            }
            else
            {
                // An unknown PlayerStatus counts as unable to pay, so the cost line is shown in
                // the error colour.
                bool canAfford = status != null && status.CanAfford(plan.cost);
                if (infoText != null)
                {
                    string gemsText = plan.gems.Count > 0 ? "   |   Gems back: " + plan.gems.Count : "";
                    infoText.text = "Moves " + plan.count + " stat line(s) (" + plan.points + " pts)" + gemsText
                        + "\nCost: " + plan.cost + " gold   |   You have " + (status != null ? status.gold.ToString() : "?") + " gold";
                    infoText.color = canAfford ? BodyColor : ErrorColor;
                }
                if (planText != null) planText.text = DescribePlan(plan);
            }
            // The click hint is hidden once no uses are left.
            if (planText != null && preview && usesLeft != 0)
            {
                planText.text = planText.text + "\n<color=#C9A45C>"
                    + (plan.count > 0 ? "Click the Result slot to forge and pay " + plan.cost + " gold." : "Click the Result slot to separate the gems.")
                    + "</color>";
            }
            if (pickupButton != null)
            {
                // Pick Up is enabled only while the anvil has uses left, matching the refusal in
                // OnPickUpClicked.
                pickupButton.interactable = record != null && usesLeft > 0;
            }
            if (statusText != null)
            {
                statusText.text = statusTextValue;
                statusText.color = statusIsError ? ErrorColor : StatusColor;
            }
        }

        /// <summary>
        /// Rectangle in window units measured from the top-left, plus a font size where 0 means
        /// none. For Panel only x and y are used, as the window offset.
        /// </summary>
        private struct LayoutRect
        {
            public float x;
            public float y;
            public float w;
            public float h;
            public float font;
        }
    }
}
