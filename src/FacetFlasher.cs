using UnityEngine;

namespace DistractionGrenade;

/// <summary>
/// Flashes a coarse grid of coloured cells on an emission texture, and can point
/// spot lights out of the cells it lights.
/// </summary>
public class FacetFlasher : MonoBehaviour
{
    public const int Columns = 10;
    public const int Rows = 6;

    public float Interval = 0.09f;
    public int PerFlash = 6;
    public float Fade = 0.5f;

    private Texture2D map;
    private bool ownMap;
    private int x0, y0, cellW, cellH;   // where this map lives in a shared texture
    /// <summary>
    /// Row-major: index = row * Columns + column. Both branches of Push lay the texture out in this
    /// order.
    /// </summary>
    private readonly Color[] cells = new Color[Columns * Rows];
    private float timer;
    private bool dirty;

    private Light[] beams;
    private int[] beamCell;
    private Vector3 beamCentre;
    private float beamRadius, beamStrength;

    public bool Flashing;
    public Color? Tint;

    private static readonly Color[] Palette =
    {
        new Color(1, 0.25f, 0.3f), new Color(0.25f, 0.6f, 1f), new Color(1, 0.9f, 0.25f),
        new Color(0.3f, 1, 0.45f), new Color(1, 0.35f, 0.9f), new Color(0.35f, 1, 1), Color.white,
    };

    /// <summary>Creates the map, sets it as the material's emission texture, adds the flasher.</summary>
    public static FacetFlasher Attach(GameObject host, Material target)
    {
        var f = host.GetComponent<FacetFlasher>();
        if (f == null) f = host.AddComponent<FacetFlasher>();

        // Make a texture of our own unless we already own one.
        if (f.map == null || !f.ownMap)
        {
            // One texel per cell; point filtering keeps each cell a hard-edged block.
            f.map = new Texture2D(Columns, Rows, TextureFormat.RGBA32, false, false)
            {
                name = "Facet Map", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            f.ownMap = true;
            f.x0 = f.y0 = 0; f.cellW = f.cellH = 1;
        }
        f.Clear();

        // Materials name their emission texture one way or the other.
        if (target != null)
        {
            // Only the first property found gets the map, and _EMISSION is enabled only where
            // _EmissionColor exists.
            foreach (var prop in new[] { "_EmissionTexture", "_EmissionMap" })
                if (target.HasProperty(prop)) { target.SetTexture(prop, f.map); break; }

            if (target.HasProperty("_EmissionColor")) target.EnableKeyword("_EMISSION");
        }
        return f;
    }

    /// <summary>
    /// Paint a region of a shared texture instead of owning one.
    /// </summary>
    public static FacetFlasher AttachRegion(GameObject host, Texture2D texture,
        int x0, int y0, int cellW, int cellH)
    {
        var f = host.GetComponent<FacetFlasher>();
        if (f == null) f = host.AddComponent<FacetFlasher>();
        if (f.ownMap && f.map != null) Destroy(f.map);
        f.map = texture;
        f.ownMap = false;
        // The region spans Columns*cellW by Rows*cellH texels from (x0, y0), e.g. 40x24 for 4x4
        // cells, and must lie inside the texture.
        f.x0 = x0; f.y0 = y0; f.cellW = cellW; f.cellH = cellH;
        f.Clear();
        return f;
    }

    /// <summary>
    /// Give the flasher spot lights that point out of the cells it lights.
    /// Off unless called.
    /// </summary>
    public void EnableBeams(Transform parent, Vector3 centre, float radius,
        float range = 10f, float strength = 12f, int count = 8)
    {
        DisableBeams();
        beamCentre = centre; beamRadius = radius; beamStrength = strength;
        // Beam i follows the i-th pick of each flash, so only the first PerFlash beams are ever
        // aimed. The rest keep cell -1 and stay dark.
        beams = new Light[count];
        beamCell = new int[count];
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Beam " + i);
            go.transform.SetParent(parent, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.spotAngle = 30f;
            l.range = range;
            l.intensity = 0f;              // off until a panel is hot
            l.shadows = LightShadows.None;
            beams[i] = l;
            beamCell[i] = -1;
        }
    }

    public void DisableBeams()
    {
        if (beams == null) return;
        foreach (var l in beams) if (l != null) Destroy(l.gameObject);
        beams = null;
        beamCell = null;
    }

    private void Clear()
    {
        for (int i = 0; i < cells.Length; i++) cells[i] = Color.black;
        dirty = true;
        Push();
    }

    private void Update()
    {
        if (!Flashing)
        {
            // Not flashing: drop any lit cells to black.
            bool changed = false;
            for (int i = 0; i < cells.Length; i++)
                if (cells[i].maxColorComponent > 0.01f) { cells[i] = Color.black; changed = true; }

            if (changed) dirty = true;
            if (dirty) Push();
            UpdateBeams();
            return;
        }

        // timer starts at 0, so the first flashing frame flashes at once.
        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            timer = Interval;
            // Fading happens once per tick, not per frame. With Fade 0.5, a cell at 1.0 reads 0.5
            // and then 0.25 on the next ticks.
            for (int i = 0; i < cells.Length; i++) cells[i] *= (1f - Fade);

            for (int i = 0; i < PerFlash; i++)
            {
                // One pick, used for both the panel and its beam.
                Color c = Tint ?? Palette[UnityEngine.Random.Range(0, Palette.Length)];
                // Picks may land on the same cell, and the later one overwrites it. A beam aimed
                // there by an earlier pick keeps its colour but takes its intensity from the new
                // value.
                int cell = UnityEngine.Random.Range(0, cells.Length);
                cells[cell] = c * UnityEngine.Random.Range(0.8f, 1.2f);

                if (beams != null && i < beams.Length && beams[i] != null)
                {
                    Vector3 n = PanelNormal(cell);
                    // The factor 1.05 puts the light just outside a sphere of beamRadius around
                    // beamCentre, in parent space.
                    beams[i].transform.localPosition = beamCentre + n * (beamRadius * 1.05f);
                    beams[i].transform.localRotation = Quaternion.LookRotation(n);
                    beams[i].color = c;
                    beamCell[i] = cell;
                }
            }
            dirty = true;
        }
        if (dirty) Push();
        UpdateBeams();
    }

    private void UpdateBeams()
    {
        if (beams == null) return;
        for (int i = 0; i < beams.Length; i++)
        {
            if (beams[i] == null) continue;
            // Each light follows the brightness of the cell it points out of.
            float want = Flashing && beamCell[i] >= 0 ? cells[beamCell[i]].maxColorComponent : 0f;
            beams[i].intensity = beamStrength * Mathf.Clamp01(want);
        }
    }

    /// <summary>
    /// The outward normal of map cell <paramref name="cell"/>, taking rows as
    /// latitude and columns as longitude.
    /// </summary>
    public static Vector3 PanelNormal(int cell)
    {
        int c = cell % Columns, r = cell / Columns;
        // Example: cell 0 has lat -75° and lon -162°, so row 0 is the bottom. The result is a unit
        // vector.
        float lat = ((r + 0.5f) / Rows - 0.5f) * Mathf.PI;
        float lon = ((c + 0.5f) / Columns - 0.5f) * 2f * Mathf.PI;
        return new Vector3(Mathf.Sin(lon) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Cos(lon) * Mathf.Cos(lat));
    }

    private void Push()
    {
        if (map == null) return;
        if (ownMap)
        {
            var b = new Color32[cells.Length];
            for (int i = 0; i < cells.Length; i++) b[i] = To32(cells[i]);
            map.SetPixels32(b);
        }
        else
        {
            var block = new Color32[cellW * cellH];
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns; c++)
                {
                    var px = To32(cells[r * Columns + c]);
                    for (int p = 0; p < block.Length; p++) block[p] = px;
                    map.SetPixels32(x0 + c * cellW, y0 + r * cellH, cellW, cellH, block);
                }
        }

        // Mipmaps are rebuilt only for a shared texture, as an owned map has none. The texture
        // stays readable so later SetPixels32 calls work.
        map.Apply(!ownMap, false);
        dirty = false;
    }

    private static Color32 To32(Color c)
    {
        // Clamp before the cast because picks reach 1.2, and 306 cast to byte would wrap. Alpha is
        // always opaque.
        return new Color32(
            (byte)Mathf.Clamp(c.r * 255f, 0, 255), (byte)Mathf.Clamp(c.g * 255f, 0, 255),
            (byte)Mathf.Clamp(c.b * 255f, 0, 255), 255);
    }

    private void OnDestroy()
    {
        DisableBeams();
        // A shared texture is never destroyed here, only an owned one.
        if (ownMap && map != null) Destroy(map);
    }
}
