using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace Nick.Shared
{
    // The mod's own texts, shipped inside its assembly (translations/English.txt, one file a
    // language): the player's language where there is a file for it, else English. Every word is
    // given to the game, so the item's $names show translated.
    internal static class Translations
    {
        private static readonly FieldInfo GameWords = AccessTools.Field(typeof(Localization), "m_translations");
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>();

        public static void Load(BaseUnityPlugin plugin)
        {
            Unload();
            var assembly = plugin.GetType().Assembly;
            var text = Read(assembly, Localization.instance.GetSelectedLanguage()) ?? Read(assembly, "English");
            if (text == null)
            {
                return;
            }

            foreach (var line in text.Split('\n'))
            {
                var entry = line.Trim();
                var split = entry.IndexOf('=');
                if (entry.Length == 0 || entry.StartsWith("#") || split <= 0)
                {
                    continue;
                }

                var key = entry.Substring(0, split).Trim();
                Words[key] = entry.Substring(split + 1).Trim();
                Localization.instance.AddWord(key, Words[key]);
            }
        }

        // The text for a key with its {0}... filled in, or the key itself when there is none.
        public static string T(string key, params object[] args)
        {
            if (!Words.TryGetValue(key, out var text))
            {
                return key;
            }

            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }

        public static void Unload()
        {
            var words = GameWords?.GetValue(Localization.instance) as IDictionary;
            foreach (var key in Words.Keys)
            {
                words?.Remove(key);
            }

            Words.Clear();
        }

        private static string Read(Assembly assembly, string language)
        {
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith(".translations." + language + ".txt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                {
                    return reader.ReadToEnd();
                }
            }

            return null;
        }
    }
}
