using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace Spyglass
{
    /// <summary>
    /// Building costs and crafting ingredients, written as
    /// "FineWood:12, BronzeNails:30, HardAntler:1:false": <c>name:amount</c> (and for recipes
    /// the extra amount added per quality level above the first) and, for pieces, an optional
    /// <c>:false</c> meaning "not returned when unbuilt/disassembled".
    ///
    /// Keep-last-good everywhere: an empty, unknown or garbled cost never leaves a thing free or
    /// missing a cost it already has.
    /// </summary>
    internal static class Costs
    {
        public const string Help = "Item prefab names and amounts, separated by commas, like FineWood:12, " +
                                   "BronzeNails:30 (Gallebex Tools' `prefabs <text>` shows exact names). " +
                                   "A cost with a mistake in it keeps the last good one.";
        public const string StationHelp = "The crafting station's prefab name (piece_workbench, forge, piece_stonecutter, " +
                                          "piece_artisanstation, blackforge, piece_magetable), or none.";

        /// <summary>Parses a cost text; returns null when there are problems. problems null => the
        /// problems are collected and thrown away.</summary>
        public static Piece.Requirement[] Parse(string text, List<string> problems, bool forRecipe)
        {
            // With a null list, problems are still counted, so the result is still null on any
            // mistake.
            problems = problems ?? new List<string>();
            // Only problems added by this call count, so a caller can share one list across
            // several costs.
            var before = problems.Count;
            var result = new List<Piece.Requirement>();
            // Commas and semicolons both separate entries and empty ones are skipped, e.g.
            // "Wood:2,,Stone:1" is two entries.
            foreach (var piece in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = piece.Trim();
                if (entry.Length == 0) continue;
                var parts = entry.Split(':').Select(p => p.Trim()).ToArray();
                // The amount must be at least 1, e.g. "Wood:0" and "Wood" are both reported.
                if (parts.Length < 2 || parts.Length > 3 || !Whole(parts[1], out var amount) || amount < 1)
                {
                    problems.Add("\"" + entry + "\" isn't Name:amount");
                    continue;
                }
                var perLevel = 0;
                var recover = true;
                if (parts.Length == 3)
                {
                    // The third part depends on the target: "HardAntler:1:false" is valid for a
                    // piece but rejected for a recipe, which needs a whole number of 0 or more.
                    var okFlag = forRecipe ? Whole(parts[2], out perLevel) && perLevel >= 0
                                           : bool.TryParse(parts[2], out recover);
                    if (!okFlag)
                    {
                        problems.Add(forRecipe
                            ? "\"" + entry + "\": the upgrade amount isn't a number"
                            : "\"" + entry + "\": the last part isn't true or false");
                        continue;
                    }
                }
                // Names resolve only once the ZNetScene or ObjectDB exists. Before that, every
                // entry fails and the previous cost is kept.
                var item = FindItem(parts[0]);
                if (item == null) { problems.Add("no item called \"" + parts[0] + "\""); continue; }
                // The same item listed twice is rejected, not summed.
                if (result.Any(r => r.m_resItem == item)) { problems.Add(parts[0] + " is listed twice"); continue; }
                result.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_amountPerLevel = perLevel,
                    m_recover = recover
                });
            }
            // An empty text is only reported when nothing else was, so that empty text also
            // returns null.
            if (result.Count == 0 && problems.Count == before) problems.Add("it's empty (nothing would be free: write at least one item)");
            // All or nothing: a single bad entry rejects the whole cost.
            return problems.Count > before ? null : result.ToArray();
        }

        /// <summary>
        /// Invariant culture, so the result doesn't depend on the machine's locale. A sign is
        /// accepted, but amounts below the allowed minimum are rejected by the callers.
        /// </summary>
        private static bool Whole(string text, out int value) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>The text for a cost: the writable inverse of Parse, so settings round-trip.</summary>
        public static string Write(IEnumerable<Piece.Requirement> cost, bool forRecipe) =>
            string.Join(", ", (cost ?? Enumerable.Empty<Piece.Requirement>())
                .Where(r => r?.m_resItem != null)
                .Select(r => r.m_resItem.name + ":" + r.m_amount +
                            (forRecipe ? (r.m_amountPerLevel > 0 ? ":" + r.m_amountPerLevel : "") : (r.m_recover ? "" : ":false")))
                .ToArray());

        /// <summary>An ItemDrop prefab by name, looked up the same way the game's own lookup does
        /// (registered prefabs first, then the item prefabs in the object database).</summary>
        public static ItemDrop FindItem(string name)
        {
            // The scene is searched first and the ObjectDB only if that finds nothing.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>A crafting station prefab by name; "" or "none" means none (null), anything else is a
        /// failure when the name matched nothing or named a non-station prefab.</summary>
        public static CraftingStation FindStation(string name, out bool found)
        {
            name = (name ?? "").Trim();
            // Starts true so that an empty name or "none" counts as found and clears the station.
            found = true;
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            found = station != null;
            return station;
        }

        // ----- apply -------------------------------------------------------------------------

        /// <summary>Sets a piece's cost from text; reports problems and keeps the previous cost when
        /// the text has any. Returns whether the cost was applied.</summary>
        public static bool Apply(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null) return false;
            var problems = new List<string>();
            var cost = Parse(text, problems, false);
            Report(log, piece.name, problems);
            if (cost == null) return false;
            piece.m_resources = cost;
            return true;
        }

        /// <summary>Sets a recipe's cost from text; same keep-last-good contract as <see cref="Apply(Piece, string, ManualLogSource)"/>.</summary>
        public static bool Apply(Recipe recipe, string text, ManualLogSource log)
        {
            if (recipe == null) return false;
            var problems = new List<string>();
            var cost = Parse(text, problems, true);
            Report(log, recipe.name, problems);
            if (cost == null) return false;
            recipe.m_resources = cost;
            return true;
        }

        public static bool ApplyStation(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null) return false;
            // Only the part before ':' is used, so "forge:2" is accepted for a piece and the level
            // is ignored.
            var station = FindStation((text ?? "").Split(':')[0], out var found);
            if (!found)
            {
                log?.LogWarning(piece.name + ": no crafting station called \"" + text + "\", it keeps its station");
                return false;
            }
            piece.m_craftingStation = station;
            return true;
        }

        public static bool ApplyStation(Recipe recipe, string text, ManualLogSource log)
        {
            if (recipe == null) return false;
            var parts = (text ?? "").Split(':');
            var station = FindStation(parts[0], out var found);
            var level = 1;
            // The level defaults to 1. "forge:3" sets 3, "forge:0" is rejected, and "none:2" gives
            // no station with level 2.
            if (!found || (parts.Length > 1 && (!Whole(parts[1].Trim(), out level) || level < 1)))
            {
                log?.LogWarning(recipe.name + ": \"" + text + "\" isn't a crafting station (and level), it keeps its station");
                return false;
            }
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = level;
            return true;
        }

        private static void Report(ManualLogSource log, string what, List<string> problems)
        {
            // Nothing is logged for a clean cost; one warning lists every problem.
            if (problems.Count > 0)
                log?.LogWarning(what + "'s cost setting has a mistake, so it keeps its last cost: " + string.Join("; ", problems.ToArray()));
        }
    }
}
