/*
 * Runs the Spyglass plug-in inside a scripted test host and drives it from text commands. The
 * constructor first finds the plug-in type in Spyglass.dll, unless the run is vanilla, and then
 * builds the World, handing it Load. Run parses one command line and dispatches it to the engine,
 * to input, to the player or to the plug-in's config. Frames steps the engine. Reload swaps the
 * plug-in component through Unload and Load. Quit tears the world down in a fixed order and then
 * prints what the mod left registered.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    // The host's part: BepInEx's loader (the plug-in found in Spyglass.dll and added to a manager
    // object), the world, the engine's frames, and the player's actions read as commands.
    public sealed class Host
    {
        /// <summary>
        /// Seconds of game time per simulated frame, so "frames 50" advances one second.
        /// </summary>
        public const float FrameTime = 0.02f;

        public readonly Options Options;
        public readonly World World;
        public BaseUnityPlugin Plugin;
        /// <summary>
        /// Cleared only at the end of Quit, whose guard then makes any later quit do nothing.
        /// </summary>
        public bool Running = true;
        private readonly GameObject _manager;
        /// <summary>
        /// Stays null in vanilla runs. Load and reload then add nothing, Plugin stays null, and Set
        /// answers "no setting".
        /// </summary>
        private readonly Type _pluginType;

        public Host(Options options)
        {
            Options = options;
            _manager = new GameObject("BepInEx_Manager");
            if (!options.Vanilla)
            {
                var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Spyglass.dll"));
                // Takes the first type in GetTypes order that carries BepInPlugin. If there is
                // none, First throws InvalidOperationException from the constructor.
                _pluginType = assembly.GetTypes().First(t => t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0);
            }
            // Built last, because World receives Load and Load needs _manager and _pluginType to
            // be set already.
            World = new World(options, Load);
        }

        private void Load()
        {
            if (_pluginType != null)
            {
                // Plugin is the added component itself. Unload destroys it, Set reads its Config,
                // and Report reads the world it affected.
                Plugin = (BaseUnityPlugin)_manager.AddComponent(_pluginType);
            }
        }

        private void Unload()
        {
            if (Plugin != null)
            {
                // Destroyed immediately rather than at frame end, so that during reload the old
                // component is gone before Load adds the new one.
                Object.DestroyImmediate(Plugin);
            }
            Plugin = null;
        }

        public void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                // ZInput.EndFrame runs after each engine frame, so input set by the commands
                // before a frames command is in place for the first frame stepped.
                Engine.Frame(FrameTime);
                ZInput.EndFrame();
                if (Options.Server || Options.Connect)
                {
                    // Networked runs wait 20 ms per frame, which roughly matches FrameTime in
                    // wall-clock time.
                    Thread.Sleep(20);
                }
            }
        }

        public void Run(string line)
        {
            // Splits the line into at most two parts, the command word and everything after it.
            // For example, "look 10 90" gives "look" and "10 90". A blank line gives no words.
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            // Empty when the command has no argument. "frames" with no count then fails in
            // int.Parse with a FormatException, which the filter below reports.
            var rest = words.Length > 1 ? words[1].Trim() : "";
            // Read once before the switch. If there is no player, the commands that use it throw
            // NullReferenceException, which is reported rather than thrown.
            var player = World.Player;
            try
            {
                switch (words[0])
                {
                    case "frames": Frames(int.Parse(rest)); break;
                    case "equip": Equip(); break;
                    case "hold": ZInput.Hold(rest); break;
                    case "let": ZInput.Let(rest); break;
                    // Case is ignored, so "press f" gives KeyCode.F. An unknown name throws
                    // ArgumentException, which is reported.
                    case "press": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
                    // Uses the invariant culture, so "0.5" parses the same in every locale.
                    case "wheel": Input.TurnWheel(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "look":
                        // Expects pitch and then yaw. With fewer than two numbers, angles[1]
                        // throws IndexOutOfRangeException, which is reported.
                        var angles = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        player.m_lookPitch = float.Parse(angles[0], CultureInfo.InvariantCulture);
                        player.m_lookYaw = float.Parse(angles[1], CultureInfo.InvariantCulture);
                        break;
                    // Only the exact word "on" turns it on; any other word turns it off.
                    case "gamepad": ZInput.m_gamepadActive = rest == "on"; break;
                    case "place": player.m_placeMode = rest == "on"; break;
                    case "cutscene": player.m_inCutscene = rest == "on"; break;
                    case "seat": Seat(rest); break;
                    case "set": Set(rest); break;
                    case "repair": Repair(); break;
                    // Makes a new component of the same type. The assembly loaded in the
                    // constructor is not loaded again.
                    case "reload":
                        Unload();
                        Load();
                        Console.WriteLine("[host] the mod was reloaded");
                        break;
                    case "print": Report.Print(this); break;
                    case "quit": Quit(); break;
                    default: Console.WriteLine("[host] unknown command: " + words[0]); break;
                }
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException || error is NullReferenceException)
            {
                Console.WriteLine("[host] can't do \"" + line.Trim() + "\": " + error.Message);
            }
        }

        // A spyglass made from the registered recipe, taken into the inventory and wielded.
        private void Equip()
        {
            // The same recipe name that Report looks up. A recipe that is missing or disabled
            // leaves the inventory untouched.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == "Recipe_nick_spyglass");
            if (recipe == null || !recipe.m_enabled)
            {
                Console.WriteLine("[host] no spyglass can be made here");
                return;
            }
            var item = recipe.m_item.m_itemData.Clone();
            // Sets the recipe's item object as the drop prefab, which Report names through
            // GetPrefabName.
            item.m_dropPrefab = recipe.m_item.gameObject;
            item.m_durability = item.GetMaxDurability();
            World.Player.GetInventory().AddItem(item);
            World.Player.EquipItem(item);
            Console.WriteLine("[host] wielding " + Localization.instance.Localize(item.m_shared.m_name));
        }

        private void Seat(string what)
        {
            var player = World.Player;
            // Any word but "off" marks the player attached. An unknown word such as "stool" leaves
            // them attached with a null attach point and their position unchanged.
            player.m_attached = what != "off";
            player.m_attachedToShip = what == "ship";
            player.m_attachPoint = what == "chair" ? World.Chair.transform
                : what == "ship" ? World.Ship.transform
                : what == "bed" ? World.Bed.transform
                : null;
            if (player.m_attachPoint != null)
            {
                // Moves the player onto the chosen seat, ship or bed.
                player.transform.position = player.m_attachPoint.position;
            }
        }

        // A setting changed as the Configuration Manager changes it: "SECTION/KEY = VALUE".
        private void Set(string text)
        {
            // For "Camera/Zoom = 4" this gives section "Camera", key "Zoom" and value text "4".
            // Without a '/', Substring(0, -1) throws ArgumentOutOfRangeException, which Run
            // reports as an ArgumentException.
            var split = text.IndexOf('=');
            var slash = text.IndexOf('/');
            var section = text.Substring(0, slash).Trim();
            var key = text.Substring(slash + 1, split - slash - 1).Trim();
            var definition = new ConfigDefinition(section, key);
            // ConfigDefinition equality compares section and key as exact strings, so both must
            // match once trimmed.
            if (Plugin == null || !Plugin.Config.ContainsKey(definition))
            {
                Console.WriteLine("[host] no setting " + section + "/" + key);
                return;
            }
            var entry = Plugin.Config[definition];
            // The text is parsed into the setting's type, then set through BoxedValue. In the stub
            // shown, that is the Value setter, which clamps the value, raises SettingChanged only
            // when it differs, and saves.
            entry.BoxedValue = TomlTypeConverter.ConvertToValue(text.Substring(split + 1).Trim(), entry.SettingType);
        }

        private void Repair()
        {
            var item = World.Player.GetCurrentWeapon();
            if (item == null)
            {
                Console.WriteLine("[host] nothing in hand to repair");
                return;
            }
            item.m_durability = item.GetMaxDurability();
            // Raises the inventory's change callback so its listeners see the new durability. The
            // ?. skips the call when nobody listens.
            World.Player.GetInventory().m_onChanged?.Invoke();
            Console.WriteLine("[host] repaired at the forge");
        }

        // The player leaves the world and closes the game: the world goes first, then BepInEx
        // unloads the plug-ins, and what is left registered in the menu's object database shows.
        public void Quit()
        {
            if (!Running)
            {
                return;
            }
            // Kept before teardown so the registration counts can still be read after the world is
            // gone.
            var db = ObjectDB.instance;
            Object.DestroyImmediate(World.Scene.GetComponent<ZNetScene>());
            Object.DestroyImmediate(World.Net);
            if (World.Player != null)
            {
                Object.DestroyImmediate(World.Player.gameObject);
            }
            Unload();
            // Counts items whose name starts with "nick_" and recipes whose name contains it. A
            // remaining nick_spyglass with Recipe_nick_spyglass counts 2.
            var ours = db.m_items.Count(i => i != null && i.name.StartsWith("nick_")) + db.m_recipes.Count(r => r != null && r.name.Contains("nick_"));
            // Counts only methods that still have at least one patch owner. The localized
            // $nick_spyglass shows whether the mod's word is still known.
            Console.WriteLine("[host] after quit: " + ours + " of the mod's items and recipes registered, "
                + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0) + " methods patched, $nick_spyglass reads \""
                + Localization.instance.Localize("$nick_spyglass") + "\"");
            Running = false;
        }
    }
}
