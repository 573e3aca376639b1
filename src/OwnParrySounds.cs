/*
 * Plays a randomly chosen user-supplied WAV file as a non-spatial one-shot sound. Play checks the
 * config switch and volume, then loads the clips through Clips on first use. It picks an index
 * different from the previous one and spawns a short-lived object whose AudioSource borrows the
 * mixer group of the game's blocked-hit prefab. ReadWav decodes 16-bit PCM into floats, which
 * Clips writes into new AudioClips through the reflected HeavySound.SetData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Iaido_Katana;

// Sounds of the player's own parry, one picked at random for each parry and played as
// a sound of its own.
//
// Loaded from config/Iaido_Katana/ParrySounds, the dll carries no sounds. With an empty
// folder nothing is played here.
internal static partial class OwnParrySounds
{
    /// <summary>
    /// Used only in log text; Folder builds the actual path.
    /// </summary>
    internal const string FolderName = "Iaido_Katana/ParrySounds";
    private const string MixerPrefab = "sfx_metal_blocked";    // the mixer group is read from this prefab

    /// <summary>
    /// Null until the first Play. After that the list is kept even when empty, so files added later
    /// are not picked up while the process runs.
    /// </summary>
    private static List<AudioClip> _clips;
    /// <summary>
    /// Starts at -1, so the first pick is unrestricted.
    /// </summary>
    private static int _last = -1;

    internal static string Folder => Path.Combine(Path.Combine(Paths.ConfigPath, "Iaido_Katana"), "ParrySounds");

    // True when one is playing. A random pick, not the same one twice in a row.
    internal static bool Play()
    {
        if (!Plugin.OwnParrySoundsOn.Value || Plugin.OwnParrySoundVolume.Value <= 0f)
        {
            return false;
        }
        List<AudioClip> clips = Clips();
        if (clips.Count == 0)
        {
            return false;
        }
        int index = UnityEngine.Random.Range(0, clips.Count);
        if (clips.Count > 1 && index == _last)
        {
            // Adding 1 to 1 + (clips.Count - 2) skips the repeated clip. With 4 clips and a repeat
            // of 2, this gives 3, 0 or 1.
            index = (index + 1 + UnityEngine.Random.Range(0, clips.Count - 1)) % clips.Count;
        }
        _last = index;

        // The blocked sound's mixer group, a new source has none of its own.
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(MixerPrefab) : null;
        AudioSource mixerSource = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;

        GameObject holder = new GameObject("IaidoKatana_own_parry_sound");
        AudioSource sound = holder.AddComponent<AudioSource>();
        sound.clip = clips[index];
        if (mixerSource)
        {
            sound.outputAudioMixerGroup = mixerSource.outputAudioMixerGroup;
        }
        sound.spatialBlend = 0f;
        // Volumes above 1 are capped at 1.
        sound.volume = Mathf.Min(1f, Plugin.OwnParrySoundVolume.Value);
        sound.Play();
        // The object lives 0.1 s past the clip's length, then is destroyed.
        UnityEngine.Object.Destroy(holder, clips[index].length + 0.1f);

        if (Plugin.LogCounters.Value)
        {
            Plugin.Log.LogInfo($"own parry sound: {clips[index].name} ({index + 1} of {clips.Count})");
        }
        return true;
    }

    // Read once.
    private static List<AudioClip> Clips()
    {
        if (_clips != null)
        {
            return _clips;
        }
        _clips = new List<AudioClip>();
        // When SetData was not found, the list stays empty and nothing is logged.
        if (!Directory.Exists(Folder) || HeavySound.SetData == null)
        {
            return _clips;
        }
        string[] files = Directory.GetFiles(Folder, "*.wav");
        // The case-insensitive sort gives a stable index order, which the log line reports.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            // A file that cannot be read or made into a clip (an empty data chunk) is skipped, and
            // the ones after it still load.
            try
            {
                float[] samples = ReadWav(File.ReadAllBytes(file), out int channels, out int rate);
                if (samples == null)
                {
                    Plugin.Log.LogWarning($"own parry sound {Path.GetFileName(file)} is not a 16 bit wav, skipped");
                    continue;
                }
                // The clip length is in frames, so the sample count is divided by the channel count.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples.Length / channels, channels, rate, false);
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

    // The pcm data of a RIFF wav, as floats in -1..1. Only 16 bit pcm is read.
    internal static float[] ReadWav(byte[] wav, out int channels, out int rate)
    {
        channels = rate = 0;
        if (wav == null || wav.Length < 12 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            return null;
        }
        int bits = 0, format = 0, data = -1, size = 0;
        // Chunks of odd size are followed by a pad byte. A chunk of size 17 moves the cursor by 8
        // + 17 + 1 = 26.
        for (int at = 12; at + 8 <= wav.Length; at += 8 + size + (size & 1))
        {
            string id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            size = BitConverter.ToInt32(wav, at + 4);
            // The fmt fields occupy 16 bytes after the chunk header; bits per sample is at offset
            // 22 from the chunk start.
            if (id == "fmt " && at + 8 + 16 <= wav.Length)
            {
                format = BitConverter.ToInt16(wav, at + 8);
                channels = BitConverter.ToInt16(wav, at + 10);
                rate = BitConverter.ToInt32(wav, at + 12);
                bits = BitConverter.ToInt16(wav, at + 22);
            }
            else if (id == "data")
            {
                data = at + 8;
                break;
            }
        }
        if (data < 0 || format != 1 || bits != 16 || channels < 1 || rate <= 0)
        {
            return null;
        }
        // The data size is limited to the bytes actually present, halved for 16-bit samples, then
        // cut to whole frames. With 11 bytes of stereo data, 5 samples become 4.
        int count = Mathf.Min(size, wav.Length - data) / 2;
        count -= count % channels;
        float[] samples = new float[count];
        for (int i = 0; i < count; i++)
        {
            // Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
            samples[i] = BitConverter.ToInt16(wav, data + 2 * i) / 32768f;
        }
        return samples;
    }
}
