using System.Collections.Generic;
using UnityEngine;

namespace DistractionGrenade
{
    // Replaces the vanilla pistol's look. Every renderer under the prefab's "Mesh" holder is hidden and a
    // generated hull takes its place. The muzzle is moved to the hull's barrel end, and a small nub is added
    // on the trigger.
    internal static class GunLook
    {
        // Where the generated hull sits relative to the gun's origin.
        private static readonly Vector3 MeshOffset = new Vector3(0f, 0f, 0.06f);

        /// <summary>
        /// Built on the first Apply that gets past the checks and then shared by every gun and
        /// trigger nub. Later calls reuse them even if that gun's body material differs.
        /// </summary>
        private static Material material;
        private static Mesh mesh;

        // Returns false and keeps the vanilla look when the prefab lacks the parts this code expects.
        public static bool Apply(GameObject gun)
        {
            ItemGun itemGun = gun.GetComponent<ItemGun>();
            if (itemGun == null)
            {
                Plugin.Log.LogWarning("Gun prefab has no ItemGun, keeping the vanilla look.");
                return false;
            }
            Transform vanilla = gun.transform.Find("Mesh");
            Renderer body = null;
            if (vanilla != null)
            {
                foreach (Renderer r in vanilla.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name == "Gun")
                    {
                        body = r;
                        break;
                    }
                }
            }
            // In case the prefab layout ever differs, fall back to the first renderer under the holder.
            if (body == null && vanilla != null)
                body = vanilla.GetComponentInChildren<Renderer>(true);
            // Everything below needs the vanilla body material. Returning here leaves the prefab
            // untouched, because nothing has been hidden or added yet.
            if (body == null || body.sharedMaterial == null)
            {
                Plugin.Log.LogWarning("Gun prefab has no material to clone, keeping the vanilla look.");
                return false;
            }
            if (material == null)
            {
                // Cloned from the vanilla body material. Texture names differ between shader layouts, so the
                // first one the material has is used.
                material = new Material(body.sharedMaterial);
                material.name = "Distracto Body";
                SetTex(material, "_BaseTexture", "_BaseMap", "_MainTex", DistractoModel.BuildAtlas());
                SetCol(material, "_BaseColor", "_Color", Color.white);
                SetTex(material, "_EmissionTexture", "_EmissionMap", null, DistractoModel.EmissionAtlas);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    // The value goes above 1, for a glow brighter than the atlas texels. Alpha is
                    // scaled too, giving (1.6, 1.6, 1.6, 1.6).
                    material.SetColor("_EmissionColor", Color.white * 1.6f);
                }
                // A flat normal map, so every facet is lit by its own mesh normal.
                SetTex(material, "_NormalTexture", "_BumpMap", null,
                    PixelAtlas.Solid(new Color32(128, 128, 255, 255), "Distracto Flat Normal", true));
                // Resets the atlas to cover the UV range exactly once. Atlas rects would miss
                // their texels under inherited tiling or offset.
                foreach (string p in new[] { "_TilingX", "_TilingY" })
                    if (material.HasProperty(p))
                        material.SetFloat(p, 1f);
                foreach (string p in new[] { "_OffsetX", "_OffsetY" })
                    if (material.HasProperty(p))
                        material.SetFloat(p, 0f);
                if (material.HasProperty("_Metallic"))
                    material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Smoothness"))
                    material.SetFloat("_Smoothness", 0.6f);
                if (material.HasProperty("_NormalStrength"))
                    material.SetFloat("_NormalStrength", 0f);
            }
            if (mesh == null)
                mesh = DistractoModel.Build();
            Transform trigger = itemGun.gunTrigger;
            // Hiding happens only after material and mesh exist, so the early returns above never
            // leave a gun without a body.
            if (vanilla != null)
                foreach (Renderer r in vanilla.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
            // New children take the gun's layer so they render and collide-filter like the rest of
            // the gun.
            int layer = gun.layer;
            GameObject hull = NewChild(gun.transform, "Distracto Mesh", layer, MeshOffset);
            hull.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer hullRenderer = hull.AddComponent<MeshRenderer>();
            hullRenderer.sharedMaterial = material;
            // GunFacets looks up the MeshRenderer on its own object in Start, so it must sit on
            // the hull next to that renderer.
            hull.AddComponent<GunFacets>();
            // The pickup glow targets the hull, as vanilla's targets its own body.
            ItemLight light = gun.GetComponentInChildren<ItemLight>(true);
            if (light != null)
                light.meshRenderers = new List<MeshRenderer> { hullRenderer };
            // The hull plus this offset is where the barrel ends.
            itemGun.gunMuzzle.localPosition = MeshOffset + DistractoModel.Muzzle;
            // Clears any vanilla tilt so shots leave along the parent's +Z.
            itemGun.gunMuzzle.localRotation = Quaternion.identity;
            // A small nub on the trigger.
            if (trigger != null)
            {
                // Parented to the trigger so it follows the trigger's own motion.
                GameObject nub = NewChild(trigger, "Distracto Trigger", layer, Vector3.zero);
                MeshBuilder builder = new MeshBuilder();
                // The box spans y -0.024 to 0, so its top meets the trigger pivot. The radius
                // 0.0025 is under the 0.00297 cap from the smallest half-size, so it is not
                // reduced.
                builder.RoundedBox(new Vector3(0f, -0.012f, 0f), new Vector3(0.004f, 0.012f, 0.003f), 0.0025f, 1,
                    f => new UvRect(0.52f, 0.78f, 0.60f, 0.86f));
                nub.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh("Distracto Trigger");
                nub.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            return true;
        }

        // First non-null of the names the material has wins.
        private static void SetTex(Material m, string a, string b, string c, Texture t)
        {
            // Only the first name found is set. With b and c null, a material lacking a gets no
            // texture at all.
            if (m.HasProperty(a)) m.SetTexture(a, t);
            else if (b != null && m.HasProperty(b)) m.SetTexture(b, t);
            else if (c != null && m.HasProperty(c)) m.SetTexture(c, t);
        }
        private static void SetCol(Material m, string a, string b, Color c)
        {
            // Unlike SetTex, both names are set when both exist.
            if (m.HasProperty(a)) m.SetColor(a, c);
            if (m.HasProperty(b)) m.SetColor(b, c);
        }

        private static GameObject NewChild(Transform parent, string name, int layer, Vector3 localPos)
        {
            GameObject g = new GameObject(name);
            g.layer = layer;
            // worldPositionStays false keeps localPos relative to the new parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            return g;
        }
    }

    // Gives each gun its own copy of the emission atlas, so its glow can be driven per instance. It also
    // attaches the facet flasher and its beams.
    public class GunFacets : MonoBehaviour
    {
        public FacetFlasher Facets { get; private set; }

        private void Start()
        {
            MeshRenderer r = GetComponent<MeshRenderer>();
            if (r == null) return;
            // Reading .material gives this renderer its own material instance, so the texture swap
            // below reaches only this gun.
            Material m = r.material;
            // Runtime atlas copy so FacetFlasher writes per-instance brightness without touching the pristine atlas.
            Texture2D pristine = DistractoModel.EmissionAtlas;
            Texture2D copy = new Texture2D(pristine.width, pristine.height, TextureFormat.RGBA32, true, false);
            copy.name = "Distracto Glow (instance)";
            // GetPixels32 needs the atlas to be CPU-readable.
            copy.SetPixels32(pristine.GetPixels32());
            copy.Apply(updateMipmaps: true);
            // Point filtering keeps texel borders hard, so per-facet brightness does not bleed
            // into neighbours.
            copy.filterMode = FilterMode.Point;
            copy.wrapMode = TextureWrapMode.Repeat;
            // Same name order as Apply uses, so the slot replaced is the one the shared atlas went
            // into.
            foreach (string property in new[] { "_EmissionTexture", "_EmissionMap" })
                if (m.HasProperty(property)) { m.SetTexture(property, copy); break; }
            Facets = FacetFlasher.AttachRegion(gameObject, copy,
                DistractoModel.FacetX, DistractoModel.FacetY, DistractoModel.CellW, DistractoModel.CellH);
            // These positions are in the hull's own space, which already sits at MeshOffset, so
            // Muzzle is used without it. The beams start 0.052 behind the barrel end.
            Facets.EnableBeams(transform, DistractoModel.Muzzle - Vector3.forward * 0.052f, 0.052f, 8f, 10f, 8);
        }
    }
}
