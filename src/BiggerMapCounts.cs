/*
 * Copies island counts from BiggerMap's static patch fields into the game's spawners just before
 * each spawner's Start runs. The Active property looks up the seven fields by reflection once and
 * caches the result. Each Harmony prefix then reads its fields through Get and overwrites a
 * spawner value only when the read value is positive.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

// Applies BiggerMap's island counts, read from its patch fields, to the structure, cave and camp
// spawners before they start.
internal static class BiggerMapCounts
{
    private static bool? active;
    private static System.Reflection.FieldInfo shrine, house, structure, caveMin, caveMax, campMin, campMax;

    private static bool Active
    {
        get
        {
            if (active.HasValue) return active.Value;
            // Cached as false before any lookup, so a missing plugin, type or field leaves the
            // integration off without retrying on later spawners.
            active = false;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(BiggerMapLobby.BiggerMapId)) return false;
            Type type = AccessTools.TypeByName("BiggerMap.BiggerMapPatch");
            if (type == null) return false;
            shrine = AccessTools.Field(type, "_shrineCount");
            house = AccessTools.Field(type, "_houseCount");
            structure = AccessTools.Field(type, "_structureCount");
            caveMin = AccessTools.Field(type, "_caveMin");
            caveMax = AccessTools.Field(type, "_caveMax");
            campMin = AccessTools.Field(type, "_campMin");
            campMax = AccessTools.Field(type, "_campMax");
            // True only when all seven fields resolved, so the prefixes can read any of them
            // without null checks.
            active = shrine != null && house != null && structure != null && caveMin != null
                && caveMax != null && campMin != null && campMax != null;
            return active.Value;
        }
    }

    private static int Get(System.Reflection.FieldInfo f)
    {
        // A non-int value or a failed read gives 0, which every prefix treats as keeping the
        // spawner's own value.
        try { return f.GetValue(null) is int v ? v : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Last priority makes this prefix run after other prefixes on Start, so these counts are the
    /// ones the spawner sees.
    /// </summary>
    [HarmonyPatch(typeof(StructureSpawner), "Start")]
    [HarmonyPriority(Priority.Last)]
    private static class StructurePatch
    {
        private static void Prefix(StructureSpawner __instance)
        {
            if (!Active) return;
            // The three structure spawners are told apart by GameObject name and all take their
            // count in nShrines; any other name is left unchanged.
            System.Reflection.FieldInfo field = __instance.name switch
            {
                "ShrineGenerator" => shrine,
                "HouseGen" => house,
                "StructureGen" => structure,
                _ => null,
            };
            if (field == null) return;
            int count = Get(field);
            if (count > 0) __instance.nShrines = count;
        }
    }

    [HarmonyPatch(typeof(CaveSpawner), "Start")]
    [HarmonyPriority(Priority.Last)]
    private static class CavePatch
    {
        private static void Prefix(CaveSpawner __instance)
        {
            if (!BiggerMapCounts.Active) return;
            int min = Get(caveMin), max = Get(caveMax);
            if (min > 0) __instance.minCaves = min;
            // Max is raised to at least the current minimum, e.g. min 6 and max 4 give maxCaves 6.
            if (max > 0) __instance.maxCaves = Math.Max(max, __instance.minCaves);
        }
    }

    [HarmonyPatch(typeof(CampSpawner), "Start")]
    [HarmonyPriority(Priority.Last)]
    private static class CampPatch
    {
        private static void Prefix(CampSpawner __instance)
        {
            if (!BiggerMapCounts.Active) return;
            int min = Get(campMin), max = Get(campMax);
            if (min > 0) __instance.minCaves = min;
            // Same clamping as the cave prefix, applied to the camp spawner's fields.
            if (max > 0) __instance.maxCaves = Math.Max(max, __instance.minCaves);
        }
    }
}
