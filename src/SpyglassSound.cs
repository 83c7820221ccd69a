using System.Collections.Generic;
using UnityEngine;

namespace Spyglass
{
    // Plays one of the game's sound effects (a prefab with an AudioSource, named the way Claude
    // Tools' "prefabs sfx_" lists them) as a one-shot at a position in the world, the way the game
    // plays its own.
    internal static class Sound
    {
        /// <summary>
        /// Inactive parent for new sound copies. Kept across scene loads and destroyed only by
        /// Reset.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Each missing name is warned about once, until Reset.
        /// </summary>
        private static readonly HashSet<string> Missing = new();

        // A sound heard where the player is, unless told otherwise. "pitch" scales every sound in
        // the prefab as well (as the game's own do).
        public static void Play(string prefabName, float pitch = 1f, float volume = 1f)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Played 1.4 m above the player's position.
                PlayAt(prefabName, player.transform.position + Vector3.up * 1.4f, pitch, volume);
            }
        }

        public static void PlayAt(string prefabName, Vector3 position, float pitch = 1f, float volume = 1f)
        {
            // Nothing plays while sounds are off or no name is set.
            if (!Plugin.Sounds.Value || string.IsNullOrEmpty(prefabName))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            // With no graphics device (a headless run) no sound is played.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    if (Missing.Add(prefabName))
                    {
                        Plugin.Log.LogWarning(
                            "No sound effect called \"" + prefabName + "\" (Claude Tools' `prefabs sfx_` lists them)");
                    }
                    return;
                }

                if (_holder == null)
                {
                    _holder = new GameObject("nick_spyglass_sound_holder");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }

                // Instantiated under an inactive holder so none of the ZSFX's Awake runs on it yet, and
                // the copied ZNetViews kept from the network until it is let go and they wake.
                bool wasForceDisabled = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try
                {
                    GameObject sound = Object.Instantiate(prefab, _holder.transform);

                    // The sound's own volume, turned down (and pitched) as the settings say. Its loudness
                    // range along with it, or it would still be as loud close as far away.
                    float amount = Mathf.Clamp01(Plugin.SoundVolume.Value) * volume;
                    // true is needed: under the inactive holder every component is inactive, and
                    // without it none would be found.
                    foreach (ZSFX sfx in sound.GetComponentsInChildren<ZSFX>(true))
                    {
                        // Pitch scales the range: 0.8 turns 0.9–1.1 into 0.72–0.88.
                        sfx.m_minPitch *= pitch;
                        sfx.m_maxPitch *= pitch;
                        sfx.m_minVol *= amount;
                        sfx.m_maxVol *= amount;
                    }

                    // Where it plays.
                    sound.transform.SetPositionAndRotation(position, Quaternion.identity);

                    // The ZSFXs destroy their own GameObject when they finish, wherever they are.
                    sound.transform.SetParent(null, true);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = wasForceDisabled;
                }
            }
            catch (System.Exception e)
            {
                // Any failure is logged and swallowed, so a bad sound never breaks the caller.
                Plugin.Log.LogWarning("Could not play " + prefabName + ": " + e.Message);
            }
        }

        public static void Reset()
        {
            if (_holder != null)
            {
                // Destroy waits until the end of the frame, but the field is cleared at once so
                // the next sound makes a new holder.
                Object.Destroy(_holder);
            }
            _holder = null;
            Missing.Clear();
        }
    }
}
