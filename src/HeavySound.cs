/*
 * Builds the heavy swing's sound from throwaway GameObjects that carry 3D AudioSources and are
 * destroyed once playback ends. Swing schedules the game's sword swing clip and its overlay,
 * pitched down, at six tap offsets with falling levels, all on the DSP clock. Swell loads an
 * embedded 16-bit WAV once into an AudioClip through a SetData method found by reflection. It then
 * starts the clip early or late so that its peak falls a given time from now. Every volume is
 * scaled by the slash volume setting, capped at 1, and a setting of 0 or below plays nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

namespace Iaido_Katana
{
    // The heavy swing's sound: the game's sword swing clip and its overlay,
    // pitched down and played as a row of tapering taps, and a swell sound
    // embedded in the dll whose peak is placed on the blow.
    internal static partial class HeavySound
    {
        /// <summary>
        /// Names passed to ThunderCharge.ClipOf, which returns a clip and its mixer group.
        /// </summary>
        private const string SwingPrefab = "sfx_sword_swing";
        private const string SwordClip = "Player_Movement_SwordSwing_M_03";
        private const string OverClip = "Player_Movement_SwordSwing_Overlay_M_03";

        // the swell, embedded in the dll as a 16-bit PCM WAV
        private const string SwellResource = "Iaido_Katana.heavy_swell.wav";

        /// <summary>
        /// These base levels are multiplied by the tap level and Master, and capped at 1 in Source.
        /// </summary>
        private const float SwellVolume = 0.922f;
        private const float SwordVolume = 0.930f;
        private const float OverVolume = 1f;
        private const float SwordPitch = 0.7f;
        private const float OverPitch = 0.75f;

        // where each clip is started, in seconds: past its silent lead-in
        private const float SwordHead = 0.034f;
        private const float OverHead = 0.022f;

        internal const float SwingPeak = 0.186f;

        // where the swell's peak is in its clip, in seconds
        private const float SwellPeak = 1.144f;

        /// <summary>
        /// The max distance for linear rolloff. A sound is at full level within 3 units, fades to
        /// silence at 40, and is silent beyond that.
        /// </summary>
        private const float Falloff = 40f;

        private static AudioClip _swell;
        /// <summary>
        /// Makes LoadSwell run once. After a failure, _swell stays null.
        /// </summary>
        private static bool _swellTried;

        // the taps: their offset in seconds and their level
        private static readonly (float At, float Level)[] SwingTaps =
        {
            (0f, 1f),
            (0.08f, 0.3f),
            (0.16f, 0.15f),
            (0.24f, 0.09f),
            (0.32f, 0.05f),
            (0.4f, 0.03f),
        };

        /// <summary>
        /// Resolved when the class is first used. If it is null, LoadSwell gives up and Swell stays
        /// silent.
        /// </summary>
        internal static readonly MethodInfo SetData = SampleCall("SetData");

        // the clip's sample call of the (float[], int) form, looked up by name
        // so it is found whichever overloads this Unity build has
        private static MethodInfo SampleCall(string name)
        {
            // Only public methods are searched. The first one named name that takes (float[], int)
            // is returned.
            foreach (MethodInfo m in typeof(AudioClip).GetMethods())
            {
                if (m.Name != name) continue;
                try
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(float[]) &&
                        parameters[1].ParameterType == typeof(int))
                        return m;
                }
                catch (Exception)
                {
                    // an unresolvable parameter type on some other method: skip it
                }
            }
            return null;
        }

        private static float Master => Plugin.SlashSoundVolume.Value;

        // The swell, started far enough into the clip, or late enough, that
        // its peak lands untilPeak seconds from now.
        internal static void Swell(Vector3 at, float untilPeak)
        {
            if (Master <= 0f || !LoadSwell()) return;
            // The swell uses the sword clip's mixer group, so both sounds route the same way.
            AudioMixerGroup mixer = ThunderCharge.ClipOf(SwingPrefab, SwordClip).group;
            GameObject holder = new GameObject("IaidoKatana_heavyswell") { transform = { position = at } };
            AudioSource source = Source(holder, _swell, mixer, 1f, SwellVolume);
            // With untilPeak 0.5, playback starts 0.644 s into the clip with no wait. With
            // untilPeak 1.5, it starts at 0 after a 0.356 s wait.
            float startsAt = Mathf.Max(0f, SwellPeak - untilPeak);
            float wait = Mathf.Max(0f, untilPeak - SwellPeak);
            // Converts seconds to samples and caps the result at the last sample, so a start past
            // the end is never set.
            source.timeSamples = Mathf.Min((int)(startsAt * _swell.frequency), _swell.samples - 1);
            source.PlayScheduled(AudioSettings.dspTime + wait);
            // The holder lives for the wait plus the remaining clip length, with a 0.2 s margin.
            UnityEngine.Object.Destroy(holder, wait + _swell.length - startsAt + 0.2f);
        }

        // One swing's taps: the sword clip and its overlay at every tap.
        internal static void Swing(Vector3 at)
        {
            if (Master <= 0f) return;
            (AudioClip sword, AudioMixerGroup mixer) = ThunderCharge.ClipOf(SwingPrefab, SwordClip);
            AudioClip over = ThunderCharge.ClipOf(SwingPrefab, OverClip).clip;
            // Plays if at least one clip was found. A missing clip just skips its half of each
            // tap.
            if (!sword && !over) return;
            GameObject holder = new GameObject("IaidoKatana_heavyswing");
            holder.transform.position = at;
            // All taps are offsets from one DSP time 20 ms ahead, so their spacing does not depend
            // on frame timing.
            double start = AudioSettings.dspTime + 0.02;
            float last = 0f;
            // Each tap adds up to two AudioSources to the one holder, so up to 12 sources in
            // total.
            foreach ((float offset, float level) in SwingTaps)
            {
                if (sword) Play(holder, sword, mixer, SwordPitch, SwordVolume * level, SwordHead, start + offset);
                if (over) Play(holder, over, mixer, OverPitch, OverVolume * level, OverHead, start + offset);
                last = offset;
            }
            // A lower pitch plays longer. A 1 s clip at pitch 0.7 lasts about 1.43 s.
            float tail = Mathf.Max(sword ? sword.length / SwordPitch : 0f, over ? over.length / OverPitch : 0f);
            // Kept alive past the last tap's offset (0.4 s) plus the longest pitched clip, with a
            // 0.3 s margin.
            UnityEngine.Object.Destroy(holder, last + tail + 0.3f);
        }

        private static void Play(GameObject holder, AudioClip clip, AudioMixerGroup mixer,
            float pitch, float volume, float head, double at)
        {
            AudioSource source = Source(holder, clip, mixer, pitch, volume);
            // head is in seconds, converted to a sample index and clamped inside the clip.
            source.timeSamples = Mathf.Clamp((int)(head * clip.frequency), 0, clip.samples - 1);
            source.PlayScheduled(at);
        }

        private static AudioSource Source(GameObject holder, AudioClip clip, AudioMixerGroup mixer,
            float pitch, float volume)
        {
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.outputAudioMixerGroup = mixer;
            source.pitch = pitch;
            source.volume = Mathf.Min(1f, volume * Master);
            // Fully 3D with no Doppler, so the sound comes from the holder's position without a
            // pitch shift.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = Falloff;
            source.dopplerLevel = 0f;
            return source;
        }

        // the embedded WAV, 16-bit PCM only; read once, and a sound that does
        // not read leaves the swing without a swell
        private static bool LoadSwell()
        {
            // Repeat calls return whether a clip was created, through Unity's object-to-bool
            // check.
            if (_swellTried) return _swell;
            _swellTried = true;
            if (SetData == null)
            {
                Plugin.Log.LogWarning("steel heavy swell: the clip sample call was not found, no swell");
                return false;
            }
            byte[] data;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SwellResource))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning("steel heavy swell: the sound is missing from the dll, no swell");
                    return false;
                }
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    data = memory.ToArray();
                }
            }
            int channels = 0, rate = 0, bits = 0, dataAt = -1, samples = 0, dataSize = 0;
            // Skips the 12-byte RIFF header (tag, size and WAVE form) to the first chunk.
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, pos, 4);
                dataSize = BitConverter.ToInt32(data, pos + 4);
                if (id == "fmt ")
                {
                    // Inside the fmt chunk body, channels is at offset 2, the sample rate at 4 and
                    // bits per sample at 14. pos + 8 is where the body begins.
                    channels = BitConverter.ToInt16(data, pos + 10);
                    rate = BitConverter.ToInt32(data, pos + 12);
                    bits = BitConverter.ToInt16(data, pos + 22);
                }
                else if (id == "data") { dataAt = pos + 8; break; }
                // Chunks are padded to an even size, so an odd size skips one extra byte.
                pos += 8 + dataSize + (dataSize & 1);
            }
            if (dataAt < 0 || bits != 16 || channels < 1 || rate <= 0)
            {
                Plugin.Log.LogWarning($"steel heavy swell: the sound could not be read ({channels} channels, {rate} Hz, {bits} bit), no swell");
                return false;
            }
            // Counts interleaved 16-bit values, limited to the bytes actually present. One second
            // of 48000 Hz stereo is 192000 bytes, which gives 96000 values and 48000 per channel.
            samples = Mathf.Min(dataSize, data.Length - dataAt) / 2;
            float[] pcm = new float[samples];
            // Reads little-endian signed 16-bit samples, each scaled into the range from -1 up to
            // just under 1.
            for (int i = 0; i < samples; i++) pcm[i] = BitConverter.ToInt16(data, dataAt + 2 * i) / 32768f;
            // The clip length is given per channel, so the interleaved count is divided by
            // channels. The clip is not streamed.
            _swell = AudioClip.Create("IaidoKatana_heavyswell", samples / channels, channels, rate, false);
            SetData.Invoke(_swell, new object[] { pcm, 0 });
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"steel heavy swell: loaded ({_swell.length:0.00} s, {rate} Hz)");
            return true;
        }
    }
}
