/*
 * Builds the Disco Ball shop item by cloning the anti-gravity orb prefab and its Item asset. The
 * prefab clone loses the orb's behaviour components and its mesh, effect and light children. It
 * then gets a chrome sphere sized by Diameter and a brass cap and ring, all drawn through
 * GrenadeLook after LoadPrimitives. The copied Item gets a new name, description, purple colour
 * preset and optionally a configured price, and is attached to the clone's ItemAttributes before
 * REPOLib registration. RegisteredItem is set only when every step succeeds.
 */
using UnityEngine;

namespace DistractionGrenade;

/// <summary>
/// The Disco Ball is cloned from the anti-gravity orb. The builder strips the orb's own
/// behaviour and repaints the clone as a mirror ball with a brass hanger. It then adds
/// <see cref="DiscoBallItem"/> and a <see cref="DanceVariant"/> to the clone.
/// </summary>
internal static class BallItemBuilder
{
    /// <summary>
    /// Used both as the clone's GameObject name and as the copied Item asset's name.
    /// </summary>
    public const string ItemAssetName = "Item Disco Ball";

    /// <summary>
    /// Sets the collider scale and the sphere mesh scale, and half of it is the height the hanger
    /// is placed from.
    /// </summary>
    public const float Diameter = 0.3f;

    /// <summary>
    /// Stays null until a build reaches successful registration; a failed build leaves it
    /// unchanged.
    /// </summary>
    internal static Item RegisteredItem;

    /// <summary>Clone the anti-gravity orb, paint it as a mirror ball, register. False when
    /// the anti-gravity orb is missing or has no Item asset, or when REPOLib refuses the
    /// registration.</summary>
    public static bool TryBuildFromPrefabPath()
    {
        var template = Resources.Load<GameObject>("Items/Item Orb Zero Gravity");
        if (template == null)
        {
            Plugin.Log.LogWarning("Anti-gravity orb prefab not found at \"Items/Item Orb Zero Gravity\"; no Disco Ball.");
            return false;
        }
        var templateItem = template.GetComponent<ItemAttributes>()?.item;
        if (templateItem == null)
        {
            Plugin.Log.LogWarning("Anti-gravity orb prefab has no Item asset on its ItemAttributes; no Disco Ball.");
            return false;
        }

        var clone = Object.Instantiate(template, GrenadeItemBuilder.PrefabHolder().transform);
        clone.name = ItemAssetName;
        foreach (var component in new Component[]
        {
            clone.GetComponent<ItemOrbZeroGravity>(),
            clone.GetComponent<ItemOrb>(),
            clone.GetComponent<ItemLight>(),
        })
        {
            if (component != null)
            {
                // DestroyImmediate rather than Destroy, so the orb behaviour is already gone when
                // components are added and the clone is registered later in this same call.
                Object.DestroyImmediate(component);
            }
        }

        foreach (var child in new[] { "Item Orb Mesh", "sphere effect", "Item Light" })
        {
            var node = clone.transform.Find(child);
            if (node != null)
            {
                Object.DestroyImmediate(node.gameObject);
            }
        }

        var collider = clone.transform.Find("collider");
        if (collider != null)
        {
            // Match the orb's collider to the ball's size.
            collider.localScale = Vector3.one * Diameter;
        }

        GrenadeLook.LoadPrimitives();
        var chrome = GrenadeLook.BallMaterial;
        if (chrome == null)
        {
            Plugin.Log.LogWarning("No mirror-ball material yet (grenade look missing); the Disco Ball gets a plain one.");
            // The fallback keeps the build going with a plain Standard-shader material instead of
            // failing.
            chrome = new Material(Shader.Find("Standard"));
        }

        var mesh = new GameObject("Disco Mesh");
        mesh.transform.SetParent(clone.transform, false);
        mesh.transform.localScale = Vector3.one * Diameter;
        GrenadeLook.AddMesh(mesh, GrenadeLook.BallMesh, chrome);

        // Hanger: brass nut with a loop above it.
        var brass = GrenadeLook.Tint(chrome, new Color(0.78f, 0.58f, 0.22f), "Disco Ball Brass");
        // Guarded because the tinted material's shader may not expose these properties.
        if (brass.HasProperty("_Metallic")) { brass.SetFloat("_Metallic", 0.7f); }
        if (brass.HasProperty("_Smoothness")) { brass.SetFloat("_Smoothness", 0.75f); }
        GrenadeLook.SetTexture(brass, Texture2D.whiteTexture);

        // The cap and the ring are placed from this height.
        const float Top = Diameter / 2f;
        var cap = new GameObject("Cap");
        cap.transform.SetParent(clone.transform, false);
        // With Diameter 0.3, Top is 0.15, so the cap's centre sits at 0.146, which is 0.004 under
        // Top.
        cap.transform.localPosition = new Vector3(0f, Top - 0.004f, 0f);
        cap.transform.localScale = new Vector3(0.06f, 0.008f, 0.06f);
        GrenadeLook.AddMesh(cap, GrenadeLook.CylinderMesh, brass);

        var ring = new MeshBuilder();
        ring.Ring(Vector3.zero, 0.03f, 0.021f, 0.007f, 16, new UvRect(0f, 0f, 1f, 1f), new UvRect(0f, 0f, 1f, 1f));
        var loop = new GameObject("Ring");
        loop.transform.SetParent(clone.transform, false);
        // Lifted 0.028 above Top, which puts the ring's centre at 0.178 with Diameter 0.3.
        loop.transform.localPosition = new Vector3(0f, Top + 0.028f, 0f);
        loop.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        GrenadeLook.AddMesh(loop, ring.ToMesh("Disco Ball Ring"), brass);

        clone.AddComponent<DiscoBallItem>();
        clone.AddComponent<DanceVariant>().Suffix = "Disco Ball";

        // A copy, so the orb's own Item asset keeps its name, description and price.
        var item = Object.Instantiate(templateItem);
        item.name = ItemAssetName;
        item.itemName = "Disco Ball";
        item.itemNameLocalized = null; // a stale cloned key would win the display name
        item.description = "Switch it on and let go. It hangs in the air and everyone who stands still under it dances. Step away to stop.";

        var discoPreset = ScriptableObject.CreateInstance<ColorPresets>();
        discoPreset.name = "Disco Purple";
        discoPreset.colorMain = new Color(0.62f, 0.2f, 0.95f);
        discoPreset.colorLight = new Color(0.86f, 0.55f, 1f);
        discoPreset.colorDark = new Color(0.3f, 0.08f, 0.5f);
        item.colorPreset = discoPreset;

        // Both configured bounds must be positive, or the price copied from the orb stays. Values
        // are stored at a quarter, so a configured 20000 becomes 5000 here.
        if (Plugin.BallPriceMin.Value > 0 && Plugin.BallPriceMax.Value > 0)
        {
            var value = ScriptableObject.CreateInstance<Value>();
            value.valueMin = Plugin.BallPriceMin.Value / 4f;
            value.valueMax = Plugin.BallPriceMax.Value / 4f;
            item.value = value;
        }
        if (item.value != null)
        {
            // Multiplies back by 4 and rounds up to thousands, so a stored minimum of 5000 prints
            // as $20k.
            Plugin.Log.LogInfo(
                $"Disco Ball shop price: ${Mathf.Ceil(item.value.valueMin * 4f / 1000f):F0}k-${Mathf.Ceil(item.value.valueMax * 4f / 1000f):F0}k" +
                (Plugin.BallPriceMin.Value > 0 ? " (config)" : " (same as the anti-gravity orb)") + ".");
        }

        var attributes = clone.GetComponent<ItemAttributes>();
        attributes.item = item;
        // A null return from REPOLib counts as refusal. The clone and the copied Item stay built,
        // but RegisteredItem is not set.
        if (REPOLib.Modules.Items.RegisterItem(attributes) is null)
        {
            Plugin.Log.LogError("REPOLib refused to register the Disco Ball.");
            return false;
        }

        RegisteredItem = item;
        Plugin.Log.LogInfo($"Registered \"{item.itemName}\" (cloned from \"{templateItem.name}\").");
        return true;
    }
}
