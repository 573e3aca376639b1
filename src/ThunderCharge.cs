/*
 * Creates its own GameObject that follows the player's hands and, over a charge of prep seconds,
 * plays layered scheduled sounds and grows a glowing ball with arcs and a point light. Begin
 * builds it and starts the hum. Each Update moves it to the hands, then either fades everything
 * out after Cancel or drives UpdateSound and UpdateBall from the elapsed time. Each one-shot sound
 * fires once, behind its own flag, and is timed backward from full charge. Clip lookups go through
 * ClipOf and are cached in a static dictionary shared by every charge. The object destroys itself
 * once the player is gone, a cancel fade ends, or the thunder clip has had time to finish.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Iaido_Katana
{
    // The gathering sound and the ball of light in the hands while a thunderclap winds up.
    // The ball bursts when the charge is complete; a cancelled charge fades out.
    internal sealed class ThunderCharge : MonoBehaviour
    {
        private const float HumFrom = 0.7f;          // hum pitch at the start
        private const float HumTo = 1.35f;           // and at full charge
        private const float HumFadeIn = 0.3f;
        /// <summary>
        /// The hum's volume falls to zero over this many seconds before full charge.
        /// </summary>
        private const float HumEnd = 0.05f;
        private const float CrackleStart = 0.15f;    // first crackle
        private const float CrackleSlow = 0.42f;     // gap between crackles at the start
        private const float CrackleFast = 0.08f;     // and at full charge
        private const float CrackleFade = 0.15f;
        private const float RiseMaxPitch = 1.5f;
        private const float RiseFadeIn = 0.15f;
        /// <summary>
        /// The rise aims to span from this many seconds into the charge to full charge.
        /// </summary>
        private const float RiseEarly = 0.05f;
        /// <summary>
        /// This and the next few Before values are seconds ahead of full charge at which each
        /// one-shot part starts.
        /// </summary>
        private const float ScreamBefore = 0.6f;     // seconds before full charge
        private const float ReadyBefore = 0.25f;
        private const float ReadyPitch = 1.15f;
        private const float CrackBefore = 0.45f;
        private const float CancelFade = 0.15f;
        /// <summary>
        /// Sounds are scheduled this far ahead on the audio clock, so all copies of a part start on
        /// the same sample.
        /// </summary>
        private const double StartDelay = 0.03;
        private const float Falloff = 40f;           // how far the sounds carry
        private const float BallFrom = 0.06f;        // ball radius at the start
        private const float BallTo = 0.36f;          // and at full charge
        private const float BurstSeconds = 0.18f;
        private const float BurstGrow = 2.6f;
        private const float GlowTowardCamera = 0.35f;

        /// <summary>
        /// Length is each clip's playing time in seconds and drives the timing; Head is a lead-in
        /// skipped at the start of the clip.
        /// </summary>
        private static readonly Part
            // The electric hum, looping while the charge gathers.
            Hum = new Part
            {
                Prefab = "fx_Lightning",
                Clip = "EnergyRifle_ElecHumLoop1",
                Copies = 1,
                Volume = 0.695f,
                Length = 2.31f,
            },

            // Crackles, coming faster as the charge gathers.
            Crackle = new Part
            {
                Prefab = "ChainLightning",
                Clip = "Player_Weapons_Enchant_Lightning_Chain_0",
                Copies = 1,
                Volume = 0.2f,
                Length = 0.5f,
            },

            // The rise, timed to end at full charge.
            Rise = new Part
            {
                Prefab = "sfx_dverger_heal_start",
                Clip = "Enemy_Dverger_ChargeUp_Big_01",
                Copies = 1,
                Volume = 1f,
                Head = 0.2f,
                Length = 2.538f,
            },

            Scream = new Part
            {
                Prefab = "sfx_fallenvalkyrie_attack_spin_charge",
                Clip = "Enemy_FallenValkyrie_Attack_Wingspin_Charge_01",
                Copies = 1,
                Volume = 0.595f,
                Length = 1.514f,
            },

            Ready = new Part
            {
                Prefab = "sfx_weapons_lightning_enable",
                Clip = "Player_Weapons_Enchant_Lightning_Enable_02",
                Copies = 1,
                Volume = 0.595f,
                Length = 1.5f,
            },

            Crack = new Part
            {
                Prefab = "vfx_lever",
                Clip = "Thunder01",
                Copies = 1,
                Volume = 1f,
                Length = 3.48f,
            };

        private static readonly Color BallLight = new Color(0.6f, 0.8f, 1.000f);

        // Clips found so far, by prefab and clip name.
        private static readonly Dictionary<string, (AudioClip clip, AudioMixerGroup group)> Clips =
            new Dictionary<string, (AudioClip clip, AudioMixerGroup group)>();

        // Clips already reported missing.
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Meaningful only once _cancelled is set.
        /// </summary>
        private float _cancelAt = -1f;
        // The ball's size and light when cancelled, which the fade scales down from.
        private Vector3 _cancelScale;
        private float _cancelIntensity;

        // Every source played, with the time it stops (or -1) and the volume it started at.
        private readonly List<(AudioSource source, float until, float volume)> _sources = new List<(AudioSource, float, float)>();

        // When the ball burst.
        private float _burstAt = -1f;

        private Player _player;
        private Transform _right, _left;
        /// <summary>
        /// _start is the Time.time when Begin ran; _prep is the charge length, and full charge is
        /// when Elapsed reaches it.
        /// </summary>
        private float _start, _prep;
        /// <summary>
        /// One flag per one-shot part, so each plays at most once per charge.
        /// </summary>
        private bool _cancelled, _rise, _scream, _ready, _crack;
        /// <summary>
        /// Elapsed time of the next crackle; _crackles counts crackles played and picks which
        /// numbered clip comes next.
        /// </summary>
        private float _nextCrackle;
        private int _crackles;
        /// <summary>
        /// The looping hum source, or null when Master was zero at Begin or its clip was not found.
        /// </summary>
        private AudioSource _hum;
        private Transform _glow;
        private ParticleSystem _arcs;
        private Light _light;

        private float Elapsed { get { return Time.time - _start; }}
        /// <summary>
        /// Scales the volume of every part; at zero, no new sound is started.
        /// </summary>
        private static float Master { get { return Plugin.ChargeSoundVolume.Value; }}

        internal static float RiseLength { get { return Rise.Length; }}

        /// <summary>
        /// Returns null without a player. Position is set before MakeBall so the ball appears at
        /// the hands. The hum starts at volume 0, and UpdateSound fades it in.
        /// </summary>
        internal static ThunderCharge Begin(Player player, Transform rightHand, Transform leftHand, float prep)
        {
            if (!player) return null;
            GameObject go = new GameObject("IaidoKatana_thundercharge");
            ThunderCharge charge = go.AddComponent<ThunderCharge>();
            charge._player = player;
            charge._right = rightHand;
            charge._left = leftHand;
            charge._start = Time.time;
            charge._prep = prep;
            charge._nextCrackle = CrackleStart;
            go.transform.position = charge.Hands();
            if (Plugin.ChargeBallOn.Value) charge.MakeBall();
            if (Master > 0f) charge._hum = charge.Play(Hum, Hum.Clip, 0f, HumFrom, 0f, true);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"thunderclap gathering sound and ball for {player.GetPlayerName()}, {prep:0.00} s");
            return charge;
        }

        internal void Cancel()
        {
            // Ignored once the charge is complete, so a finished charge still bursts and its
            // sounds play out. The current ball size and light become the starting point of the
            // fade.
            if (_cancelled || Elapsed >= _prep) return;
            _cancelled = true;
            _cancelAt = Time.time;
            if (_glow) _cancelScale = _glow.localScale;
            if (_light) _cancelIntensity = _light.intensity;
        }

        private Vector3 Hands()
        {
            // Midpoint of both hands, then the right hand alone, then this object's own spot if
            // the player is gone, then a point roughly at chest height in front of the player.
            if (_right && _left) return (_right.position + _left.position) * 0.5f;
            if (_right) return _right.position;
            if (!_player) return transform.position;
            return _player.transform.position + Vector3.up * 0.9f + _player.transform.forward * 0.3f;
        }

        private void Update()
        {
            // A player destroyed mid-charge takes the effect with it.
            if (!_player)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = Hands();
            float t = Elapsed;
            if (_cancelled)
            {
                // Linear fade from 1 to 0 over CancelFade. Volumes scale from each source's stored
                // starting volume, not its current one. Example: 0.075 s after cancelling, every
                // part is at half.
                float left = 1f - (Time.time - _cancelAt) / CancelFade;
                foreach (var entry in _sources)
                    if (entry.source) entry.source.volume = entry.volume * Mathf.Clamp01(left);
                if (_glow) _glow.localScale = _cancelScale * Mathf.Clamp01(left);
                if (_light) _light.intensity = _cancelIntensity * Mathf.Clamp01(left);
                if (left <= 0f) Destroy(gameObject);
                return;
            }
            UpdateSound(t);
            UpdateBall(t);
            // The thunder clip started CrackBefore ahead, so this leaves it time to finish before
            // the object goes.
            if (t > _prep + Crack.Length + 0.5f) Destroy(gameObject);
        }

        private void UpdateSound(float t)
        {
            float share = Mathf.Clamp01(t / _prep);
            if (_hum)
            {
                float fadeIn = Mathf.Clamp01(t / HumFadeIn);
                float fadeOut = Mathf.Clamp01((_prep - t) / HumEnd);
                // Example with Master 1, half charged, fade-in done: 0.695 × (0.4 + 0.6 × 0.5) =
                // 0.4865.
                float volume = Mathf.Min(1f, Hum.Volume * Master * (0.4f + 0.6f * share) * fadeIn * fadeOut);
                foreach (var entry in _sources)
                {
                    AudioSource source = entry.source;
                    // Matches sources by clip, so only hum sources are touched here.
                    if (!source || source.clip != _hum.clip) continue;
                    source.pitch = Mathf.Lerp(HumFrom, HumTo, share);
                    source.volume = volume;
                    if (t >= _prep) source.Stop();
                }
            }

            // A while loop, so one long frame still plays every crackle it skipped. No crackle is
            // started within CrackleFade of full charge. Example with prep 1 s: the first crackle
            // comes at 0.15, and the next gap is lerp(0.42, 0.08, 0.15) = 0.369, so the second
            // comes at 0.519.
            while (_nextCrackle <= t && _nextCrackle < _prep - CrackleFade && Master > 0f)
            {
                float at = _nextCrackle / _prep;
                // Appends 1 to 6 to the clip name, cycling. Pitch rises from 0.95 to 1.35 and
                // volume from a quarter to full across the charge.
                AudioSource crackle = Play(Crackle, Crackle.Clip + (1 + _crackles % 6), 0f,
                    0.95f + 0.4f * at, Crackle.Volume * (0.25f + 0.75f * at));
                // Gives that list slot an end time of the clip length divided by pitch, so the
                // fade loop below stops it.
                if (crackle)
                    _sources[_sources.Count - 1] = (crackle, Time.time + Crackle.Length / crackle.pitch, crackle.volume);
                _crackles++;
                _nextCrackle += Mathf.Lerp(CrackleSlow, CrackleFast, at);
            }

            if (!_rise && Master > 0f)
            {
                // Worked in RiseTiming; the skip adds to Head, so the clip starts further in for a
                // short charge.
                var (start, pitch, skip) = RiseTiming(_prep);
                if (t >= start)
                {
                    _rise = true;
                    Play(Rise, Rise.Clip, Rise.Head + skip, pitch, Rise.Volume);
                }
            }
            if (!_scream && t >= _prep - ScreamBefore && Master > 0f)
            {
                _scream = true;
                // A charge shorter than ScreamBefore starts the clip that far in, so its peak
                // still lands at full charge. Example: prep 0.4 skips 0.2 s.
                Play(Scream, Scream.Clip, Mathf.Max(0f, ScreamBefore - _prep), 1f, Scream.Volume);
            }
            if (!_ready && t >= _prep - ReadyBefore && Master > 0f)
            {
                _ready = true;
                // Ready plays faster than normal, so the skipped span is multiplied by its pitch
                // to line up in clip time.
                Play(Ready, Ready.Clip, Mathf.Max(0f, ReadyBefore - _prep) * ReadyPitch, ReadyPitch, Ready.Volume);
            }
            if (!_crack && t >= _prep - CrackBefore && Master > 0f)
            {
                _crack = true;
                Play(Crack, Crack.Clip, Mathf.Max(0f, CrackBefore - _prep), 1f, Crack.Volume);
            }

            // Sources with an end time fade out just before it.
            for (int i = 0; i < _sources.Count; i++)
            {
                var (source, until, volume) = _sources[i];
                // Only entries with an end time are handled; Play stores -1 for every other
                // source.
                if (!source || until <= 0f) continue;
                float left = until - Time.time;
                if (left <= 0f) source.Stop();
                else if (left < CrackleFade) source.volume = volume * left / CrackleFade;
            }
        }

        // When the rise starts, its pitch, and how far into the clip it starts, so it ends at full charge.
        internal static (float start, float pitch, float skip) RiseTiming(float prep)
        {
            // Speeds the clip up to fit, but never slower than normal or faster than RiseMaxPitch.
            // Example prep 2: pitch 2.538/1.95 = 1.30, start 0.05, no skip. Prep 1.5: clamped to
            // 1.5, length 1.692, start 0, skip 0.288 s. Prep 3: pitch 1, start 0.462.
            float pitch = Mathf.Clamp(Rise.Length / Mathf.Max(0.01f, prep - RiseEarly), 1f, RiseMaxPitch);
            float length = Rise.Length / pitch;
            return (Mathf.Max(0f, prep - length), pitch, length > prep ? (length - prep) * pitch : 0f);
        }

        private AudioSource Play(Part part, string clipName, float from, float pitch, float volume, bool loop = false)
        {
            var (clip, group) = ClipOf(part.Prefab, clipName);
            if (!clip) return null;
            AudioSource first = null;
            int copies = Mathf.Max(1, part.Copies);
            // Every copy shares one start time, and from is converted from seconds to a sample
            // index kept inside the clip.
            double at = AudioSettings.dspTime + StartDelay;
            int sample = Mathf.Clamp((int)(from * clip.frequency), 0, Mathf.Max(0, clip.samples - 1));
            for (int i = 0; i < copies; i++)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.clip = clip;
                source.outputAudioMixerGroup = group;
                source.loop = loop;
                source.pitch = pitch;
                // Volume is capped at 1 after Master is applied, and that value is stored as the
                // source's starting volume.
                source.volume = Mathf.Min(1f, volume * Master);
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 3f;
                source.maxDistance = Falloff;
                source.dopplerLevel = 0f;
                source.timeSamples = sample;
                source.PlayScheduled(at);
                _sources.Add((source, -1f, source.volume));
                if (!first) first = source;
            }
            return first;
        }

        // The clip of that name in the prefab's sounds, or else among the loaded clips, with its mixer group.
        internal static (AudioClip clip, AudioMixerGroup group) ClipOf(string prefabName, string clipName)
        {
            string key = prefabName + "/" + clipName;
            // Misses are cached as well, so each missing clip is searched for and warned about
            // only once.
            if (Clips.TryGetValue(key, out var found)) return found;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            AudioClip clip = null;
            AudioMixerGroup group = null;
            if (prefab)
            {
                // Among the prefab's sounds, the last matching clip wins, along with its source's
                // mixer group. Plain AudioSource clips are only checked after that.
                foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    if (sfx.m_audioClips == null) continue;
                    foreach (AudioClip candidate in sfx.m_audioClips)
                    {
                        if (candidate && candidate.name == clipName)
                        {
                            clip = candidate;
                            AudioSource sfxSource = sfx.GetComponent<AudioSource>();
                            group = sfxSource ? sfxSource.outputAudioMixerGroup : null;
                        }
                    }
                }
                if (!clip)
                {
                    foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (source.clip && source.clip.name == clipName)
                        {
                            clip = source.clip;
                            group = source.outputAudioMixerGroup;
                        }
                    }
                }
            }
            if (!clip)
            {
                foreach (AudioClip loaded in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    // Among the loaded clips, the first match is taken.
                    if (loaded && loaded.name == clipName)
                    {
                        clip = loaded;
                        break;
                    }
                }
                // A clip found only among the loaded ones takes the rise's mixer group;
                // the rise itself does not ask for its own.
                if (clip && !group && key != Rise.Prefab + "/" + Rise.Clip)
                    group = ClipOf(Rise.Prefab, Rise.Clip).group;
            }
            // Warned.Add is false for a key already reported, so the warning appears only once.
            if (!clip && Warned.Add(key))
                Plugin.Log.LogWarning("thunderclap gathering sound: clip '" + clipName + "' not found in '" + prefabName + "' or loaded, that part stays silent");
            Clips[key] = (clip, group);
            return (clip, group);
        }

        private void MakeBall()
        {
            // Light starts at zero intensity; UpdateBall raises it.
            _glow = KatanaFx.ChargeGlow(transform);
            _arcs = KatanaFx.ChargeArcs(transform);
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = BallLight;
            _light.range = 3f;
            _light.intensity = 0f;
        }

        private void UpdateBall(float t)
        {
            if (!_glow && !_arcs && !_light) return;
            if (t < _prep)
            {
                // The radius grows with share to the power 1.5, so it swells late. Flicker adds
                // ±12% at 2 to 12 Hz. Example share 0.25: 0.06 + 0.30 × 0.125 = 0.0975 before
                // flicker.
                float share = Mathf.Clamp01(t / _prep);
                float flicker = 1f + 0.12f * Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(2f, 12f, share) * t);
                float radius = Mathf.Lerp(BallFrom, BallTo, share * Mathf.Sqrt(share)) * flicker;
                if (_glow)
                {
                    _glow.localScale = Vector3.one * radius * 2f;
                    Camera cam = Camera.main;
                    if (cam)
                    {
                        // Faces the camera and sits 0.35 toward it, so the glow is drawn in front
                        // of the hands.
                        _glow.rotation = cam.transform.rotation;
                        Vector3 toCamera = cam.transform.position - transform.position;
                        _glow.position = transform.position
                            + (toCamera.sqrMagnitude > 0.0001f ? toCamera.normalized * GlowTowardCamera : Vector3.zero);
                    }
                }
                if (_arcs)
                {
                    ParticleSystem.ShapeModule shape = _arcs.shape;
                    shape.radius = radius * 0.8f;
                    ParticleSystem.EmissionModule emission = _arcs.emission;
                    emission.rateOverTime = Mathf.Lerp(6f, 90f, share);
                }
                if (_light)
                {
                    _light.range = Mathf.Lerp(2f, 6f, share);
                    _light.intensity = Mathf.Lerp(0.3f, 4f, share) * Random.Range(0.8f, 1f);
                }
                return;
            }

            // The first frame at or after full charge stops steady emission and emits 40 arcs at
            // once.
            if (_burstAt < 0f)
            {
                _burstAt = Time.time;
                if (_arcs)
                {
                    ParticleSystem.EmissionModule emission = _arcs.emission;
                    emission.rateOverTime = 0f;
                    _arcs.Emit(40);
                }
            }
            float u = (Time.time - _burstAt) / BurstSeconds;
            if (u >= 1f)
            {
                if (_glow) Destroy(_glow.gameObject);
                if (_light) Destroy(_light);
                _glow = null;
                _light = null;
                return;
            }
            // Grows toward BurstGrow while shrinking by 1 - u. Example: at u 0.5 it is 1.8 × 0.5 =
            // 0.9 of full size.
            if (_glow) _glow.localScale = Vector3.one * BallTo * 2f * Mathf.Lerp(1f, BurstGrow, u) * (1f - u);
            if (_light) _light.intensity = 10f * (1f - u);
        }

        /// <summary>
        /// Names and timing of one sound layer; Copies below 1 is treated as 1.
        /// </summary>
        private sealed class Part
        {
            internal string Prefab, Clip;
            internal int Copies;
            internal float Volume, Head, Length;
        }
    }
}
