/*
 * Plays one session: in the lobby it clicks the 2.5x size preset and prints the size field and the
 * preset labels drawn white; on the seed-1234 island it opens the map, walks, double-clicks a
 * point, types a name, presses Return and prints the drawn map panel.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

// =================== The start ===================
// BepInEx loads the plugin; the player visits the lobby with BiggerMap, then plays a small island.
string config = Path.Combine(Path.GetTempPath(), "ValheimLikeMaps-example");
// Deleting the folder leaves no seed file from an earlier run, since WorldSave reads and writes
// under Paths.ConfigPath, which the host sets to this folder.
if (Directory.Exists(config)) Directory.Delete(config, true);
var host = new Host(config, biggerMap: true);

host.Menu();
host.Frames(3);
GameObject.Find("Size_2.5").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
host.Frames();
TMP_InputField size = GameObject.Find("Setting_Size").GetComponentInChildren<TMP_InputField>();
string white = string.Join(", ", UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
    .Where(t => t.transform.parent.name.StartsWith("Size_") && t.color == Color.white).Select(t => t.text));
Console.WriteLine($"Lobby: the 2.5x preset wrote {size.text} into the size field; white: {white}");

host.World(seed: 1234);
host.Frames(3);
Console.WriteLine("Chat: " + host.Chat.messages.Last());
host.ToggleMap();
host.Walk(new Vector3(90f, 0f, 40f));
host.Walk(new Vector3(-60f, 0f, -120f));
host.DoubleClickMap(new Vector3(-100f, 0f, 30f));
host.TypeText("Camp by the lake");
host.Press(KeyCode.Return);
host.Frames(2);
Console.WriteLine("Map panel:");
foreach (string line in host.Screen.Split('\n')) Console.WriteLine("  " + line);
EngineHost.Quit();
