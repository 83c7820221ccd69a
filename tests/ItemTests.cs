/*
 * Each fact builds its own in-process Game inside a using, so the world is torn down, and the
 * console and directory are put back, before the next fact starts. Most facts drive the world with
 * typed commands and search the text those commands printed. Others read ZNetScene, ObjectDB and
 * Harmony directly, or call the plugin's Costs and Content methods and check the objects they
 * change.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using Spyglass;
using Xunit;

namespace Tests
{
    // Jobs 1, 2, 3, 11 and 13: loading, the item, its crafting settings, the file, a reload.
    public class ItemTests
    {
        [Fact]
        public void Loading_writes_the_config_and_quitting_puts_everything_back()
        {
            using var game = new Game();
            var config = File.ReadAllText(game.ConfigFile);
            foreach (var section in new[] { "1 - Looking", "2 - Pinging", "3 - Other players", "4 - Crafting", "5 - Wear", "6 - Sounds", "7 - Pose" })
            {
                Assert.Contains("[" + section + "]", config);
            }
            // Counts the literal tag text anywhere in the file, so exactly four occurrences are
            // required, neither more nor fewer.
            Assert.Equal(4, Regex.Matches(config, @"\[Synced with Server\]").Count);
            Assert.Contains("[Info   :Spyglass] Spyglass 1.0.0 loaded", game.All);
            // Searches every method patched in the process for one whose patch owners include the
            // mod's id.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("nick.valheim.spyglass"));

            // An entry counts as advanced only when one of its description tags is a
            // ConfigurationManagerAttributes whose IsAdvanced equals true.
            bool Advanced(BepInEx.Configuration.ConfigEntryBase entry) =>
                entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdvanced == true);
            Assert.True(Advanced(Plugin.Sounds) && Advanced(Plugin.HandRoll));
            Assert.False(Advanced(Plugin.Cost) || Advanced(Plugin.StartMagnification));

            // The whole report is matched as one exact line, so after quitting it must show zero
            // registrations and zero patches.
            Assert.Contains("after quit: 0 of the mod's items and recipes registered, 0 methods patched, $nick_spyglass reads \"$nick_spyglass\"", game.Run("quit"));
        }

        [Fact]
        public void The_spyglass_is_made_from_the_club_and_crafted_at_the_forge()
        {
            using var game = new Game();
            var printed = game.Run("equip", "print");
            Assert.Contains("recipe: Recipe_nick_spyglass costs FineWood 2, Bronze 2, Resin 4 at forge level 1, enabled", printed);
            Assert.Contains("held: Spyglass (nick_spyglass), durability 100.00/100.00", printed);
            Assert.Contains("item: max durability 100.00, blunt damage 0.00", printed);
            // \d{3,} needs at least three digits, so at least 100 painted pixels, followed later
            // on the line by the colour #cc8033.
            Assert.Matches(@"icon: 64x64, \d{3,} pixels painted in .*#cc8033", printed);

            var prefab = ZNetScene.instance.GetPrefab("nick_spyglass");
            // Assert.Same checks reference identity: both registries must hold the one prefab
            // object, not two copies.
            Assert.Same(prefab, ObjectDB.instance.GetItemPrefab("nick_spyglass"));
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Compared as a sequence, so the order must be Horizontal first and Wall second.
            Assert.Equal(new[] { ItemStand.Orientation.Horizontal, ItemStand.Orientation.Wall }, shared.m_itemStandOffsets.Select(o => o.m_orientations));
            // Compared to 3 decimal places.
            Assert.Equal(0.67f, prefab.transform.Find("attach/collider").GetComponent<UnityEngine.BoxCollider>().size.z, 3);
            var club = ZNetScene.instance.GetPrefab("Club").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The club keeps its own name and 12 blunt damage while the spyglass prints 0.00
            // blunt, so the spyglass's shared data is not the club's object.
            Assert.Equal(("$item_club", 12f), (club.m_name, club.m_damages.m_blunt));
        }

        [Fact]
        public void Crafting_settings_apply_at_once_and_a_mistake_keeps_the_last_good_one()
        {
            // A cost that is bad when the config is loaded still leaves the default costs in
            // place. This Game is disposed before the next is made; otherwise the second would
            // record the first one's folder and buffer as the directory and console to restore.
            using (var mistaken = new Game("[4 - Crafting]\nCost = FineWood:x\n"))
            {
                Assert.Contains("costs FineWood 2, Bronze 2, Resin 4 at forge", mistaken.Run("print"));
            }
            using var game = new Game();
            Assert.Contains("costs FineWood 5, Resin 1 at forge", game.Run("set 4 - Crafting/Cost = FineWood:5, Resin:1", "print"));
            // Two bad values in a row each print their own message. The recipe keeps FineWood 5,
            // Resin 1, the last accepted value, not the default.
            var printed = game.Run("set 4 - Crafting/Cost = FineWood:x", "set 4 - Crafting/Cost = Moonstone:1", "print");
            Assert.Contains("isn't Name:amount", printed);
            Assert.Contains("no item called \"Moonstone\"", printed);
            Assert.Contains("costs FineWood 5, Resin 1 at forge level 1", printed);

            Assert.Contains("at piece_workbench level 2", game.Run("set 4 - Crafting/Station = piece_workbench:2", "print"));
            Assert.Contains("at no station level 1", game.Run("set 4 - Crafting/Station = none", "print"));
            // The rejected altar leaves the station as the "none" set just before.
            printed = game.Run("set 4 - Crafting/Station = altar", "print");
            Assert.Contains("isn't a crafting station", printed);
            Assert.Contains("at no station level 1", printed);
            // A setting from another section, Wear, also applies as soon as it is set.
            Assert.Contains("item: max durability 250.00", game.Run("set 5 - Wear/Durability = 250", "print"));
        }

        [Fact]
        public void The_config_file_edited_while_playing_is_read_again()
        {
            using var game = new Game();
            game.Run("frames 60");
            // Replace only works if the file holds the default cost text exactly as written here;
            // otherwise the file is left as it was and the last check fails.
            File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("Cost = FineWood:2, Bronze:2, Resin:4", "Cost = Bronze:3"));
            Thread.Sleep(500);
            // The edit is already on disk, yet 20 frames later the old cost is still printed; the
            // new one shows only after 60 more frames.
            Assert.Contains("costs FineWood 2", game.Run("frames 20", "print"));
            Assert.Contains("costs Bronze 3 at forge", game.Run("frames 60", "print"));
        }

        [Fact]
        public void Reloading_keeps_the_held_spyglass_on_the_new_prefab()
        {
            using var game = new Game();
            // The prefab object from before the reload, kept to compare with the one that exists
            // after it.
            var old = ZNetScene.instance.GetPrefab("nick_spyglass");
            var printed = game.Run("equip", "reload", "hold Block", "frames 30", "print");
            Assert.Contains("held: Spyglass (nick_spyglass)", printed);
            // The Block hold still zooms the camera after the reload, so the held item works
            // through the new prefab.
            Assert.Contains("camera: fov 18.10 (sky 18.10)", printed);
            Assert.Contains("at the eyes", printed);
            // Exactly one item named nick_spyglass remains, it is a different object from the old
            // prefab, and the held weapon's drop prefab is that new one.
            var now = ObjectDB.instance.m_items.Where(i => i.name == "nick_spyglass").ToList();
            Assert.Single(now);
            Assert.NotSame(old, now[0]);
            Assert.Same(now[0], game.Host.World.Player.GetCurrentWeapon().m_dropPrefab);
        }

        [Fact]
        public void Cost_text_parses_and_writes_back_and_names_each_mistake()
        {
            using var game = new Game();
            // With the flag on, the third field ("2" in Bronze:3:2) is accepted, and writing the
            // result back gives the same text.
            var cost = Costs.Parse("FineWood:12, Bronze:3:2", null, true);
            Assert.Equal("FineWood:12, Bronze:3:2", Costs.Write(cost, true));
            // With the flag off, "Bronze:3:false" still round-trips unchanged.
            Assert.Equal("Bronze:3:false", Costs.Write(Costs.Parse("Bronze:3:false", null, false), false));

            var problems = new System.Collections.Generic.List<string>();
            foreach (var text in new[] { "FineWood", "FineWood:0", "FineWood:1:x", "Nope:1", "FineWood:1, FineWood:2", " , " })
            {
                Assert.Null(Costs.Parse(text, problems, true));
            }
            // Each problem is mapped to the first phrase it contains, and the mapped list is
            // compared with six expected entries in order. So each input must add exactly one
            // problem: "FineWood" and "FineWood:0" both give "isn't Name:amount", then come the
            // upgrade amount, the unknown item, the duplicate and the empty list. A problem that
            // contains none of the phrases makes First throw.
            Assert.Equal(new[] { "isn't Name:amount", "isn't Name:amount", "upgrade amount", "no item", "listed twice", "it's empty" },
                problems.Select(p => new[] { "isn't Name:amount", "upgrade amount", "no item", "listed twice", "it's empty" }.First(p.Contains)));
        }

        [Fact]
        public void A_station_needs_a_known_name_and_a_whole_level()
        {
            using var game = new Game();
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_nick_spyglass");
            // A level of 0, a level that isn't a number, and the name of an item rather than a
            // station are each rejected.
            Assert.False(Costs.ApplyStation(recipe, "forge:0", null));
            Assert.False(Costs.ApplyStation(recipe, "forge:x", null));
            Assert.False(Costs.ApplyStation(recipe, "Club", null));
            // Leading spaces are allowed; the station and the level 3 are set on the recipe object
            // itself.
            Assert.True(Costs.ApplyStation(recipe, " piece_workbench:3", null));
            Assert.Equal(("piece_workbench", 3), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
        }

        [Fact]
        public void A_recipe_is_made_once_and_registered_again_when_the_database_lacks_it()
        {
            using var game = new Game();
            var db = ObjectDB.instance;
            var recipe = db.m_recipes.Single(r => r.name == "Recipe_nick_spyglass");
            // The recipe is taken out of the database before Content.Recipe is called again.
            db.m_recipes.Remove(recipe);
            // The same Recipe object comes back even though a different cost text is passed. It is
            // added to the database again, once only, and keeps its default resources rather than
            // "Wood:1".
            Assert.Same(recipe, Content.Recipe(SpyglassItem.Prefab, null, costText: "Wood:1"));
            Assert.Single(db.m_recipes, r => r.name == "Recipe_nick_spyglass");
            Assert.Equal("FineWood:2, Bronze:2, Resin:4", Costs.Write(recipe.m_resources, true));
        }

        [Fact]
        public void Removing_everything_puts_the_world_back_or_keeps_the_items_in_play()
        {
            using var game = new Game();
            // With keepItems, the prefab stays findable while the recipe is removed.
            Content.RemoveAll(keepItems: true);
            Assert.NotNull(ZNetScene.instance.GetPrefab("nick_spyglass"));
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_nick_spyglass");

            // The item is registered again, so the full removal below has something to take out.
            Content.Item(SpyglassItem.Prefab);
            Content.RemoveAll();
            // The prefab must be gone from the name lookup, from ObjectDB's item list and from
            // ZNetScene's prefab list, each checked separately.
            Assert.Null(ZNetScene.instance.GetPrefab("nick_spyglass"));
            Assert.DoesNotContain(ObjectDB.instance.m_items, i => i.name == "nick_spyglass");
            Assert.DoesNotContain(ZNetScene.instance.m_prefabs, i => i.name == "nick_spyglass");
        }
    }
}
