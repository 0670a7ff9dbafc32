using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Integration with the BiggerMap mod:
//   - size presets that set the island/chunk size field (roundToInt(240 * multiplier) + 1), and
//   - a tidier lobby panel built out of the stock settings rows and templates.
public class BiggerMapLobby
{
    // Preset multipliers for the size buttons; the size field still accepts any typed value.
    private static readonly float[] Sizes = { 1f, 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 4.5f, 5f };

    private const int DefaultChunkSize = 241; // multiplier 1x.
    public const string BiggerMapId = "dnmal.biggermap";
    public const string BetterBiggerMapsId = "Johnny_Beanzz.BetterBiggerMaps";

    // Chunk size for a size multiplier (1x -> 241, 5x -> 1201).
    public static int ChunkSizeFor(float multiplier)
    {
        return Mathf.RoundToInt(240f * multiplier) + 1;
    }

    private const float LobbyBoxHeight = 578f;
    private const float LobbyBoxWidth = 350f;
    private const float LobbyScale = 0.9f;     // LobbyInfo localScale.
    private bool? hasBiggerMap;
    private bool failed;
    private float nextCheck;

    public void Tick()
    {
        // A failure during organizing sets failed, so the lobby is left alone for the rest of the
        // session instead of retrying a half-moved layout every tick.
        if (failed || !HasBiggerMap) return;
        // Once the block exists, each tick only refits the grids and the highlight; Organize never
        // runs twice.
        if (block != null) { KeepTidy(); return; } // Already organized.
        if (Time.unscaledTime < nextCheck) return;
        // Searching for the size row is throttled to about three times a second of unscaled time,
        // so it keeps working while the game is paused.
        nextCheck = Time.unscaledTime + 0.3f;
        if (SceneManager.GetActiveScene().name != "Menu") return;
        GameObject sizeRow = GameObject.Find("Setting_Size");
        if (sizeRow == null) return;
        try { Organize(sizeRow); ValheimLikeMapsPlugin.LogInfo("Tidied the BiggerMap lobby settings."); }
        catch (Exception e) { failed = true; ValheimLikeMapsPlugin.Instance?.LogOnce("lobby", e); }
    }

    private GameObject block;
    private RectTransform blockRt;
    private GridLayoutGroup sizeGrid, countGrid;
    private TMP_InputField sizeInput;
    private string lastSizeText;
    private readonly List<KeyValuePair<TextMeshProUGUI, int>> sizeButtons = new List<KeyValuePair<TextMeshProUGUI, int>>();
    private float lastWidth = -1f;

    // Fits both grids to the panel width once the layout settles.
    private void KeepTidy()
    {
        // Width is zero until the rect is laid out; values of 20 or less are skipped so the grids
        // are not sized from a layout that has not settled.
        float width = blockRt != null ? blockRt.rect.width : 0f;
        if (width > 20f && Mathf.Abs(width - lastWidth) > 0.5f)
        {
            lastWidth = width;
            // Five columns share four gaps of 6, so 24 is subtracted; a 284-wide block gives cells
            // of 52.
            if (sizeGrid != null) sizeGrid.cellSize = new Vector2((width - 24f) / 5f, RowH);
            // Two columns share one 12 gap; a 292-wide block gives cells of 140.
            if (countGrid != null) countGrid.cellSize = new Vector2((width - 12f) / 2f, 26f);
        }

        // Highlight the preset matching the typed size.
        if (sizeInput != null && sizeInput.text != lastSizeText)
        {
            lastSizeText = sizeInput.text;
            // Non-numeric text leaves typed at 0, which matches no preset, so every button turns
            // gray.
            int.TryParse(lastSizeText, out int typed);
            foreach (var b in sizeButtons)
                if (b.Key != null) b.Key.color = b.Value == typed ? Color.white : Color.gray;
        }
    }

    private const float RowH = 30f;   // height of one settings row.
    private const float LineH = 5f;
    private const float CellGap = 6f;
    private const float NoteH = 22f;  // one comfortable line; auto-size shrinks longer copy.

    // Builds one tidy panel out of the stock rows: size row, "Island Size" heading, a grid of preset
    // buttons (cloned from the stock difficulty button so they look native), a divider,
    // "Island Contents" heading, the seven counts in two columns, and a note.
    private void Organize(GameObject sizeRow)
    {
        // The input component directly under a named settings row (the stock field layout).
        TMP_InputField Field(string row)
        {
            GameObject go = GameObject.Find(row);
            return go != null ? go.GetComponentInChildren<TMP_InputField>(true) : null;
        }

        LobbySettings lobby = LobbySettings.Instance;
        if (lobby == null) throw new Exception("LobbySettings not found");
        RectTransform lobbyInfo = (RectTransform)lobby.transform;
        Transform settingsRows = sizeRow.transform.parent;
        // A wrapper between the settings rows and the lobby panel, if any, moves into the rows panel
        // below; the rows themselves are moved up into the lobby panel.
        Transform sharedParent = settingsRows.parent != lobbyInfo ? settingsRows.parent : null;

        sizeInput = Field("Setting_Size");
        var counts = new List<KeyValuePair<string, TMP_InputField>>
        {
            new KeyValuePair<string, TMP_InputField>("Shrines", Field("Setting_Shrine")),
            new KeyValuePair<string, TMP_InputField>("Houses", Field("Setting_House")),
            new KeyValuePair<string, TMP_InputField>("Structures", Field("Setting_Structure")),
            new KeyValuePair<string, TMP_InputField>("Caves min", Field("Setting_CaveMin")),
            new KeyValuePair<string, TMP_InputField>("Caves max", Field("Setting_CaveMax")),
            new KeyValuePair<string, TMP_InputField>("Camps min", Field("Setting_CampMin")),
            new KeyValuePair<string, TMP_InputField>("Camps max", Field("Setting_CampMax")),
        };
        // The count fields may be missing and are skipped later, but the size field is required,
        // so its absence aborts the whole organize.
        if (sizeInput == null) throw new Exception("BiggerMap size field not found");

        Transform line = settingsRows.Find("Line");
        Transform textSeed = settingsRows.Find("TextSeed");
        GameObject stockButton = lobby.difficultySetting != null ? lobby.difficultySetting.settingButton : null;
        if (textSeed == null || stockButton == null) throw new Exception("Lobby templates not found");

        // The index is read before any reparenting, so the rows take the wrapper's place, or their
        // own, in the lobby panel.
        int insertAt = sharedParent != null ? sharedParent.GetSiblingIndex() : settingsRows.GetSiblingIndex();
        settingsRows.SetParent(lobbyInfo, false);
        settingsRows.SetSiblingIndex(insertAt);

        // Rows after the stock game mode row, but the size row, and the wrapper, go into a hidden
        // panel.
        GameObject panel = new GameObject("ValheimLikeMaps_BiggerMapRows", typeof(RectTransform));
        panel.transform.SetParent(lobbyInfo, false);
        panel.AddComponent<LayoutElement>().ignoreLayout = true;
        // The hidden panel stays in the hierarchy so the moved rows and their fields keep
        // existing; alpha 0, no raycasts and zero scale make it invisible and unclickable.
        CanvasGroup hidden = panel.AddComponent<CanvasGroup>();
        hidden.alpha = 0f;
        hidden.blocksRaycasts = false;
        hidden.interactable = false;
        panel.transform.localScale = Vector3.zero;
        // The name is matched exactly as it appears in the hierarchy, including its spelling; if
        // it is missing, at equals childCount and no rows are moved.
        Transform gamemode = settingsRows.Find("Setting_Gamemdoe (1)");
        int at = gamemode != null ? gamemode.GetSiblingIndex() + 1 : settingsRows.childCount;
        // Children are collected first because reparenting while iterating by index would shift
        // the remaining siblings.
        var mods = new List<Transform>();
        for (int i = at; i < settingsRows.childCount; i++) if (settingsRows.GetChild(i) != sizeRow.transform) mods.Add(settingsRows.GetChild(i));
        foreach (Transform mod in mods) mod.SetParent(panel.transform, false);
        if (sharedParent != null) sharedParent.SetParent(panel.transform, false);

        block = new GameObject("ValheimLikeMaps_IslandSettings", typeof(RectTransform));
        blockRt = (RectTransform)block.transform;
        blockRt.SetParent(settingsRows, false);
        VerticalLayoutGroup vl = block.AddComponent<VerticalLayoutGroup>();
        vl.childControlWidth = true; vl.childControlHeight = true; vl.childForceExpandWidth = true;
        vl.childForceExpandHeight = false; vl.spacing = 4f;

        float height = 0f;
        int children = 0;
        // Adds a child with a fixed height to the block and tallies the block's height.
        void Add(GameObject go, float h) { go.transform.SetParent(blockRt, false); LayoutElement el = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>(); el.minHeight = el.preferredHeight = h; el.flexibleHeight = 0f; ((RectTransform)go.transform).sizeDelta = new Vector2(((RectTransform)go.transform).sizeDelta.x, h); height += h; children++; }

        // --- Island size ---
        if (line != null) Add(UnityEngine.Object.Instantiate(line.gameObject), LineH);
        Add(Label(textSeed, "Island Size", 1f, RowH), RowH);
        GameObject sizeWrap = new GameObject("IslandSizeButtons", typeof(RectTransform));
        sizeGrid = sizeWrap.AddComponent<GridLayoutGroup>(); // cellSize set from the panel width in KeepTidy.
        sizeGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; sizeGrid.constraintCount = 5;
        sizeGrid.spacing = new Vector2(CellGap, CellGap); sizeGrid.childAlignment = TextAnchor.UpperCenter;
        // Placeholder cell size until KeepTidy reads the real panel width.
        sizeGrid.cellSize = new Vector2(52f, RowH);
        // Nine presets in five columns give two rows, so 2 * 30 + 1 * 6 = 66.
        int rows = Mathf.CeilToInt(Sizes.Length / 5f);
        Add(sizeWrap, rows * RowH + (rows - 1) * CellGap);
        sizeButtons.Clear();
        foreach (float factor in Sizes)
        {
            // chunk is captured per iteration so each button's listener selects its own size.
            int chunk = ChunkSizeFor(factor);
            GameObject go = UnityEngine.Object.Instantiate(stockButton, sizeWrap.transform);
            go.name = "Size_" + factor;
            TextMeshProUGUI label = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = factor.ToString("0.#", CultureInfo.InvariantCulture) + "x";
                float f = label.fontSize; label.enableAutoSizing = true;
                // Auto-sizing may shrink the label down to 10, but never past the stock button's
                // font size or the note height.
                label.fontSizeMin = 10f; label.fontSizeMax = Mathf.Min(f, NoteH);
            }
            Button b = go.GetComponent<Button>();
            if (b != null) b.onClick.AddListener(() => SelectSize(chunk));
            sizeButtons.Add(new KeyValuePair<TextMeshProUGUI, int>(label, chunk));
        }

        // --- Island contents ---
        if (line != null) Add(UnityEngine.Object.Instantiate(line.gameObject), LineH);
        Add(Label(textSeed, "Island Contents", 1f, RowH), RowH);
        GameObject countsWrap = new GameObject("IslandCounts", typeof(RectTransform));
        countGrid = countsWrap.AddComponent<GridLayoutGroup>();
        countGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; countGrid.constraintCount = 2;
        countGrid.spacing = new Vector2(12f, 4f);
        countGrid.cellSize = new Vector2(140f, 26f); // resized to the panel width with the other grid.
        int count = 0;
        foreach (KeyValuePair<string, TMP_InputField> cell in counts)
        {
            // Rows whose field was not found get no cell, so count can be below seven.
            if (cell.Value == null) continue;
            count++;
            GameObject wrap = new GameObject("Count_" + cell.Key, typeof(RectTransform));
            wrap.transform.SetParent(countsWrap.transform, false);
            GameObject name = Label(textSeed, cell.Key, 0.62f, 26f);
            name.transform.SetParent(wrap.transform, false);
            NoLayout(name);
            RectTransform nr = (RectTransform)name.transform;
            nr.anchorMin = new Vector2(0f, 0f); nr.anchorMax = new Vector2(1f, 1f);
            // The right 60 units are kept clear for the 56-wide field anchored to the right edge.
            nr.pivot = new Vector2(0f, 0.5f); nr.offsetMin = new Vector2(2f, 0f); nr.offsetMax = new Vector2(-60f, 0f);
            TextMeshProUGUI nt = name.GetComponent<TextMeshProUGUI>();
            if (nt != null) nt.alignment = TextAlignmentOptions.MidlineLeft;
            RectTransform field = (RectTransform)cell.Value.transform;
            field.SetParent(wrap.transform, false);
            NoLayout(field.gameObject);             // placed by its anchors below.
            field.anchorMin = new Vector2(1f, 0f); field.anchorMax = new Vector2(1f, 1f);
            field.pivot = new Vector2(1f, 0.5f); field.sizeDelta = new Vector2(56f, 0f);
            field.anchoredPosition = Vector2.zero;
            // Only lowers the field's point size, never raises it.
            cell.Value.pointSize = Mathf.Min(cell.Value.pointSize, 16f);
            cell.Value.interactable = true;
        }
        // Seven counts give four rows, so 4 * 26 + 3 * 4 = 116; with no counts the grid is
        // destroyed rather than added.
        int countRows = Mathf.CeilToInt(count / 2f);
        if (countRows > 0) Add(countsWrap, countRows * 26f + (countRows - 1) * 4f);
        else UnityEngine.Object.Destroy(countsWrap);

        Add(Label(textSeed, "Set automatically from the island size. Change them if you like.", 0.5f, NoteH, new Color(0.75f, 0.75f, 0.75f)), NoteH);

        // Spacing appears between children only, hence children - 1 gaps of 4.
        height += (children - 1) * vl.spacing;
        LayoutElement blockElement = block.AddComponent<LayoutElement>();
        blockElement.minHeight = blockElement.preferredHeight = height; blockElement.flexibleHeight = 0f;
        blockRt.sizeDelta = new Vector2(blockRt.sizeDelta.x, height);
        // The lobby box grows by the block's height plus one row gap of the settings layout.
        VerticalLayoutGroup panelLayout = settingsRows.GetComponent<VerticalLayoutGroup>();
        float spacing = panelLayout != null ? panelLayout.spacing : 0f;
        lobbyInfo.anchoredPosition = LobbyBoxPos;
        // The box is rebuilt from fixed base dimensions instead of the current size, so its final
        // height does not depend on what the panel was before.
        lobbyInfo.sizeDelta = new Vector2(LobbyBoxWidth, LobbyBoxHeight + height + spacing);
        lobbyInfo.localScale = new Vector3(LobbyScale, LobbyScale, 1f);
        // Clearing both cached values makes KeepTidy refit the grids and recompute the highlight
        // even if they match old values.
        lastWidth = -1f; lastSizeText = null; // force a grid rebuild once the final size is known.
        KeepTidy(); // final width of the panel + the matching preset highlight for the current size.
        LayoutRebuilder.ForceRebuildLayoutImmediate(lobbyInfo);
    }

    // A panel label cloned from a stock settings TextSeed (same look as the rows' labels): one line,
    // auto-sized from 8 up to the scaled font size, capped to the box height.
    private static GameObject Label(Transform template, string text, float sizeFactor, float boxHeight, Color? color = null)
    {
        GameObject go = UnityEngine.Object.Instantiate(template.gameObject);
        go.name = "Label_" + text;
        TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
        if (label != null)
        {
            // The scaled size has a floor of 10 and is then capped at 85% of the box height, so a
            // 30-high row allows at most 25.5.
            float natural = Mathf.Max(10f, label.fontSize * sizeFactor);
            label.text = text; label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Overflow;
            label.enableAutoSizing = true; label.fontSizeMin = 8f; label.fontSizeMax = Mathf.Min(natural, boxHeight * 0.85f);
            label.fontSize = label.fontSizeMax; label.margin = Vector4.zero;
            if (color.HasValue) label.color = color.Value;
        }
        return go;
    }

    // Takes the object out of its parent's layout group.
    private static void NoLayout(GameObject go)
    {
        (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).ignoreLayout = true;
    }

    private void SelectSize(int chunk)
    {
        if (sizeInput == null) return;
        sizeInput.text = chunk.ToString(CultureInfo.InvariantCulture);
        // Clearing the cached text forces KeepTidy to recolor the buttons next tick even if the
        // typed text already equalled this value.
        lastSizeText = null; // re-check the highlight next tick.
    }

    /// <summary>
    /// The plugin lookup is cached after the first call; a plugin loaded later is not seen.
    /// </summary>
    private bool HasBiggerMap => hasBiggerMap ?? (hasBiggerMap = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(BiggerMapId)).Value;
    private static readonly Vector2 LobbyBoxPos = new Vector2(-50f, -50f);
}
