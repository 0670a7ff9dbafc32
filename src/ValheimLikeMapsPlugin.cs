/*
 * Runs as a BepInEx plugin that adds fog of war, tracked world objects and the player's own
 * markers to the game's map, saving them per world seed. A session starts once the map, map
 * generator, player and running game state all exist, and it ends when that map object changes or
 * goes away. Each frame, Update drives the session: it reveals fog around the player, queues and
 * classifies world objects into categories, and refreshes marker visibility in budgeted batches.
 * OnGUI draws the filter panel, tooltip and marker popup, and mouse handling reads the hover state
 * these share. Save data goes to WorldSave when a session ends and once a minute when something
 * has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The same id string is passed to Harmony in Awake, and the version is taken from the Version
/// constant so both places stay in step.
/// </summary>
[BepInPlugin("rentaren.valheimlikemaps", "ValheimLikeMaps", ValheimLikeMapsPlugin.Version)]
public class ValheimLikeMapsPlugin : BaseUnityPlugin {
    public const string Version = "1.0.0";
    /// <summary>
    /// Set in Awake; static helpers such as LogInfo and BlockGameKeys reach the plugin through it
    /// and do nothing while it is null.
    /// </summary>
    public static ValheimLikeMapsPlugin Instance { get; private set; }
    private Harmony harmony;

    // ----- Config -----
    internal const float RevealRadius = 110f;
    /// <summary>
    /// When false, a session neither loads nor saves fog, dismissed markers or custom markers.
    /// </summary>
    internal ConfigEntry<bool> cfgRemember;
    /// <summary>
    /// Read each refreshed frame by markers.UpdateScale; DrawOptions keeps it between 0.5 and 3,
    /// rounded to one decimal.
    /// </summary>
    internal ConfigEntry<float> cfgIconSize;
    /// <summary>
    /// Only affects custom markers; changing it rebuilds their UI so labels are added or dropped.
    /// </summary>
    internal ConfigEntry<bool> cfgShowNames;
    internal ConfigEntry<bool> cfgPanelOpen;
    internal ConfigEntry<bool> cfgOptionsOpen;
    /// <summary>
    /// Two entries made in Awake. Each holds sorted category ids joined by PresetSeparator, "-" for
    /// a preset saved with nothing enabled, or empty when never saved.
    /// </summary>
    internal ConfigEntry<string>[] cfgPresets;

    // ----- Session -----
    private Map sessionMap;
    /// <summary>
    /// Gates OnGUI, IsPointerOverUi and EndSession; set only after fog, markers and save data are
    /// ready in StartSession.
    /// </summary>
    private bool sessionActive;
    /// <summary>
    /// Key under which WorldSave loads and stores this session's data.
    /// </summary>
    private int sessionSeed;
    /// <summary>
    /// Scaled game time when the session began; the scan schedules, the chest window and the
    /// resource scan interval are measured from it.
    /// </summary>
    private float sessionStartTime;

    internal static void LogInfo(string msg) { Instance?.Logger.LogInfo(msg); }

    /// <summary>
    /// Each timer counts down with unscaled delta time in UpdateSession and is reset when it
    /// reaches zero.
    /// </summary>
    private float revealTimer;
    private float resourceScanTimer;
    private float mobScanTimer;
    private float saveTimer;
    /// <summary>
    /// Set by anything that changes saved state (fog reveal, markers, dismissals); the minute-long
    /// save timer writes only while it is set.
    /// </summary>
    internal bool saveDirty;

    public const string GroupPlaces = "Places";
    public const string GroupShrines = "Shrines";
    public const string GroupLoot = "Loot";
    public const string GroupCreatures = "Creatures";
    public const string GroupOres = "Ores & rocks";
    public const string GroupTrees = "Trees";
    public const string GroupMine = "My markers";
    /// <summary>
    /// Fixes the order in which groups appear in the filter panel; a group is listed only when it
    /// has at least one category.
    /// </summary>
    internal static readonly string[] GroupOrder = {
        GroupPlaces, GroupShrines, GroupLoot, GroupCreatures, GroupOres, GroupTrees, GroupMine
    };
    /// <summary>
    /// Used by Rank: a tree name's position in this list sets its sort order, with plain "Wood"
    /// placed before all of them.
    /// </summary>
    private static readonly string[] TreeOrder = { "birch", "fir", "oak", "dark oak" };
    /// <summary>
    /// Rank order for ore and rock names, added to the tier-based sort key in ResourceCategory.
    /// </summary>
    private static readonly string[] OreOrder = {
        "rock", "flint", "coal", "copper", "iron", "gold", "mithril", "chunkium", "adamantite", "obamium"
    };

    /// <summary>
    /// Both layers are created in StartSession and destroyed and set to null in EndSession.
    /// </summary>
    internal FogLayer fog;
    internal MarkerLayer markers;

    /// <summary>
    /// Keyed by category id. Entries are not removed at session end, so Cat hands back an existing
    /// category and its bound config entry on later sessions.
    /// </summary>
    internal readonly Dictionary<string, Category> categories = new Dictionary<string, Category>();
    /// <summary>
    /// Every tracked object still considered alive; RefreshStep walks it in slices and removes dead
    /// entries by swapping in the last element.
    /// </summary>
    internal readonly List<Tracked> tracked = new List<Tracked>();
    /// <summary>
    /// The subset whose marker is currently shown; HandleMapMouse hit-tests only these.
    /// </summary>
    internal readonly HashSet<Tracked> shownTracked = new HashSet<Tracked>();
    /// <summary>
    /// Instance ids of game objects already tracked or deliberately ignored, so Track and ScanMobs
    /// never handle the same object twice.
    /// </summary>
    private readonly HashSet<int> trackedIds = new HashSet<int>();
    /// <summary>
    /// Keys from ResourceManager.list already queued, so each resource is enqueued only once per
    /// session.
    /// </summary>
    private readonly HashSet<int> resourceIdsSeen = new HashSet<int>();
    /// <summary>
    /// Keys from ChestManager.chests already examined during the chest scanning window.
    /// </summary>
    private readonly HashSet<int> chestIdsSeen = new HashSet<int>();
    /// <summary>
    /// Keys of tracked objects the player removed with a right-click; RefreshStep keeps them hidden
    /// and they are saved per seed.
    /// </summary>
    internal readonly HashSet<string> dismissed = new HashSet<string>();
    internal readonly List<CustomMarker> customMarkers = new List<CustomMarker>();
    /// <summary>
    /// Resource objects waiting for TrackObject; ProcessPending drains it a batch per frame so a
    /// large world does not stall one frame.
    /// </summary>
    private readonly Queue<GameObject> pendingObjects = new Queue<GameObject>();

    private Category catVillage, catCave, catBossShrine, catBattle, catRevive, catChest, catHutChest,
        catChief, catAnimal, catBoss;
    /// <summary>
    /// The "My markers" category; its enabled flag controls all custom markers and its count is the
    /// number of custom markers.
    /// </summary>
    internal Category catCustom;

    // Places, shrines and chests are searched for at a few moments after the session begins.
    private static readonly float[] FindScanTimes = { 0f, 8f, 25f, 60f, 115f };
    /// <summary>
    /// Index of the next entry in FindScanTimes; at most one scheduled search runs per ScanWorld
    /// call.
    /// </summary>
    private int findScanIndex;

    /// <summary>
    /// Names looked up with FindItem at category setup so every wood type has a filter row before
    /// any tree is scanned.
    /// </summary>
    private static readonly string[] WoodItems = { "Wood", "Birch Wood", "Fir Wood", "Oak Wood", "Dark Oak Wood" };

    // Player furniture is a HitableResource too; these words in its item or entity name mark it as built.
    private static readonly string[] BuiltWords = {
        "anvil", "workbench", "work bench", "fletching", "furnace", "cauldron",
        "chest", "table", "bed", "door", "wall", "floor", "roof", "stairs", "torch", "fence"
    };

    /// <summary>
    /// A buildable drop item decides at once. Otherwise each word is matched against the
    /// lower-cased drop item name, falling back to the entity name, and against the entity name
    /// itself; for example an entity named "Oak Table" matches "table" and is treated as built.
    /// </summary>
    private static bool IsBuiltThing(HitableResource r) {
        if (r.dropItem != null && r.dropItem.buildable) return true;
        string item = r.dropItem != null ? r.dropItem.name : null;
        if (item == null) item = r.entityName ?? "";
        string a = item.ToLowerInvariant();
        string e = (r.entityName ?? "").ToLowerInvariant();
        foreach (string w in BuiltWords)
            if (a.Contains(w) || e.Contains(w)) return true;
        return false;
    }

    /// <summary>
    /// Returns the first item whose name matches case-insensitively, or null when the item manager
    /// is missing or the lookup throws.
    /// </summary>
    private static InventoryItem FindItem(string name) {
        try {
            var all = ItemManager.Instance?.allScriptableItems;
            if (all == null) return null;
            foreach (InventoryItem i in all) if (i != null && string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase)) return i;
        } catch { }
        return null;
    }

    // ----- Menu / filter panel -----
    private Rect panelScreenRect, popupScreenRect;
    /// <summary>
    /// Scroll offset of the category list, kept between frames so the list does not jump back to
    /// the top.
    /// </summary>
    private Vector2 panelScroll;

    /// <summary>
    /// Where the left button went down; a release more than 6 pixels away counts as a drag, not a
    /// click.
    /// </summary>
    private Vector2 mouseDownPos;
    /// <summary>
    /// Starts far in the past so the first click can never be taken as the second half of a
    /// double-click.
    /// </summary>
    private float lastClickTime = -10f;
    private Vector2 lastClickPos;
    /// <summary>
    /// Keys already logged by LogOnce; never cleared, so each distinct error is written once while
    /// the plugin lives.
    /// </summary>
    private readonly HashSet<string> loggedErrors = new HashSet<string>();

    /// <summary>
    /// The key joins location, exception type and message, so the same failure repeated every frame
    /// logs once, while a new message from the same place still logs.
    /// </summary>
    internal void LogOnce(string where, Exception e) {
        string key = where + ":" + e.GetType().Name + ":" + e.Message;
        if (loggedErrors.Add(key)) Logger.LogError($"[{where}] {e}");
    }

    /// <summary>
    /// Ticked at the start of every Tick, outside the session checks, with its own error logging so
    /// a failure there does not stop the map logic.
    /// </summary>
    private readonly BiggerMapLobby biggerMapLobby = new BiggerMapLobby();

    // ----- Tooltip / add & edit -----
    private Tracked hovered;
    /// <summary>
    /// Set by HandleMapMouse each frame; takes priority over hovered, and at most one of the two is
    /// non-null.
    /// </summary>
    private CustomMarker hoveredCustom;
    internal bool popupOpen;
    /// <summary>
    /// Frame on which the popup last closed; the starting value keeps BlockGameKeys false at
    /// startup.
    /// </summary>
    internal int popupClosedFrame = -10;
    private CustomMarker popupEditing;
    /// <summary>
    /// World position of the marker being added or edited.
    /// </summary>
    private Vector3 popupWorld;
    private string popupName = "";
    /// <summary>
    /// Index into Icons.CustomColors for the colour chosen in the popup.
    /// </summary>
    private int popupColor;
    /// <summary>
    /// Mouse position when the popup opened, converted to scaled GUI units with a top-left origin;
    /// DrawPopup places the window next to it.
    /// </summary>
    private Vector2 popupGuiPos;
    /// <summary>
    /// Asks DrawPopup to focus the name field on its next repaint, after the field has been laid
    /// out.
    /// </summary>
    private bool focusName;
    /// <summary>
    /// Control name given to the popup's text field so GUI.FocusControl can target it.
    /// </summary>
    private const string NameControl = "ValheimLikeMapsMarkerName";
    // True while the marker popup is open, and for a frame after it closes.
    internal static bool BlockGameKeys {
        // True while the popup is open, on the frame it closed and on the frame after, because
        // frameCount must be at most popupClosedFrame + 1.
        get { var p = Instance; return p != null && (p.popupOpen || Time.frameCount <= p.popupClosedFrame + 1); }
    }

    #region Markers

    /// <summary>
    /// Colour index is clamped, so a saved index outside the palette shows the last colour instead
    /// of throwing; the label is empty when names are turned off.
    /// </summary>
    private void CreateCustomUi(CustomMarker m) {
        int ci = Mathf.Clamp(m.color, 0, Icons.CustomColors.Length - 1);
        m.ui = markers.Create(Icons.Get(Shape.Stickman), Icons.CustomColors[ci], cfgShowNames.Value ? m.name : "", 1.1f);
    }

    /// <summary>
    /// Only removes the UI object; RefreshStep sees the null ui on its next call and creates a new
    /// one with the current name and colour.
    /// </summary>
    private void RebuildCustomUi(CustomMarker m) {
        markers.Remove(m.ui);
        m.ui = null;
    }

    /// <summary>
    /// Called when the name setting changes so every custom marker is rebuilt with or without its
    /// label.
    /// </summary>
    internal void RebuildAllCustomUi() {
        foreach (var m in customMarkers) RebuildCustomUi(m);
    }

    /// <summary>
    /// An existing marker supplies its own position, name and colour; a new one starts with an
    /// empty name and the first colour at the clicked world point.
    /// </summary>
    private void OpenPopup(CustomMarker editing, Vector3 world) {
        popupOpen = true;
        popupEditing = editing;
        popupWorld = editing != null ? editing.pos : world;
        popupName = editing != null ? editing.name : "";
        // Clamped as in CreateCustomUi, so an out-of-range saved colour still opens the popup.
        popupColor = editing != null ? Mathf.Clamp(editing.color, 0, Icons.CustomColors.Length - 1) : 0;
        Vector2 m = Input.mousePosition;
        float s = UiScale;
        popupGuiPos = new Vector2(m.x / s, (Screen.height - m.y) / s);
        focusName = true;
    }

    /// <summary>
    /// Clearing keyboardControl takes focus off the name field; the early return keeps
    /// popupClosedFrame from moving when nothing was open.
    /// </summary>
    internal void ClosePopup() {
        if (!popupOpen) return;
        popupOpen = false;
        popupEditing = null;
        popupClosedFrame = Time.frameCount;
        GUIUtility.keyboardControl = 0;
    }

    /// <summary>
    /// Tabs and line breaks become spaces so the name stays on one line, and the result is trimmed.
    /// Editing rebuilds the marker's UI; a new marker gets its UI from RefreshStep.
    /// </summary>
    private void SavePopup() {
        string name = (popupName ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (popupEditing != null) {
            popupEditing.name = name;
            popupEditing.color = popupColor;
            RebuildCustomUi(popupEditing);
        }
        else customMarkers.Add(new CustomMarker { pos = popupWorld, name = name, color = popupColor });
        saveDirty = true;
        ClosePopup();
    }

    /// <summary>
    /// Removes the UI before the list entry and clears hoveredCustom so the tooltip does not keep
    /// pointing at a deleted marker.
    /// </summary>
    private void DeleteCustom(CustomMarker m) {
        markers.Remove(m.ui);
        m.ui = null;
        customMarkers.Remove(m);
        if (hoveredCustom == m) hoveredCustom = null;
        saveDirty = true;
    }

    /// <summary>
    /// Hover state is cleared first, so leaving the map or hovering the panel leaves nothing
    /// selected; nothing is picked while the popup is open or the pointer is over the panel.
    /// </summary>
    private void HandleMapMouse() {
        hovered = null;
        hoveredCustom = null;
        if (popupOpen || IsPointerOverUi()) return;

        Vector2 mouse = Input.mousePosition;
        if (!markers.ScreenToWorld(mouse, out Vector3 world)) return;

        // Screen-pixel radius used to skip markers far from the cursor before the more precise hit
        // test.
        const float reach = 200f;
        // Flat world distance times pixels per metre gives the on-screen distance; for example 30
        // m at 5 px/m is 150 px, inside the 200 px reach.
        float ppm = markers.PixelsPerMeter();
        float best = float.MaxValue;

        // Custom markers are tested first, and only those whose UI object is active; best holds
        // the closest hit distance so far.
        foreach (CustomMarker m in customMarkers) {
            if (m.ui == null || m.ui.go == null || !m.ui.go.activeSelf) continue;
            if (Flat(m.pos - world) * ppm > reach) continue;
            if (markers.HitTest(m.ui, mouse, out float d) && d < best) { best = d; hoveredCustom = m; }
        }
        // Tracked objects are tested only when no custom marker is under the cursor, so the
        // player's own markers win over overlapping world markers.
        if (hoveredCustom == null) {
            foreach (Tracked t in shownTracked) {
                if (t.ui == null) continue;
                if (Flat(t.pos - world) * ppm > reach) continue;
                if (markers.HitTest(t.ui, mouse, out float d) && d < best) { best = d; hovered = t; }
            }
        }

        // Press and release are paired so a map drag does not count as a click.
        if (Input.GetMouseButtonDown(0)) mouseDownPos = mouse;
        // A click is a left release within 6 pixels of its press.
        if (Input.GetMouseButtonUp(0) && (mouse - mouseDownPos).magnitude < 6f) {
            if (hoveredCustom != null) {
                OpenPopup(hoveredCustom, hoveredCustom.pos);
                // Resetting the click time stops a quick second click from also counting as a
                // double-click.
                lastClickTime = -10f;
            }
            else {
                // Double-click adds a marker here.
                if (Time.unscaledTime - lastClickTime < 0.4f && (mouse - lastClickPos).magnitude < 12f) {
                    OpenPopup(null, world);
                    lastClickTime = -10f;
                }
                else {
                    lastClickTime = Time.unscaledTime;
                    lastClickPos = mouse;
                }
            }
        }

        // Right-click deletes a custom marker; on a tracked marker it only hides it by adding its
        // key to dismissed, and Options can bring it back.
        if (Input.GetMouseButtonDown(1)) {
            if (hoveredCustom != null) {
                DeleteCustom(hoveredCustom);
            }
            else if (hovered != null) {
                dismissed.Add(hovered.key);
                if (hovered.ui != null) markers.SetShown(hovered.ui, false, hovered.pos);
                shownTracked.Remove(hovered);
                hovered = null;
                saveDirty = true;
            }
        }
    }

    /// <summary>
    /// Distance on the horizontal plane only, so height differences do not count.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    #endregion

    #region GUI

    /// <summary>
    /// Rects are stored in screen pixels with a top-left origin, so the mouse y is flipped before
    /// testing; the popup rect counts only while the popup is open.
    /// </summary>
    internal bool IsPointerOverUi() {
        if (!sessionActive || sessionMap == null || !sessionMap.active) return false;
        Vector2 m = Input.mousePosition;
        // Example: on a 1080-pixel-high screen, a mouse y of 1000 becomes GUI y 80.
        Vector2 gui = new Vector2(m.x, Screen.height - m.y);
        return panelScreenRect.Contains(gui) || (popupOpen && popupScreenRect.Contains(gui));
    }

    // The whole UI is drawn on a scaled GUI matrix and lays out in those units,
    // keyed off the window height.
    private float UiScale => Mathf.Clamp(Screen.height / 1080f, 0.85f, 2.5f);

    /// <summary>
    /// Built once by EnsureStyles; GUI.skin can only be read inside OnGUI, which is why they are
    /// created there.
    /// </summary>
    private GUIStyle panelStyle, headerStyle, groupStyle, rowStyle, smallStyle, buttonStyle, tipStyle, iconButtonStyle, iconButtonOnStyle;
    private Texture2D panelBg, tipBg, btnBg, btnOnBg;

    /// <summary>
    /// A 1x1 texture of one colour, used as a stretched background; DontDestroyOnLoad keeps it
    /// across scene loads.
    /// </summary>
    private static Texture2D Solid(Color c) {
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.SetPixel(0, 0, c);
        t.Apply();
        DontDestroyOnLoad(t);
        return t;
    }

    /// <summary>
    /// Unity's overloaded null check on panelBg also catches a destroyed texture, so the styles are
    /// rebuilt if it was destroyed.
    /// </summary>
    private void EnsureStyles() {
        if (panelStyle != null && panelBg != null) return;
        panelBg = Solid(new Color(0.07f, 0.08f, 0.10f, 0.9f));
        tipBg = Solid(new Color(0.05f, 0.05f, 0.07f, 0.92f));
        btnBg = Solid(new Color(1f, 1f, 1f, 0.08f));
        btnOnBg = Solid(new Color(0.35f, 0.65f, 1f, 0.45f));
        panelStyle = new GUIStyle(GUI.skin.box) { padding = new RectOffset(10, 10, 8, 8) };
        panelStyle.normal.background = panelBg;
        headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, richText = true };
        headerStyle.normal.textColor = Color.white;
        groupStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, margin = new RectOffset(0, 0, 6, 0) };
        groupStyle.normal.textColor = new Color(0.55f, 0.78f, 1f);
        rowStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft };
        rowStyle.normal.textColor = new Color(0.92f, 0.93f, 0.95f);
        smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, richText = true, wordWrap = true };
        smallStyle.normal.textColor = new Color(0.68f, 0.7f, 0.75f);
        buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12 };
        tipStyle = new GUIStyle(GUI.skin.box) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 4, 4) };
        tipStyle.normal.background = tipBg;
        tipStyle.normal.textColor = Color.white;
        iconButtonStyle = new GUIStyle(GUI.skin.button) { padding = new RectOffset(3, 3, 3, 3) };
        iconButtonStyle.normal.background = btnBg;
        iconButtonOnStyle = new GUIStyle(iconButtonStyle);
        iconButtonOnStyle.normal.background = btnOnBg;
        iconButtonOnStyle.hover.background = btnOnBg;
    }

    /// <summary>
    /// Hidden while the map is closed or no session runs; zeroing the rects then keeps
    /// IsPointerOverUi from matching stale areas.
    /// </summary>
    private void OnGUI() {
        if (!sessionActive || sessionMap == null || !sessionMap.active) {
            panelScreenRect = popupScreenRect = Rect.zero;
            return;
        }
        try {
            EnsureStyles();
            float s = UiScale;
            // The previous matrix is restored after drawing so other GUI code is not drawn at this
            // plugin's scale.
            Matrix4x4 beforeGui = GUI.matrix;
            // Example of UiScale: a 720-pixel-high window gives 0.67, raised to 0.85; a 2160-pixel
            // window gives 2.0.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            DrawPanel(s);
            if (!popupOpen) DrawTooltip(s);
            if (popupOpen) DrawPopup(s);
            else popupScreenRect = Rect.zero;
            GUI.matrix = beforeGui;
        } catch (Exception e) {
            LogOnce("gui", e);
        }
    }

    /// <summary>
    /// Turns a rect in scaled GUI units back into screen pixels for hit-testing outside OnGUI.
    /// </summary>
    private static Rect ToScreen(Rect r, float s) => new Rect(r.x * s, r.y * s, r.width * s, r.height * s);

    /// <summary>
    /// GUI.color tints the texture and is put back afterwards so later controls are not tinted.
    /// </summary>
    private void DrawIcon(Rect r, Icon icon, Color color) {
        if (icon == null || icon.tex == null) return;
        Color beforeIcon = GUI.color;
        GUI.color = color;
        GUI.DrawTextureWithTexCoords(r, icon.tex, icon.uv);
        GUI.color = beforeIcon;
    }

    /// <summary>
    /// Fixed categories come first in creation order; dynamic ones (trees, ores) follow by sortKey,
    /// then by label.
    /// </summary>
    private List<Category> CategoriesIn(string group) =>
        categories.Values.Where(c => c.group == group)
            .OrderBy(c => c.dynamic ? 1 : 0)
            .ThenBy(c => c.dynamic ? c.sortKey : c.order)
            .ThenBy(c => c.label)
            .ToList();

    /// <summary>
    /// Works in scaled units: screen width and height are divided by the UI scale so the layout
    /// fits the window at any resolution.
    /// </summary>
    private void DrawPanel(float s) {
        float screenW = Screen.width / s;
        float screenH = Screen.height / s;

        // While collapsed, only a small tab at the top right is drawn, and that tab is the area
        // IsPointerOverUi blocks.
        if (!cfgPanelOpen.Value) {
            Rect tab = new Rect(screenW - 132f, 12f, 120f, 30f);
            panelScreenRect = ToScreen(tab, s);
            if (GUI.Button(tab, "Map filters  ▾", buttonStyle))
                cfgPanelOpen.Value = true;
            return;
        }

        // Groups with no categories are skipped so empty headers are not drawn.
        var groups = new List<KeyValuePair<string, List<Category>>>();
        // Estimated height: 86 for the header and button rows, 26 per group header and 22 per
        // category row.
        float contentH = 86f;
        foreach (string g in GroupOrder) {
            List<Category> cats = CategoriesIn(g);
            if (cats.Count == 0) continue;
            groups.Add(new KeyValuePair<string, List<Category>>(g, cats));
            contentH += 26f + cats.Count * 22f;
        }
        // Adds 30 for the Options button, 105 when options are open and 64 for the help text.
        contentH += 30f + (cfgOptionsOpen.Value ? 105f : 0f) + 64f;

        // Height is capped 24 units short of the screen; the scroll view shows whatever does not
        // fit.
        float maxH = screenH - 24f;
        const float panelW = 250f;
        Rect r = new Rect(screenW - panelW - 12f, 12f, panelW, Mathf.Min(contentH, maxH));
        // Stored in screen pixels so mouse handling in Update can test it.
        panelScreenRect = ToScreen(r, s);

        GUI.Box(r, GUIContent.none, panelStyle);
        GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 8f, r.width - 20f, r.height - 16f));

        GUILayout.BeginHorizontal();
        GUILayout.Label("Map filters", headerStyle);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("▴", buttonStyle, GUILayout.Width(26f))) cfgPanelOpen.Value = false;
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("All", buttonStyle)) SetAll(true);
        if (GUILayout.Button("None", buttonStyle)) SetAll(false);
        if (GUILayout.Button("Reset", buttonStyle)) ResetFilters();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // Each preset has a load button, disabled while the preset is empty, and a Save button
        // that is always enabled.
        for (int p = 0; p < cfgPresets.Length; p++) {
            GUI.enabled = !string.IsNullOrEmpty(cfgPresets[p].Value);
            if (GUILayout.Button("Preset " + (p + 1), buttonStyle)) LoadPreset(p);
            GUI.enabled = true;
            if (GUILayout.Button("Save", buttonStyle, GUILayout.Width(44f))) SavePreset(p);
            if (p < cfgPresets.Length - 1) GUILayout.Space(6f);
        }
        GUILayout.EndHorizontal();

        panelScroll = GUILayout.BeginScrollView(panelScroll);
        foreach (var kv in groups) {
            GUILayout.BeginHorizontal();
            GUILayout.Label(kv.Key.ToUpperInvariant(), groupStyle);
            GUILayout.FlexibleSpace();
            // The group button hides every category when all are on; otherwise it shows them all.
            bool allOn = kv.Value.All(c => c.enabled.Value);
            if (GUILayout.Button(allOn ? "hide" : "show", smallStyle, GUILayout.Width(36f)))
                foreach (Category c in kv.Value) c.enabled.Value = !allOn;
            GUILayout.EndHorizontal();
            foreach (Category c in kv.Value) DrawCategoryRow(c);
        }

        GUILayout.Space(6f);
        if (GUILayout.Button(cfgOptionsOpen.Value ? "Options  ▴" : "Options  ▾", buttonStyle))
            cfgOptionsOpen.Value = !cfgOptionsOpen.Value;
        if (cfgOptionsOpen.Value) DrawOptions();

        GUILayout.Space(6f);
        GUILayout.Label("<b>Double-click</b> the map to add a marker.\n" +
                        "<b>Click</b> your marker to rename or recolour it.\n" +
                        "<b>Right-click</b> a marker to remove it.", smallStyle);
        GUILayout.EndScrollView();

        GUILayout.EndArea();
    }

    /// <summary>
    /// Both the checkbox and the label button flip the same value, and the config entry is written
    /// only when it actually changed.
    /// </summary>
    private void DrawCategoryRow(Category c) {
        GUILayout.BeginHorizontal(GUILayout.Height(20f));
        bool on = GUILayout.Toggle(c.enabled.Value, GUIContent.none, GUILayout.Width(18f));
        Rect icr = GUILayoutUtility.GetRect(18f, 18f, GUILayout.Width(18f), GUILayout.Height(18f));
        // A disabled category's icon is drawn at 35% opacity.
        DrawIcon(icr, c.icon, c.enabled.Value ? c.color : c.color * new Color(1, 1, 1, 0.35f));
        GUILayout.Space(4f);
        // found is the count from the last finished RefreshStep pass; zero shows no number.
        string count = c.found > 0 ? "  <color=#8a93a3>" + c.found + "</color>" : "";
        string label = (c.enabled.Value ? c.label : "<color=#7c8290>" + c.label + "</color>") + count;
        if (GUILayout.Button(label, rowStyle)) on = !on;
        GUILayout.EndHorizontal();
        if (on != c.enabled.Value) c.enabled.Value = on;
    }

    private void DrawOptions() {
        GUILayout.Space(4f);
        bool names = GUILayout.Toggle(cfgShowNames.Value, " Show names of my markers");
        // Custom markers are rebuilt straight away so their labels appear or vanish.
        if (names != cfgShowNames.Value) { cfgShowNames.Value = names; RebuildAllCustomUi(); }

        GUILayout.Label($"Marker size: {cfgIconSize.Value:0.0}x", smallStyle);
        float size = GUILayout.HorizontalSlider(cfgIconSize.Value, 0.5f, 3f);
        // The 0.01 threshold stops tiny slider jitter from writing the config every frame; the
        // value is rounded to one decimal, for example 1.37 becomes 1.4.
        if (Mathf.Abs(size - cfgIconSize.Value) > 0.01f) cfgIconSize.Value = Mathf.Round(size * 10f) / 10f;

        GUILayout.Space(4f);
        // The button is disabled while nothing has been dismissed. Clearing dismissed lets
        // RefreshStep show those markers again on its next pass.
        GUI.enabled = dismissed.Count > 0;
        if (GUILayout.Button("Bring back removed markers (" + dismissed.Count + ")", buttonStyle)) {
            dismissed.Clear();
            saveDirty = true;
        }
        GUI.enabled = true;
    }

    /// <summary>
    /// Changes every category, including custom markers and categories from other groups.
    /// </summary>
    private void SetAll(bool on) {
        foreach (Category c in categories.Values) c.enabled.Value = on;
    }

    /// <summary>
    /// Ids are sorted so the same selection always gives the same string. An empty selection is
    /// saved as "-" so the preset counts as saved and loading it turns everything off.
    /// </summary>
    private void SavePreset(int i) {
        var ids = new List<string>();
        foreach (Category c in categories.Values) if (c.enabled.Value) ids.Add(c.id);
        ids.Sort(StringComparer.Ordinal);
        cfgPresets[i].Value = ids.Count > 0 ? string.Join(PresetSeparator.ToString(), ids) : "-";
    }

    /// <summary>
    /// Categories whose ids are not in the preset, such as ones created after saving it, are turned
    /// off.
    /// </summary>
    private void LoadPreset(int i) {
        string raw = cfgPresets[i].Value;
        if (string.IsNullOrEmpty(raw)) return;
        var ids = new HashSet<string>(raw.Split(PresetSeparator));
        foreach (Category c in categories.Values) c.enabled.Value = ids.Contains(c.id);
    }

    private void ResetFilters() {
        // Returns each filter to the default it was bound with in Cat.
        foreach (Category c in categories.Values) c.enabled.Value = (bool)c.enabled.DefaultValue;
    }

    private const char PresetSeparator = '|';

    /// <summary>
    /// A custom marker under the cursor takes priority; a tracked object uses its own label, else
    /// its category label.
    /// </summary>
    private void DrawTooltip(float s) {
        string text = null;
        Vector3 wpos = Vector3.zero;
        if (hoveredCustom != null) {
            text = string.IsNullOrEmpty(hoveredCustom.name) ? "<i>My marker</i>" : hoveredCustom.name;
            wpos = hoveredCustom.pos;
        }
        else if (hovered != null) {
            text = hovered.label ?? hovered.cat.label;
            wpos = hovered.pos;
        }
        if (text == null) return;
        // Distance from the player is appended in whole metres on the horizontal plane.
        if (PlayerMovement.Instance != null)
            text += "  <color=#8a93a3>" + Flat(PlayerMovement.Instance.transform.position - wpos).ToString("0") + " m</color>";

        Vector2 m = Input.mousePosition;
        // The tip sits 16 right and 10 below the cursor in scaled units, and is moved left if it
        // would run past the right edge.
        Vector2 pos = new Vector2(m.x / s + 16f, (Screen.height - m.y) / s + 10f);
        Vector2 size = tipStyle.CalcSize(new GUIContent(text));
        float screenW = Screen.width / s;
        if (pos.x + size.x > screenW) pos.x = screenW - size.x - 4f;
        GUI.Box(new Rect(pos.x, pos.y, size.x, size.y), text, tipStyle);
    }

    /// <summary>
    /// The 300 by 150 window is clamped to stay 4 units inside the screen.
    /// </summary>
    private void DrawPopup(float s) {
        float screenW = Screen.width / s;
        float screenH = Screen.height / s;
        const float w = 300f;
        const float h = 150f;
        Rect r = new Rect(popupGuiPos.x + 14f, popupGuiPos.y - 24f, w, h);
        r.x = Mathf.Clamp(r.x, 4f, screenW - w - 4f);
        r.y = Mathf.Clamp(r.y, 4f, screenH - h - 4f);
        // Stored for IsPointerOverUi so clicks inside the popup do not reach the map.
        popupScreenRect = ToScreen(r, s);

        Event e = Event.current;
        // Enter saves and Escape cancels; the event is used so the text field does not also handle
        // it.
        if (e.type == EventType.KeyDown) {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { SavePopup(); e.Use(); }
            else if (e.keyCode == KeyCode.Escape) { ClosePopup(); e.Use(); }
        }

        GUI.Box(r, GUIContent.none, panelStyle);
        GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 8f, r.width - 20f, r.height - 16f));

        GUILayout.BeginHorizontal();
        Rect icr = GUILayoutUtility.GetRect(24f, 24f, GUILayout.Width(24f), GUILayout.Height(24f));
        DrawIcon(icr, Icons.Get(Shape.Stickman), Icons.CustomColors[popupColor]);
        GUILayout.Space(6f);
        GUILayout.Label(popupEditing != null ? "Edit marker" : "New marker", headerStyle);
        GUILayout.EndHorizontal();

        // The name must be set right before the text field is created so it attaches to that
        // field.
        GUI.SetNextControlName(NameControl);
        // The text field keeps names to 40 characters.
        popupName = GUILayout.TextField(popupName ?? "", 40);
        // Focus is set on a repaint event, after the field exists, and only once per popup
        // opening.
        if (focusName && e.type == EventType.Repaint) {
            GUI.FocusControl(NameControl);
            focusName = false;
        }

        GUILayout.BeginHorizontal();
        // One swatch button per palette colour; the selected one uses the highlighted style.
        for (int i = 0; i < Icons.CustomColors.Length; i++) {
            Rect cr = GUILayoutUtility.GetRect(30f, 22f, GUILayout.Width(30f), GUILayout.Height(22f));
            if (GUI.Button(cr, GUIContent.none, i == popupColor ? iconButtonOnStyle : iconButtonStyle))
                popupColor = i;
            Color beforePopup = GUI.color;
            GUI.color = Icons.CustomColors[i];
            GUI.DrawTexture(new Rect(cr.x + 5f, cr.y + 5f, cr.width - 10f, cr.height - 10f), Icons.White);
            GUI.color = beforePopup;
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Save", buttonStyle)) SavePopup();
        // The marker is read before ClosePopup clears popupEditing, then deleted.
        if (popupEditing != null && GUILayout.Button("Delete", buttonStyle)) {
            CustomMarker m = popupEditing;
            ClosePopup();
            DeleteCustom(m);
        }
        if (GUILayout.Button("Cancel", buttonStyle)) ClosePopup();
        GUILayout.EndHorizontal();

        GUILayout.EndArea();
    }

    #endregion

    #region Categories

    /// <summary>
    /// The longest matching list word wins: "dark oak wood" matches "oak" at 2 and "dark oak" at 3,
    /// so it gets 3, plus 1 for trees, giving 4. Names matching no word get the list length.
    /// </summary>
    private static int Rank(string name, string[] order, bool trees) {
        string n = name.ToLowerInvariant().Trim();
        // Plain "Wood" sorts first with 0, and every other tree is shifted up by one.
        if (trees && n == "wood") return 0;
        int rank = order.Length;
        int bestLen = 0;
        for (int i = 0; i < order.Length; i++)
            if (n.Contains(order[i]) && order[i].Length > bestLen) { rank = i; bestLen = order[i].Length; }
        return trees ? rank + 1 : rank;
    }

    // A field that cannot be found leaves the marker up; it must not take the plugin down with it.
    private static AccessTools.FieldRef<T, bool> SafeRef<T>(string field) {
        // Returns null when the field is not found; IsAlive then treats the object as alive.
        try { return AccessTools.FieldRefAccess<T, bool>(field); }
        catch { return null; }
    }
    /// <summary>
    /// Private flags read through Harmony field references: whether a loot container was opened,
    /// whether a boss shrine started, and whether the boat's gems were found.
    /// </summary>
    private static readonly AccessTools.FieldRef<LootContainerInteract, bool> lootOpened = SafeRef<LootContainerInteract>("opened");
    private static readonly AccessTools.FieldRef<ShrineBoss, bool> bossShrineStarted = SafeRef<ShrineBoss>("started");
    private static readonly AccessTools.FieldRef<Boat, bool> gemsDiscovered = SafeRef<Boat>("gemsDiscovered");

    /// <summary>
    /// Returns the existing category when the id is already known, only replacing its icon when a
    /// new one is given. New ones take the next order number and bind an enabled flag in the
    /// "Filters1.0" config section.
    /// </summary>
    private Category Cat(string id, string label, string group, Icon icon, Color color, bool defaultOn,
                         float scale = 1.0f, bool ignoresClouds = false, bool dynamic = false) {
        if (categories.TryGetValue(id, out Category existing)) { existing.icon = icon ?? existing.icon; return existing; }
        var c = new Category {
            id = id, label = label, group = group, icon = icon ?? Icons.Get(Shape.Circle), color = color,
            scale = scale, ignoresClouds = ignoresClouds, dynamic = dynamic, order = categories.Count
        };
        // The key goes through SafeKey because ids can contain spaces and colons, which are not
        // letters or digits.
        c.enabled = Config.Bind("Filters1.0", SafeKey(id), defaultOn, "Show " + label + " on the map.");
        categories[id] = c;
        return c;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes an underscore; for example "tree:Dark
    /// Oak Wood" becomes "tree_Dark_Oak_Wood".
    /// </summary>
    private static string SafeKey(string id) {
        char[] chars = id.ToCharArray();
        for (int i = 0; i < chars.Length; i++) if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
        return new string(chars);
    }

    /// <summary>
    /// Fixed categories are created in the order they should be listed, since Cat gives each the
    /// next order number.
    /// </summary>
    private void InitCategories() {
        // May be null; the chest categories then fall back to a square shape and a tint.
        Icon chestIcon = Icons.FromItemName("Chest");

        catVillage = Cat("village", "Villages", GroupPlaces, Icons.Get(Shape.House), new Color(1f, 0.78f, 0.4f), true, 1.2f);
        catCave = Cat("cave", "Caves", GroupPlaces, Icons.Get(Shape.Cave), new Color(0.78f, 0.7f, 0.62f), false, 1.1f);

        catBossShrine = Cat("bossshrine", "Boss shrines", GroupShrines, Icons.Get(Shape.Triangle), new Color(1f, 0.30f, 0.30f), true, 1.1f);
        catBattle = Cat("battleshrine", "Battle shrines", GroupShrines, Icons.Get(Shape.Star), new Color(1f, 0.60f, 0.2f), true);
        catRevive = Cat("revive", "Revive totems", GroupShrines, Icons.Get(Shape.Plus), new Color(0.45f, 0.95f, 0.45f), true);

        // With the item icon the sprite is drawn untinted (white); the fallback shape gets a brown
        // tint instead.
        catChest = Cat("chest", "Chests", GroupLoot, chestIcon ?? Icons.Get(Shape.Square),
                       chestIcon != null ? Color.white : new Color(0.75f, 0.5f, 0.28f), false, 0.9f);
        catHutChest = Cat("hutchest", "Village & cave chests", GroupLoot, chestIcon ?? Icons.Get(Shape.Square),
                          chestIcon != null ? new Color(0.8f, 0.9f, 1f) : new Color(0.6f, 0.75f, 0.9f), false, 0.9f);
        catChief = Cat("chiefchest", "Chief's chests", GroupLoot, chestIcon ?? Icons.Get(Shape.Square),
                       new Color(1f, 0.85f, 0.3f), false, 1.1f);

        catAnimal = Cat("animal", "Animals", GroupCreatures, Icons.Get(Shape.Circle), new Color(1f, 0.6f, 0.75f), false, 0.7f);
        catBoss = Cat("boss", "Bosses (live)", GroupCreatures, Icons.Get(Shape.Star), new Color(1f, 0.15f, 0.15f), false, 1.5f, ignoresClouds: true);

        // The label is the group name, so the row reads "My markers".
        catCustom = Cat("custom", GroupMine, GroupMine, Icons.Get(Shape.Stickman), Color.white, true);

        // Each wood type is its own category with its own icon, so every one has a checkbox.
        foreach (string name in WoodItems) {
            // Woods that are not found get no row until a tree that drops them is scanned.
            InventoryItem item = FindItem(name);
            if (item != null) TreeCategory(item.name, Icon.FromSprite(item.sprite));
        }
    }

    /// <summary>
    /// Dynamic categories are keyed by the item name; an item sprite is drawn in white, a fallback
    /// circle in green.
    /// </summary>
    private Category TreeCategory(string name, Icon icon) {
        Category c = Cat("tree:" + name, name, GroupTrees, icon ?? Icons.Get(Shape.Circle),
                         icon != null ? Color.white : new Color(0.30f, 0.75f, 0.30f), false, 0.7f, dynamic: true);
        c.sortKey = Rank(name, TreeOrder, true);
        return c;
    }

    /// <summary>
    /// Returns null for anything that is neither a tree nor a rock, or looks player-built, so it is
    /// never tracked.
    /// </summary>
    private Category ResourceCategory(HitableResource r) {
        bool tree = r is HitableTree, rock = r is HitableRock;
        if (!tree && !rock) return null;
        if (IsBuiltThing(r)) return null; // player furniture, never a resource

        // The name comes from the drop item, then the entity name, then "Unknown".
        string itemName = r.dropItem != null && !string.IsNullOrEmpty(r.dropItem.name) ? r.dropItem.name
                        : (string.IsNullOrEmpty(r.entityName) ? "Unknown" : r.entityName);
        Icon icon = r.dropItem != null ? Icon.FromSprite(r.dropItem.sprite) : null;

        if (tree) return TreeCategory(itemName, icon);

        // Adamantite and obamium rock categories start enabled; all other rocks start hidden.
        bool rare = itemName.ToLowerInvariant().Contains("adamantite") || itemName.ToLowerInvariant().Contains("obamium");
        var c = Cat("rock:" + itemName, itemName, GroupOres, icon ?? Icons.Get(Shape.Diamond),
                    icon != null ? Color.white : new Color(0.7f, 0.7f, 0.75f), rare, 0.8f, dynamic: true);
        // Key is tier times 100 plus the ore rank, with negative tiers counted as 0, so tier
        // groups come first: tier 2 iron gives 2*100 + 4 = 204. Min keeps the lowest key seen for
        // the category.
        c.sortKey = Mathf.Min(c.sortKey, Mathf.Max(0, r.minTier) * 100 + Rank(itemName, OreOrder, false));
        return c;
    }

    /// <summary>
    /// Returns null for a missing component or an object already tracked, so callers can track
    /// freely without checking first.
    /// </summary>
    private Tracked Track(Kind kind, Category cat, Component comp, string label, bool moving = false, bool useRoot = false) {
        if (comp == null) return null;
        // Mobs pass useRoot so the whole creature counts as one object, matching the root id
        // ScanMobs checks.
        GameObject go = useRoot ? comp.transform.root.gameObject : comp.gameObject;
        int id = go.GetInstanceID();
        // HashSet.Add returns false for an id already present, which is what stops duplicates.
        if (!trackedIds.Add(id)) return null;

        Vector3 p = comp.transform.position;
        // Static keys use the category id and rounded x and z, for example a cave at (123.6, 5,
        // -40.2) gets "cave@124,-40"; moving things are keyed by instance id.
        var t = new Tracked {
            kind = kind, cat = cat, comp = comp, pos = p, moving = moving, label = label,
            key = moving ? "mob#" + id : cat.id + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.z)
        };
        tracked.Add(t);
        return t;
    }

    /// <summary>
    /// Called at session start and then on the resource timer; each source is read in its own way.
    /// </summary>
    private void ScanWorld() {
        var rm = ResourceManager.Instance;
        if (rm != null && rm.list != null) {
            foreach (KeyValuePair<int, GameObject> kv in rm.list) {
                // New resources are only queued here; ProcessPending classifies them later in
                // batches.
                if (!resourceIdsSeen.Add(kv.Key)) continue;
                // Player furniture is registered here too; skip it.
                if (rm.builds != null && rm.builds.ContainsKey(kv.Key)) continue;
                pendingObjects.Enqueue(kv.Value);
            }
        }

        var cm = ChestManager.Instance;
        // Chests are examined only during the first 120 seconds of the session.
        if (cm != null && cm.chests != null && Time.time - sessionStartTime < 120f) {
            foreach (KeyValuePair<int, Chest> kv in cm.chests) {
                if (!chestIdsSeen.Add(kv.Key)) continue;
                Chest ch = kv.Value;
                if (ch == null) continue;
                // A chest under the same root as a chief chest is left to the chief chest
                // category.
                if (ch.transform.root.GetComponentInChildren<ChiefChestInteract>(true) != null) continue;
                // Chests the player placed are skipped so they are not mapped as loot.
                if (IsPlayerBuilt(ch.gameObject)) continue;
                Track(Kind.HutChest, catHutChest, ch, "Chest");
            }
        }

        // One search per call, once the session is as old as the next FindScanTimes entry.
        // FindObjectsOfType returns only active objects, so repeated searches pick up places that
        // appear later.
        if (findScanIndex < FindScanTimes.Length && Time.time - sessionStartTime >= FindScanTimes[findScanIndex]) {
            findScanIndex++;
            // Villages, caves and chief chests are tracked directly; Track ignores any already
            // seen.
            foreach (GenerateCamp camp in FindObjectsOfType<GenerateCamp>()) Track(Kind.Village, catVillage, camp, "Village");
            foreach (Cave cave in FindObjectsOfType<Cave>()) Track(Kind.Cave, catCave, cave, "Cave");
            foreach (ChiefChestInteract cc in FindObjectsOfType<ChiefChestInteract>()) Track(Kind.ChiefChest, catChief, cc, "Chief's chest");

            // Shrines and loot containers go through TrackObject so its guardian check and kind
            // order decide how they are tracked.
            foreach (ShrineBoss b in FindObjectsOfType<ShrineBoss>()) TrackObject(b.gameObject);
            foreach (ShrineInteractable si in FindObjectsOfType<ShrineInteractable>()) TrackObject(si.gameObject);
            foreach (ShrineRespawn sr in FindObjectsOfType<ShrineRespawn>()) TrackObject(sr.gameObject);
            foreach (LootContainerInteract lc in FindObjectsOfType<LootContainerInteract>()) TrackObject(lc.gameObject);
        }
    }

    /// <summary>
    /// Each object is wrapped on its own, so one failing object is logged and skipped instead of
    /// stopping the batch.
    /// </summary>
    private void ProcessPending(int budget) {
        while (budget-- > 0 && pendingObjects.Count > 0) {
            GameObject go = pendingObjects.Dequeue();
            try { TrackObject(go); }
            catch (Exception e) { LogOnce("scan", e); }
        }
    }

    /// <summary>
    /// Also resets the refresh sweep and shown set, so the next RefreshStep starts a fresh counting
    /// pass.
    /// </summary>
    internal void ResetScanState() {
        pendingObjects.Clear();
        findScanIndex = 0;
        refreshCursor = 0;
        shownTracked.Clear();
    }

    // Anything a player put down is registered in ResourceManager.builds and is never listed.
    private bool IsPlayerBuilt(GameObject go) {
        // Returns false when there is no resource manager or nothing has been built.
        Dictionary<int, GameObject> builds = ResourceManager.Instance?.builds;
        if (builds == null || builds.Count == 0) return false;
        // An object counts as built when it, its root, or any parent is a registered build.
        GameObject root = go.transform.root.gameObject;
        foreach (GameObject b in builds.Values) {
            if (b == null) continue;
            if (b == go || b == root) return true;
            if (go.transform.IsChildOf(b.transform)) return true;
        }
        return false;
    }

    /// <summary>
    /// Checks run from most to least specific, and the first match decides the kind.
    /// </summary>
    private void TrackObject(GameObject go) {
        if (go == null) return;

        // A tree or rock on the object itself is handled first; other resources continue to the
        // checks below.
        if (go.GetComponent<HitableResource>() is HitableResource res && (res is HitableTree || res is HitableRock)) {
            Category cat = ResourceCategory(res);
            if (cat != null) Track(Kind.Resource, cat, res, null);
            return;
        }

        // Objects containing a shrine guardian are skipped.
        if (go.GetComponentInChildren<ShrineGuardian>(true) != null) {
            return;
        }

        if (go.GetComponentInChildren<ShrineBoss>(true) is ShrineBoss boss) {
            Track(Kind.BossShrine, catBossShrine, boss, "Boss shrine" + (boss.boss != null ? ": " + boss.boss.name : ""));
            return;
        }
        if (go.GetComponentInChildren<ShrineInteractable>(true) is ShrineInteractable shrine) {
            Track(Kind.BattleShrine, catBattle, shrine, "Battle shrine");
            return;
        }
        if (go.GetComponentInChildren<ShrineRespawn>(true) is ShrineRespawn revive) {
            Track(Kind.Revive, catRevive, revive, "Revive totem");
            return;
        }
        if (go.GetComponentInChildren<ChiefChestInteract>(true) is ChiefChestInteract cc) {
            Track(Kind.ChiefChest, catChief, cc, "Chief's chest");
            return;
        }
        if (go.GetComponentInChildren<LootContainerInteract>(true) is LootContainerInteract lc) {
            Track(Kind.LootChest, catChest, lc, "Chest");
            return;
        }

        // Traders are skipped before the child resource check.
        if (go.GetComponentInChildren<TraderInteract>(true) != null) return;
        // The last check finds a tree or rock on a child object.
        if (go.GetComponentInChildren<HitableResource>(true) is HitableResource childResource && (childResource is HitableTree || childResource is HitableRock)) {
            Category cat = ResourceCategory(childResource);
            if (cat != null) Track(Kind.Resource, cat, childResource, null);
        }
    }

    /// <summary>
    /// Falls back to white if the guardian type has no colour or the lookup throws.
    /// </summary>
    private static Color SafeGuardianColor(ShrineGuardian g) { try { return Guardian.TypeToColor(g.type); } catch { return Color.white; } }

    /// <summary>
    /// Runs every second; new mobs are either tracked or added to trackedIds so they are never
    /// examined again.
    /// </summary>
    private void ScanMobs() {
        MobManager mm = MobManager.Instance;
        if (mm == null || mm.mobs == null) return;
        foreach (KeyValuePair<int, Mob> kv in mm.mobs) {
            Mob m = kv.Value;
            if (m == null) continue;
            // Uses the root id, the same one Track records for mobs tracked with useRoot.
            int id = m.transform.root.gameObject.GetInstanceID();
            if (trackedIds.Contains(id)) continue;
            string name = m.mobType != null ? m.mobType.name : "Mob";

            // Bosses are tracked with no further checks.
            if (m.bossType != Mob.BossType.None) {
                Track(Kind.Boss, catBoss, m, "Boss: " + name, moving: true, useRoot: true);
            }
            else if (m.GetComponentInChildren<TraderInteract>(true) == null &&
                     m.GetComponent<WoodmanBehaviour>() == null &&
                     m.mobType != null && m.mobType.behaviour == MobType.MobBehaviour.Animal) {

                Track(Kind.Animal, catAnimal, m, name, moving: true, useRoot: true);
            }
            else {
                // Mobs that are neither bosses nor animals are marked as seen so later scans skip
                // them.
                trackedIds.Add(id);
            }
        }
    }

    #endregion

    #region Per-frame logic

    /// <summary>
    /// Decides whether a tracked object stays on the map; false makes RefreshStep remove it for
    /// good.
    /// </summary>
    private static bool IsAlive(Tracked t) {
        if (t.comp == null) return false;
        switch (t.kind) {
            // Loot chests stay while not opened, or always when the private field could not be
            // found.
            case Kind.LootChest: return lootOpened == null || !lootOpened((LootContainerInteract)t.comp);
            case Kind.HutChest:
                // Village and cave chests stay while any cell holds an item; a null cells array
                // counts as alive.
                var cells = ((Chest)t.comp).cells;
                if (cells == null) return true;
                foreach (InventoryItem item in cells) if (item != null) return true;
                return false;
            case Kind.ChiefChest: return !((ChiefChestInteract)t.comp).alreadyOpened;
            case Kind.BattleShrine: return !((ShrineInteractable)t.comp).started;
            case Kind.BossShrine: return bossShrineStarted == null || !bossShrineStarted((ShrineBoss)t.comp);
            case Kind.Animal:
            case Kind.Boss: {
                // Creatures stay while their hp is above 0; one without a hitable stays.
                Hitable hit = ((Mob)t.comp).hitable;
                return hit == null || hit.hp > 0;
            }
            default: return true;
        }
    }

    /// <summary>
    /// Suppressed objects are hidden for now but kept, unlike those IsAlive rejects.
    /// </summary>
    private static bool IsSuppressed(Tracked t) {
        switch (t.kind) {
            // Guardians are hidden once the boat's gems have been found, if that field was found.
            case Kind.Guardian:
                return Boat.Instance != null && gemsDiscovered != null && gemsDiscovered(Boat.Instance);
            // The boat is shown only while its status is Missing.
            case Kind.Boat:
                return ((Boat)t.comp).status != BoatStatus.Missing;
            // Villages and caves are hidden while their object is inactive in the scene.
            case Kind.Village:
            case Kind.Cave:
                return !t.comp.gameObject.activeInHierarchy;
        }
        return false;
    }

    /// <summary>
    /// Index in tracked where the next RefreshStep slice starts; 0 begins a new counting pass.
    /// </summary>
    private int refreshCursor;

    /// <summary>
    /// Handles up to budget tracked objects per call and continues next time, so a full sweep can
    /// span several frames.
    /// </summary>
    private void RefreshStep(int budget) {
        // Per-category counts start from zero at the start of each sweep and build up in
        // foundNext.
        if (refreshCursor == 0) {
            foreach (Category c in categories.Values) c.foundNext = 0;
        }

        int idx = refreshCursor;
        int stop = Math.Min(tracked.Count, idx + budget);
        while (idx < stop) {
            Tracked t = tracked[idx];
            bool alive;
            try { alive = IsAlive(t); }
            catch { alive = t.comp != null; }

            if (!alive) {
                markers.Remove(t.ui);
                t.ui = null;
                shownTracked.Remove(t);
                // Swap-remove: the last entry takes this slot and idx is not advanced, so it is
                // checked next. For example with 10 entries, removing index 3 moves index 9 to 3.
                tracked[idx] = tracked[tracked.Count - 1];
                tracked.RemoveAt(tracked.Count - 1);
                // The list is shorter now, so the slice end must not run past it.
                stop = Math.Min(stop, tracked.Count);
                continue;
            }

            // Moving objects follow their transform only while active, keeping their last position
            // otherwise.
            if (t.moving && t.comp.gameObject.activeInHierarchy) t.pos = t.comp.transform.position;

            // Categories that ignore clouds are always seen; moving things only while their spot
            // is explored, and a static thing stays seen once it has been discovered.
            bool seen;
            if (t.cat.ignoresClouds) {
                seen = true;
            } else if (t.moving) {
                seen = fog.IsExplored(t.pos);
            } else {
                // Once a static object has been seen it stays discovered, even if the fog check
                // would later say otherwise.
                seen = t.discovered || (t.discovered = fog.IsExplored(t.pos));
            }

            // Dismissed and suppressed objects do not count toward the category's found number.
            bool visible = seen && !dismissed.Contains(t.key) && !IsSuppressed(t);
            // Counted whether or not the filter is on, so hidden categories still show how many
            // were found.
            if (visible) t.cat.foundNext++;

            bool shown = visible && t.cat.enabled.Value;
            // Guardians use their own colour; every other kind uses its category colour. No label
            // is shown.
            if (shown && t.ui == null) t.ui = markers.Create(t.icon ?? t.cat.icon,
                t.kind==Kind.Guardian ? t.color : t.cat.color, "", t.cat.scale);
            if (t.ui != null) {
                markers.SetShown(t.ui, shown, t.pos);
                if (shown) shownTracked.Add(t); else shownTracked.Remove(t);
            }
            idx++;
        }

        // The count is published only when the whole list has been walked, so the panel numbers
        // don't change halfway through a pass.
        refreshCursor = idx;
        if (refreshCursor >= tracked.Count) {
            refreshCursor = 0;
            foreach (Category c in categories.Values) c.found = c.foundNext;
        }

        // Custom markers are refreshed in full on every call, outside the budget.
        catCustom.found = customMarkers.Count;
        foreach (CustomMarker m in customMarkers) {
            bool shown = catCustom.enabled.Value;
            if (shown && m.ui == null) CreateCustomUi(m);
            if (m.ui != null) markers.SetShown(m.ui, shown, m.pos);
        }
    }

    #endregion

    #region Session lifecycle & main loop

    /// <summary>
    /// Sets Instance first so the static helpers work, binds the config entries, then applies every
    /// Harmony patch in this assembly.
    /// </summary>
    private void Awake() {
        Instance = this;

        // Config keys and sections are what users see in the config file; renaming one loses the
        // stored value.
        cfgRemember = Config.Bind("Map", "RememberPerSeed", true,
            "Remember the explored area, your markers and removed markers for each world seed.");
        cfgIconSize = Config.Bind("Map", "IconSize", 1f, new ConfigDescription(
            "Size of the map markers.", new AcceptableValueRange<float>(0.5f, 3f)));
        cfgShowNames = Config.Bind("Map", "ShowMarkerNames", true, "Show the names of your own markers on the map.");
        cfgPanelOpen = Config.Bind("Menu", "FilterPanelOpen", true, "Whether the filter panel is expanded.");
        cfgOptionsOpen = Config.Bind("Menu", "OptionsOpen", false, "Whether the options section of the filter panel is expanded.");
        // The number of presets is set by this array length, and the panel draws one pair of
        // buttons for each.
        cfgPresets = new ConfigEntry<string>[2];
        for (int i = 0; i < cfgPresets.Length; i++)
            cfgPresets[i] = Config.Bind("Presets", "Preset" + (i + 1), "",
                "Filter preset " + (i + 1) + ": the marker types that are shown. Saved from the map's filter menu. Empty = not saved yet.");

        harmony = new Harmony("rentaren.valheimlikemaps");
        harmony.PatchAll(Assembly.GetExecutingAssembly());

        Logger.LogInfo($"ValheimLikeMaps {Version} loaded.");
    }

    /// <summary>
    /// The session is saved before the patches are removed.
    /// </summary>
    private void OnDestroy() {
        EndSession();
        harmony?.UnpatchSelf();
    }

    private void OnApplicationQuit() {
        EndSession();
    }

    /// <summary>
    /// Catches anything Tick throws so one error does not break every later frame, logging each
    /// distinct error once.
    /// </summary>
    private void Update() {
        try {
            Tick();
        }
        catch (Exception e) {
            LogOnce("tick", e);
        }
    }

    /// <summary>
    /// Lobby ticking runs first, whether or not a map exists.
    /// </summary>
    private void Tick() {
        try { biggerMapLobby.Tick(); } catch (Exception e) { LogOnce("lobby", e); }

        Map map = Map.Instance;

        // A different map object, or none, ends the current session and saves it before anything
        // else runs.
        if (sessionActive && (map != sessionMap || map == null)) EndSession();
        if (map == null) return;

        // A session starts only once terrain, player, running game state and the map's render and
        // marker parent all exist.
        if (!sessionActive) {
            if (MapGenerator.Instance == null || MapGenerator.Instance.heightMap == null) return;
            if (PlayerMovement.Instance == null || GameManager.state != GameManager.GameState.Running) return;
            if (map.mapRender == null || map.markerParent == null) return;
            StartSession(map);
        }

        UpdateSession();
    }

    /// <summary>
    /// Order matters: icons before categories that use them, fog and marker layers before loading
    /// saved data into them, and loading before the first scan.
    /// </summary>
    private void StartSession(Map map) {
        sessionMap = map;
        sessionSeed = GameManager.GetSeed();
        sessionStartTime = Time.time;
        revealTimer = resourceScanTimer = mobScanTimer = 0f;
        // The first autosave is a minute after start.
        saveTimer = 60f;
        // A far-away start position makes the first reveal check pass at once.
        lastRevealPos = new Vector3(float.MaxValue, 0, 0);

        Icons.Init();
        InitCategories();

        fog = new FogLayer();
        fog.Build(map);
        markers = new MarkerLayer();
        markers.Build(map);

        // Tracking and scan state from any earlier session are cleared; categories are kept and
        // reused through Cat.
        tracked.Clear();
        trackedIds.Clear();
        ResetScanState();
        resourceIdsSeen.Clear();
        chestIdsSeen.Clear();
        dismissed.Clear();
        customMarkers.Clear();

        // Loading fills the fog and the dismissed and custom marker lists for this seed.
        if (cfgRemember.Value) WorldSave.Load(sessionSeed, fog, dismissed, customMarkers);

        sessionActive = true;

        // The first scan runs right away; FindScanTimes starts with 0 so places are searched now
        // too.
        ScanWorld();
        ScanMobs();

        Logger.LogInfo($"Map ready for seed {sessionSeed}, island size {MapGenerator.mapChunkSize}: " +
                       $"{pendingObjects.Count} things to look at.");

        // The chat notice is optional; any failure while sending it is ignored.
        try {
            ChatBox.Instance?.AppendMessage(-1,
                $"<color=#8fd3ff>ValheimLikeMaps</color> ready. Open the map with \"{InputManager.map}\". " +
                "Double-click to add a marker.", "");
        } catch { }
    }

    /// <summary>
    /// Does nothing when no session is running, so OnDestroy and OnApplicationQuit can both call
    /// it.
    /// </summary>
    private void EndSession() {
        if (!sessionActive) return;
        sessionActive = false;
        // The popup is closed before anything it refers to is cleared.
        ClosePopup();

        // Saves before the fog is destroyed, since the save reads from it; a failed save is logged
        // and cleanup still runs.
        try { if (cfgRemember.Value && fog != null) WorldSave.Save(sessionSeed, fog, dismissed, customMarkers); }
        catch (Exception e) { LogOnce("save", e); }

        // Layers are destroyed and set to null, and the tracking lists are cleared for the next
        // session.
        markers?.Destroy();
        fog?.Destroy();
        markers = null;
        fog = null;
        tracked.Clear();
        trackedIds.Clear();
        customMarkers.Clear();
        sessionMap = null;
        hovered = null;
        hoveredCustom = null;
    }

    /// <summary>
    /// Where fog was last revealed; starts far away so the first check always passes.
    /// </summary>
    private Vector3 lastRevealPos = new Vector3(float.MaxValue, 0, 0);

    /// <summary>
    /// Timers use unscaled time, so they keep running when the game's time scale changes.
    /// </summary>
    private void UpdateSession() {
        float dt = Time.unscaledDeltaTime;

        revealTimer -= dt;
        // Checked every 0.2 seconds; fog is revealed only after the player has moved more than 2
        // m, since the squared distance must exceed 4.
        if (revealTimer <= 0f && PlayerMovement.Instance != null) {
            revealTimer = 0.2f;
            Vector3 p = PlayerMovement.Instance.transform.position;
            if ((p - lastRevealPos).sqrMagnitude > 4f) {
                lastRevealPos = p;
                if (fog.Reveal(p, RevealRadius)) saveDirty = true;
            }
        }

        resourceScanTimer -= dt;
        // Every 3 seconds for the first 90 seconds of a session, then every 15 seconds.
        if (resourceScanTimer <= 0f) {
            // Resources keep streaming in for the first couple of minutes after a world loads.
            resourceScanTimer = Time.time - sessionStartTime < 90f ? 3f : 15f;
            ScanWorld();
        }

        // Work through found objects a batch per frame.
        ProcessPending(3000);

        // New mobs are looked for once a second.
        mobScanTimer -= dt;
        if (mobScanTimer <= 0f) { mobScanTimer = 1f; ScanMobs(); }

        // Refreshing, scaling, fog updates and mouse handling run only while the map is open.
        if (sessionMap.active) {
            RefreshStep(8000);
            markers.UpdateScale(sessionMap, cfgIconSize.Value);
            fog.ApplyIfDirty();
            HandleMapMouse();
        }
        else {
            // With the map closed, the popup and hover state are cleared so nothing stays selected
            // when it reopens.
            if (popupOpen) ClosePopup();
            hovered = null;
            hoveredCustom = null;
        }

        // Saves at most once a minute, and only when something changed and saving per seed is on.
        saveTimer -= dt;
        if (saveTimer <= 0f) {
            saveTimer = 60f;
            // The flag is cleared before saving, so a failed save is not retried until something
            // changes again.
            if (saveDirty && cfgRemember.Value) {
                saveDirty = false;
                try { WorldSave.Save(sessionSeed, fog, dismissed, customMarkers); } catch (Exception e) { LogOnce("save", e); }
            }
        }
    }

    /// <summary>
    /// Closing the map also closes the marker popup; opening it does nothing here.
    /// </summary>
    internal void OnMapToggled(bool open) {
        if (!open) ClosePopup();
    }

    #endregion
}
