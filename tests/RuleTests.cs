/*
 * Checks the finer rules under the jobs: which resources, creatures, chests and shrines get listed
 * and how they are ordered or dropped, where the clouds sit among the map's children, how a zoomed
 * map treats markers and clicks, how popup names are cleaned, the memory's timing and island-size
 * edge cases, and the lobby's size highlight. Before starts a world without opening the map, so
 * the helpers Resource and Thing can add objects that the session then finds when Open runs its
 * frames and opens the map.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The rules that the jobs rest on: what is listed and how, where the clouds go, the zoomed map, the
// popup's names, the memory's edge cases and the lobby's highlight.
public class RuleTests
{
    // A world whose extra things are added before the session starts.
    private static Host Before(int seed = 1, string config = null)
    {
        // Unlike JobTests.World, no frames run and the map stays closed, so objects added next are
        // present before the plugin first scans.
        var host = new Host(config ?? JobTests.TempDir());
        host.World(seed);
        return host;
    }

    private static void Open(Host host)
    {
        host.Frames(2);
        host.ToggleMap();
    }

    /// <summary>
    /// Creates a resource of type T that drops the named item at the given tier, and registers it
    /// in the resource manager under its instance id; when it has a parent, the registered object
    /// is the parent, so a resource under a trader counts as that trader. SetParent keeps the world
    /// position.
    /// </summary>
    private static GameObject Resource<T>(string drop, Vector3 pos, int tier = 0, bool buildable = false, Transform parent = null) where T : HitableResource
    {
        var go = new GameObject(drop, typeof(T));
        go.transform.position = pos;
        T r = go.GetComponent<T>();
        r.dropItem = new InventoryItem { name = drop, buildable = buildable };
        r.minTier = tier;
        go.transform.SetParent(parent, true);
        ResourceManager.Instance.list[go.GetInstanceID()] = (parent ? parent.gameObject : go);
        return go;
    }

    /// <summary>
    /// Makes a bare object with component T at pos; callers fetch the component themselves when
    /// they need to set its fields.
    /// </summary>
    private static GameObject Thing<T>(string name, Vector3 pos) where T : Component
    {
        var go = new GameObject(name, typeof(T));
        go.transform.position = pos;
        return go;
    }

    /// <summary>
    /// Finds the group heading line, skips it and the line after it, then takes the rows until the
    /// options button; each category gives a checkbox line ("[ ] " or "[x] ") followed by its
    /// button line.
    /// </summary>
    private static string[] Rows(Host host, string group) =>
        JobTests.Lines(host).SkipWhile(l => l != group).Skip(2).TakeWhile(l => l.StartsWith("[") || l.StartsWith("button: ") && !l.StartsWith("button: Options")).ToArray();

    [Fact]
    public void ResourcesAreListedByDropInRankOrderAndBuiltThingsNever()
    {
        Host host = Before();
        Resource<HitableTree>("Dark Oak Wood", new Vector3(10f, 0f, 10f));
        Resource<HitableRock>("Copper", new Vector3(-10f, 0f, 10f), tier: 1);
        Resource<HitableRock>("Adamantite", new Vector3(-10f, 0f, -10f), tier: 4);
        Resource<HitableRock>("Stone Block", new Vector3(20f, 0f, 0f), buildable: true);
        Resource<HitableRock>("Furnace", new Vector3(25f, 0f, 0f));
        Resource<HitableTree>("Fir Wood", new Vector3(30f, 0f, 0f), parent: Thing<TraderInteract>("Trader", new Vector3(30f, 0f, 0f)).transform);
        Open(host);

        // Trees are listed in rank order whether found or not; only Dark Oak Wood has a count, and
        // the wood under the trader is not listed at all.
        Assert.Equal(new[] { "[ ] ", "button: Wood", "[ ] ", "button: Birch Wood", "[ ] ", "button: Oak Wood", "[ ] ", "button: Dark Oak Wood  1" },
                     Rows(host, "TREES"));
        // Adamantite's checkbox starts ticked while Copper and Iron start off, and the buildable
        // Stone Block and the Furnace drop are never listed.
        Assert.Equal(new[] { "[ ] ", "button: Copper  1", "[ ] ", "button: Iron", "[x] ", "button: Adamantite  1" },
                     Rows(host, "ORES & ROCKS"));
        Assert.DoesNotContain(JobTests.Lines(host), l => l.Contains("Stone Block") || l.Contains("Furnace") || l.Contains("Fir Wood"));
    }

    [Fact]
    public void CreaturesChestsAndShrinesFollowTheirOwnRules()
    {
        Host host = Before();
        foreach (var (name, pos) in new[] { ("Trader", new Vector3(10f, 0f, 0f)), ("Woodman", new Vector3(0f, 0f, 10f)), ("Goblin", new Vector3(-10f, 0f, 0f)) })
        {
            Mob mob = Thing<Mob>(name, pos).GetComponent<Mob>();
            // Only the goblin is an enemy; the trader (which has a shop child) and the woodman are
            // animals by type, yet neither is expected to count as an animal.
            mob.mobType = new MobType { name = name, behaviour = name == "Goblin" ? MobType.MobBehaviour.Enemy : MobType.MobBehaviour.Animal };
            if (name == "Trader") Thing<TraderInteract>("Shop", pos).transform.SetParent(mob.transform, true);
            if (name == "Woodman") mob.gameObject.AddComponent<WoodmanBehaviour>();
            MobManager.Instance.mobs[mob.GetInstanceID()] = mob;
        }
        host.Animal.transform.position = new Vector3(-20f, 0f, -20f);
        Chest hut = Thing<Chest>("HutChest", new Vector3(15f, 0f, 15f)).GetComponent<Chest>();
        hut.cells = new[] { new InventoryItem { name = "Coin" } };
        ChiefChestInteract chief = Thing<ChiefChestInteract>("ChiefChest", new Vector3(-15f, 0f, 15f)).GetComponent<ChiefChestInteract>();
        Chest chiefInside = Thing<Chest>("ChiefChestInside", new Vector3(-15f, 0f, 15f)).GetComponent<Chest>();
        chiefInside.transform.SetParent(chief.transform, true);
        ChestManager.Instance.chests[1] = hut;
        ChestManager.Instance.chests[2] = chiefInside;
        ShrineInteractable shrine = Thing<ShrineInteractable>("Shrine", new Vector3(15f, 0f, -15f)).GetComponent<ShrineInteractable>();
        GameObject cave = Thing<Cave>("Cave", new Vector3(-25f, 0f, 5f));
        Open(host);
        host.ClickGui("All");

        string[] lines = JobTests.Lines(host);
        foreach (string row in new[] { "Animals  1", "Village & cave chests  1", "Chief's chests  1", "Battle shrines  1", "Caves  1" })
            Assert.Contains("button: " + row, lines);
        // The animal is moved after it was found; one frame later a marker must stand at its new
        // position.
        host.Animal.transform.position = new Vector3(-30f, 0f, -25f);
        host.Frames();
        Assert.NotNull(host.MarkerAt(host.Animal.transform.position));

        // Emptying the hut chest's only cell, opening the chief's chest, starting the shrine and
        // disabling the cave each remove that thing's count from its row.
        hut.cells[0] = null;
        chief.alreadyOpened = true;
        shrine.started = true;
        cave.SetActive(false);
        host.Frames(2);
        lines = JobTests.Lines(host);
        foreach (string row in new[] { "Village & cave chests", "Chief's chests", "Battle shrines", "Caves" })
            Assert.Contains("button: " + row, lines);
    }

    [Fact]
    public void CloudsBesideTheMapRenderStayBelowTheMarkers()
    {
        Host host = Before();
        var render = new GameObject("MapRender", typeof(RectTransform), typeof(RawImage));
        // A MapRender sibling is placed under the map parent; the clouds must join the same parent
        // at a lower sibling index than the map, so they draw below the markers.
        render.transform.SetParent(host.Map.mapParent, false);
        host.Map.mapRender = render.GetComponent<RawImage>();
        Open(host);

        Transform clouds = GameObject.Find("ValheimLikeMapsClouds").transform;
        Assert.Equal(host.Map.mapParent, clouds.parent);
        Assert.True(clouds.GetSiblingIndex() < host.Map.map.GetSiblingIndex());
    }

    [Fact]
    public void ZoomedMapKeepsMarkersTheirSizeAndThePanelKeepsItsClicks()
    {
        Host host = Before();
        // With the map scaled 2x, the found village's marker is expected to have a world scale of
        // 1.2.
        host.Map.map.localScale = new Vector3(2f, 2f, 1f);
        Open(host);
        host.Walk(host.Village.transform.position);
        GameObject village = host.MarkerAt(host.Village.transform.position);
        Assert.Equal(1.2f, village.transform.lossyScale.x, 4);

        foreach (Vector2 screen in new[] { new Vector2(1800f, 1000f), new Vector2(1500f, 1000f) })
        {
            // Two clicks at the same point count as a double click; at x = 1800 they land on the
            // panel and must not open the popup, while at x = 1500 they reach the map and do.
            for (int i = 0; i < 2; i++)
            {
                EngineHost.MouseAt(screen);
                EngineHost.Click(0);
                host.Frames();
            }
            Assert.Equal(screen.x < 1600f, JobTests.Lines(host).Contains("New marker"));
        }
    }

    [Fact]
    public void PopupNamesStayOnOneLineAndAnUnnamedMarkerIsMyMarker()
    {
        Host host = Before();
        Open(host);
        // Tabs, newlines and surrounding spaces are cleaned: the leading tab and trailing space
        // go, and the newline plus the two spaces after it become three spaces.
        Assert.Equal("Camp   by lake", JobTests.AddMarker(host, new Vector3(-30f, 0f, 20f), "\tCamp\n  by lake ").name);
        var unnamed = new Vector3(30f, 0f, 40f);
        JobTests.AddMarker(host, unnamed, "");
        EngineHost.MouseAt(host.ScreenOf(unnamed));
        host.Frames();
        // An empty name is shown as "My marker"; 50 m matches the ground distance from the origin
        // to (30, 40), √(30² + 40²) = 50.
        Assert.Contains("My marker  50 m", JobTests.Lines(host));
    }

    [Fact]
    public void MemoryKeepsMarkersFromAnotherIslandSizeAndSavesEachMinuteOnceChanged()
    {
        string config = JobTests.TempDir();
        string file = Path.Combine(config, "ValheimLikeMaps", "seed_3.dat");
        Host host = Before(3, config);
        Open(host);
        host.Walk(new Vector3(150f, 0f, 150f));
        // No file exists 500 frames after exploring, but one does after 605, so the change is
        // saved once on the timer rather than at once.
        host.Frames(500);
        Assert.False(File.Exists(file));
        host.Frames(105);
        Assert.True(File.Exists(file));
        JobTests.AddMarker(host, new Vector3(-30f, 0f, 20f), "Kept");

        host = Before(3, config);
        // The island size changes before the reload; the marker is still loaded, the far explored
        // area (150, 150) is not kept, while the origin still counts as explored.
        MapGenerator.mapChunkSize = 600;
        Open(host);
        Assert.Equal("Kept", host.Plugin.customMarkers.Single().name);
        Assert.False(host.Plugin.fog.IsExplored(new Vector3(150f, 0f, 150f)));
        Assert.True(host.Plugin.fog.IsExplored(Vector3.zero));
    }

    [Fact]
    public void LobbyHighlightFollowsTheTypedSize()
    {
        var host = new Host(JobTests.TempDir(), biggerMap: true);
        host.Menu();
        host.Frames(2);
        TMP_InputField size = GameObject.Find("Setting_Size").GetComponentInChildren<TMP_InputField>();
        string[] White() => Object.FindObjectsOfType<TextMeshProUGUI>()
            .Where(t => t.transform.parent.name.StartsWith("Size_") && t.color == Color.white).Select(t => t.text).ToArray();
        Assert.Equal(new[] { "1x" }, White());
        // Typing 1201 turns the 5x label white; text that is not a number leaves every label
        // unlit.
        size.text = "1201";
        host.Frames();
        Assert.Equal(new[] { "5x" }, White());
        size.text = "big";
        host.Frames();
        Assert.Empty(White());
    }
}
