/*
 * Plays the heavy katana swing as 3D sound at a world point. Swing takes the game's sword swing
 * clip and its overlay from a prefab and schedules each of them six times on the DSP clock, at
 * lower pitch and with falling volume. Swell plays a wav embedded in the dll and starts it early
 * or late so that its loud point lands at a requested moment. The wav is parsed by hand and loaded
 * through a reflected AudioClip.SetData the first time a swell is needed. Every sound lives on a
 * temporary GameObject that is destroyed once its clips have finished.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace Iaido_Katana
{
    // The heavy swing sound: the game's sword swing clips played as a run of fading taps at a lower
    // pitch, and a swell embedded in the dll that peaks at a given moment.
    internal static partial class HeavySound
    {
        // Moments in the heavy swing: the blade's cut and the swell's peak.
        internal const float SwingPeak = 0.186f;
        /// <summary>
        /// Seconds into the swell clip at which it peaks; Swell measures from here.
        /// </summary>
        private const float SwellPeak = 1.144f;

        // Each tap: when after the start, and how loud.
        private static readonly (float when, float volume)[] SwingTaps =
            {(0f, 1f), (0.08f, 0.30f), (0.16f, 0.15f), (0.24f, 0.09f), (0.32f, 0.05f), (0.4f, 0.03f)};

        // Sounds where the attack was, not at the camera.
        internal static void Swing(Vector3 at)
        {
            // A volume of zero or less makes no sound and creates no objects.
            if (Master <= 0f)
                return;
            (AudioClip sword, AudioMixerGroup mixer) = ThunderCharge.ClipOf(SwingPrefab, SwordClip);
            AudioClip over = ThunderCharge.ClipOf(SwingPrefab, OverClip).clip;
            // One clip is enough; a missing one is just left out of every tap.
            if (!sword && !over)
                return;
            // The sources go on an object at the attack point, so they are heard from there.
            var holder = new GameObject("IaidoKatana_heavyswing")
            {
                transform = {position = at}
            };
            // Every tap is scheduled from one DSP start 20 ms ahead, which keeps the spacing
            // between taps exact.
            double start = AudioSettings.dspTime + 0.02;
            float last = 0f;
            foreach ((float when, float volume) in SwingTaps)
            {
                if (sword)
                    Play(holder, sword, mixer, SwordPitch, SwordVolume * volume, SwordHead, start + when);
                if (over)
                    Play(holder, over, mixer, OverPitch, OverVolume * volume, OverHead, start + when);
                // After the loop this holds the last tap's offset, 0.4 s.
                last = when;
            }
            // A pitch below 1 plays the clip longer: a 1 s sword clip at 0.7 lasts about 1.43 s,
            // so the holder is destroyed about 0.4 + 1.43 + 0.3 = 2.13 s after creation.
            float longest = Mathf.Max(
                sword ? sword.length / SwordPitch : 0f,
                over ? over.length / OverPitch : 0f);
            UnityEngine.Object.Destroy(holder, last + longest + 0.3f);
        }

        // --- the swell ------------------------------------------------

        // Skips the clips' leading silence.
        private const float SwordHead = 0.034f;
        private const float OverHead = 0.022f;

        private const string SwingPrefab = "sfx_sword_swing";

        private const string SwordClip = "Player_Movement_SwordSwing_M_03";
        private const string OverClip = "Player_Movement_SwordSwing_Overlay_M_03";
        private const float SwordVolume = 0.93f;
        private const float OverVolume = 1f;
        private const string SwellResource = "Iaido_Katana.heavy_swell.wav";
        private const float SwellVolume = 0.922f;
        /// <summary>
        /// With linear rolloff the sound fades from full at 3 m down to silence at this distance.
        /// </summary>
        private const float Falloff = 40f;

        private const float SwordPitch = 0.7f;
        private const float OverPitch = 0.75f;
        private static AudioClip _swell;
        /// <summary>
        /// Set on the first load attempt, so a failed load is not tried again.
        /// </summary>
        private static bool _swellTried;

        // --- loading the swell ------------------------------------------
        // AudioClip.SetData is looked up by reflection.
        private static MethodInfo SampleCall(string name)
        {
            // AudioClip.SetData has more than one overload, so the one taking a float array and an
            // int offset is picked by its parameters.
            foreach (MethodInfo method in typeof(AudioClip).GetMethods())
            {
                if (method.Name != name)
                    continue;
                // A method whose parameter types cannot be resolved throws here and is skipped.
                try
                {
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length == 2 && ps[0].ParameterType == typeof(float[]) && ps[1].ParameterType == typeof(int))
                        return method;
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Config volume that scales every source and turns the sound off at zero.
        /// </summary>
        private static float Master => Plugin.SlashSoundVolume.Value;

        private static void Play(GameObject holder, AudioClip clip, AudioMixerGroup mixer, float pitch, float volume,
            float head, double at)
        {
            AudioSource source = Source(holder, clip, mixer, pitch, volume);
            // Converts the lead-in to skip from seconds to samples, and clamps it to the clip's
            // last sample.
            source.timeSamples = Mathf.Clamp((int)(head * clip.frequency), 0, clip.samples - 1);
            source.PlayScheduled(at);
        }

        private static AudioSource Source(GameObject holder, AudioClip clip, AudioMixerGroup mixer, float pitch,
            float volume)
        {
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.outputAudioMixerGroup = mixer;
            source.pitch = pitch;
            // Capped at 1: a sword tap at 0.93 with a master of 1.5 would be 1.395 and plays at 1.
            source.volume = Mathf.Min(1f, volume * Master);
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = Falloff;
            // No Doppler shift, so a moving player or camera does not bend the pitch.
            source.dopplerLevel = 0f;
            return source;
        }

        // --- the embedded swell ----------------------------------------------------
        // Plays the swell so that its peak lands untilPeak seconds from now.
        internal static void Swell(Vector3 at, float untilPeak)
        {
            if (Master <= 0f || !LoadSwell())
                return;
            AudioMixerGroup mixer = ThunderCharge.ClipOf(SwingPrefab, SwordClip).mixer;
            var holder = new GameObject("IaidoKatana_heavyswell") {transform = {position = at}};
            AudioSource source = Source(holder, _swell, mixer, 1f, SwellVolume);
            // Example: untilPeak 0.5 gives began 0.644 and head 0, so playback starts at once
            // 0.644 s into the clip. untilPeak 2 gives began 0 and head 0.856, so the whole clip
            // starts 0.856 s from now.
            float began = Mathf.Max(0f, SwellPeak - untilPeak); // how much of the swell is already gone
            float head = Mathf.Max(0f, untilPeak - SwellPeak);
            source.timeSamples = Mathf.Min((int)(began * _swell.frequency), _swell.samples - 1);
            source.PlayScheduled(AudioSettings.dspTime + head);
            // Lifetime covers the delay plus the part of the clip still to play, with 0.2 s to
            // spare.
            UnityEngine.Object.Destroy(holder, head + _swell.length - began + 0.2f);
        }

        // Reads the 16-bit wav embedded in the dll into an AudioClip, once.
        private static bool LoadSwell()
        {
            // Later calls return whether the first attempt produced a clip.
            if (_swellTried)
                return _swell;
            _swellTried = true;
            if (SetData == null)
            {
                Plugin.Log.LogWarning("steel heavy swell: the clip sample call was not found, no swell");
                return false;
            }

            byte[] bytes;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(SwellResource))
            {
                if (s == null)
                {
                    Plugin.Log.LogWarning("steel heavy swell: the sound is missing from the dll, no swell");
                    return false;
                }

                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }

            // RIFF walk: find the format and data chunks wherever they are.
            int channels = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0;
            // Skips the 12-byte RIFF header (RIFF id, size and WAVE tag).
            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                int len = BitConverter.ToInt32(bytes, offset + 4);
                if (id == "fmt ")
                {
                    // In a fmt chunk the channel count sits at offset 10, the sample rate at 12
                    // and the bits per sample at 22, counted from the chunk id.
                    channels = BitConverter.ToInt16(bytes, offset + 10);
                    rate = BitConverter.ToInt32(bytes, offset + 12);
                    bits = BitConverter.ToInt16(bytes, offset + 22);
                }
                else if (id == "data")
                {
                    dataAt = offset + 8;
                    dataLen = len;
                    break;
                }

                // Chunks with an odd length carry one pad byte, and it is skipped here.
                offset += 8 + len + (len & 1);
            }

            // Only 16-bit samples with a known channel count and rate are accepted.
            if (dataAt < 0 || bits != 16 || channels < 1 || rate <= 0)
            {
                Plugin.Log.LogWarning(
                    $"steel heavy swell: the sound could not be read ({channels} channels, {rate} Hz, {bits} bit), no swell");
                return false;
            }

            // The data length is clamped to the bytes actually present, at two bytes per
            // interleaved sample.
            int count = Mathf.Min(dataLen, bytes.Length - dataAt) / 2;
            var samples = new float[count];
            for (int i = 0; i < count; i++)
                samples[i] = BitConverter.ToInt16(bytes, dataAt + 2 * i) / 32768f;

            // The clip length is given in frames, so the interleaved sample count is divided by
            // the channel count.
            _swell = AudioClip.Create("IaidoKatana_heavyswell", count / channels, channels, rate, false);
            SetData.Invoke(_swell, new object[] {samples, 0});
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"steel heavy swell: loaded ({_swell.length:0.00} s, {rate} Hz)");
            return true;
        }

        // Always resolved so the failure is the warning above rather than a missing sample.
        internal static readonly MethodInfo SetData = SampleCall("SetData");
    }
}
