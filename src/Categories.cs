using BepInEx.Configuration;
using UnityEngine;

// =================== Categories and tracked things ===================
public class Category
{
    public string id;
    public string label;
    public string group;
    public Icon icon;
    public Color color;
    public float scale = 1f;
    public bool ignoresClouds;
    public bool dynamic;
    public int order;
    // Dynamic categories sort by this; it starts high so that ResourceCategory can lower it with Mathf.Min.
    public int sortKey = int.MaxValue;
    public ConfigEntry<bool> enabled;
    // found is what the panel shows; foundNext is counted during the refresh pass under way.
    public int found;
    public int foundNext;
}

public class Tracked
{
    public Kind kind;
    public Category cat;
    public Component comp;
    public Vector3 pos;
    public bool moving;
    public string label;
    public string key;
    public MarkerUi ui;
    public bool discovered;
    public Icon icon;
    public Color color;
}

public enum Kind
{
    Village, Cave, BossShrine, BattleShrine, Revive, LootChest, HutChest, ChiefChest, Resource,
    Animal, Boss, Guardian, Boat
}
