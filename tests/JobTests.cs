/*
 * Drives the plugin end to end through Host, one test per job: each test builds a world with fresh
 * config in a new temp folder, opens the map, then clicks, types, walks and advances frames before
 * checking the plugin's fields, the on-screen text that Lines splits, drawn markers and saved
 * files. Because Host and the engine keep static state, xunit parallelism is switched off for the
 * assembly. World and AddMarker are the shared entry points that RuleTests also calls, so changing
 * their step order changes what every test starts from.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

// The engine's state is static, so every test runs alone, one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job, driving the plugin through the host as the example does.
public class JobTests
{
    /// <summary>
    /// Each call makes a new empty folder, so tests never see config or seed files from another
    /// test unless they pass the same folder on purpose.
    /// </summary>
    internal static string TempDir() => Directory.CreateTempSubdirectory("vlm").FullName;

    // A running island world with the map open.
    internal static Host World(int seed = 1, string config = null)
    {
        // A null config means a fresh temp folder; J2 and J11 pass their own so they can inspect
        // or reuse the saved seed files.
        var host = new Host(config ?? TempDir());
        host.World(seed);
        // Two frames run before the map opens; tests that add things first (RuleTests.Before) rely
        // on the session not having scanned yet at this point.
        host.Frames(2);
        host.ToggleMap();
        return host;
    }

    /// <summary>
    /// Screen is one string with a line per shown widget, such as "button: All" or "field: Camp",
    /// so tests match whole lines with Contains.
    /// </summary>
    internal static string[] Lines(Host host) => host.Screen.Split('\n');

    /// <summary>
    /// Double-clicking an empty spot opens the new-marker popup; the name is typed, then the second
    /// argument of ClickGui picks among the unlabelled buttons, which J8 expects to become the
    /// marker's colour index, and Return confirms. The extra frame lets the new marker be drawn
    /// before the last entry of customMarkers is returned.
    /// </summary>
    internal static CustomMarker AddMarker(Host host, Vector3 pos, string name, int colour = 0)
    {
        host.DoubleClickMap(pos);
        host.TypeText(name);
        host.ClickGui("", colour);
        host.Press(KeyCode.Return);
        host.Frames();
        return host.Plugin.customMarkers.Last();
    }

    private static Vector3 At(GameObject go) => go.transform.position;

    /// <summary>
    /// Console output is captured only around the Host constructor and restored in finally, so a
    /// throwing constructor cannot leave the test runner's console redirected.
    /// </summary>
    [Fact]
    public void J1_LoadBindsConfigAppliesPatchesAndLogs()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Host host;
        try { host = new Host(TempDir()); }
        finally { Console.SetOut(console); }

        Assert.Contains("ValheimLikeMaps 1.0.0 loaded.", log.ToString());
        Assert.True(host.Plugin.cfgRemember.Value);
        Assert.Equal(1f, host.Plugin.cfgIconSize.Value);
        // Both presets default to the empty string, which J6 shows as "(off)".
        Assert.Equal(new[] { "", "" }, host.Plugin.cfgPresets.Select(p => p.Value));
        // The Harmony patch owner must be the plugin's id on both Map.ToggleMap and
        // CaveSpawner.Start.
        Assert.Contains("rentaren.valheimlikemaps", Harmony.GetPatchInfo(AccessTools.Method(typeof(Map), "ToggleMap")).Owners);
        Assert.Contains("rentaren.valheimlikemaps", Harmony.GetPatchInfo(AccessTools.Method(typeof(CaveSpawner), "Start")).Owners);
    }

    [Fact]
    public void J2_SessionStartsOnARunningWorldAndEndsWhenTheMapGoes()
    {
        string config = TempDir();
        Host host = World(5, config);
        Assert.NotNull(host.Plugin.fog);
        Assert.NotNull(GameObject.Find("ValheimLikeMapsClouds"));
        Assert.NotNull(GameObject.Find("ValheimLikeMapsMarkers"));
        Assert.Contains(host.Chat.messages, m => m.Contains("ValheimLikeMaps</color> ready") && m.Contains("\"M\""));

        // Destroying the map's object, with no ToggleMap call, is enough to end the session: the
        // fog is dropped, the markers root is gone, and seed_5.dat, named from the seed passed to
        // World, is written under the config folder.
        UnityEngine.Object.Destroy(host.Map.gameObject);
        host.Frames();
        Assert.Null(host.Plugin.fog);
        Assert.Null(GameObject.Find("ValheimLikeMapsMarkers"));
        Assert.True(File.Exists(Path.Combine(config, "ValheimLikeMaps", "seed_5.dat")));
    }

    [Fact]
    public void J3_WalkingClearsTheCloudsNearThePlayerOnly()
    {
        Host host = World();
        var clouds = (Texture2D)GameObject.Find("ValheimLikeMapsClouds").GetComponent<UnityEngine.UI.RawImage>().texture;
        // The fog texture's pixel under a world point: the world spans the texture, centred.
        const float world = Host.ChunkSize * Host.WorldScale;
        float Alpha(float x, float z) => clouds.GetPixel((int)((x / world + 0.5f) * clouds.width), (int)((z / world + 0.5f) * clouds.height)).a;

        Assert.True(Alpha(150f, 150f) > 0.9f);
        host.Walk(new Vector3(150f, 0f, 150f));
        Assert.True(Alpha(150f, 150f) < 0.05f);
        Assert.True(Alpha(-150f, -150f) > 0.9f);
        // A point far off the island is expected to have no cloud at all (alpha exactly 0), unlike
        // unexplored land, which stays above 0.9.
        Assert.Equal(0f, Alpha(-400f, 400f));
    }

    [Fact]
    public void J4_FoundThingsGetMarkersOnceExploredAndDropOffWhenGone()
    {
        Host host = World();
        // All categories are switched on first so that every kind of found thing can be drawn; the
        // boss is the only one expected before any exploring.
        host.ClickGui("All");
        host.Frames();
        GameObject[] things = { host.Village, host.LootChest, host.Tree, host.Rock, host.Animal };
        Assert.All(things, t => Assert.Null(host.MarkerAt(At(t))));
        Assert.NotNull(host.MarkerAt(At(host.Boss)));

        foreach (GameObject t in things) host.Walk(At(t));
        host.Frames();
        Assert.All(things, t => Assert.NotNull(host.MarkerAt(At(t))));
        string[] lines = Lines(host);
        foreach (string row in new[] { "Villages  1", "Chests  1", "Birch Wood  1", "Iron  1", "Animals  1", "Bosses (live)  1" })
            Assert.Contains("button: " + row, lines);
        // The table never gets a row or a marker, even after the walks above take the player
        // around.
        Assert.DoesNotContain(lines, l => l.Contains("Oak Table"));
        Assert.Null(host.MarkerAt(At(host.Table)));

        // Opening the chest and zeroing the animal's hp take two frames to show: the markers go
        // and the rows fall back to their bare names, with no count after them.
        host.LootChest.GetComponent<LootContainerInteract>().Interact();
        host.Animal.GetComponent<Hitable>().hp = 0;
        host.Frames(2);
        Assert.Null(host.MarkerAt(At(host.LootChest)));
        Assert.Null(host.MarkerAt(At(host.Animal)));
        Assert.Contains("button: Chests", Lines(host));
        Assert.Contains("button: Animals", Lines(host));
    }

    [Fact]
    public void J5_FilterPanelTogglesGroupsAllNoneResetAndCollapses()
    {
        Host host = World();
        Func<string, bool> on = id => host.Plugin.categories[id].enabled.Value;
        host.ClickGui("Caves");
        Assert.True(on("cave"));
        // hide and show switch village and cave together, unlike the single Caves toggle above.
        host.ClickGui("hide");
        Assert.False(on("village") || on("cave"));
        host.ClickGui("show");
        Assert.True(on("village") && on("cave"));
        host.ClickGui("None");
        Assert.DoesNotContain(host.Plugin.categories.Values, c => c.enabled.Value);
        host.ClickGui("All");
        Assert.All(host.Plugin.categories.Values, c => Assert.True(c.enabled.Value));
        host.ClickGui("Reset");
        // Reset gives back the defaults, which differ per category: villages and boss shrines on,
        // caves and iron off.
        Assert.True(on("village") && !on("cave") && on("bossshrine") && !on("rock:Iron"));

        // Collapsing leaves one line, the header with a down arrow; clicking that header opens the
        // panel again.
        host.ClickGui("▴");
        Assert.Equal(new[] { "button: Map filters  ▾" }, Lines(host));
        host.ClickGui("Map filters  ▾");
        Assert.Contains("button: All", Lines(host));
    }

    [Fact]
    public void J6_PresetsSaveAndLoadTheFilters()
    {
        Host host = World();
        Assert.Contains("button: Preset 1 (off)", Lines(host));
        host.ClickGui("Caves");
        // The number after "Save" picks the preset slot, so 0 saves Preset 1 and 1 saves Preset 2.
        host.ClickGui("Save", 0);
        host.ClickGui("None");
        host.ClickGui("Preset 1");
        Assert.Equal(new[] { "bossshrine", "battleshrine", "cave", "custom", "revive", "village" }.OrderBy(s => s, StringComparer.Ordinal),
                     host.Plugin.categories.Values.Where(c => c.enabled.Value).Select(c => c.id).OrderBy(s => s, StringComparer.Ordinal));

        host.ClickGui("None");
        host.ClickGui("Save", 1);
        // Saving with every category off stores "-" rather than the empty default, so the preset
        // counts as saved and loading it turns everything off.
        Assert.Equal("-", host.Plugin.cfgPresets[1].Value);
        host.ClickGui("All");
        host.ClickGui("Preset 2");
        Assert.DoesNotContain(host.Plugin.categories.Values, c => c.enabled.Value);
    }

    [Fact]
    public void J7_OptionsShowNamesAndSizeMarkers()
    {
        Host host = World();
        CustomMarker m = AddMarker(host, new Vector3(-30f, 0f, 20f), "Mine");
        Assert.Equal("Mine", m.ui.go.GetComponentInChildren<TextMeshProUGUI>().text);
        float scale = m.ui.go.transform.localScale.x;

        host.ClickGui("Options  ▾");
        // The label is matched with its leading space as the option line draws it; after the click
        // the marker's name text object is removed, not just hidden.
        host.ClickGui(" Show names of my markers");
        Assert.Null(m.ui.go.GetComponentInChildren<TextMeshProUGUI>());
        Assert.Contains("[ ]  Show names of my markers", Lines(host));

        // The size is set straight on the config entry, and one frame is enough for the drawn
        // marker to scale to twice its earlier local scale.
        host.Plugin.cfgIconSize.Value = 2f;
        host.Frames();
        Assert.Equal(2f * scale, m.ui.go.transform.localScale.x, 4);
        Assert.Contains("Marker size: 2.0x", Lines(host));
    }

    [Fact]
    public void J8_MyMarkersAreAddedEditedAndRemoved()
    {
        Host host = World();
        var here = new Vector3(-30f, 0f, 20f);
        // A single click on empty map must not open the popup, even after five frames.
        host.ClickMap(here);
        host.Frames(5);
        Assert.DoesNotContain("New marker", Lines(host));

        CustomMarker m = AddMarker(host, here, "Camp", 3);
        Assert.Equal(("Camp", 3), (m.name, m.color));
        GameObject drawn = host.MarkerAt(here);
        Assert.Equal(Icons.CustomColors[3], drawn.GetComponent<UnityEngine.UI.RawImage>().color);

        // Clicking an existing marker opens the edit popup with its name already in the field; the
        // third Save button (index 2) confirms the rename.
        host.ClickMap(here);
        Assert.Contains("Edit marker", Lines(host));
        Assert.Contains("field: Camp", Lines(host));
        host.TypeText("Home");
        host.ClickGui("Save", 2);
        host.Frames();
        Assert.Equal("Home", host.MarkerAt(here).GetComponentInChildren<TextMeshProUGUI>().text);

        host.ClickMap(here);
        // Escape closes the edit popup without deleting; a right click (button 1) on a marker of
        // your own deletes it outright, with no popup.
        host.Press(KeyCode.Escape);
        Assert.DoesNotContain("Edit marker", Lines(host));
        host.ClickMap(here);
        host.ClickGui("Delete");
        Assert.Empty(host.Plugin.customMarkers);
        Assert.Null(host.MarkerAt(here));

        AddMarker(host, here, "Again");
        host.ClickMap(here, 1);
        Assert.Empty(host.Plugin.customMarkers);
        Assert.Null(host.MarkerAt(here));
    }

    [Fact]
    public void J9_RightClickDismissesAFoundMarkerUntilBroughtBack()
    {
        Host host = World();
        Vector3 village = At(host.Village);
        host.Walk(village);
        host.Frames();
        // A right click on a found marker hides it rather than deleting it, and 40 more frames of
        // scanning must not redraw it.
        host.ClickMap(village, 1);
        Assert.Null(host.MarkerAt(village));
        host.Frames(40);
        Assert.Null(host.MarkerAt(village));

        host.ClickGui("Options  ▾");
        // The count in the label is the number of dismissed markers; after bringing them back it
        // reads 0 and the button is shown off.
        host.ClickGui("Bring back removed markers (1)");
        host.Frames();
        Assert.NotNull(host.MarkerAt(village));
        Assert.Contains("button: Bring back removed markers (0) (off)", Lines(host));
    }

    [Fact]
    public void J10_HoveringAMarkerShowsItsNameAndDistance()
    {
        Host host = World();
        host.Walk(new Vector3(70f, 0f, 70f));
        // The mouse goes to the village's screen point; the hover line gives the name and the
        // rounded ground distance from where the player walked.
        EngineHost.MouseAt(host.ScreenOf(At(host.Village)));
        host.Frames();
        Assert.Contains("Village  40 m", Lines(host));
    }

    [Fact]
    public void J11_ExploredAreaMarkersAndDismissalsComeBackForTheSameSeedOnly()
    {
        string config = TempDir();
        Host host = World(7, config);
        Vector3 village = At(host.Village);
        host.Walk(village);
        // The names hold a pipe, a comma, quotes and non-ASCII letters so that the saved file must
        // carry any text through a reload unchanged.
        AddMarker(host, new Vector3(-20f, 0f, 10f), "Home | base, \"north\"", 2);
        AddMarker(host, new Vector3(20f, 0f, -10f), "Crème brûlée 小屋", 5);
        host.ClickMap(village, 1);

        // A new Host on the same folder and seed must restore the explored area, both markers in
        // order with their colours, and the one dismissal.
        host = World(7, config);
        host.Frames(2);
        Assert.True(host.Plugin.fog.IsExplored(village));
        Assert.Equal(new[] { ("Home | base, \"north\"", 2), ("Crème brûlée 小屋", 5) },
                     host.Plugin.customMarkers.Select(m => (m.name, m.color)));
        Assert.NotNull(host.MarkerAt(new Vector3(-20f, 0f, 10f)));
        Assert.Null(host.MarkerAt(village));
        Assert.Single(host.Plugin.dismissed);

        // Changing seed on the same host gives a separate, empty memory: nothing explored, no
        // markers, no dismissals.
        host.World(8);
        host.Frames(2);
        Assert.False(host.Plugin.fog.IsExplored(village));
        Assert.Empty(host.Plugin.customMarkers);
        Assert.Empty(host.Plugin.dismissed);

        host = new Host(config);
        string seven = Path.Combine(config, "ValheimLikeMaps", "seed_7.dat");
        byte[] saved = File.ReadAllBytes(seven);
        // With remembering turned off before the world starts, nothing loads, and the marker added
        // then is not written, so seed_7.dat keeps its bytes through Quit.
        host.Plugin.cfgRemember.Value = false;
        host.World(7);
        host.Frames(2);
        Assert.Empty(host.Plugin.customMarkers);
        host.Map.ToggleMap();
        AddMarker(host, new Vector3(-20f, 0f, 10f), "Gone");
        EngineHost.Quit();
        Assert.Equal(saved, File.ReadAllBytes(seven));
    }

    [Fact]
    public void J12_GameKeysDoNothingWhileThePopupIsOpen()
    {
        Host host = World();
        Vector3 start = host.Player.transform.position;
        host.DoubleClickMap(new Vector3(-30f, 0f, 20f));
        // While the popup is open, M must not close the map, W must not move the player, and
        // Return only closes the popup without opening chat.
        host.Press(KeyCode.M);
        host.Press(KeyCode.W);
        Assert.True(host.Map.active);
        Assert.Equal(start, host.Player.transform.position);
        host.Press(KeyCode.Return);
        Assert.False(host.Chat.typing);
        Assert.DoesNotContain("New marker", Lines(host));
        // One frame must pass after the popup closes before game keys work again; then W moves the
        // player and Return starts chat typing.
        host.Frames();

        host.Press(KeyCode.W);
        Assert.NotEqual(start, host.Player.transform.position);
        host.Press(KeyCode.Return);
        Assert.True(host.Chat.typing);

        host.DoubleClickMap(new Vector3(30f, 0f, 20f));
        Assert.Contains("New marker", Lines(host));
        // Closing and reopening the map throws away an open popup.
        host.Map.ToggleMap();
        host.Map.ToggleMap();
        host.Frames();
        Assert.DoesNotContain("New marker", Lines(host));
    }

    [Fact]
    public void J13_BiggerMapLobbyGetsSizePresetsThatFillTheSizeField()
    {
        // Only with biggerMap set does the lobby gain the size preset buttons, each named "Size_"
        // plus its factor, and a shrine count field.
        var host = new Host(TempDir(), biggerMap: true);
        host.Menu();
        host.Frames(2);
        TextMeshProUGUI[] labels = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
            .Where(t => t.transform.parent.name.StartsWith("Size_")).ToArray();
        Assert.Equal(new[] { "1x", "1.5x", "2x", "2.5x", "3x", "3.5x", "4x", "4.5x", "5x" }, labels.Select(l => l.text));
        Assert.NotNull(GameObject.Find("Count_Shrines").GetComponentInChildren<TMP_InputField>());
        Assert.Equal("Settings", GameObject.Find("Setting_Size").transform.parent.name);

        GameObject.Find("Size_2.5").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        host.Frames();
        // Clicking the 2.5x preset writes 601 into the size field and turns only that label white;
        // every other label goes gray.
        Assert.Equal("601", GameObject.Find("Setting_Size").GetComponentInChildren<TMP_InputField>().text);
        Assert.Equal(new[] { "2.5x" }, labels.Where(l => l.color == Color.white).Select(l => l.text));
        Assert.All(labels.Where(l => l.text != "2.5x"), l => Assert.Equal(Color.gray, l.color));

        host = new Host(TempDir());
        host.Menu();
        host.Frames(2);
        // Without biggerMap the plugin adds no island settings object and the lobby's own shrine
        // setting stays under Settings.
        Assert.Null(GameObject.Find("ValheimLikeMaps_IslandSettings"));
        Assert.Equal("Settings", GameObject.Find("Setting_Shrine").transform.parent.name);
    }

    [Fact]
    public void J14_BiggerMapCountsReachTheSpawnersBeforeTheyStart()
    {
        new Host(TempDir(), biggerMap: true);
        // The counts are set after the Host loads and before the spawners' first frame, since the
        // patches must apply them when Start runs.
        BiggerMap.BiggerMapPatch._shrineCount = 9;
        BiggerMap.BiggerMapPatch._houseCount = 0;
        BiggerMap.BiggerMapPatch._caveMin = 6;
        // Here the maximum is set below the minimum; the test expects both bounds to end at the
        // minimum, 6, and six caves spawned.
        BiggerMap.BiggerMapPatch._caveMax = 2;
        BiggerMap.BiggerMapPatch._campMin = 3;
        BiggerMap.BiggerMapPatch._campMax = 3;
        var shrines = new GameObject("ShrineGenerator").AddComponent<StructureSpawner>();
        var houses = new GameObject("HouseGen").AddComponent<StructureSpawner>();
        // A house count of 0 leaves the spawner's own value, so the house spawner keeps the 4 set
        // here.
        houses.nShrines = 4;
        var caves = new GameObject("CaveGen").AddComponent<CaveSpawner>();
        var camps = new GameObject("CampGen").AddComponent<CampSpawner>();
        EngineHost.Frame();

        Assert.Equal((9, 9), (shrines.nShrines, shrines.spawned));
        Assert.Equal((4, 4), (houses.nShrines, houses.spawned));
        Assert.Equal((6, 6, 6), (caves.minCaves, caves.maxCaves, caves.spawned));
        Assert.Equal((3, 3, 3), (camps.minCaves, camps.maxCaves, camps.spawned));
    }
}
