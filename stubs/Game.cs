// Stand-in for the game itself: only the members that ValheimLikeMaps calls, as fields that the host
// fills, with behaviour only where a job needs it (the map toggle, the three input handlers that the
// game keys reach, a chest that opens, the spawners' start).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// Flags that the game keeps private and the plugin reads by name.
#pragma warning disable CS0649, CS0169, CS0414

public class Map : MonoBehaviour
{
    public static Map Instance;
    public RectTransform map;
    public RawImage mapRender;
    public Transform markerParent, playerMarkerParent, playerIcon, mapParent;
    public bool active { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleMap()
    {
        active = !active;
        mapParent.gameObject.SetActive(active);
    }
}

public class MapGenerator : MonoBehaviour
{
    public static MapGenerator Instance;
    public static int mapChunkSize = 241;
    public static float worldScale = 1f;
    public float[,] heightMap;
    public TextureData textureData;
}

public class TextureData : ScriptableObject
{
    public enum TerrainType { Water, Sand, Grass, Stone }

    public class Layer
    {
        public TerrainType type;
        public float startHeight;
    }

    public Layer[] layers;
}

public class GameManager : MonoBehaviour
{
    public enum GameState { Loading, Running, GameOver }
    public static GameState state;
    public static int seed;
    public static int GetSeed() => seed;
}

public class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement Instance;
}

public static class InputManager
{
    public static KeyCode map = KeyCode.M;
}

// The game's keys that are not the player's: the map key opens and closes the map.
public class OtherInput : MonoBehaviour
{
    private void Update()
    {
        if (Input.GetKeyDown(InputManager.map)) Map.Instance.ToggleMap();
    }
}

// The movement keys walk the player.
public class PlayerInput : MonoBehaviour
{
    private const float Speed = 6f;

    private void Update()
    {
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        PlayerMovement.Instance.transform.position += new Vector3(x, 0f, z) * (Speed * Time.deltaTime);
    }
}

public class ChatBox : MonoBehaviour
{
    public static ChatBox Instance;
    public bool typing;
    public readonly List<string> messages = new List<string>();

    public void AppendMessage(int fromUser, string message, string fromUsername) => messages.Add(message);

    // Return opens the chat line, and sends it.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) typing = !typing;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    public InventoryItem[] allScriptableItems;
}

public class InventoryItem : ScriptableObject
{
    public Sprite sprite;
    public bool buildable;
}

public class ResourceManager : MonoBehaviour
{
    public static ResourceManager Instance;
    public Dictionary<int, GameObject> list = new Dictionary<int, GameObject>();
    public Dictionary<int, GameObject> builds = new Dictionary<int, GameObject>();
}

public class Hitable : MonoBehaviour
{
    public int hp = 100;
}

public class HitableResource : Hitable
{
    public InventoryItem dropItem;
    public string entityName;
    public int minTier;
}

public class HitableTree : HitableResource
{
}

public class HitableRock : HitableResource
{
}

public class ChestManager : MonoBehaviour
{
    public static ChestManager Instance;
    public Dictionary<int, Chest> chests = new Dictionary<int, Chest>();
}

public class Chest : MonoBehaviour
{
    public InventoryItem[] cells;
}

public class ChiefChestInteract : MonoBehaviour
{
    public bool alreadyOpened;
}

public class LootContainerInteract : MonoBehaviour
{
    private bool opened;

    public void Interact() => opened = true;
}

public class GenerateCamp : MonoBehaviour
{
}

public class Cave : MonoBehaviour
{
}

public class ShrineBoss : MonoBehaviour
{
    public MobType boss;
    private bool started;
}

public class ShrineInteractable : MonoBehaviour
{
    public bool started;
}

public class ShrineRespawn : MonoBehaviour
{
}

public class ShrineGuardian : MonoBehaviour
{
    public Guardian.Type type;
}

public class Guardian : MonoBehaviour
{
    public enum Type { Red, Green, Blue, Yellow }
    private static readonly Color[] colors = { new Color(1f, 0.25f, 0.2f), new Color(0.3f, 0.9f, 0.3f), new Color(0.3f, 0.5f, 1f), new Color(1f, 0.9f, 0.2f) };

    public static Color TypeToColor(Type type) => colors[(int)type];
}

public class TraderInteract : MonoBehaviour
{
}

public class MobManager : MonoBehaviour
{
    public static MobManager Instance;
    public Dictionary<int, Mob> mobs = new Dictionary<int, Mob>();
}

public class Mob : MonoBehaviour
{
    public enum BossType { None, BasicBoss, Gronk }
    public MobType mobType;
    public BossType bossType;
    public Hitable hitable;
}

public class MobType : ScriptableObject
{
    public enum MobBehaviour { Neutral, Enemy, Animal }
    public MobBehaviour behaviour;
}

public class WoodmanBehaviour : MonoBehaviour
{
}

public enum BoatStatus { Missing, Found, Fixed }

public class Boat : MonoBehaviour
{
    public static Boat Instance;
    public BoatStatus status;
    private bool gemsDiscovered;
}

public class LobbySettings : MonoBehaviour
{
    public static LobbySettings Instance;
    public UiSettings difficultySetting;
}

// One row of the lobby's settings; its button is the template for new buttons.
public class UiSettings : MonoBehaviour
{
    public GameObject settingButton;
}

// The spawners place their count of things when they start; `spawned` is what they placed.
public class StructureSpawner : MonoBehaviour
{
    public int nShrines = 1, spawned;

    private void Start() => spawned = nShrines;
}

public class CaveSpawner : MonoBehaviour
{
    public static readonly System.Random random = new System.Random();
    public int minCaves = 1, maxCaves = 2, spawned;

    private void Start() => spawned = random.Next(minCaves, maxCaves + 1);
}

public class CampSpawner : MonoBehaviour
{
    public int minCaves = 1, maxCaves = 2, spawned;

    private void Start() => spawned = CaveSpawner.random.Next(minCaves, maxCaves + 1);
}
