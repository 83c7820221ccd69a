/*
 * Sets up the spyglass mod when the game loads it, runs part of it every frame, and takes it down
 * again on unload. Awake binds all the settings, installs the Harmony patches and registers the
 * item with whatever scene and object database exist at that moment. Looking, Pinging, Other
 * players, Sounds and Pose are bound on the plugin's own Config, while Crafting and Wear go
 * through the ServerSettings object held in Synced. The entries sit in static fields so other
 * classes read them as Plugin.X.Value. Synced must exist before its Bind calls, and file saving
 * stays off until every entry is bound.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LandeNo.Shared;
using Nick.Shared;
using UnityEngine;

namespace Spyglass
{
    /// <summary>
    /// BepInEx takes the plugin's id, display name and version from the three constants below.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the BepInEx id, the Harmony id and the first argument to ServerSettings, so
        /// changing it changes all three at once.
        /// </summary>
        public const string Guid = "nick.valheim.spyglass";
        public const string Name = "Spyglass";
        public const string Version = "1.0.0";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null whenever the plugin is not loaded.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// This plugin's logger, kept static so other classes can log without a Plugin reference,
        /// as Sound does for missing prefabs and failed plays.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created in Awake before the Crafting and Wear entries are bound through it, then
        /// disposed and set to null in OnDestroy, which is why Update checks it for null.
        /// </summary>
        internal static ServerSettings Synced;

        // Looking
        internal static ConfigEntry<float> StartMagnification;
        internal static ConfigEntry<float> MaxMagnification;
        internal static ConfigEntry<float> MagnificationStep;
        internal static ConfigEntry<bool> LookFromEyes;
        internal static ConfigEntry<bool> RaiseArm;
        internal static ConfigEntry<bool> CrackedLens;
        internal static ConfigEntry<float> FarSight;
        internal static ConfigEntry<float> ClearAir;

        // Pinging
        internal static ConfigEntry<KeyCode> PingKey;
        /// <summary>
        /// Reach in metres and seconds between pings, each held to the range given when it is
        /// bound.
        /// </summary>
        internal static ConfigEntry<float> PingRange;
        internal static ConfigEntry<float> PingCooldown;

        // Other players
        internal static ConfigEntry<bool> OthersArm;
        internal static ConfigEntry<bool> OthersSounds;
        internal static ConfigEntry<float> HearRange;

        // Crafting
        internal static ConfigEntry<string> Cost;
        /// <summary>
        /// Both are plain strings read elsewhere: as their defaults show, Cost is a comma-separated
        /// list of prefab:amount pairs and Station is a prefab name with a level after a colon.
        /// </summary>
        internal static ConfigEntry<string> Station;

        // Wear
        internal static ConfigEntry<float> MaxDurability;
        /// <summary>
        /// Bound through Synced like the crafting entries rather than on the plugin's own Config.
        /// </summary>
        internal static ConfigEntry<float> WearSeconds;

        // Sound
        internal static ConfigEntry<bool> Sounds;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<string> RaiseSound;
        internal static ConfigEntry<string> LowerSound;
        internal static ConfigEntry<string> ZoomSound;
        internal static ConfigEntry<string> BreakSound;

        // Pose
        internal static ConfigEntry<float> HandRight;
        /// <summary>
        /// Hand and elbow offsets are in metres relative to the head and HandRoll is in degrees,
        /// each held to the range given when it is bound.
        /// </summary>
        internal static ConfigEntry<float> HandUp;
        internal static ConfigEntry<float> HandForward;
        internal static ConfigEntry<float> HandRoll;
        internal static ConfigEntry<float> ElbowOut;
        internal static ConfigEntry<float> ElbowDown;
        internal static ConfigEntry<bool> HoldPose;

        /// <summary>
        /// Wraps a description with ConfigurationManagerAttributes.IsAdvanced set, which places the
        /// entry among the advanced settings in a configuration manager; leaving range null gives
        /// the entry no bound.
        /// </summary>
        static ConfigDescription Advanced(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes
            {
                IsAdvanced = true
            });
        }

        /// <summary>
        /// Kept so that OnDestroy removes the patches this instance applied.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Loaded before anything else is set up, and paired with Translations.Unload in
            // OnDestroy.
            Translations.Load(this);

            // Built before any Synced.Bind call below and given the plugin id, its config file and
            // its logger.
            Synced = new ServerSettings(Guid, Config, Logger);
            // With SaveOnConfigSet off, each Bind below adds its entry without rewriting the file,
            // and the one Save at the end writes them all together.
            Config.SaveOnConfigSet = false;

            // The numbered prefixes make the sections sort by name into order 1 to 7. BepInEx
            // clamps a value read from the file to its AcceptableValueRange, so a Starting
            // magnification of 50 in the file becomes 30.
            StartMagnification = Config.Bind(
                "1 - Looking",
                "Starting magnification",
                4f,
                new ConfigDescription("How much the spyglass magnifies when you first raise it.",
                    new AcceptableValueRange<float>(1.5f, 30f)));

            MaxMagnification = Config.Bind(
                "1 - Looking",
                "Highest magnification",
                10f,
                new ConfigDescription("The most you can zoom in with the mouse wheel while looking through it.",
                    new AcceptableValueRange<float>(2f, 30f)));

            MagnificationStep = Config.Bind(
                "1 - Looking",
                "Wheel step",
                1f,
                new ConfigDescription("How much one notch of the mouse wheel changes the magnification.",
                    new AcceptableValueRange<float>(0.25f, 5f)));

            LookFromEyes = Config.Bind(
                "1 - Looking",
                "Look from your eyes",
                true,
                "Looking through the spyglass moves the camera to your eyes and hides your body, as a real "
                + "spyglass would. Off keeps the camera behind you.");

            RaiseArm = Config.Bind(
                "1 - Looking",
                "Raise your arm",
                true,
                "Your right hand brings the spyglass up to your face while you look through it.");

            CrackedLens = Config.Bind(
                "1 - Looking",
                "Show wear on the lens",
                true,
                "A new spyglass has a clear lens. As it wears, the glass clouds over and a crack spreads from "
                + "low and to the right.");

            // A value of 1 leaves detail distances unchanged, and by its description the default
            // of 3 keeps distant detail three times as far out while looking.
            FarSight = Config.Bind(
                "1 - Looking",
                "Far sight",
                3f,
                new ConfigDescription(
                    "While looking through the spyglass, distant objects keep their detail this many times "
                    + "further out (1 = no change). Only what the game has loaded can be seen.",
                    new AcceptableValueRange<float>(1f, 4f)));

            ClearAir = Config.Bind(
                "1 - Looking",
                "Clear air",
                0.8f,
                new ConfigDescription(
                    "How much of the fog is cleared while looking through the spyglass (0 = none, 1 = all of it).",
                    new AcceptableValueRange<float>(0f, 1f)));

            PingKey = Config.Bind(
                "2 - Pinging",
                "Ping key",
                KeyCode.Mouse2,
                "While looking through the spyglass, this key (the middle mouse button) puts a ping on the map "
                + "where the middle of the view points, for everyone, as a ping from the map does. None turns it "
                + "off. On a controller the attack button (right trigger) pings, the right bumper zooms in and "
                + "the left bumper zooms out.");

            PingRange = Config.Bind(
                "2 - Pinging",
                "Ping range",
                1000f,
                new ConfigDescription(
                    "How far away the ping can reach (metres).",
                    new AcceptableValueRange<float>(50f, 3000f)));

            PingCooldown = Config.Bind(
                "2 - Pinging",
                "Ping delay",
                2f,
                new ConfigDescription(
                    "Seconds between pings.",
                    new AcceptableValueRange<float>(0f, 30f)));

            OthersArm = Config.Bind(
                "3 - Other players",
                "See others raise theirs",
                true,
                "Other players who have the mod are seen holding their spyglass up to their eye.");

            OthersSounds = Config.Bind(
                "3 - Other players",
                "Hear other spyglasses",
                true,
                "The sounds of raising, lowering and zooming other players' spyglasses, when they are near enough.");

            HearRange = Config.Bind(
                "3 - Other players",
                "Hearing distance",
                25f,
                new ConfigDescription(
                    "How near another player must be for you to hear their spyglass (metres).",
                    new AcceptableValueRange<float>(5f, 100f)));

            // From here on, crafting and wear entries use Synced.Bind, which takes its description
            // as a plain string, with any range passed as a separate last argument.
            Cost = Synced.Bind(
                "4 - Crafting",
                "Cost",
                "FineWood:2, Bronze:2, Resin:4",
                "What one spyglass costs to craft. Item prefab names and amounts, separated by commas, like "
                + "FineWood:12, BronzeNails:30 (Claude Tools' `prefabs <text>` shows exact names). A cost with "
                + "a mistake in it keeps the last good one.");

            Station = Synced.Bind(
                "4 - Crafting",
                "Station",
                "forge:1",
                "Where it is crafted, and the station's level. The crafting station's prefab name (piece_workbench, "
                + "forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable), or none.");

            MaxDurability = Synced.Bind(
                "5 - Wear",
                "Durability",
                100f,
                "How much wear a spyglass takes before its lens is too damaged to look through (until it "
                + "is mended at the forge).",
                new AcceptableValueRange<float>(10f, 1000f));

            // By the two descriptions, the defaults of 100 durability at 6 seconds a point give
            // 600 seconds, or ten minutes of looking, before the lens is too worn to use.
            WearSeconds = Synced.Bind(
                "5 - Wear",
                "Seconds of looking per point",
                6f,
                "How many seconds of looking through the spyglass use up one point of durability "
                + "(0 = it never wears).",
                new AcceptableValueRange<float>(0f, 120f));

            // When Sounds is off, Sound.PlayAt returns before it looks anything up, so no spyglass
            // sound plays at all.
            Sounds = Config.Bind(
                "6 - Sounds",
                "Sounds",
                true,
                Advanced("Sounds for raising and lowering the spyglass, changing the magnification, and the "
                    + "lens breaking."));

            // Sound.PlayAt clamps this again to 0 to 1 and multiplies every ZSFX minimum and
            // maximum volume by it times the call's own volume, so 0.5 with a call volume of 1
            // halves both.
            SoundVolume = Config.Bind(
                "6 - Sounds",
                "Volume",
                1f,
                Advanced("How loud they are, as a part of each sound's own volume (the game's volume "
                    + "settings apply as well).", new AcceptableValueRange<float>(0f, 1f)));

            // Each name is looked up with ZNetScene.GetPrefab when the sound plays. A name with no
            // prefab is warned about once and then skipped silently, and an empty name plays
            // nothing.
            RaiseSound = Config.Bind(
                "6 - Sounds",
                "Raise sound",
                "sfx_grapplinghook_reload",
                Advanced("The game's sound effect for raising the spyglass to your eye (Claude Tools' "
                    + "`prefabs sfx_` lists them)."));

            LowerSound = Config.Bind(
                "6 - Sounds",
                "Lower sound",
                "sfx_equip_start",
                Advanced("The game's sound effect for lowering it (played lower in pitch)."));

            ZoomSound = Config.Bind(
                "6 - Sounds",
                "Zoom step sound",
                "sfx_pickable_pick",
                Advanced("The game's sound effect for each step of the magnification (its pitch rises as "
                    + "you zoom in)."));

            BreakSound = Config.Bind(
                "6 - Sounds",
                "Break sound",
                "sfx_equip",
                Advanced("The game's sound effect for the lens breaking."));

            HandForward = Config.Bind(
                "7 - Pose",
                "Hand forward",
                0.4f,
                Advanced("How far in front of the head the hand holds the spyglass (metres).",
                    new AcceptableValueRange<float>(0f, 0.8f)));

            HandRight = Config.Bind(
                "7 - Pose",
                "Hand right",
                0.06f,
                Advanced("How far to the character's right (the right eye is at about 0.035; the default "
                    + "sits a little further out, clear of the face).", new AcceptableValueRange<float>(-0.4f, 0.4f)));

            HandUp = Config.Bind(
                "7 - Pose",
                "Hand up",
                0.1f,
                Advanced("How far above the head's centre (the eyes are at about 0.1).",
                    new AcceptableValueRange<float>(-0.4f, 0.6f)));

            HandRoll = Config.Bind(
                "7 - Pose",
                "Hand roll",
                57f,
                Advanced("Turns the hand round the spyglass, in degrees: which way the fingers point.",
                    new AcceptableValueRange<float>(-180f, 180f)));

            ElbowOut = Config.Bind(
                "7 - Pose",
                "Elbow out",
                0.3f,
                Advanced("How far the elbow sits to the right of the hand (metres).",
                    new AcceptableValueRange<float>(-0.5f, 0.8f)));

            ElbowDown = Config.Bind(
                "7 - Pose",
                "Elbow down",
                0.3f,
                Advanced("How far the elbow sits below the hand (metres).",
                    new AcceptableValueRange<float>(-0.5f, 0.9f)));

            HoldPose = Config.Bind(
                "7 - Pose",
                "Hold the pose",
                false,
                Advanced("Keeps the spyglass raised whenever it is in your hand, so the pose can be looked at "
                    + "and tuned. Leave off to play."));

            // Saving comes back on only after every entry exists, so this single Save writes the
            // full file, including entries not yet in the file on disk, with their defaults.
            Config.SaveOnConfigSet = true;
            Config.Save();

            // Only these three entries trigger work when their value changes. The other entries
            // are read through .Value where they are used, as Sounds and SoundVolume are in
            // Sound.PlayAt.
            Cost.SettingChanged += (_, _) => SpyglassItem.ApplyRecipeSettings();
            Station.SettingChanged += (_, _) => SpyglassItem.ApplyRecipeSettings();
            MaxDurability.SettingChanged += (_, _) => SpyglassItem.ApplyDurability();

            // PatchAll applies every Harmony patch class in this assembly under the Guid id, and
            // UnpatchSelf in OnDestroy removes them again.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // Called with whatever ZNetScene and ObjectDB instances exist when Awake runs, either
            // of which may be null at that point.
            SpyglassItem.Register(ZNetScene.instance, ObjectDB.instance);
            if (ZNetScene.instance != null)
            {
                // Runs only when a scene is loaded. It passes a lookup that maps the spyglass
                // prefab name to SpyglassItem.Prefab and returns null for any other name.
                ItemReload.Repoint(name => name == "nick_spyglass" ? SpyglassItem.Prefab : null);
            }

            Log.LogInfo(Name + " " + Version + " loaded");
        }

        /// <summary>
        /// Runs every frame, syncing server settings first and then running Zoom; the null check
        /// covers the time after OnDestroy has cleared Synced.
        /// </summary>
        private void Update()
        {
            if (Synced != null)
            {
                Synced.Update();
            }

            Zoom.Update();
        }

        /// <summary>
        /// Undoes Awake in roughly reverse order. The patches come off first, then zoom and sound
        /// state, then added content except what ItemReload.KeepOnUnload keeps, then the synced
        /// settings, translations and the item.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            Zoom.Reset();
            Sound.Reset();
            Content.RemoveAll(ItemReload.KeepOnUnload);
            Synced?.Dispose();
            Translations.Unload();
            SpyglassItem.Forget();
            // The statics are cleared last, after everything that might still use them has been
            // torn down.
            Synced = null;
            Instance = null;
        }
    }
}
