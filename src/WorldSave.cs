/*
 * Keeps one binary file per world seed holding the fog's explored bytes, the dismissed keys and
 * the custom markers. Save rewrites the whole file from the caller's objects. Load reads the same
 * fields in the same order, so the two methods must change together. It adds what it reads to the
 * collections it is given, without clearing them first.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

// =================== Memory per world seed ===================
public static class WorldSave
{
    // One file per seed, in a folder of the plugin's own beside the config files.
    private static string FileFor(int seed)
    {
        return Path.Combine(Paths.ConfigPath, "ValheimLikeMaps", "seed_" + seed + ".dat");
    }

    public static void Save(int seed, FogLayer fog, HashSet<string> dismissed, List<CustomMarker> markers)
    {
        string path = FileFor(seed);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // BinaryWriter stores strings with their length in UTF-8, so any name comes back as typed.
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The byte count goes first so that Load's ReadBytes takes exactly the explored array.
            w.Write(fog.explored.Length);
            w.Write(fog.explored);
            w.Write(dismissed.Count);
            foreach (string key in dismissed) w.Write(key);
            w.Write(markers.Count);
            foreach (CustomMarker m in markers)
            {
                w.Write(m.name);
                w.Write(m.pos.x);
                w.Write(m.pos.y);
                w.Write(m.pos.z);
                w.Write(m.shape);
                w.Write(m.color);
            }
        }
    }

    public static void Load(int seed, FogLayer fog, HashSet<string> dismissed, List<CustomMarker> markers)
    {
        string path = FileFor(seed);
        // With no file for this seed nothing is touched: the fog keeps its state and the
        // collections stay as passed.
        if (!File.Exists(path)) return;
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            fog.LoadExplored(r.ReadBytes(r.ReadInt32()));
            for (int n = r.ReadInt32(); n > 0; n--) dismissed.Add(r.ReadString());
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                var m = new CustomMarker { name = r.ReadString() };
                m.pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                m.shape = r.ReadInt32();
                m.color = r.ReadInt32();
                markers.Add(m);
            }
        }
    }
}
