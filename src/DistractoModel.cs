using UnityEngine;

namespace DistractionGrenade;

// The Disco Gun's generated hull: a cartoon pistol (body, barrel along +Z, grip, trigger guard,
// sights) with a glowing facet panel on each side, all mapped into one 256 px atlas:
//   row y 0-64:   body 0-64, barrel 64-128, grip 128-192, metal 192-256
//   row y 64-96:  muzzle 0-32, accent 32-64
//   y 130-190:    the facet panels from x 8, 10 x 6 cells of 24 x 10 (GunFacets flashes them)
//   192-224:      the trigger nub, x 128-160 (GunLook maps it at 0.52-0.60, 0.78-0.86)
internal static class DistractoModel
{
    private const int Size = 256;
    public const int FacetX = 8, FacetY = 130, CellW = 24, CellH = 10;

    // The barrel's end in hull space.
    public static readonly Vector3 Muzzle = new Vector3(0f, 0.025f, 0.145f);

    private static readonly UvRect Body = Px(0, 0, 64, 64);
    private static readonly UvRect Barrel = Px(64, 0, 128, 64);
    private static readonly UvRect Grip = Px(128, 0, 192, 64);
    private static readonly UvRect Metal = Px(192, 0, 256, 64);
    private static readonly UvRect MuzzleCap = Px(0, 64, 32, 96);
    private static readonly UvRect Accent = Px(32, 64, 64, 96);
    private static readonly UvRect Facets = new UvRect(
        FacetX / (float)Size, FacetY / (float)Size,
        (FacetX + FacetFlasher.Columns * CellW) / (float)Size, (FacetY + FacetFlasher.Rows * CellH) / (float)Size);

    private static Texture2D emission;

    // The glow atlas: black but for the accents; the facet region starts dark and is lit by
    // GunFacets. Built once and kept readable, since each gun copies its pixels.
    public static Texture2D EmissionAtlas
    {
        get
        {
            if (emission == null)
            {
                var atlas = new PixelAtlas(Size, 2);
                atlas.Fill(0, 0, Size, Size, new Color32(0, 0, 0, 255), 0);
                atlas.Fill(32, 64, 64, 96, new Color32(90, 30, 120, 255), 0);
                emission = atlas.ToTexture("Distracto Glow", false, false);
                emission.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            return emission;
        }
    }

    public static Texture2D BuildAtlas()
    {
        var atlas = new PixelAtlas(Size, 1);
        atlas.Fill(0, 0, Size, Size, new Color32(24, 22, 30, 255), 0);
        atlas.Fill(0, 0, 64, 64, new Color32(150, 60, 220, 255), 8);
        atlas.Fill(64, 0, 128, 64, new Color32(55, 55, 62, 255), 6);
        atlas.Fill(128, 0, 192, 64, new Color32(40, 30, 34, 255), 6);
        atlas.Fill(192, 0, 256, 64, new Color32(170, 170, 180, 255), 6);
        atlas.Fill(0, 64, 32, 96, new Color32(10, 10, 12, 255), 0);
        atlas.Fill(32, 64, 64, 96, new Color32(230, 180, 60, 255), 6);
        atlas.Fill(128, 192, 160, 224, new Color32(255, 70, 170, 255), 4);
        // Facet cells: dark glass in a lighter frame.
        for (int r = 0; r < FacetFlasher.Rows; r++)
            for (int c = 0; c < FacetFlasher.Columns; c++)
            {
                int x = FacetX + c * CellW, y = FacetY + r * CellH;
                atlas.Fill(x, y, x + CellW, y + CellH, new Color32(80, 70, 100, 255), 0);
                atlas.Fill(x + 1, y + 1, x + CellW - 1, y + CellH - 1, new Color32(30, 26, 40, 255), 4);
            }
        return atlas.ToTexture("Distracto Atlas", true, false);
    }

    public static Mesh Build()
    {
        var m = new MeshBuilder();
        // Body: 4 cm wide, 5.6 cm tall, 17 cm long.
        m.RoundedBox(new Vector3(0f, 0.02f, 0f), new Vector3(0.02f, 0.028f, 0.085f), 0.007f, 2, f => Body);
        // Side panels carrying the facet grid, just proud of the body.
        m.Panel(new Vector3(0.0206f, 0.02f, 0f), Vector3.right, Vector3.forward, Vector3.up, 0.07f, 0.0175f, Facets);
        m.Panel(new Vector3(-0.0206f, 0.02f, 0f), Vector3.left, Vector3.back, Vector3.up, 0.07f, 0.0175f, Facets);
        // Barrel out of the front, ending at Muzzle.
        m.Cylinder(new Vector3(0f, Muzzle.y, 0.08f), 0.011f, Muzzle.z - 0.08f, 16, Barrel, MuzzleCap);
        // Sights and hammer.
        m.RoundedBox(new Vector3(0f, 0.051f, 0.072f), new Vector3(0.003f, 0.005f, 0.006f), 0.002f, 1, f => Accent);
        m.RoundedBox(new Vector3(0f, 0.046f, -0.084f), new Vector3(0.006f, 0.01f, 0.006f), 0.002f, 1, f => Metal);

        // Grip, leaning back.
        var grip = new MeshBuilder();
        grip.RoundedBox(new Vector3(0f, -0.045f, 0f), new Vector3(0.016f, 0.045f, 0.02f), 0.006f, 2, f => Grip);
        m.Append(grip, new Vector3(0f, -0.004f, -0.055f), Quaternion.Euler(15f, 0f, 0f));

        // Trigger guard: a ring turned to stand in the gun's length.
        var guard = new MeshBuilder();
        guard.Ring(new Vector3(0f, 0f, -0.003f), 0.02f, 0.016f, 0.006f, 20, Metal, Metal);
        m.Append(guard, new Vector3(0f, -0.012f, 0f), Quaternion.Euler(0f, 90f, 0f));

        return m.ToMesh("Distracto Hull");
    }

    // A pixel rectangle as a UV rect, pulled in a pixel so filtering stays inside it.
    private static UvRect Px(int x0, int y0, int x1, int y1) =>
        new UvRect((x0 + 1f) / Size, (y0 + 1f) / Size, (x1 - 1f) / Size, (y1 - 1f) / Size);
}
