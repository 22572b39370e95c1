// Stand-in for REPOLib's item registry (REPOLib can't be had here): keeps what it registers, refuses a null, an
// item-less or an already registered item.
using System.Collections.Generic;
using BepInEx.Logging;

namespace REPOLib.Modules
{
    public static class Items
    {
        public static readonly List<ItemAttributes> RegisteredItems = new List<ItemAttributes>();
        static ManualLogSource log;

        public static ItemAttributes RegisterItem(ItemAttributes itemAttributes)
        {
            log ??= Logger.CreateLogSource("REPOLib");
            Item item = itemAttributes != null ? itemAttributes.item : null;
            if (item == null) { log.LogError("Failed to register item: no ItemAttributes or no Item."); return null; }
            foreach (ItemAttributes had in RegisteredItems)
            {
                if (had == null || had.item == null) continue;
                if (had.item.name == item.name || had.item.itemName == item.itemName)
                {
                    log.LogError($"Failed to register item \"{item.itemName}\": an item of that name is already registered.");
                    return null;
                }
            }
            RegisteredItems.Add(itemAttributes);
            return itemAttributes;
        }

        /// <summary>Stub-only: the registered item's prefab by its display name, asset name or prefab name.</summary>
        public static ItemAttributes Find(string name) => RegisteredItems.Find(a => a != null && a.item != null
            && (a.item.itemName == name || a.item.name == name || a.gameObject.name == name));

        internal static void ResetStandIn() => RegisteredItems.Clear();
    }
}
