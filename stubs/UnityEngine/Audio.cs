// Stand-in for Unity's AudioSource, AudioClip, AudioSettings and UnityEngine.Audio.AudioMixerGroup:
// not Unity; only what the mod calls. Nothing is heard: clips hold real samples, sources keep their
// settings and a play clock, and every play is written to AudioSource.Played.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    // a mixer output the game routes sounds to; here only a named object
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3
    }

    public static class AudioSettings
    {
        // the audio clock in seconds; it runs with unscaled time, as audio is not slowed by Time.timeScale
        public static double dspTime => Time.unscaledTime;
    }

    // PCM samples, interleaved by channel; lengthSamples counts per channel
    public class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0)
                throw new ArgumentException("AudioClip.Create: number of channels must be greater than zero.");
            if (frequency <= 0)
                throw new ArgumentException("AudioClip.Create: frequency must be greater than zero.");
            if (lengthSamples <= 0)
                throw new ArgumentException("AudioClip.Create: length must be greater than zero.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        // writes data (interleaved) from sample frame offsetSamples on, wrapping round to the start
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples)
                return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
                _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        // reads data.Length values from sample frame offsetSamples on, wrapping round to the start
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples)
                return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
                data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        internal override Object ShallowCopy()
        {
            var copy = (AudioClip)base.ShallowCopy();
            copy._data = (float[])_data.Clone();
            return copy;
        }
    }

    // stand-in-only: one sound started by an AudioSource
    public sealed class AudioPlay
    {
        public AudioSource Source;
        public string Clip;
        public float Volume;
        public float Pitch;
        // AudioSettings.dspTime when it starts (later than the call for PlayScheduled)
        public double At;
        // seconds into the clip it starts from
        public float From;
        public bool OneShot;

        public override string ToString() => Clip + " vol " + Volume.ToString("0.###") + " pitch " + Pitch.ToString("0.###") + " at " + At.ToString("0.###");
    }

    public class AudioSource : Behaviour
    {
        // stand-in-only: every play so far, in call order (the host clears it when it likes)
        public static readonly List<AudioPlay> Played = new List<AudioPlay>();

        // set curves by AudioSourceCurveType (an array, so Instantiate copies it)
        private AnimationCurve[] _curves = new AnimationCurve[4];
        // end times (dsp clock) of PlayOneShot sounds still counted as playing
        private List<double> _oneShots = new List<double>();
        private float _volume = 1f;
        private float _pitch = 1f;
        private float _spatialBlend;
        private bool _playing;
        private double _startAt;
        private float _offset;
        private float _position;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => _pitch;
            set => _pitch = Mathf.Clamp(value, -3f, 3f);
        }

        public float spatialBlend
        {
            get => _spatialBlend;
            set => _spatialBlend = Mathf.Clamp01(value);
        }

        private static double Now => AudioSettings.dspTime;

        // when the current play ends on the dsp clock (infinity for a loop or a pitch of 0)
        private double EndAt
        {
            get
            {
                if (loop || _pitch == 0f || clip == null)
                    return double.PositiveInfinity;
                float left = _pitch > 0f ? clip.length - _offset : _offset;
                return _startAt + Math.Max(0f, left) / Math.Abs(_pitch);
            }
        }

        // a play that has run to its end is over: the source stops and its position goes back to 0
        private void Settle()
        {
            if (_playing && Now >= EndAt)
            {
                _playing = false;
                _position = 0f;
            }
            _oneShots.RemoveAll(end => Now >= end);
        }

        public bool isPlaying
        {
            get
            {
                Settle();
                return _playing || _oneShots.Count > 0;
            }
        }

        // the playback position in seconds
        public float time
        {
            get
            {
                Settle();
                if (!_playing)
                    return _position;
                if (Now <= _startAt || clip == null)
                    return _offset;
                float at = _offset + (float)(Now - _startAt) * _pitch;
                return loop && clip.length > 0f ? Mathf.Repeat(at, clip.length) : Mathf.Clamp(at, 0f, clip.length);
            }
            set
            {
                Settle();
                float at = clip != null ? Mathf.Clamp(value, 0f, clip.length) : value;
                if (!_playing)
                {
                    _position = at;
                    return;
                }
                if (Now > _startAt)
                    _startAt = Now;
                _offset = at;
            }
        }

        // the playback position in sample frames
        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set => time = clip != null ? (float)value / clip.frequency : 0f;
        }

        public void Play() => PlayScheduled(Now);

        // starts the clip at the given dsp time from the position set while stopped (a playing source restarts)
        public void PlayScheduled(double time)
        {
            Settle();
            if (clip == null || !isActiveAndEnabled)
                return;
            float from = _playing ? 0f : _position;
            if (_pitch < 0f && from <= 0f)
                from = clip.length;
            _playing = true;
            _startAt = Math.Max(time, Now);
            _offset = from;
            _position = 0f;
            Record(clip, _volume, _startAt, from, false);
        }

        public void Stop()
        {
            _playing = false;
            _position = 0f;
            _oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        // plays clip once over whatever this source plays, at volumeScale times the source volume
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled)
                return;
            Settle();
            _oneShots.Add(_pitch != 0f ? Now + clip.length / Math.Abs(_pitch) : double.PositiveInfinity);
            Record(clip, _volume * volumeScale, Now, 0f, true);
        }

        private void Record(AudioClip played, float vol, double at, float from, bool oneShot)
        {
            Played.Add(new AudioPlay
            {
                Source = this,
                Clip = played.name,
                Volume = vol,
                Pitch = _pitch,
                At = at,
                From = from,
                OneShot = oneShot
            });
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[(int)type] = curve;

        // the curve set for type, or what the source uses without one
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            if (_curves[(int)type] != null)
                return _curves[(int)type];
            switch (type)
            {
                case AudioSourceCurveType.CustomRolloff:
                    return AnimationCurve.Linear(0f, 1f, 1f, 0f);
                case AudioSourceCurveType.SpatialBlend:
                    return AnimationCurve.Constant(0f, 1f, _spatialBlend);
                case AudioSourceCurveType.ReverbZoneMix:
                    return AnimationCurve.Constant(0f, 1f, 1f);
                default:
                    return AnimationCurve.Constant(0f, 1f, 0f);
            }
        }

        // as in Unity: a source with playOnAwake starts its clip when it becomes active, and stops when it goes inactive
        internal override void OnHierarchyActivated()
        {
            bool was = EnableSent;
            base.OnHierarchyActivated();
            if (!was && EnableSent && playOnAwake && clip != null)
                Play();
        }

        internal override void OnHierarchyDeactivated()
        {
            base.OnHierarchyDeactivated();
            Stop();
        }
    }
}
