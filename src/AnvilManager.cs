/*
 * Keeps one persistent manager that, once per frame, registers the anvil items, reacts to scene
 * changes, drives the anvil window, and either runs placement mode or watches for clicks on
 * inventory slots. Placed anvils are records in a per-slot save file that is loaded lazily and
 * dropped on every scene change. About forty ticks after a player is present in a town scene, that
 * scene's records are spawned as interactable objects and kept in a list. Placement shows a
 * preview that follows the mouse over the ground; committing either moves an existing record or
 * creates, spawns, saves and then consumes the item, undoing earlier steps when a later one fails.
 * Mouse and keyboard input come from the Input System through reflection, with the legacy Input
 * class as fallback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;

namespace GarreRel.FateMinecraftAnvil
{
    /// <summary>
    /// Lives on a DontDestroyOnLoad object, so the loaded file and placement state outlive scene
    /// loads, while the scene objects it spawns are torn down in OnSceneChanged.
    /// </summary>
    public sealed class AnvilManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared by OnDestroy only while it still points at the destroyed
        /// manager.
        /// </summary>
        public static AnvilManager Instance;

        /// <summary>
        /// Static, so an inventory poll failure is logged once per process rather than on every
        /// frame it recurs.
        /// </summary>
        private static bool pollErrorReported;
        /// <summary>
        /// Slot key the current file was loaded for; empty means nothing is loaded, and a key
        /// differing from AnvilPersistence.SlotKey makes EnsureFile reload.
        /// </summary>
        private string loadedSlotKey = "";
        /// <summary>
        /// Active scene seen on the previous tick; a mismatch triggers OnSceneChanged.
        /// </summary>
        private string lastSceneName = "";
        /// <summary>
        /// Town scene whose saved anvils were already spawned; reset to empty on each scene change
        /// so the next visit spawns again.
        /// </summary>
        private string setupSceneName = "";
        /// <summary>
        /// Frame of the last PluginTick that did work, used to ignore repeated calls within one
        /// frame.
        /// </summary>
        private int lastTickFrame = -1;
        /// <summary>
        /// Null until EnsureFile loads it and reset to null on every scene change, so read it only
        /// after EnsureFile.
        /// </summary>
        private AnvilSaveFile file;
        /// <summary>
        /// Ticks counted with a player present since the last scene change; spawning waits until it
        /// reaches 40.
        /// </summary>
        private int townWaitFrames;
        /// <summary>
        /// Anvil objects of the current scene, matched to records by reference in RemoveSpawned and
        /// CommitPlacement.
        /// </summary>
        private readonly List<PlacedAnvilInteractable> spawned = new List<PlacedAnvilInteractable>();

        /// <summary>
        /// While true, PluginTick runs UpdatePlacement instead of polling inventory clicks.
        /// </summary>
        private bool placing;
        /// <summary>
        /// Record being moved in reposition mode, or null when placing a new anvil from the item.
        /// </summary>
        private AnvilRecord movingRecord;
        /// <summary>
        /// Preview object that follows placePos and placeRot; BeginPlacement recreates it and
        /// EndPlacement destroys it.
        /// </summary>
        private GameObject preview;
        /// <summary>
        /// Candidate position; when the mouse misses usable ground it keeps its last value.
        /// </summary>
        private Vector3 placePos;
        /// <summary>
        /// Yaw in degrees, kept within [0, 360) by Mathf.Repeat.
        /// </summary>
        private float placeRot;
        /// <summary>
        /// Whether a left-click may commit; false when the aimed ground point is missing or too far
        /// from the player.
        /// </summary>
        private bool placeValid;

        /// <summary>
        /// Reuses Instance, then any manager already in the scene, and only then builds a new
        /// persistent object. Instance needs no assignment for the new object because AddComponent
        /// runs Awake at once, which sets it.
        /// </summary>
        public static AnvilManager EnsureRuntime()
        {
            if (Instance != null) return Instance;
            AnvilManager existing = FindObjectOfType<AnvilManager>();
            if (existing != null) { Instance = existing; return existing; }
            GameObject go = new GameObject("FATE_MinecraftAnvil_Manager");
            AnvilManager manager = go.AddComponent<AnvilManager>();
            DontDestroyOnLoad(go);
            return manager;
        }

        public bool IsPlacing { get { return placing; } }
        public bool PlacementValid { get { return placeValid; } }
        /// <summary>
        /// True only in reposition mode, since new placements leave movingRecord null.
        /// </summary>
        public bool IsRepositioning { get { return placing && movingRecord != null; } }
        public AnvilSaveFile File { get { return file; } }

        void Awake()
        {
            // Runs during AddComponent in EnsureRuntime, so the newest manager becomes Instance.
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            // The guard keeps a newer manager registered when an older one is destroyed.
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------------
        // Scene detection
        // ------------------------------------------------------------------

        public static bool IsDungeonScene(string sceneName)
        {
            // A name containing "Dungeon" in any case counts at once; otherwise the game's own
            // scene state decides, and an exception from it counts as not a dungeon.
            if (!string.IsNullOrEmpty(sceneName) && sceneName.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            try { return SceneLoad.CurrentScene == Scene.Dungeon; } catch (Exception) { return false; }
        }

        public static bool IsTownScene(string sceneName)
        {
            // For example "Town_Square" is a town unless the game reports the dungeon scene; a
            // null or empty name is never a town.
            return !IsDungeonScene(sceneName)
                && !string.IsNullOrEmpty(sceneName)
                && sceneName.IndexOf("Town_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static string CurrentSceneName()
        {
            try
            {
                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                // An invalid scene or a throwing query gives an empty name, which IsTownScene
                // treats as not a town.
                return scene.IsValid() ? scene.name : "";
            }
            catch (Exception) { return ""; }
        }

        // ------------------------------------------------------------------
        // Tick
        // ------------------------------------------------------------------

        public void PluginTick()
        {
            // PluginTick may be called more than once per frame; only the first call in a frame
            // does any work.
            if (lastTickFrame == Time.frameCount) return;
            lastTickFrame = Time.frameCount;

            // Registration is retried every tick until both item definitions exist; a failure only
            // logs a warning, so the rest of the tick still runs.
            if (AnvilItem.Data == null || EnchantedBook.Data == null)
            {
                try { AnvilItem.EnsureRegistered(); }
                catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL: item registration failed: " + ex.Message); }
                try { EnchantedBook.EnsureRegistered(); }
                catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL_BOOK: item registration failed: " + ex.Message); }
            }

            string sceneName = CurrentSceneName();
            // Runs before the UI and placement steps so they never act on the previous scene's
            // window, preview or objects.
            if (sceneName != lastSceneName) OnSceneChanged(sceneName);

            try { AnvilUi.Tick(this); }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL: UI tick failed: " + ex.Message); }

            // Placement and inventory polling are exclusive, so clicks during placement reach only
            // UpdatePlacement.
            if (placing)
            {
                try { UpdatePlacement(); }
                catch (Exception ex)
                {
                    if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL: placement update failed: " + ex.Message);
                    // An error ends placement instead of leaving the preview and virtual cursor
                    // active.
                    CancelPlacement("Anvil placement stopped because of an error.");
                }
            }
            else
            {
                try { PollInventoryMouse(); }
                catch (Exception ex)
                {
                    if (!pollErrorReported)
                    {
                        pollErrorReported = true;
                        if (Plugin.Log != null) Plugin.Log.LogError("ANVIL: inventory mouse check failed: " + ex);
                    }
                }
            }

            // Spawning runs once per town visit: setupSceneName is set afterwards even when
            // spawning throws, so a failure is not retried until the scene changes.
            if (IsTownScene(sceneName) && setupSceneName != sceneName)
            {
                Player player = Player.PlayerChar;
                if (player != null)
                {
                    // The counter only advances on ticks with a player, so the 40 is counted from
                    // when the player exists, not from the scene load.
                    townWaitFrames++;
                    // Wait for the town scene to settle, then spawn the saved anvils once per scene visit.
                    if (townWaitFrames >= 40 && SingletonBehaviour<Town>.InstanceExists())
                    {
                        try { SpawnSavedForScene(sceneName); }
                        catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("ANVIL: spawn failed: " + ex); }
                        setupSceneName = sceneName;
                    }
                }
            }
        }

        void OnSceneChanged(string sceneName)
        {
            // Clears everything tied to the old scene before recording the new name, and unloads
            // the file so EnsureFile loads it for whatever slot is active next.
            if (AnvilUi.IsOpen) AnvilUi.ForceClose(true, false);
            if (placing) EndPlacement();
            DestroySpawned();
            lastSceneName = sceneName;
            setupSceneName = "";
            townWaitFrames = 0;
            file = null; // reloaded lazily (also covers character switches)
            loadedSlotKey = "";
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_SCENE: changed to '" + sceneName + "'.");
        }

        void DestroySpawned()
        {
            // Entries already destroyed with the old scene compare equal to null under Unity's
            // equality and are skipped.
            foreach (PlacedAnvilInteractable p in spawned) if (p != null) Destroy(p.gameObject);
            spawned.Clear();
        }

        // ------------------------------------------------------------------
        // Save file access
        // ------------------------------------------------------------------

        void EnsureFile()
        {
            // Reloads only when nothing is loaded or the slot key changed; a reload creates new
            // record objects, so references held by spawned anvils or movingRecord match
            // file.anvils only while the key stays the same.
            string slotKey = AnvilPersistence.SlotKey();
            if (file != null && loadedSlotKey == slotKey) return;
            loadedSlotKey = slotKey;
            file = AnvilPersistence.Load(slotKey);
            // A file without a list gets an empty one so later Add, Remove and enumeration work.
            if (file.anvils == null) file.anvils = new List<AnvilRecord>();
            // A record with zero or negative uses left is reset to Plugin.MaxUses(); for example
            // usesLeft 0 with a cap of 5 loads as 5.
            foreach (AnvilRecord r in file.anvils)
            {
                if (r != null && r.usesLeft <= 0) r.usesLeft = Plugin.MaxUses(); // repair legacy records to the current cap
            }
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_FILE: loaded " + file.anvils.Count + " saved anvil(s) for slot " + slotKey + ".");
        }

        public bool SaveAnvils()
        {
            // Public entry to writing the file; SaveNow loads it first, so this also works before
            // anything was loaded.
            return SaveNow();
        }

        public void BreakAnvil(AnvilRecord record)
        {
            // Removes the record's object and its saved entry, then writes the file; the save
            // result is only logged.
            if (record == null) return;
            RemoveSpawned(record);
            EnsureFile();
            if (file.anvils != null) file.anvils.Remove(record);
            bool saved = SaveNow();
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_BREAK: id=" + record.id + " broke after its last use. saved=" + saved + ".");
            // The toast appears only when no anvil object remains in the scene.
            if (spawned.Count == 0)
            {
                AnvilUi.Toast("Anvil", "The anvil broke after its last use.");
            }
        }

        public void PickUpAnvil(AnvilRecord record)
        {
            // Removes the anvil from the world and the save, then returns the item, first as a
            // world drop where the anvil stood and, when that throws or yields no item, straight
            // into the player's inventory.
            if (record == null) return;
            Vector3 position = new Vector3(record.x, record.y, record.z);
            RemoveSpawned(record);
            EnsureFile();
            if (file.anvils != null) file.anvils.Remove(record);
            // The file is written before the item is created; the result is only logged.
            bool saved = SaveNow();

            bool dropped = false;
            try
            {
                Item item = AnvilItem.Create();
                if (item != null)
                {
                    item.Drop(position, false);
                    dropped = true;
                }
            }
            catch (Exception dropEx)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL_PICKUP: could not drop the Portable Anvil item: " + dropEx.Message);
            }

            // The fallback creates its own item; when creation yields null or there is no player,
            // nothing is given and no toast is shown.
            if (!dropped)
            {
                try
                {
                    Item itemFallback = AnvilItem.Create();
                    Player player = Player.PlayerChar;
                    if (itemFallback != null && player != null)
                    {
                        player.AddItemToInventory(itemFallback, AddItemReason.Pickup, -1, false);
                        AnvilUi.Toast("Anvil", "Anvil picked up into your inventory.");
                    }
                }
                catch (Exception inventoryEx)
                {
                    if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL_PICKUP: could not return the Portable Anvil item: " + inventoryEx.Message);
                }
            }
            else
            {
                AnvilUi.Toast("Anvil", "Anvil picked up. Interact with the dropped Portable Anvil to pick it up.");
            }

            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_PICKUP: id=" + record.id + " dropped=" + dropped + " saved=" + saved + ".");
        }

        bool SaveNow()
        {
            // Every save goes through here, so the file for the current slot is loaded before
            // writing.
            EnsureFile();
            return AnvilPersistence.Save(file);
        }

        // ------------------------------------------------------------------
        // Spawning placed anvils in the scene
        // ------------------------------------------------------------------

        static int InteractableLayer()
        {
            // Chooses the layer for spawned anvils from three sources in order: the lowest set bit
            // of the player's selector mask, the layer of any existing interactable scene object,
            // then the layer named Interactable, or 0.
            try
            {
                Player player = Player.PlayerChar;
                if (player != null)
                {
                    Cleverous.VaultInventory.InteractableSelector selector = player.GetComponentInChildren<Cleverous.VaultInventory.InteractableSelector>(true);
                    if (selector != null && selector.InteractableLayer.value != 0)
                    {
                        // InteractableLayer is a layer mask; use its first set bit.
                        int mask = selector.InteractableLayer.value;
                        // For example a mask value of 40 (bits 3 and 5) gives layer 3.
                        for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
                    }
                }
            }
            catch (Exception) { }
            try
            {
                foreach (Cleverous.VaultInventory.InteractableSceneObject sample in UnityEngine.Object.FindObjectsOfType<Cleverous.VaultInventory.InteractableSceneObject>())
                {
                    if (sample != null) return sample.gameObject.layer;
                }
            }
            catch (Exception) { }
            // NameToLayer returns -1 for an unknown name, which falls back to the default layer 0.
            int layer = LayerMask.NameToLayer("Interactable");
            return layer >= 0 ? layer : 0;
        }

        void SpawnSavedForScene(string sceneName)
        {
            // Spawns each saved record whose scene name equals this one exactly; records of other
            // scenes stay in the file unchanged.
            EnsureFile();
            int count = 0;
            // Enumerates a copy so any change to file.anvils during spawning cannot break the
            // loop.
            List<AnvilRecord> recordsCopy = new List<AnvilRecord>(file.anvils);
            foreach (AnvilRecord record in recordsCopy)
            {
                if (record == null || record.scene != sceneName) continue;
                if (SpawnPlaced(record)) count++;
            }
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_SPAWN: scene=" + sceneName + " anvils=" + count + " template=" + AnvilTemplates.Source + ".");
        }

        private bool SpawnPlaced(AnvilRecord record)
        {
            // Records with NaN or infinite coordinates are not spawned but stay in the file.
            if (record == null || float.IsNaN(record.x) || float.IsNaN(record.y) || float.IsNaN(record.z) || float.IsInfinity(record.x) || float.IsInfinity(record.y) || float.IsInfinity(record.z))
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("ANVIL_SPAWN: skipped an anvil record with an invalid position.");
                return false;
            }

            string visual;
            // A null root means nothing is built or tracked; the out value only names the visual
            // used, for the log.
            GameObject root = AnvilTemplates.CreatePlaced(record, InteractableLayer(), out visual);
            if (root == null) return false;

            PlacedAnvilInteractable behaviour = root.AddComponent<PlacedAnvilInteractable>();
            // Init gets the record by reference, so later edits through CommitPlacement or removal
            // in BreakAnvil act on the same object stored in file.anvils.
            behaviour.Init(this, record);
            spawned.Add(behaviour);
            // Activation comes after Init, so the behaviour holds its record before the object
            // becomes active.
            root.SetActive(true);
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_SPAWNED: id=" + record.id + " scene=" + record.scene
                + " pos=(" + record.x.ToString("F2") + "," + record.y.ToString("F2") + "," + record.z.ToString("F2")
                + ") rot=" + record.rotY.ToString("F1") + " visual=" + visual + ".");
            return true;
        }

        // ------------------------------------------------------------------
        // Opening the anvil (called by the placed anvil interactable)
        // ------------------------------------------------------------------

        public void OpenAnvil(AnvilRecord record)
        {
            // Ignored while placing, for a null record, or outside a town.
            if (placing || record == null) return;
            if (!IsTownScene(CurrentSceneName())) return;
            AnvilUi.Open(this, record);
        }

        // ------------------------------------------------------------------
        // Portable Anvil item -> place-new / reposition modes
        // ------------------------------------------------------------------

        static int lastPlacementFrame = -1;

        /// <summary>
        /// Starts placement from the Portable Anvil item. Idempotent per frame,
        /// so several paths firing on the same right-click is safe.
        /// </summary>
        public bool TryBeginPlacementFromItem(string source)
        {
            // Static frame stamp: a second call in the same frame returns false, while the first
            // returns true even when BeginNewPlacementFromItem then refuses.
            if (Time.frameCount == lastPlacementFrame) return false;
            lastPlacementFrame = Time.frameCount;
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_CLICK: right-click on the Portable Anvil (" + source + ").");
            BeginNewPlacementFromItem();
            return true;
        }

        void PollInventoryMouse()
        {
            // Acts only on a button-down this frame while the mouse is over a player-owned slot
            // that holds an item.
            Player player = Player.PlayerChar;
            if (player == null) return;

            bool rightDown = GetMouseButtonDown(1);
            bool leftDown = GetMouseButtonDown(0);
            if (!rightDown && !leftDown) return;

            Vector3 mouse = GetMousePosition();
            ItemUI ui = FindHoveredItemUi(mouse, player);
            if (ui == null || ui.currentItem == null) return;

            // The return keeps the same click from also reaching the armed-slot path below.
            if (rightDown && !AnvilUi.IsOpen && AnvilItem.IsPortableAnvil(ui.currentItem))
            {
                TryBeginPlacementFromItem("poll");
                return;
            }

            // A left-click on a slot outside the anvil window goes to the anvil UI only while it
            // has an armed slot.
            if (leftDown && AnvilUi.HasArmedSlot && !AnvilUi.IsMouseOverWindow(mouse))
                AnvilUi.HandleInventoryClick(ui);
        }

        public static ItemUI FindHoveredItemUi(Vector3 mouse, Character player)
        {
            // The UI raycast decides on its first hit with an ItemUI above it: that slot is
            // returned only if active and owned by the player, otherwise null with no fallback.
            // The rect test below runs only when there is no event system, no hit belongs to a
            // slot, or the raycast throws.
            Vector2 point = new Vector2(mouse.x, mouse.y);
            try
            {
                UnityEngine.EventSystems.EventSystem current = UnityEngine.EventSystems.EventSystem.current;
                if (current != null)
                {
                    UnityEngine.EventSystems.PointerEventData pointer = new UnityEngine.EventSystems.PointerEventData(current);
                    pointer.position = point;
                    List<UnityEngine.EventSystems.RaycastResult> results = new List<UnityEngine.EventSystems.RaycastResult>();
                    current.RaycastAll(pointer, results);
                    foreach (UnityEngine.EventSystems.RaycastResult result in results)
                    {
                        if (result.gameObject == null) continue;
                        ItemUI ui = result.gameObject.GetComponentInParent<ItemUI>();
                        if (ui == null) continue;
                        return ui.isActiveAndEnabled && ui.Owner == player ? ui : null;
                    }
                }
            }
            catch (Exception) { }

            // Fallback: test each live inventory slot rect against the mouse position.
            try
            {
                // Unlike the raycast path, slots here must also hold an item. Overlay canvases
                // need a null camera for the screen-point test; other modes use the canvas world
                // camera.
                foreach (ItemUI ui in UnityEngine.Object.FindObjectsOfType<ItemUI>())
                {
                    if (ui == null || !ui.isActiveAndEnabled || ui.currentItem == null || ui.Owner != player) continue;
                    RectTransform rect = ui.RectTransform;
                    if (rect == null) continue;
                    Canvas canvas = ui.GetComponentInParent<Canvas>();
                    Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    if (RectTransformUtility.RectangleContainsScreenPoint(rect, point, camera)) return ui;
                }
            }
            catch (Exception) { }
            return null;
        }

        public void BeginNewPlacementFromItem()
        {
            // Refuses outside towns with a toast, and without a message when there is no player or
            // no Portable Anvil in the inventory; the anvil window and inventory tabs are closed
            // before placement begins.
            if (placing) return;
            string sceneName = CurrentSceneName();
            if (!IsTownScene(sceneName))
            {
                AnvilUi.Toast("Anvil", IsDungeonScene(sceneName)
                    ? "The Portable Anvil cannot be placed in the dungeon. Place it in a village."
                    : "The Portable Anvil can only be placed in a village.");
                if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_PLACE: refused outside a town scene ('" + sceneName + "').");
                return;
            }
            Player player = Player.PlayerChar;
            if (player == null) return;
            if (AnvilItem.FindInInventory(player) == null) return;
            if (AnvilUi.IsOpen) AnvilUi.ForceClose(true, false);
            CloseInventoryTabs();
            BeginPlacement(false, null);
        }

        public void BeginReposition(AnvilRecord record)
        {
            // Moves an already placed anvil without needing the item; the record itself changes
            // only in CommitPlacement.
            if (record == null || placing) return;
            if (!IsTownScene(CurrentSceneName())) return;
            if (AnvilUi.IsOpen) AnvilUi.ForceClose(true, false);
            CloseInventoryTabs();
            BeginPlacement(true, record);
        }

        static void CloseInventoryTabs()
        {
            // A failure closing the tabs is ignored so placement still begins.
            try
            {
                if (SingletonBehaviour<PlayerUI>.InstanceExists()) SimpleSingletonBehaviour<PlayerUI>.Instance.CloseTabs();
            }
            catch (Exception) { }
        }

        private void BeginPlacement(bool reposition, AnvilRecord record)
        {
            Player player = Player.PlayerChar;
            if (player == null) return;

            placing = true;
            movingRecord = reposition ? record : null;

            Vector3 start;
            float startRot;
            if (reposition && record != null)
            {
                start = new Vector3(record.x, record.y, record.z);
                startRot = record.rotY;
            }
            else
            {
                // New placements start 2.5 units in front of the player, snapped to the nearest
                // navmesh point within 5 units when one exists.
                start = player.transform.position + player.transform.forward * 2.5f;
                NavMeshHit hit;
                if (NavMesh.SamplePosition(start, out hit, 5f, NavMesh.AllAreas)) start = hit.position;
                startRot = player.transform.eulerAngles.y;
            }
            placePos = start;
            // Mathf.Repeat wraps into [0, 360); for example a yaw of -90 becomes 270 and 450
            // becomes 90.
            placeRot = Mathf.Repeat(startRot, 360f);
            // A new placement stays unplaceable until UpdatePlacement finds ground in range.
            placeValid = reposition; // a valid previous position is always selectable

            // Any leftover preview is destroyed first so only one exists.
            if (preview != null) { Destroy(preview); preview = null; }
            preview = AnvilTemplates.CreatePreview();
            UpdatePreviewTransform();
            SetCursorForPlacement(true);
            AnvilUi.Toast("Anvil", reposition
                ? "Move the mouse to reposition the anvil. Left-click to place it, R rotates, right-click or Esc cancels."
                : "Move the mouse to choose a spot. Left-click to place the anvil, R rotates, right-click or Esc cancels.");
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_PLACE_START: mode=" + (reposition ? "reposition" : "new")
                + " pos=(" + placePos.x.ToString("F2") + "," + placePos.y.ToString("F2") + "," + placePos.z.ToString("F2") + ") template=" + AnvilTemplates.Source + ".");
        }

        private void UpdatePlacement()
        {
            // Per tick: checks context, handles cancel and rotate keys, moves the candidate to the
            // ground under the mouse and commits on left-click.
            if (!placing) return;
            // Leaving the town or losing the player ends placement without a message.
            if (!IsTownScene(CurrentSceneName()) || Player.PlayerChar == null) { EndPlacement(); return; }
            if (InputBlocker.Blocked) return; // paused/menus: don't steal clicks meant for the game

            // The right-click that started placement cannot cancel it, because placement updates
            // only run from the next tick.
            if (KeyState.Pressed(KeyCode.Escape, "escapeKey") || GetMouseButtonDown(1))
            {
                CancelPlacement(movingRecord != null ? "Anvil reposition cancelled." : "Anvil placement cancelled.");
                return;
            }
            // R turns by 90 degrees and wraps, so 270 becomes 0.
            if (KeyState.Pressed(KeyCode.R, "rKey")) placeRot = Mathf.Repeat(placeRot + 90f, 360f);

            Camera cam = Camera.main;
            // Without a main camera the candidate and its validity stay as they were.
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(GetMousePosition());
                Vector3 ground;
                if (TryGroundPoint(ray, Player.PlayerChar.transform.position, out ground))
                {
                    Vector3 playerPos = Player.PlayerChar.transform.position;
                    float dx = ground.x - playerPos.x, dz = ground.z - playerPos.z;
                    // The limit is horizontal only and never below 4 units, and 45 when the config
                    // entry is null. For example with 45, a point 30 and 40 units off on x and z
                    // gives 2500 against 2025 and is rejected.
                    float maxDist = Mathf.Max(4f, Plugin.MaxPlaceDistance != null ? Plugin.MaxPlaceDistance.Value : 45f);
                    if (dx * dx + dz * dz <= maxDist * maxDist)
                    {
                        // On a miss or an out-of-range point placePos keeps its last value and
                        // only the validity changes, so the preview stays put and shows as
                        // invalid.
                        placePos = ground;
                        placeValid = true;
                    }
                    else placeValid = false;
                }
                else placeValid = false;
            }
            UpdatePreviewTransform();

            // A click on an invalid spot only shows a hint and keeps placement active.
            if (GetMouseButtonDown(0))
            {
                if (placeValid) CommitPlacement();
                else AnvilUi.Toast("Anvil", "Aim at the ground closer to you to place the anvil.");
            }
        }

        static bool TryGroundPoint(Ray ray, Vector3 playerPosition, out Vector3 point)
        {
            // Projects the mouse ray onto a flat plane at the player's ground height, then refines
            // the hit: nearest navmesh point within 4 units, else the first non-trigger collider
            // under it, else the raw plane point. It fails only when the ray misses the plane, or
            // meets it behind the ray origin or more than 300 units away.
            point = Vector3.zero;
            float groundY = playerPosition.y;
            NavMeshHit nav;
            // Ground height is that of the navmesh point within 6 units of the player when there
            // is one, else the player's own height.
            if (NavMesh.SamplePosition(playerPosition, out nav, 6f, NavMesh.AllAreas)) groundY = nav.position.y;
            Plane plane = new Plane(Vector3.up, new Vector3(0f, groundY, 0f));
            float enter;
            if (!plane.Raycast(ray, out enter) || enter <= 0f || enter > 300f) return false;
            Vector3 hit = ray.GetPoint(enter);
            NavMeshHit snap;
            if (NavMesh.SamplePosition(hit, out snap, 4f, NavMesh.AllAreas)) { point = snap.position; return true; }
            RaycastHit physHit;
            // The downward ray starts 12 units above the plane hit and runs 40 units, reaching 28
            // below it, across all layers.
            if (Physics.Raycast(new Vector3(hit.x, hit.y + 12f, hit.z), Vector3.down, out physHit, 40f, ~0, QueryTriggerInteraction.Ignore)
                && physHit.collider != null) { point = physHit.point; return true; }
            point = hit;
            return true;
        }

        void UpdatePreviewTransform()
        {
            // Keeps the preview on the candidate pose and passes the validity to
            // AnvilTemplates.SetPreviewValid.
            if (preview == null) return;
            preview.transform.position = placePos;
            preview.transform.rotation = Quaternion.Euler(0f, placeRot, 0f);
            AnvilTemplates.SetPreviewValid(preview, placeValid);
        }

        void CommitPlacement()
        {
            // A reposition edits the stored record in place and moves its object; a new placement
            // spawns, saves and consumes the item in that order, undoing earlier steps when a
            // later one fails.
            string sceneName = CurrentSceneName();
            if (movingRecord != null)
            {
                AnvilRecord record = movingRecord;
                // The record is the same object held in file.anvils, so setting its fields is
                // enough for SaveNow to write the new pose.
                record.x = placePos.x; record.y = placePos.y; record.z = placePos.z; record.rotY = Mathf.Repeat(placeRot, 360f);
                PlacedAnvilInteractable target = spawned.Find(delegate(PlacedAnvilInteractable p) { return p != null && p.Record == record; });
                if (target != null) target.transform.SetPositionAndRotation(placePos, Quaternion.Euler(0f, record.rotY, 0f));
                bool saved = SaveNow();
                // Placement ends whether or not the save worked; an unsaved move stays in memory
                // and the toast says so.
                EndPlacement();
                AnvilUi.Toast("Anvil", saved ? "Anvil moved." : "Anvil moved, but the new position could not be saved.");
                if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_REPOSITION: id=" + record.id + " pos=(" + record.x.ToString("F2") + "," + record.y.ToString("F2") + "," + record.z.ToString("F2")
                    + ") rot=" + record.rotY.ToString("F1") + " saved=" + saved + ".");
                return;
            }

            Player player = Player.PlayerChar;
            // Checked again because the scene or inventory may have changed since placement began.
            if (!IsTownScene(sceneName) || player == null || AnvilItem.FindInInventory(player) == null)
            {
                CancelPlacement("Anvil placement cancelled.");
                return;
            }
            EnsureFile();

            AnvilRecord newRecord = new AnvilRecord();
            // The id is computed before the record is added, from the ids already in the file.
            newRecord.id = NextId(file);
            newRecord.scene = sceneName;
            newRecord.x = placePos.x; newRecord.y = placePos.y; newRecord.z = placePos.z; newRecord.rotY = Mathf.Repeat(placeRot, 360f);
            newRecord.usesLeft = Plugin.MaxUses();
            // Added before spawning so the spawned object and the file share one record.
            file.anvils.Add(newRecord);

            if (!SpawnPlaced(newRecord))
            {
                file.anvils.Remove(newRecord);
                CancelPlacement("The anvil could not be created; the Portable Anvil was not used.");
                return;
            }
            if (!SaveNow())
            {
                // On a failed save the object and record are removed and the file written again
                // without it, leaving the item unconsumed.
                RemoveSpawned(newRecord);
                file.anvils.Remove(newRecord);
                SaveNow();
                CancelPlacement("The anvil could not be saved; the Portable Anvil was not used.");
                return;
            }
            // The item is consumed last, so any earlier failure leaves it in the inventory; when
            // consuming fails, the anvil is undone the same way.
            if (!AnvilItem.ConsumeOne(player))
            {
                RemoveSpawned(newRecord);
                file.anvils.Remove(newRecord);
                SaveNow();
                CancelPlacement("The Portable Anvil could not be consumed, so no anvil was placed.");
                return;
            }

            EndPlacement();
            AnvilUi.Toast("Anvil", "Anvil placed. Interact with it to forge stat enchants.");
            if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_PLACE: id=" + newRecord.id + " scene=" + newRecord.scene
                + " pos=(" + newRecord.x.ToString("F2") + "," + newRecord.y.ToString("F2") + "," + newRecord.z.ToString("F2")
                + ") rot=" + newRecord.rotY.ToString("F1") + ".");
        }

        static string NextId(AnvilSaveFile save)
        {
            // Uses the highest number after the last underscore. For example anvil_2 and anvil_7
            // give anvil_8; ids without an underscore or with a non-number suffix are ignored, and
            // an empty file gives anvil_1.
            int max = 0;
            if (save != null && save.anvils != null)
                foreach (AnvilRecord r in save.anvils)
                {
                    if (r == null || string.IsNullOrEmpty(r.id)) continue;
                    int sep = r.id.LastIndexOf('_');
                    if (sep < 0) continue;
                    int n;
                    if (int.TryParse(r.id.Substring(sep + 1), out n) && n > max) max = n;
                }
            return "anvil_" + (max + 1);
        }

        void RemoveSpawned(AnvilRecord record)
        {
            // Matches by reference, so only the object built from this exact record is removed;
            // nothing happens when none matches.
            PlacedAnvilInteractable target = spawned.Find(delegate(PlacedAnvilInteractable p) { return p != null && p.Record == record; });
            if (target == null) return;
            spawned.Remove(target);
            Destroy(target.gameObject);
        }

        void CancelPlacement(string message)
        {
            // The message is shown and logged only when it is not empty.
            EndPlacement();
            if (!string.IsNullOrEmpty(message))
            {
                AnvilUi.Toast("Anvil", message);
                if (Plugin.Log != null) Plugin.Log.LogInfo("ANVIL_PLACE_CANCEL: " + message);
            }
        }

        void EndPlacement()
        {
            // Also used by OnSceneChanged; when not placing it only resets fields and the cursor
            // again.
            placing = false;
            movingRecord = null;
            if (preview != null) { Destroy(preview); preview = null; }
            SetCursorForPlacement(false);
        }

        static void SetCursorForPlacement(bool active)
        {
            // Errors and a missing cursor manager are ignored.
            try { if (SingletonBehaviour<CursorManager>.InstanceExists()) SingletonBehaviour<CursorManager>.Instance.SetVirtualCursorActive(active); }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------
        // Cursor/keyboard helpers (InputSystem via reflection, with legacy
        // Input as a fallback)
        // ------------------------------------------------------------------

        public static Vector3 MousePosition() { return GetMousePosition(); }

        static Vector3 GetMousePosition()
        {
            // The Input System is reached through reflection so no compile-time reference is
            // needed; when a lookup yields null or throws, the legacy Input.mousePosition is used,
            // and the screen centre if that throws too.
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object mouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                PropertyInfo positionProperty = mouse != null ? mouse.GetType().GetProperty("position") : null;
                object control = positionProperty != null ? positionProperty.GetValue(mouse) : null;
                object value = control != null ? control.GetType().GetMethod("ReadValue", Type.EmptyTypes).Invoke(control, null) : null;
                if (value != null)
                {
                    float x = (float)value.GetType().GetField("x").GetValue(value);
                    float y = (float)value.GetType().GetField("y").GetValue(value);
                    return new Vector3(x, y, 0f);
                }
            }
            catch (Exception) { }
            try { return Input.mousePosition; }
            catch (Exception) { return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f); }
        }

        /// <summary>
        /// Down and up report transitions in this frame, held reports the current pressed state.
        /// </summary>
        public static bool MouseButtonDown(int button) { return GetMouseButtonDown(button); }
        public static bool MouseButtonUp(int button) { return GetMouseButtonState(button, "wasReleasedThisFrame", 1); }
        public static bool MouseButtonHeld(int button) { return GetMouseButtonState(button, "isPressed", 0); }

        public static bool KeyDown(string keyName)
        {
            // True when the named key went down this frame. The name is parsed case-insensitively
            // first as an Input System key, then as a legacy KeyCode; a press from either source
            // is enough, and an empty name or one neither parses gives false.
            if (string.IsNullOrEmpty(keyName)) return false;
            try
            {
                Type keyboardType = FindInputType("UnityEngine.InputSystem.Keyboard", "Unity.InputSystem");
                Type keyType = FindInputType("UnityEngine.InputSystem.Key", "Unity.InputSystem");
                PropertyInfo currentProperty = keyboardType != null ? keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object keyboard = currentProperty != null ? currentProperty.GetValue(null) : null;
                if (keyboard != null && keyType != null)
                {
                    object key = null;
                    try { key = Enum.Parse(keyType, keyName, true); } catch (Exception) { key = null; }
                    if (key != null)
                    {
                        PropertyInfo item = keyboard.GetType().GetProperty("Item", new Type[] { keyType });
                        object control = item != null ? item.GetValue(keyboard, new object[] { key }) : null;
                        PropertyInfo pressed = control != null ? control.GetType().GetProperty("wasPressedThisFrame") : null;
                        if (pressed != null && (bool)pressed.GetValue(control)) return true;
                    }
                }
            }
            catch (Exception) { }
            try
            {
                KeyCode code;
                if (Enum.TryParse(keyName, true, out code) && Input.GetKeyDown(code)) return true;
            }
            catch (Exception) { }
            return false;
        }

        public static float MouseScroll()
        {
            // This frame's wheel movement: the Input System mouse's scroll y when there is a
            // mouse, otherwise the legacy Input.mouseScrollDelta, and 0 when both throw.
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object mouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                if (mouse != null)
                {
                    object scroll = mouse.GetType().GetProperty("scroll").GetValue(mouse);
                    object value = scroll.GetType().GetMethod("ReadValue", Type.EmptyTypes).Invoke(scroll, null);
                    return (float)value.GetType().GetField("y").GetValue(value);
                }
            }
            catch (Exception) { }
            try { return Input.mouseScrollDelta.y; }
            catch (Exception) { return 0f; }
        }

        static bool GetMouseButtonState(int button, string propertyName, int legacyState)
        {
            // Button 0 is left, 1 right, anything else middle. When an Input System mouse exists
            // its answer is final even if false; legacy Input is used only when it is missing or
            // reflection throws, with legacyState 1 meaning released this frame and anything else
            // meaning held.
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object mouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                if (mouse != null)
                {
                    string buttonName = button == 0 ? "leftButton" : (button == 1 ? "rightButton" : "middleButton");
                    PropertyInfo buttonProperty = mouse.GetType().GetProperty(buttonName);
                    object buttonControl = buttonProperty != null ? buttonProperty.GetValue(mouse) : null;
                    PropertyInfo stateProperty = buttonControl != null ? buttonControl.GetType().GetProperty(propertyName) : null;
                    return stateProperty != null && (bool)stateProperty.GetValue(buttonControl);
                }
            }
            catch (Exception) { }
            try
            {
                if (legacyState == 1) return Input.GetMouseButtonUp(button);
                return Input.GetMouseButton(button);
            }
            catch (Exception) { return false; }
        }

        static bool GetMouseButtonDown(int button)
        {
            // Same lookup for the press transition; the legacy GetMouseButtonDown is consulted
            // only when no Input System mouse is found or reflection throws.
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object mouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                if (mouse != null)
                {
                    string buttonName = button == 0 ? "leftButton" : (button == 1 ? "rightButton" : "middleButton");
                    PropertyInfo buttonProperty = mouse.GetType().GetProperty(buttonName);
                    object buttonControl = buttonProperty != null ? buttonProperty.GetValue(mouse) : null;
                    PropertyInfo pressedProperty = buttonControl != null ? buttonControl.GetType().GetProperty("wasPressedThisFrame") : null;
                    return pressedProperty != null && (bool)pressedProperty.GetValue(buttonControl);
                }
            }
            catch (Exception) { }
            try { return Input.GetMouseButtonDown(button); }
            catch (Exception) { return false; }
        }

        static Type FindInputType(string fullName, string assemblyName)
        {
            // Tries the assembly-qualified name first, then scans every loaded assembly; null
            // means the type is nowhere, which callers treat as no Input System.
            Type type = Type.GetType(fullName + ", " + assemblyName);
            if (type != null) return type;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { type = assembly.GetType(fullName, false); }
                catch (Exception) { type = null; }
                if (type != null) return type;
            }
            return null;
        }
    }
}
