using UnityEngine;

namespace DistractionGrenade;

// The Distraction Grenade is cloned from the vanilla explosive grenade. The builder strips the
// grenade's blast, repaints the clone as a disco ball with a fuse (GrenadeLook), adds
// DistractionGrenadeItem and a DanceVariant, and registers it through REPOLib. It also keeps
// the inactive holder every item clone lives under.
internal static class GrenadeItemBuilder
{
    public const string ItemAssetName = "Item Grenade Distraction";

    internal static Item RegisteredItem;

    private static GameObject holder;

    // One inactive object kept across scene loads, so the clones under it never wake.
    public static GameObject PrefabHolder()
    {
        if (holder == null)
        {
            holder = new GameObject("Distraction Grenade Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        return holder;
    }

    // Clone the grenade, paint it, register. False when the grenade is missing or has no Item
    // asset, or when REPOLib refuses the registration.
    public static bool TryBuildFromPrefabPath()
    {
        var template = Resources.Load<GameObject>("Items/Item Grenade Explosive");
        if (template == null)
        {
            Plugin.Log.LogWarning("Grenade prefab not found at \"Items/Item Grenade Explosive\"; no Distraction Grenade.");
            return false;
        }
        var templateItem = template.GetComponent<ItemAttributes>()?.item;
        if (templateItem == null)
        {
            Plugin.Log.LogWarning("Grenade prefab has no Item asset on its ItemAttributes; no Distraction Grenade.");
            return false;
        }

        var clone = Object.Instantiate(template, PrefabHolder().transform);
        clone.name = ItemAssetName;

        // The blast goes: the grenade's own behaviour and anything that hurts. Its fuse time is
        // kept for ours.
        float fuse = 3f;
        var grenade = clone.GetComponent<ItemGrenade>();
        if (grenade != null)
        {
            if (grenade.tickTime > 0f) fuse = grenade.tickTime;
            Object.DestroyImmediate(grenade);
        }
        foreach (var hurt in clone.GetComponentsInChildren<HurtCollider>(true))
        {
            Object.DestroyImmediate(hurt);
        }

        GrenadeLook.Apply(clone);

        clone.AddComponent<DistractionGrenadeItem>().FuseSeconds = fuse;
        clone.AddComponent<DanceVariant>().Suffix = "Grenade";

        // Copies the grenade's Item asset, so the changes below don't reach the grenade.
        var item = Object.Instantiate(templateItem);
        item.name = ItemAssetName;
        item.itemName = "Distraction Grenade";
        item.itemNameLocalized = null; // a stale cloned key would win the display name
        item.description = "Pull the pin and throw. Everyone near it when it goes off dances.";

        var attributes = clone.GetComponent<ItemAttributes>();
        attributes.item = item;
        if (REPOLib.Modules.Items.RegisterItem(attributes) is null)
        {
            Plugin.Log.LogWarning("REPOLib refused to register the Distraction Grenade.");
            return false;
        }

        RegisteredItem = item;
        Plugin.Log.LogInfo($"Registered \"{item.itemName}\" (cloned from \"{templateItem.name}\").");
        return true;
    }
}
