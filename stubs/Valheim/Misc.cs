// Stand-in for Valheim's game code (the game can't be had here): hashing, names, translations, messages, pings, sound effects, status effects, damage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a, 32 bits: the same number for the same text in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject != null ? gameObject.name : "";
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    public string m_language = "English";
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Only writes the position to standard output; the game's SendPing shows the ping to other
    /// players.
    /// </summary>
    public void SendPing(Vector3 position)
    {
        Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "[ping] {0:F1} {1:F1} {2:F1}",
            position.x, position.y, position.z));
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    /// <summary>
    /// Prints the sound's settings and destroys its object at once instead of playing a sound.
    /// </summary>
    private void Awake()
    {
        Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "[sound] {0} pitch {1:F2}..{2:F2} volume {3:F2}..{4:F2} at {5}",
            Utils.GetPrefabName(gameObject), m_minPitch, m_maxPitch, m_minVol, m_maxVol, transform.position.ToString()));
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class StatusEffect : ScriptableObject
{
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }
}
