using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Spyglass
{
    /// <summary>
    /// Things worth baking into the game data rather than watching it every frame: a new item, a
    /// recipe, an oven conversion, a creature's drops or a merchant's stock.
    ///
    /// Every one is apply-once and idempotent, because objects and registers are rebuilt on
    /// logout, mod reloads and world changes while a plugin stays loaded. Missing prefabs or
    /// components degrade to a no-op. Everything added is tracked, so <see cref="RemoveAll"/> can
    /// put the world back the way it was found.
    /// </summary>
    internal static class Content
    {
        /// <summary>
        /// The scene's private name-hash-to-prefab map. Items writes into it directly because the
        /// only way to add to it isn't public.
        /// </summary>
        private static readonly FieldInfo NamedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Looked up by reflection; every call site uses ?.Invoke, so if the method isn't found the
        /// register rebuild is skipped.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        // What THIS mod put in, so a re-apply can replace instead of doubling up and so teardown hands
        // the world back as found.
        private static readonly List<GameObject> OurItems = new List<GameObject>();
        private static readonly List<StatusEffect> OurEffects = new List<StatusEffect>();
        private static readonly Dictionary<string, Recipe> OurRecipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Kept as station plus item names rather than the ItemConversion entries, because
        /// Conversion replaces those entries with new ones on every call.
        /// </summary>
        private static readonly List<(GameObject station, string from, string to)> OurConversions = new List<(GameObject, string, string)>();
        private static readonly List<(GameObject creature, string item)> OurDrops = new List<(GameObject, string)>();
        private static readonly List<Sale> OurSales = new List<Sale>();

        private class Sale
        {
            /// <summary>
            /// Compared with the prefab name of the Trader's GameObject in AddSales.
            /// </summary>
            public string Trader;

            /// <summary>The shared Trader.TradeItem: the merchant lists it and we create it, so its values
            /// can be changed afterwards and the listing follows.</summary>
            public Trader.TradeItem Item;

            /// <summary>Optional extra condition besides the item's own global key (null = always).</summary>
            public Func<bool> When;
        }

        /// <summary>ZNetScene's name-to-prefab map; AddNamedPrefab isn't public, the record is.</summary>
        private static Dictionary<int, GameObject> Named(ZNetScene scene) =>
            (Dictionary<int, GameObject>)NamedField.GetValue(scene);

        /// <summary>True only for UNITY'S fake null (a destroyed object leaving C# land).</summary>
        private static bool Destroyed(UnityEngine.Object o) => (object)o != null && o == null;

        /// <summary>Registers one item prefab (with ItemDrop) with the whole game. Registered both at
        /// the scene level (inventories, recipes, icons, networking) and in the ObjectDB (the
        /// enumerable list nearly every search walks), because the game's own loader puts every item
        /// in both.</summary>
        public static void Item(GameObject prefab, ObjectDB db = null) => Items(new[] { prefab }, db);

        /// <summary>Registers (or refreshes) a set of item prefabs in the scene and ObjectDB.</summary>
        public static void Items(IEnumerable<GameObject> prefabs, ObjectDB db = null)
        {
            // Uses Unity's != rather than ??, so a destroyed ObjectDB passed in falls back to the
            // live instance instead of being used.
            db = db != null ? db : ObjectDB.instance;
            var scene = ZNetScene.instance;
            var added = false;
            foreach (var prefab in prefabs)
            {
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                if (scene != null)
                {
                    if (!scene.m_prefabs.Contains(prefab))
                    {
                        // Keeps one entry per name: any other prefab with this name, even one the
                        // game already had, is replaced, and destroyed entries are swept out.
                        scene.m_prefabs.RemoveAll(p => p == null || p.name == prefab.name);
                        scene.m_prefabs.Add(prefab);
                    }
                    // Overwritten even when the list already holds the prefab, so the name lookup
                    // always points at the prefab passed here.
                    Named(scene)[prefab.name.GetStableHashCode()] = prefab;
                }
                // Only a real change to m_items sets added, so repeated calls don't rebuild the
                // registers.
                if (db != null && !db.m_items.Contains(prefab))
                {
                    db.m_items.RemoveAll(i => i == null || i.name == prefab.name);
                    db.m_items.Add(prefab);
                    added = true;
                }
                if (!OurItems.Contains(prefab)) OurItems.Add(prefab);
            }
            // prefabs is walked a second time here, so the sequence must yield the same items when
            // enumerated again.
            ItemExtras(prefabs, db);
            if (added) UpdateRegisters?.Invoke(db, null);
        }

        /// <summary>The per-item wiring the game's own loader does, which this mod's own items would
        /// otherwise be missing:
        ///
        ///  1. m_dropPrefab, the prefab the item spawns as when it is dropped into the world.
        ///  2. The item's status effects (consume, equip, attack and set effects), which only take
        ///     effect once registered with the ObjectDB.</summary>
        public static void ItemExtras(IEnumerable<GameObject> prefabs, ObjectDB db = null)
        {
            // Unity's != again: a destroyed ObjectDB falls back to the current instance.
            db = db != null ? db : ObjectDB.instance;
            foreach (var prefab in prefabs)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // The item drops as its own prefab. This is still set when no ObjectDB exists;
                // only the status effects below need one.
                drop.m_itemData.m_dropPrefab = prefab;

                if (db == null) continue;
                var shared = drop.m_itemData.m_shared;
                foreach (var effect in new[] { shared.m_consumeStatusEffect, shared.m_equipStatusEffect,
                                               shared.m_attackStatusEffect, shared.m_setStatusEffect })
                {
                    if (effect == null) continue;
                    // Only effects this call actually adds are recorded. An effect already in the
                    // ObjectDB stays untracked, so teardown leaves it there.
                    if (!db.m_StatusEffects.Contains(effect))
                    {
                        db.m_StatusEffects.RemoveAll(e => e == null || e.name == effect.name);
                        db.m_StatusEffects.Add(effect);
                        // Taken over for removal back at teardown.
                        if (!OurEffects.Contains(effect)) OurEffects.Add(effect);
                    }
                }
            }
        }

        /// <summary>Undoes <see cref="Items"/> for the named prefabs.</summary>
        public static void RemoveItems(IEnumerable<GameObject> prefabs)
        {
            var scene = ZNetScene.instance;
            var db = ObjectDB.instance;
            // The object cast keeps destroyed prefabs (Unity's fake null) so their references can
            // still be removed below. True nulls are dropped, and the set removes duplicates.
            var gone = new HashSet<GameObject>(prefabs.Where(p => (object)p != null));
            foreach (var prefab in gone)
            {
                OurItems.Remove(prefab);
                // Removal by reference works on a destroyed prefab, so this runs before the
                // destroyed check.
                if (scene != null) scene.m_prefabs.Remove(prefab);
                // A destroyed prefab has no usable name or components, so everything below is
                // skipped for it.
                if (prefab == null) continue;
                if (scene != null)
                {
                    var by = Named(scene);
                    // Only removed when the entry still points at this prefab, so a newer
                    // registration under the same name survives.
                    if (by.TryGetValue(prefab.name.GetStableHashCode(), out var got) && got == prefab)
                        by.Remove(prefab.name.GetStableHashCode());
                }
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop != null && db != null)
                {
                    var shared = drop.m_itemData.m_shared;
                    foreach (var effect in new[] { shared.m_consumeStatusEffect, shared.m_equipStatusEffect,
                                                   shared.m_attackStatusEffect, shared.m_setStatusEffect })
                    {
                        // OurEffects.Remove returning true limits this to effects this mod
                        // registered.
                        if (effect != null && OurEffects.Remove(effect)) db.m_StatusEffects.Remove(effect);
                    }
                }
            }
            if (db != null)
            {
                // Clears the gone prefabs, including destroyed ones, plus any other destroyed
                // entries.
                db.m_items.RemoveAll(i => i == null || gone.Contains(i));
                db.m_StatusEffects.RemoveAll(e => e == null);
                UpdateRegisters?.Invoke(db, null);
            }
        }

        /// <summary>A new craftable item, registered in the ObjectDB's recipes. Made once per item and
        /// way, then only re-registered when the ObjectDB lacks it.</summary>
        public static Recipe Recipe(GameObject item, CraftingStation station, int level = 1, int amount = 1,
                                    Piece.Requirement[] cost = null, string costText = null, ManualLogSource log = null,
                                    string way = null, bool upgradeOnly = false, CraftingStation repairStation = null, ObjectDB db = null)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            // The record key is per item and way, e.g. item "Axe" with way "alt" gives
            // "Recipe_Axe_alt", and no way gives "Recipe_Axe".
            var name = "Recipe_" + item.name + (string.IsNullOrEmpty(way) ? "" : "_" + way);
            // Unity's == null makes a destroyed recipe count as missing, so it is rebuilt. A live
            // one is reused as is, and the other arguments of later calls are ignored.
            if (!OurRecipes.TryGetValue(name, out var recipe) || recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = name;
                recipe.m_item = drop;
                recipe.m_amount = Mathf.Max(1, amount);
                recipe.m_craftingStation = station;
                recipe.m_repairStation = repairStation;
                recipe.m_minStationLevel = Mathf.Max(1, level);
                recipe.m_noCraftOnlyUpgrade = upgradeOnly;
                recipe.m_resources = cost ?? new Piece.Requirement[0];
                // Text parsed correctly replaces cost. If it has mistakes, cost (or an empty list)
                // stays, because Costs.Apply keeps the last good value.
                if (costText != null) Costs.Apply(recipe, costText, log);
                OurRecipes[name] = recipe;
            }
            db = db != null ? db : ObjectDB.instance;
            if (db != null && !db.m_recipes.Contains(recipe))
            {
                // A same-named recipe already in the list, ours or not, is swapped out so there is
                // only one.
                db.m_recipes.RemoveAll(r => r == null || r.name == name);
                db.m_recipes.Add(recipe);
            }
            return recipe;
        }

        /// <summary>Removes the passed recipe from the ObjectDB and this mod's records, and destroys it.</summary>
        public static void RemoveRecipe(Recipe recipe)
        {
            // The object cast lets a destroyed recipe still be removed from the lists; only a live
            // one is destroyed below.
            if ((object)recipe == null) return;
            ObjectDB.instance?.m_recipes.RemoveAll(r => r == null || r == recipe);
            // The keys are copied first because the dictionary can't change while it is being
            // enumerated.
            foreach (var key in OurRecipes.Where(kv => kv.Value == recipe).Select(kv => kv.Key).ToList())
                OurRecipes.Remove(key);
            if (recipe != null) UnityEngine.Object.Destroy(recipe);
        }

        /// <summary>Adds an item conversion to a smelter, cooking station or fermenter prefab.</summary>
        public static bool Conversion(GameObject stationPrefab, GameObject from, GameObject to,
                                      float cookSeconds = 10f, int makes = 4)
        {
            var f = from != null ? from.GetComponent<ItemDrop>() : null;
            var t = to != null ? to.GetComponent<ItemDrop>() : null;
            if (stationPrefab == null || f == null || t == null) return false;
            // Clears any earlier entry for this pair but keeps the record, so applying twice
            // leaves a single conversion.
            RemoveConversion(stationPrefab, from.name, to.name, forget: false);
            var added = false;
            // Only the first of Smelter, CookingStation, Fermenter found gets the entry.
            // cookSeconds applies only to cooking and makes only to fermenting.
            if (stationPrefab.GetComponent<Smelter>() is { } smelter)
            {
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = f, m_to = t });
                added = true;
            }
            else if (stationPrefab.GetComponent<CookingStation>() is { } cooking)
            {
                cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = f, m_to = t, m_cookTime = cookSeconds });
                added = true;
            }
            else if (stationPrefab.GetComponent<Fermenter>() is { } fermenter)
            {
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = f, m_to = t, m_producedItems = Mathf.Max(1, makes) });
                added = true;
            }
            // The tuple compares the station by reference and the items by name.
            if (added && !OurConversions.Contains((stationPrefab, from.name, to.name)))
                OurConversions.Add((stationPrefab, from.name, to.name));
            return added;
        }

        public static void RemoveConversion(GameObject stationPrefab, string from, string to)
            => RemoveConversion(stationPrefab, from, to, forget: true);

        private static void RemoveConversion(GameObject stationPrefab, string from, string to, bool forget)
        {
            if (stationPrefab == null) return;
            // Entries whose items were destroyed go too, whoever added them.
            bool Match(ItemDrop f, ItemDrop t) =>
                Destroyed(f) || Destroyed(t) ||
                (f != null && t != null && f.name == from && t.name == to);
            stationPrefab.GetComponent<Smelter>()?.m_conversion.RemoveAll(c => c == null || Match(c.m_from, c.m_to));
            stationPrefab.GetComponent<CookingStation>()?.m_conversion.RemoveAll(c => c == null || Match(c.m_from, c.m_to));
            stationPrefab.GetComponent<Fermenter>()?.m_conversion.RemoveAll(c => c == null || Match(c.m_from, c.m_to));
            if (forget) OurConversions.Remove((stationPrefab, from, to));
        }

        /// <summary>A death drop on a creature prefab; a CharacterDrop is added when it has none.</summary>
        public static CharacterDrop.Drop Drop(GameObject creaturePrefab, GameObject item,
                                              float chance = 1f, int min = 1, int max = 1, bool perLevel = true)
        {
            if (creaturePrefab == null || item == null) return null;
            var cd = creaturePrefab.GetComponent<CharacterDrop>();
            // A creature without drops gets a new CharacterDrop, and it stays on the prefab after
            // RemoveDrop.
            if (cd == null) cd = creaturePrefab.AddComponent<CharacterDrop>();
            // Our own earlier entries are replaced (so applying twice changes nothing).
            cd.m_drops.RemoveAll(d => d == null || Destroyed(d.m_prefab) ||
                                      d.m_prefab != null && d.m_prefab.name == item.name);
            // Clamped before the max, e.g. min 2 with max 1 stores 2..3, which always drops
            // exactly 2.
            min = Mathf.Max(0, min);
            var drop = new CharacterDrop.Drop
            {
                m_prefab = item,
                m_chance = Mathf.Clamp01(chance),
                m_amountMin = min,
                m_amountMax = Mathf.Max(min, max) + 1, // random's max value is never reached
                m_levelMultiplier = perLevel
            };
            cd.m_drops.Add(drop);
            if (!OurDrops.Contains((creaturePrefab, item.name))) OurDrops.Add((creaturePrefab, item.name));
            return drop;
        }

        public static void RemoveDrop(GameObject creaturePrefab, string item)
        {
            if (creaturePrefab == null) return;
            var cd = creaturePrefab.GetComponent<CharacterDrop>();
            // Any drop of this item name is removed, including one the creature had itself.
            cd?.m_drops.RemoveAll(d => d == null || Destroyed(d.m_prefab) || d.m_prefab != null && d.m_prefab.name == item);
            OurDrops.Remove((creaturePrefab, item));
        }

        /// <summary>Adds an item to a merchant's stock, by patching Trader.GetAvailableItems once with
        /// a postfix that lists this mod's sales.</summary>
        public static Trader.TradeItem Sell(Harmony harmony, string trader, GameObject item, int price,
                                            int stack = 1, string globalKey = null, Func<bool> when = null)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (harmony == null || string.IsNullOrEmpty(trader) || drop == null) return null;
            // Matched by trader and item name. A repeat call updates the same TradeItem, which is
            // the object merchants list.
            var sale = OurSales.Find(s => s.Trader == trader && s.Item.m_prefab != null && s.Item.m_prefab.name == item.name);
            if (sale == null) OurSales.Add(sale = new Sale { Trader = trader, Item = new Trader.TradeItem() });
            sale.Item.m_prefab = drop;
            sale.Item.m_price = Mathf.Max(0, price);
            sale.Item.m_stack = Mathf.Max(1, stack);
            // An empty key means no key is needed (see AddSales).
            sale.Item.m_requiredGlobalKey = globalKey ?? "";
            sale.When = when;
            var target = AccessTools.Method(typeof(Trader), "GetAvailableItems");
            var add = AccessTools.Method(typeof(Content), nameof(AddSales));
            var patch = Harmony.GetPatchInfo(target);
            // Patched only once per Harmony id; further calls just update the records.
            if (patch == null || !patch.Postfixes.Any(p => p.owner == harmony.Id && p.PatchMethod == add))
                harmony.Patch(target, postfix: new HarmonyMethod(add));
            return sale.Item;
        }

        public static void RemoveSale(string trader, string item)
            => OurSales.RemoveAll(s => s.Trader == trader && (s.Item.m_prefab == null || s.Item.m_prefab.name == item));

        /// <summary>
        /// Postfix on Trader.GetAvailableItems; __instance and __result are bound by Harmony by
        /// name.
        /// </summary>
        private static void AddSales(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (__result == null || OurSales.Count == 0) return;
            var trader = Utils.GetPrefabName(__instance.gameObject);
            foreach (var sale in OurSales)
            {
                // The Contains check keeps a sale from being listed twice, even when more than one
                // Harmony id has added this postfix.
                if (sale.Trader != trader || sale.Item.m_prefab == null || __result.Contains(sale.Item)) continue;
                if (!string.IsNullOrEmpty(sale.Item.m_requiredGlobalKey) &&
                    !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(sale.Item.m_requiredGlobalKey))) continue;
                bool ok;
                // A throwing condition hides that sale instead of breaking the merchant's list.
                try { ok = sale.When == null || sale.When(); } catch { ok = false; }
                if (ok) __result.Add(sale.Item);
            }
        }

        /// <summary>Clears out everything this mod added; with keepItems the items and their status
        /// effects stay registered, only this mod's record of them is dropped.</summary>
        public static void RemoveAll(bool keepItems = false)
        {
            if (!keepItems)
            {
                // A copy, because RemoveItems removes from OurItems while this walks it.
                if (OurItems.Count > 0) RemoveItems(OurItems.ToList());
                var db = ObjectDB.instance;
                if (db != null)
                    foreach (var effect in OurEffects) db.m_StatusEffects.Remove(effect);
            }
            // Cleared in both modes, so with keepItems a later RemoveAll no longer touches those
            // items.
            OurItems.Clear();
            OurEffects.Clear();

            foreach (var recipe in OurRecipes.Values.ToList()) RemoveRecipe(recipe);
            OurRecipes.Clear();

            foreach (var conv in OurConversions.ToList()) RemoveConversion(conv.station, conv.from, conv.to);
            OurConversions.Clear();
            foreach (var drop in OurDrops.ToList()) RemoveDrop(drop.creature, drop.item);
            OurDrops.Clear();
            // The Harmony postfix stays patched, but with no sales AddSales returns at once.
            OurSales.Clear();
        }
    }
}
