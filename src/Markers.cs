using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// =================== Markers on the map ===================
public class MarkerUi
{
    public GameObject go;
    public RectTransform rt;
    public float scale;
}

public class MarkerLayer
{
    // Size of a marker icon in map units at scale 1 and zoom 1.
    private const float IconSize = 24f;

    private readonly List<MarkerUi> all = new List<MarkerUi>();
    private GameObject go;
    private RectTransform root;
    private float unitsPerMeter;
    private float worldSize;

    public void Build(Map map)
    {
        worldSize = MapGenerator.mapChunkSize * MapGenerator.worldScale;
        // The game places its own markers at (x, z) * map width / world size under markerParent.
        unitsPerMeter = map.map.sizeDelta.x / worldSize;

        // Under the game's marker parent: drawn above the clouds, panned and zoomed with the map.
        go = new GameObject("ValheimLikeMapsMarkers", typeof(RectTransform));
        root = (RectTransform)go.transform;
        root.SetParent(map.markerParent, false);
        root.localPosition = Vector3.zero;
        root.localScale = Vector3.one;
    }

    public MarkerUi Create(Icon icon, Color color, string label, float scale)
    {
        GameObject m = new GameObject("ValheimLikeMapsMarker", typeof(RectTransform), typeof(RawImage));
        RectTransform rt = (RectTransform)m.transform;
        rt.SetParent(root, false);
        rt.sizeDelta = new Vector2(IconSize, IconSize);
        RawImage img = m.GetComponent<RawImage>();
        img.texture = icon.tex;
        img.uvRect = icon.uv;
        img.color = color;
        img.raycastTarget = false;

        if (!string.IsNullOrEmpty(label))
        {
            GameObject l = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform lr = (RectTransform)l.transform;
            lr.SetParent(rt, false);
            lr.sizeDelta = new Vector2(IconSize * 6f, IconSize * 0.75f);
            lr.anchoredPosition = new Vector2(0f, -IconSize * 0.9f);
            TextMeshProUGUI text = l.GetComponent<TextMeshProUGUI>();
            text.text = label;
            text.fontSize = 13f;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
        }

        var ui = new MarkerUi { go = m, rt = rt, scale = scale };
        all.Add(ui);
        return ui;
    }

    public void Remove(MarkerUi ui)
    {
        if (ui == null) return;
        all.Remove(ui);
        if (ui.go) UnityEngine.Object.Destroy(ui.go);
    }

    public void SetShown(MarkerUi ui, bool shown, Vector3 worldPos)
    {
        if (ui.go.activeSelf != shown) ui.go.SetActive(shown);
        if (shown) ui.rt.localPosition = new Vector3(worldPos.x, worldPos.z, 0f) * unitsPerMeter;
    }

    public void UpdateScale(Map map, float iconSize)
    {
        // Dividing by the map's zoom keeps markers the same size on screen while the map zooms.
        float zoom = map.map.localScale.x;
        foreach (MarkerUi ui in all) ui.rt.localScale = Vector3.one * (ui.scale * iconSize / zoom);
    }

    public float PixelsPerMeter()
    {
        return unitsPerMeter * root.lossyScale.x;
    }

    /// <summary>The world point under a screen point; false when it lies off the map.</summary>
    public bool ScreenToWorld(Vector2 screen, out Vector3 world)
    {
        Vector3 local = root.InverseTransformPoint(screen);
        world = new Vector3(local.x / unitsPerMeter, 0f, local.y / unitsPerMeter);
        // The world is centred on the origin, as FogLayer assumes.
        return Mathf.Abs(world.x) <= worldSize / 2f && Mathf.Abs(world.z) <= worldSize / 2f;
    }

    /// <summary>Screen distance from the marker's centre; true within its drawn radius.</summary>
    public bool HitTest(MarkerUi ui, Vector2 mouse, out float distance)
    {
        distance = (mouse - (Vector2)ui.rt.position).magnitude;
        return ui.go.activeInHierarchy && distance <= IconSize / 2f * ui.rt.lossyScale.x;
    }

    public void Destroy()
    {
        if (go) UnityEngine.Object.Destroy(go);
        all.Clear();
    }
}
