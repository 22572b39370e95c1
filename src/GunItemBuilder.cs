using UnityEngine;

namespace DistractionGrenade;

/// <summary>
/// The Disco Gun: a tranquilizer gun whose shots make their target dance. It doesn't get its
/// own prefab. The builder clones the tranquilizer gun, disarms its bullet's hurt colliders and
/// adds a <see cref="DistractoBullet"/> to the bullet. It can also repaint the gun. The clone is
/// then registered through REPOLib.
/// </summary>
internal static class GunItemBuilder
{
    /// <summary>
    /// Name shared by the prefab clone and its Item asset.
    /// </summary>
    public const string ItemAssetName = "Item Gun Disco";

    internal static Item RegisteredItem;

    /// <summary>
    /// Clone the tranq gun, give it the Disco bullet, register. False when the tranq gun
    /// is missing or has no Item asset, or when REPOLib refuses the registration.
    /// </summary>
    public static bool TryBuildFromPrefabPath()
    {
        var template = Resources.Load<GameObject>("Items/Item Gun Tranq");
        if (template == null)
        {
            Plugin.Log.LogWarning("Tranq gun prefab not found at \"Items/Item Gun Tranq\"; no Disco Gun.");
            return false;
        }
        var templateItem = template.GetComponent<ItemAttributes>()?.item;
        if (templateItem == null)
        {
            Plugin.Log.LogWarning("Tranq gun prefab has no Item asset on its ItemAttributes; no Disco Gun.");
            return false;
        }

        var clone = Object.Instantiate(template, GrenadeItemBuilder.PrefabHolder().transform);
        clone.name = ItemAssetName;

        // Remove the clone's ItemGunTranq so that the clone is an ordinary ItemGun.
        var tranq = clone.GetComponent<ItemGunTranq>();
        if (tranq != null)
        {
            // DestroyImmediate rather than Destroy, so the component is gone before the ItemGun
            // lookup and the registration below.
            Object.DestroyImmediate(tranq);
        }

        var gun = clone.GetComponent<ItemGun>();
        if (gun != null && gun.bulletPrefab != null)
        {
            // The bullet prefab is shared with the tranq gun, so the Disco Gun disarms its own copy.
            gun.bulletPrefab = Object.Instantiate(gun.bulletPrefab, GrenadeItemBuilder.PrefabHolder().transform);
            // The bullet makes its target dance. It doesn't hurt, stun or kill.
            foreach (var hurtCollider in gun.bulletPrefab.GetComponentsInChildren<HurtCollider>(true))
            {
                hurtCollider.enemyLogic = false;
                hurtCollider.playerLogic = false;
                hurtCollider.enemyStun = false;
                hurtCollider.enemyKill = false;
                hurtCollider.enemyDamage = 0;
                hurtCollider.playerKill = false;
                hurtCollider.playerDamage = 0;
                hurtCollider.playerTumbleTime = 0f;
                hurtCollider.playerStunTime = 0f;
            }

            // Guards against adding a second DistractoBullet to a bullet that already has one.
            if (gun.bulletPrefab.GetComponent<DistractoBullet>() == null)
            {
                gun.bulletPrefab.AddComponent<DistractoBullet>();
            }

            if (clone.GetComponent<DanceVariant>() == null)
            {
                clone.AddComponent<DanceVariant>().Suffix = "Gun";
            }

            // Extra shots per battery: work out the gun's own shot count, add the configured
            // extra and set a per-shot drain to match.
            var battery = clone.GetComponent<ItemBattery>();
            if (battery != null && Plugin.GunExtraShots.Value > 0)
            {
                // Shots per battery on the tranq gun. In full-bar mode, for example, 6 bars at 2
                // bars per shot give 3 shots. Otherwise the drain is taken as a share of 100, so
                // 25 gives 4 shots. Max(1, ...) keeps a zero bar cost from dividing by zero.
                var vanilla = gun.batteryDrainFullBar
                    ? (float)battery.batteryBars / Mathf.Max(1, gun.batteryDrainFullBars)
                    : (gun.batteryDrain > 0 ? 100f / gun.batteryDrain : 0f);
                // A zero count can't be scaled, so the gun keeps its own drain.
                if (vanilla > 0)
                {
                    var shots = vanilla + Plugin.GunExtraShots.Value;
                    // Full-bar mode is switched off so the per-shot drain below takes effect. For
                    // example, 4 shots plus 2 extra gives 6, and 100 / 6 is about 16.7 per shot.
                    gun.batteryDrainFullBar = false;
                    gun.batteryDrain = 100f / shots;

                    Plugin.Log.LogDebug($"Disco Gun: {vanilla:F0} shots per battery on the tranq gun, now {shots:F0}.");
                }
            }
        }
        else
        {
            Plugin.Log.LogWarning("Tranq gun clone has no bullet prefab; the Disco Gun will shoot but nothing will dance.");
        }

        if (Plugin.GunStickminLook.Value)
        {
            GunLook.Apply(clone);
        }

        // Copies the Item asset, so the renames below leave the tranq gun's asset as it was.
        var item = Object.Instantiate(templateItem);
        item.name = ItemAssetName;
        item.itemName = "Disco Gun";
        item.itemNameLocalized = null; // a stale cloned key would win the display name
        item.description = "Whatever it hits dances. Which dance? Depends on the gun.";

        // Only when both bounds are positive. Otherwise the copy keeps the tranq gun's price
        // asset.
        if (Plugin.GunPriceMin.Value > 0 && Plugin.GunPriceMax.Value > 0)
        {
            var value = ScriptableObject.CreateInstance<Value>();
            value.valueMin = Plugin.GunPriceMin.Value;
            value.valueMax = Plugin.GunPriceMax.Value;
            item.value = value;
        }

        var attributes = clone.GetComponent<ItemAttributes>();
        attributes.item = item;
        // A null result means the item was not registered. RegisteredItem then stays unset.
        if (REPOLib.Modules.Items.RegisterItem(attributes) is null)
        {
            Plugin.Log.LogError("REPOLib refused to register the Disco Gun.");
            return false;
        }

        RegisteredItem = item;
        Plugin.Log.LogInfo($"Registered \"{item.itemName}\" (cloned from \"{templateItem.name}\").");
        return true;
    }
}
