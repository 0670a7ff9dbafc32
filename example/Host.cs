using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// =================== The host ===================
// Plays BepInEx (loads the plugin on a manager object), the engine (frames, mouse, keys, clicks on
// the GUI's text) and the game (the lobby, and a small island world with a map and a player). All
// results come from the plugin; the host only builds inputs and reads what is on screen.
public class Host
{
    public const int ChunkSize = 241;
    public const float WorldScale = 4f;
    public const float MapWidth = 1000f;
    public static readonly Vector2 MapCentre = new Vector2(960f, 540f);

    public readonly ValheimLikeMapsPlugin Plugin;
    public Map Map;
    public PlayerMovement Player;
    public ChatBox Chat;
    public GameObject Village, LootChest, Tree, Rock, Animal, Boss, Table;

    // BepInEx's part: a fresh engine, the config folder, the plugin list, and the plugin added to
    // its manager object.
    public Host(string configPath, bool biggerMap = false)
    {
        EngineHost.Reset();
        Paths.ConfigPath = configPath;
        Chainloader.PluginInfos.Clear();
        if (biggerMap) Chainloader.PluginInfos[BiggerMapLobby.BiggerMapId] = new PluginInfo();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<ValheimLikeMapsPlugin>();
        Chainloader.PluginInfos["rentaren.valheimlikemaps"] = new PluginInfo { Instance = Plugin };
    }

    public void Frames(int n = 1)
    {
        for (int i = 0; i < n; i++) EngineHost.Frame(0.1f);
    }

    private static RectTransform Ui(string name, Transform parent, float w = 0f, float h = 0f)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI t = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    // =================== The lobby ("Menu" scene), with BiggerMap's rows ===================
    public void Menu()
    {
        SceneManager.LoadScene("Menu");
        RectTransform lobbyInfo = Ui("LobbyInfo", Ui("Canvas", null, 1920f, 1080f), 350f, 500f);
        LobbySettings.Instance = lobbyInfo.gameObject.AddComponent<LobbySettings>();
        RectTransform rows = Ui("Settings", lobbyInfo, 330f, 480f);
        rows.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 4f;
        Ui("Line", rows, 300f, 2f);
        Text("TextSeed", rows, "Seed").fontSize = 24f;
        RectTransform difficulty = Ui("Setting_Difficulty", rows);
        RectTransform button = Ui("Button", difficulty, 80f, 30f);
        button.gameObject.AddComponent<Button>();
        Text("Text", button, "Normal").fontSize = 20f;
        LobbySettings.Instance.difficultySetting = difficulty.gameObject.AddComponent<UiSettings>();
        LobbySettings.Instance.difficultySetting.settingButton = button.gameObject;
        Ui("Setting_Gamemdoe (1)", rows);
        foreach (string row in new[] { "Size", "Shrine", "House", "Structure", "CaveMin", "CaveMax", "CampMin", "CampMax" })
            Ui("Input", Ui("Setting_" + row, rows)).gameObject.AddComponent<TMP_InputField>().text = row == "Size" ? "241" : "3";
    }

    // =================== A small island world ===================
    public void World(int seed)
    {
        SceneManager.LoadScene("Game");
        GameManager.seed = seed;
        GameManager.state = GameManager.GameState.Running;
        MapGenerator.mapChunkSize = ChunkSize;
        MapGenerator.worldScale = WorldScale;

        var game = new GameObject("GameManagers");
        MapGenerator.Instance = game.AddComponent<MapGenerator>();
        MapGenerator.Instance.heightMap = Island();
        MapGenerator.Instance.textureData = new TextureData
        {
            layers = new[]
            {
                new TextureData.Layer { type = TextureData.TerrainType.Water, startHeight = 0f },
                new TextureData.Layer { type = TextureData.TerrainType.Sand, startHeight = 0.3f },
                new TextureData.Layer { type = TextureData.TerrainType.Grass, startHeight = 0.45f },
            }
        };
        InventoryItem birch = Item("Birch Wood"), iron = Item("Iron"), oakTable = Item("Oak Table");
        ItemManager.Instance = game.AddComponent<ItemManager>();
        ItemManager.Instance.allScriptableItems = new[] { Item("Wood"), birch, Item("Oak Wood"), iron, oakTable };
        ResourceManager.Instance = game.AddComponent<ResourceManager>();
        ChestManager.Instance = game.AddComponent<ChestManager>();
        MobManager.Instance = game.AddComponent<MobManager>();
        ChatBox.Instance = Chat = game.AddComponent<ChatBox>();
        game.AddComponent<OtherInput>();

        var player = new GameObject("Player");
        Player = PlayerMovement.Instance = player.AddComponent<PlayerMovement>();
        player.AddComponent<PlayerInput>();

        // The map: a screen-space canvas, the panel that opens and closes, the zoomable plane with
        // the game's marker parents under it.
        Map = Map.Instance = new GameObject("Map").AddComponent<Map>();
        RectTransform canvas = Ui("MapCanvas", null, 1920f, 1080f);
        canvas.localPosition = new Vector3(MapCentre.x, MapCentre.y, 0f);
        Map.mapParent = Ui("MapPanel", canvas);
        Map.mapParent.gameObject.SetActive(false);
        Map.map = Ui("MapPlane", Map.mapParent, MapWidth, MapWidth);
        Map.mapRender = Map.map.gameObject.AddComponent<RawImage>();
        Map.markerParent = Ui("Markers", Map.map);
        Map.playerMarkerParent = Ui("PlayerMarkers", Map.map);
        Map.playerIcon = Ui("PlayerIcon", Map.playerMarkerParent);

        Village = Thing("Village", new Vector3(110f, 0f, 70f), typeof(GenerateCamp));
        LootChest = Thing("LootChest", new Vector3(60f, 0f, -140f), typeof(LootContainerInteract));
        Tree = Resource("Tree", new Vector3(-70f, 0f, 120f), typeof(HitableTree), birch);
        Rock = Resource("Rock", new Vector3(150f, 0f, -40f), typeof(HitableRock), iron);
        Rock.GetComponent<HitableRock>().minTier = 2;
        Table = Resource("Table", new Vector3(5f, 0f, 5f), typeof(HitableTree), oakTable);
        ResourceManager.Instance.builds[Table.GetInstanceID()] = Table;
        Animal = Creature("Cow", new Vector3(-40f, 0f, -160f), Mob.BossType.None);
        Boss = Creature("Big Chunk", new Vector3(0f, 0f, 210f), Mob.BossType.BasicBoss);
    }

    // A round island in the middle of the sea; heightMap[x, y] lies at world x, z = -y.
    private static float[,] Island()
    {
        var h = new float[ChunkSize, ChunkSize];
        float c = (ChunkSize - 1) / 2f;
        for (int x = 0; x < ChunkSize; x++)
            for (int y = 0; y < ChunkSize; y++)
                h[x, y] = Mathf.Clamp01(1f - new Vector2(x - c, y - c).magnitude / (ChunkSize * 0.4f));
        return h;
    }

    private static InventoryItem Item(string name) => new InventoryItem { name = name };

    private static GameObject Thing(string name, Vector3 pos, System.Type type)
    {
        var go = new GameObject(name, type);
        go.transform.position = pos;
        return go;
    }

    private GameObject Resource(string name, Vector3 pos, System.Type type, InventoryItem drop)
    {
        GameObject go = Thing(name, pos, type);
        go.GetComponent<HitableResource>().dropItem = drop;
        ResourceManager.Instance.list[go.GetInstanceID()] = go;
        return go;
    }

    private GameObject Creature(string name, Vector3 pos, Mob.BossType boss)
    {
        GameObject go = Thing(name, pos, typeof(Mob));
        Mob mob = go.GetComponent<Mob>();
        mob.mobType = new MobType { name = name, behaviour = MobType.MobBehaviour.Animal };
        mob.bossType = boss;
        mob.hitable = go.AddComponent<Hitable>();
        MobManager.Instance.mobs[go.GetInstanceID()] = mob;
        return go;
    }

    // =================== Playing ===================
    // The map key, as the player presses it; the plugin sees the map open from the next frame.
    public void ToggleMap()
    {
        EngineHost.Press(InputManager.map);
        Frames(2);
    }

    public void Walk(Vector3 to)
    {
        Player.transform.position = to;
        Frames(3);
    }

    // Where the game draws a world point on screen: (x, z) * map width / world size, from the
    // marker parent.
    public Vector2 ScreenOf(Vector3 world) =>
        Map.markerParent.TransformPoint(new Vector3(world.x, world.z, 0f) * (Map.map.sizeDelta.x / (ChunkSize * WorldScale)));

    public void ClickMap(Vector3 world, int button = 0)
    {
        EngineHost.MouseAt(ScreenOf(world));
        EngineHost.Click(button);
        Frames();
    }

    public void DoubleClickMap(Vector3 world)
    {
        ClickMap(world);
        ClickMap(world);
    }

    // The click acts while the GUI is drawn; the next frame shows its result.
    public void ClickGui(string text, int n = 0)
    {
        EngineHost.ClickGui(text, n);
        Frames(2);
    }

    public void Press(KeyCode key)
    {
        EngineHost.Press(key);
        Frames();
    }

    public void TypeText(string text)
    {
        EngineHost.TypeText(text);
        Frames();
    }

    public string Screen => string.Join("\n", EngineHost.Drawn);

    // The plugin's marker drawn on the map at a world point, if any.
    public GameObject MarkerAt(Vector3 world) => Object.FindObjectsOfType<RawImage>()
        .Where(i => i.name == "ValheimLikeMapsMarker" && (ScreenOf(world) - (Vector2)i.transform.position).magnitude < 0.5f)
        .Select(i => i.gameObject).FirstOrDefault();
}
