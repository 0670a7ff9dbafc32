/*
 * Draws a fog-of-war overlay on the game's map and builds the shape textures used for map markers.
 * FogLayer.Build must run first: it sizes the grid and fills four per-pixel arrays, which are a
 * land mask from the height map, a Perlin cloud colour, the explored level and the output pixels.
 * It then places a RawImage over the map render. Reveal and LoadExplored raise or replace explored
 * values and recompute alpha (land × unexplored), setting a dirty flag that ApplyIfDirty consumes
 * with a single texture upload. Icons draws each Shape once from a signed distance function and
 * caches the texture, and Icon pairs a texture with a UV sub-rectangle. CustomMarker holds a
 * marker's plain data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// =================== Clouds / fog of war ===================
public class FogLayer
{
    /// <summary>
    /// Build sets this to twice mapChunkSize rounded up to a power of two, clamped to 512..1024.
    /// For example, 241 gives 482 and then 512, and 700 gives 1400, then 2048, clamped to 1024.
    /// </summary>
    public int Res { get; private set; } = 512;
    /// <summary>
    /// Row-major at py*Res+px; Reveal only ever raises a value, while LoadExplored overwrites the
    /// whole buffer.
    /// </summary>
    public byte[] explored;                       // 0..255 per pixel
    /// <summary>
    /// Multiplies the fog alpha, so low ground stays clear and only land gets clouded.
    /// </summary>
    private float[] land;                         // 1 = land, 0 = water
    /// <summary>
    /// Only the RGB is used; UpdatePixel overwrites alpha from land and explored.
    /// </summary>
    private Color32[] cloud;                      // pre-computed cloud colour per pixel
    /// <summary>
    /// Staging buffer that is copied into tex only by ApplyIfDirty.
    /// </summary>
    private Color32[] pixels;
    private Texture2D tex;
    private GameObject go;
    /// <summary>
    /// Starts true so the first ApplyIfDirty uploads the initial fog.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// The texture covers a worldSize square centred on the world origin (see WorldToPixel).
    /// </summary>
    private float worldSize;

    public void Build(Map map)
    {
        worldSize = MapGenerator.mapChunkSize * MapGenerator.worldScale;
        Res = Mathf.Clamp(Mathf.NextPowerOfTwo(MapGenerator.mapChunkSize * 2), 512, 1024);
        explored = new byte[Res * Res];
        BuildLandMask();
        BuildClouds();
        pixels = new Color32[Res * Res];
        tex = new Texture2D(Res, Res, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            name = "ValheimLikeMapsClouds"
        };
        // Fills pixels from cloud, land and explored before the overlay object exists, so the
        // first upload is already complete.
        RebuildAll();

        // Overlay on the game's actual map plane: same rect, same place in the
        // hierarchy, just above it and below the markers.
        RawImage mr = map.mapRender;
        Transform parent = mr.transform;

        // In the zoom panel the marker container is a child of the map
        // plane itself, so clouds go AS a child of the map (contained by
        // its mask, behind the markers). In the small overview the
        // container is a sibling, so a child of the plane would be hidden
        // behind it. When both live under the same map plane we are in the
        // zoom panel; otherwise use the sibling scheme so clouds never
        // cover the overview markers.
        bool insideMap = parent == map.map.transform || map.markerParent.IsChildOf(parent) || parent.parent == null;

        go = new GameObject("ValheimLikeMapsClouds", typeof(RectTransform), typeof(RawImage));
        RawImage img = go.GetComponent<RawImage>();
        img.texture = tex;
        // Copied once, so the fog samples the same part of its texture as the map render samples
        // of the map.
        img.uvRect = mr.uvRect;
        img.raycastTarget = false;
        RectTransform rt = (RectTransform)go.transform;
        if (insideMap)
        {
            rt.SetParent(parent, false);
            rt.SetSiblingIndex(0);       // first child: behind receivers and markers
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }
        else
        {
            RectTransform src = (RectTransform)parent;
            rt.SetParent(parent.parent, false);
            // Placed directly after the map plane, so it draws over the plane; the rect values
            // copied below make it cover the same area.
            rt.SetSiblingIndex(parent.GetSiblingIndex() + 1);
            rt.anchorMin = src.anchorMin;
            rt.anchorMax = src.anchorMax;
            rt.pivot = src.pivot;
            rt.sizeDelta = src.sizeDelta;
            rt.anchoredPosition3D = src.anchoredPosition3D;
            rt.localScale = src.localScale;
            rt.localRotation = src.localRotation;
        }
        // Hard guarantee: the fog must never paint over the markers, whichever
        // branch placed it or whatever the hierarchy above it looks like.
        KeepBelow(rt, map.markerParent);
        KeepBelow(rt, map.playerMarkerParent);
        if (map.playerIcon != null) KeepBelow(rt, map.playerIcon);
        ValheimLikeMapsPlugin.LogInfo("Clouds placed " + (insideMap ? "inside" : "next to") + " '" + Path(parent) + "'. Markers: '"
            + Path(map.markerParent) + "'. Zoom: '" + Path(map.map.transform) + "'.");
    }

    // UI draws later siblings on top: the fog must sit at or before the
    // sibling of its parent that holds the markers.
    private static void KeepBelow(Transform fog, Transform other)
    {
        // Nothing can be done if the target sits under the fog itself or outside the fog's parent.
        if (fog == null || other == null || other.IsChildOf(fog)) return;
        Transform parent = fog.parent;
        if (parent == null || !other.IsChildOf(parent)) return;
        Transform anc = other;
        while (anc.parent != parent) anc = anc.parent;
        if (anc == fog) return;
        if (anc.GetSiblingIndex() < fog.GetSiblingIndex())
        {
            // Taking the ancestor's index shifts that ancestor one place later. For example, fog
            // at 3 and markers at 1 become fog at 1 and markers at 2, so the markers draw after
            // the fog.
            fog.SetSiblingIndex(anc.GetSiblingIndex());
            ValheimLikeMapsPlugin.LogInfo("Moved clouds under '" + anc.name + "' so its markers stay visible.");
        }
    }

    private static string Path(Transform t)
    {
        // Unity's bool conversion means a destroyed transform also prints as "null"; the loop
        // prepends each parent to give a slash path.
        string s = t ? t.name : "null";
        var p = t ? t.parent : null;
        while (p != null) { s = p.name + "/" + s; p = p.parent; }
        return s;
    }

    public void Destroy()
    {
        // Both are created in Build; the checks let this run even if Build never finished.
        if (go) UnityEngine.Object.Destroy(go);
        if (tex) UnityEngine.Object.Destroy(tex);
    }

    private void BuildLandMask()
    {
        // Antialiased land mask so the fogged/land border is not a hard
        // pixel staircase.
        land = new float[Res * Res];
        float[,] hm = MapGenerator.Instance.heightMap;
        int n = hm.GetLength(0);
        TextureData.Layer[] layers = MapGenerator.Instance.textureData.layers;
        // Stays negative infinity when the first layer is not water or when every layer is water;
        // land is then 1 everywhere and the whole map starts fogged.
        float threshold = float.NegativeInfinity;
        for (int i = 0; i < layers.Length; i++)
        {
            if (layers[i].type != TextureData.TerrainType.Water)
            {
                if (i <= 0) break;       // water is the first layer
                // The coast counts as land only 0.1 above the start height of the first non-water
                // layer.
                threshold = layers[i].startHeight + 0.1f;
                break;
            }
        }
        for (int py = 0; py < Res; py++)
        {
            // Maps pixel centres into height-map index space. With Res 512 and n 241, py=0 gives
            // about -0.265, which SampleHeight clamps to 0.
            float fi = ((py + 0.5f) / Res) * n - 0.5f;
            for (int px = 0; px < Res; px++)
            {
                float fj = ((px + 0.5f) / Res) * n - 0.5f;
                float h = SampleHeight(hm, n, fj, fi);
                // SmoothStep over ±0.012 of height around the threshold gives a soft fog edge
                // instead of a hard staircase.
                land[py * Res + px] = float.IsNegativeInfinity(threshold)
                    ? 1f
                    : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - 0.012f, threshold + 0.012f, h));
            }
        }
    }

    private static float SampleHeight(float[,] hm, int n, float fj, float fi)
    {
        // Clamping to n-1.001 keeps j+1 and the row pair within bounds after truncation.
        fj = Mathf.Clamp(fj, 0f, n - 1.001f);
        fi = Mathf.Clamp(fi, 0f, n - 1.001f);
        int j = (int)fj, i = (int)fi;
        float tx = fj - j, tz = fi - i;
        // Texture rows run opposite to the map's second index, so row i reads n-1-i and its upper
        // neighbour n-2-i; the first index is x.
        float a = hm[j, n - 1 - i], b = hm[j + 1, n - 1 - i], c = hm[j, n - 2 - i], d = hm[j + 1, n - 2 - i];
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
    }

    private void BuildClouds()
    {
        cloud = new Color32[Res * Res];
        Color top = new Color(0.90f, 0.92f, 0.95f);
        Color bottom = new Color(0.56f, 0.60f, 0.68f);
        for (int py = 0; py < Res; py++)
            for (int px = 0; px < Res; px++)
            {
                float u = (float)px / Res, v = (float)py / Res;
                // Four octaves of Perlin noise, with amplitude halving and frequency ×2.1. Fixed
                // offsets give the same pattern on every build.
                float n = 0f, a = 0.5f, f = 6f;
                for (int o = 0; o < 4; o++)
                {
                    n += a * Mathf.PerlinNoise(37.1f + u * f, 91.7f + v * f);
                    a *= 0.5f; f *= 2.1f;
                }
                // The sum lies below about 0.94; remapping 0.2..0.85 to 0..1 stretches the
                // contrast before blending the two greys.
                n = Mathf.Clamp01((n - 0.2f) / 0.65f);
                cloud[py * Res + px] = Color.Lerp(bottom, top, n);
            }
    }

    public void RebuildAll()
    {
        if (pixels == null) return;
        for (int i = 0; i < pixels.Length; i++) UpdatePixel(i);
        dirty = true;
    }

    private void UpdatePixel(int i)
    {
        Color32 c = cloud[i];
        // Fully fogged land gives 0.98×255 = 249.9, stored as 249, so the map stays faintly
        // visible; explored 255 or water gives 0.
        float alpha = land[i] * (1f - explored[i] / 255f) * 0.98f;
        c.a = (byte)(alpha * 255f);
        pixels[i] = c;
    }

    public void ApplyIfDirty()
    {
        // Skips the costly full-texture upload on frames where nothing was revealed.
        if (!dirty || tex == null) return;
        dirty = false;
        tex.SetPixels32(pixels);
        tex.Apply(false);
    }

    private void WorldToPixel(Vector3 pos, out float px, out float py)
    {
        // With worldSize 1000 and Res 512, x = 250 maps to (0.25 + 0.5) × 512 = 384.
        px = (pos.x / worldSize + 0.5f) * Res;
        py = (pos.z / worldSize + 0.5f) * Res;
    }

    /// <summary>Clears the cloud around a world position. Returns true if anything changed.</summary>
    public bool Reveal(Vector3 pos, float radius)
    {
        WorldToPixel(pos, out float cx, out float cy);
        // The inner 72% of the radius clears fully and the rest fades out. For example, radius 50,
        // worldSize 1000 and Res 512 give rPx 25.6 and full 18.4; a pixel at d 22 has t ≈ 0.5,
        // giving strength 0.5 and byte 127.
        float rPx = radius / worldSize * Res;
        float full = rPx * 0.72f;
        // Clamping the bounding box to the texture lets reveals near or past the edge clip instead
        // of indexing out of range.
        int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - rPx)), x1 = Mathf.Min(Res - 1, Mathf.CeilToInt(cx + rPx));
        int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - rPx)), y1 = Mathf.Min(Res - 1, Mathf.CeilToInt(cy + rPx));
        bool changed = false;
        for (int py = y0; py <= y1; py++)
        {
            float dy = py + 0.5f - cy;
            for (int px = x0; px <= x1; px++)
            {
                float d = Mathf.Sqrt((px + 0.5f - cx) * (px + 0.5f - cx) + dy * dy);
                if (d >= rPx) continue;
                float strength = d <= full ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (d - full) / (rPx - full));
                byte b = (byte)(strength * 255f);
                int i = py * Res + px;
                // Keeps the maximum, so a weaker or repeated reveal never re-fogs and only real
                // increases are recomputed.
                if (b > explored[i])
                {
                    explored[i] = b;
                    UpdatePixel(i);
                    changed = true;
                }
            }
        }
        if (changed) dirty = true;
        return changed;
    }

    public bool IsExplored(Vector3 pos)
    {
        WorldToPixel(pos, out float fx, out float fy);
        // Uses a point sample with no interpolation. Positions off the texture count as explored,
        // and 110 of 255 (about 43%) is the cut-off.
        int px = (int)fx, py = (int)fy;
        if (px < 0 || py < 0 || px >= Res || py >= Res) return true;
        return explored[py * Res + px] >= 110;
    }

    public void LoadExplored(byte[] data)
    {
        // Data sized for another Res is ignored, leaving the current explored state as it is.
        if (data == null || data.Length != explored.Length) return;
        Buffer.BlockCopy(data, 0, explored, 0, data.Length);
        RebuildAll();
    }
}

// =================== Icons ===================
public class Icon
{
    public Texture tex;
    public Rect uv = new Rect(0, 0, 1, 1);

    public Icon(Texture t) { tex = t; }
    public Icon(Texture t, Rect r) { tex = t; uv = r; }

    public static Icon FromSprite(Sprite s)
    {
        if (s == null || s.texture == null) return null;
        Texture2D t = s.texture;
        Rect r = s.textureRect;
        // Normalises the sprite's pixel rect by the atlas size; rect (64,0,32,32) in a 256×128
        // atlas gives (0.25, 0, 0.125, 0.25).
        return new Icon(t, new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height));
    }
}

public enum Shape
{
    Circle, Ring, Square, Diamond, Triangle, Star, Plus, Cross, House, Cave, Stickman, Flag
}

/// <summary>White shapes with a dark outline, generated with signed distance fields.</summary>
public static class Icons
{
    public static Texture2D White { get; private set; }
    private static readonly Dictionary<Shape, Texture2D> shapes = new Dictionary<Shape, Texture2D>();

    public static readonly Color[] CustomColors =
    {
        new Color(1f, 1f, 1f),
        new Color(1f, 0.32f, 0.30f),
        new Color(1f, 0.62f, 0.20f),
        new Color(1f, 0.90f, 0.25f),
        new Color(0.45f, 0.90f, 0.35f),
        new Color(0.35f, 0.80f, 1f),
        new Color(0.55f, 0.50f, 1f),
        new Color(1f, 0.50f, 0.85f)
    };

    public static void Init()
    {
        if (White == null)
        {
            // A 1×1 white texture kept across scene loads; the null check makes repeated calls
            // harmless.
            White = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            White.SetPixel(0, 0, Color.white);
            White.Apply();
            UnityEngine.Object.DontDestroyOnLoad(White);
        }
    }

    public static Icon Get(Shape s)
    {
        // The t == null test also catches a cached texture that Unity has destroyed, and
        // regenerates it.
        if (!shapes.TryGetValue(s, out Texture2D t) || t == null)
        {
            t = Draw(s);
            shapes[s] = t;
        }
        // A fresh Icon on each call, all sharing one cached texture.
        return new Icon(t);
    }

    // Item icon from the game's own item database, found via the item name.
    public static Icon FromItemName(params string[] names)
    {
        // Names are tried in order and the first case-insensitive match wins; any exception and
        // any missing database give null.
        try
        {
            InventoryItem[] all = ItemManager.Instance?.allScriptableItems;
            if (all == null) return null;
            foreach (string n in names)
            {
                foreach (InventoryItem it in all)
                {
                    if (it == null || it.sprite == null) continue;
                    if (string.Equals(it.name, n, StringComparison.OrdinalIgnoreCase))
                        return Icon.FromSprite(it.sprite);
                }
            }
        }
        catch { }
        return null;
    }

    private static Texture2D Draw(Shape s)
    {
        const int S = 64;
        Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        Color32[] p = new Color32[S * S];
        Color outline = new Color(0.08f, 0.08f, 0.10f);
        // One texel spans 2/S in the [-1,1] space, so the antialias ramp is 1.25 texels wide.
        float edge = 1.25f / S * 2f;                     // antialiasing width
        float outlineWidth = s == Shape.Stickman ? 0.09f : 0.16f;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Texel centres mapped to -1..1 with y up, the space every Sdf shape is drawn in.
                Vector2 p0 = new Vector2((x + 0.5f) / S * 2f - 1f, (y + 0.5f) / S * 2f - 1f);
                float d = Sdf(s, p0);
                float shape = Mathf.Clamp01(0.5f - d / edge);
                // Shifting the distance by outlineWidth makes only the interior deeper than that
                // white, leaving a dark band inside the edge. Circle centre: d = -0.8 gives alpha
                // 1 and white.
                float outl = Mathf.Clamp01(0.5f - (d + outlineWidth) / edge);
                Color c = Color.Lerp(outline, Color.white, outl);
                c.a = shape;
                p[y * S + x] = c;
            }
        t.SetPixels32(p);
        t.Apply();
        UnityEngine.Object.DontDestroyOnLoad(t);
        return t;
    }

    private static float Sdf(Shape s, Vector2 p)
    {
        switch (s)
        {
            case Shape.Circle:
                return p.magnitude - 0.80f;
            case Shape.Ring:
                return Mathf.Abs(p.magnitude - 0.62f) - 0.28f;
            case Shape.Square:
                return Box(p, new Vector2(0.62f, 0.62f)) - 0.14f;
            case Shape.Diamond:
                // Scaling by 1/√2 turns the L1 expression into a true distance to the diamond's
                // edges.
                return (Mathf.Abs(p.x) + Mathf.Abs(p.y) - 0.95f) * 0.7071f;
            case Shape.Triangle:
                return Tri(new Vector2(p.x, p.y + 0.20f), 0.88f);
            case Shape.Star:
                return Star(new Vector2(p.x, p.y + 0.06f), 0.98f, 0.45f);
            case Shape.Plus:
                return Mathf.Min(Box(p, new Vector2(0.88f, 0.30f)), Box(p, new Vector2(0.30f, 0.88f)));
            case Shape.Cross:
            {
                // rotate 45 degrees, draw a plus
                Vector2 r = new Vector2(p.x + p.y, p.y - p.x) * 0.7071f;
                return Mathf.Min(Box(r, new Vector2(0.95f, 0.24f)), Box(r, new Vector2(0.24f, 0.95f)));
            }
            case Shape.House:
            {
                float body = Box(p - new Vector2(0f, -0.45f), new Vector2(0.60f, 0.45f));
                // Stretching y by 1.7 flattens the triangle into a roof, and dividing by 1.7
                // brings the distance back near the right scale.
                float roof = Tri(new Vector2(p.x, (p.y - 0.12f) * 1.7f), 0.95f) / 1.7f;
                return Mathf.Min(body, roof);
            }
            case Shape.Cave:
            {
                // half disc with a hole cut out at its base
                Vector2 q = p - new Vector2(0f, -0.45f);
                // Intersecting with -q.y keeps only the upper half of the disc; the hole reaches
                // 0.10 below the base so the cut opens through it.
                float rock = Mathf.Max(q.magnitude - 0.95f, -q.y);
                float hole = Mathf.Max(q.magnitude - 0.45f, -q.y - 0.10f);
                // Taking the max with the negated hole subtracts it from the rock.
                return Mathf.Max(rock, -hole);
            }
            case Shape.Stickman:
            {
                float head = (p - new Vector2(0f, 0.58f)).magnitude - 0.30f;
                float body = Seg(p, new Vector2(0f, 0.30f), new Vector2(0f, -0.28f)) - 0.16f;
                float arms = Mathf.Min(Seg(p, new Vector2(0f, 0.12f), new Vector2(-0.50f, -0.12f)), Seg(p, new Vector2(0f, 0.12f), new Vector2(0.50f, -0.12f))) - 0.16f;
                float legs = Mathf.Min(Seg(p, new Vector2(0f, -0.28f), new Vector2(-0.40f, -0.90f)), Seg(p, new Vector2(0f, -0.28f), new Vector2(0.40f, -0.90f))) - 0.16f;
                return Mathf.Min(Mathf.Min(head, body), Mathf.Min(arms, legs));
            }
            case Shape.Flag:
            {
                float pole = Box(p - new Vector2(-0.6f, 0f), new Vector2(0.12f, 0.92f));
                float cloth = Box(p - new Vector2(0.05f, 0.42f), new Vector2(0.55f, 0.42f));
                return Mathf.Min(pole, cloth);
            }
        }
        // Shapes without a case fall back to a circle.
        return p.magnitude - 0.8f;
    }

    // ---- SDF primitives ----
    private static float Seg(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 pa = p - a, ba = b - a;
        // Projects p onto the segment with h clamped to 0..1, so points past either end measure to
        // that endpoint.
        float h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
        return (pa - ba * h).magnitude;
    }

    private static float Box(Vector2 p, Vector2 b)
    {
        Vector2 d = new Vector2(Mathf.Abs(p.x) - b.x, Mathf.Abs(p.y) - b.y);
        Vector2 outside = new Vector2(Mathf.Max(d.x, 0f), Mathf.Max(d.y, 0f));
        // Outside the box this is the Euclidean distance to the nearest edge; inside, it is the
        // negative distance to the closest side.
        return outside.magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0f);
    }

    private static float Tri(Vector2 p, float r)
    {
        // k is √3. The abs on x mirrors the triangle about its vertical axis, and the conditional
        // reflection folds points across the slanted edge before measuring to the base.
        const float k = 1.7320508f;
        p.x = Mathf.Abs(p.x) - r;
        p.y = p.y + r / k;
        if (p.x + k * p.y > 0f) p = new Vector2(p.x - k * p.y, -k * p.x - p.y) / 2f;
        p.x -= Mathf.Clamp(p.x, -2f * r, 0f);
        return -p.magnitude * Mathf.Sign(p.y);
    }

    private static float Star(Vector2 p, float r, float rf)
    {
        // Cos and sin of 36°. The reflections fold any point into one tip's wedge; rf scales the
        // inner vertex between tips.
        const float k1x = 0.809017f, k1y = 0.58778524f;
        Vector2 k2 = new Vector2(-k1x, -k1y);
        p.x = Mathf.Abs(p.x);
        p -= 2f * Mathf.Max(Vector2.Dot(new Vector2(k1x, -k1y), p), 0f) * new Vector2(k1x, -k1y);
        p -= 2f * Mathf.Max(Vector2.Dot(k2, p), 0f) * k2;
        p.x = Mathf.Abs(p.x);
        p.y -= r;
        Vector2 ba = rf * new Vector2(k1y, k1x) - new Vector2(0f, 1f);
        float h = Mathf.Clamp(Vector2.Dot(p, ba) / Vector2.Dot(ba, ba), 0f, r);
        return (p - ba * h).magnitude * Mathf.Sign(p.y * ba.x - p.x * ba.y);
    }
}

public class CustomMarker
{
    public string name = "";
    public Vector3 pos;
    public int shape;
    public int color;
    public MarkerUi ui;
}
