using System;
using UnityEngine;

namespace Spyglass
{
    // Keeps the spyglasses players hold when the mod is reloaded in the middle of play: the item
    // stays registered while a world is loaded, the new prefab takes the old one's place, and
    // every spyglass already in the world is pointed at it.
    internal static class ItemReload
    {
        // True while a world is loaded; false when the game itself is closing, where everything
        // the mod added is put back.
        public static bool KeepOnUnload => ZNetScene.instance != null;

        public static void Replace(ZNetScene scene, ObjectDB db, GameObject prefab)
        {
            if (prefab == null || (scene == null && db == null)) return;
            Content.Items(new[] { prefab }, db);
        }

        // Every item in each player's inventory (the wielded one included) and on the ground whose
        // drop prefab prefabFor names again gets that prefab and its settings.
        public static void Repoint(Func<string, GameObject> prefabFor)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                Inventory inventory = player.GetInventory();
                if (inventory != null)
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems()) Point(item, prefabFor);
                Point(player.GetCurrentWeapon(), prefabFor);
            }
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                Point(drop.m_itemData, prefabFor);
        }

        private static void Point(ItemDrop.ItemData item, Func<string, GameObject> prefabFor)
        {
            if (item == null || item.m_dropPrefab == null) return;
            GameObject prefab = prefabFor(Utils.GetPrefabName(item.m_dropPrefab));
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || prefab == item.m_dropPrefab) return;
            item.m_dropPrefab = prefab;
            item.m_shared = drop.m_itemData.m_shared;
        }
    }
}
