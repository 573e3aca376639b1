/*
 * Loads the wav files in a folder under the BepInEx config path as AudioClips and plays one on
 * each call to Play. Clips builds and caches the list on its first call, and ReadWav turns each
 * file into interleaved float samples. Play checks the config toggles, picks a clip that is not
 * the last one when there are several, and puts it on a temporary AudioSource that is destroyed
 * once the clip ends. The game prefab's mixer group is used when that prefab can be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Iaido_Katana
{
    // Own parry sounds: 16 bit wav files from a folder under the config path, one picked at random on each
    // scored parry, never the same one twice in a row.
    internal static partial class OwnParrySounds
    {
        internal const string FolderName = "Iaido_Katana/ParrySounds";

        private static List<AudioClip> _clips;
        /// <summary>
        /// Index of the clip played last; -1 until the first play.
        /// </summary>
        private static int _last = -1;

        // Own assets under the BepInEx config folder.
        internal static string Folder
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "Iaido_Katana"), "ParrySounds"); }
        }

        // The game prefab whose audio mixer group the sound borrows.
        private const string MixerPrefab = "sfx_metal_blocked";

        internal static bool Play()
        {
            if (!Plugin.OwnParrySoundsOn.Value || Plugin.OwnParrySoundVolume.Value <= 0f) return false;
            List<AudioClip> clips = Clips();
            if (clips.Count == 0) return false;

            // A random clip, not the one played last when there is a choice.
            int index = UnityEngine.Random.Range(0, clips.Count);
            // Shifts the index by 1 to Count-1 places, so it can land on any other clip but not
            // the last one. With 4 clips, _last 2 and index 2, the shift gives 3, 0 or 1.
            if (clips.Count > 1 && index == _last) index = (index + 1 + UnityEngine.Random.Range(0, clips.Count - 1)) % clips.Count;
            _last = index;

            GameObject mixer = ZNetScene.instance ? ZNetScene.instance.GetPrefab(MixerPrefab) : null;
            AudioSource mixerSource = mixer ? mixer.GetComponentInChildren<AudioSource>(true) : null;
            var holder = new GameObject("IaidoKatana_own_parry_sound");
            var source = holder.AddComponent<AudioSource>();
            source.clip = clips[index];
            if (mixerSource) source.outputAudioMixerGroup = mixerSource.outputAudioMixerGroup;
            source.spatialBlend = 0f;
            // Volumes above 1 are clamped to 1; zero or below already returned false.
            source.volume = Mathf.Min(1f, Plugin.OwnParrySoundVolume.Value);
            source.Play();
            // Destroyed 0.1 s after the clip's length, so the holder outlives playback.
            UnityEngine.Object.Destroy(holder, clips[index].length + 0.1f);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"own parry sound: {clips[index].name} ({index + 1} of {clips.Count})");
            return true;
        }

        private static List<AudioClip> Clips()
        {
            // The list is built once; later calls return the same list, even when it is empty.
            if (_clips != null) return _clips;
            _clips = new List<AudioClip>();
            // A missing folder or a null SetData leaves the cached list empty, so Play then always
            // returns false.
            if (!Directory.Exists(Folder) || HeavySound.SetData == null) return _clips;
            string[] files = Directory.GetFiles(Folder, "*.wav");
            // Sorting gives a fixed order, so the "n of count" log refers to the same files each
            // run.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                try
                {
                    float[] samples = ReadWav(File.ReadAllBytes(file), out int channels, out int rate);
                    if (samples == null)
                    {
                        Plugin.Log.LogWarning($"own parry sound {Path.GetFileName(file)} is not a 16 bit wav, skipped");
                        continue;
                    }
                    // Length is in frames, one sample per channel, so the interleaved count is
                    // divided by channels.
                    var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples.Length / channels, channels, rate, false);
                    HeavySound.SetData.Invoke(clip, new object[] { samples, 0 });
                    _clips.Add(clip);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"own parry sound {Path.GetFileName(file)} could not be loaded, skipped: {e.Message}");
                }
            }
            Plugin.Log.LogInfo($"own parry sounds: {_clips.Count} loaded from {FolderName}");
            return _clips;
        }

        // 16 bit PCM to floats, channels interleaved as Unity's SetData takes them.
        internal static float[] ReadWav(byte[] wav, out int channels, out int rate)
        {
            channels = rate = 0;
            if (wav == null || wav.Length < 12 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;
            int bits = 0, format = 0, offset = -1, size = 0;
            // Each chunk is an 8 byte header plus its size, padded to an even length. A 17 byte
            // chunk at 12 puts the next one at 38.
            for (int pos = 12; pos + 8 <= wav.Length; pos += 8 + size + (size & 1))
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt " && pos + 24 <= wav.Length)
                {
                    format = BitConverter.ToInt16(wav, pos + 8);
                    channels = BitConverter.ToInt16(wav, pos + 10);
                    rate = BitConverter.ToInt32(wav, pos + 12);
                    bits = BitConverter.ToInt16(wav, pos + 22);
                }
                else if (id == "data") { offset = pos + 8; break; }
            }
            if (offset < 0 || format != 1 || bits != 16 || channels < 1 || rate <= 0) return null;
            // Byte size is capped at the bytes actually present, then halved for 16 bit samples.
            int count = Mathf.Min(size, wav.Length - offset) / 2;
            // Drops a trailing partial frame. With 7 samples and 2 channels, 6 are kept.
            count -= count % channels;
            var samples = new float[count];
            // Dividing by 32768 maps the signed 16 bit range to -1 up to just under 1.
            for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(wav, offset + 2 * i) / 32768f;
            return samples;
        }
    }
}
