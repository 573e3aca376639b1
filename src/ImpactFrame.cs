using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;

namespace Iaido_Katana
{
    // The freeze frame at a crit: an inked shot of the moment or a white flash,
    // a colour grading flash, a camera shake and the impact sounds.
    internal static class ImpactFrame
    {
        private const float ShakeRange = 10f;
        private static readonly AccessTools.FieldRef<CameraEffects, PostProcessingBehaviour> PostProcessing =
            AccessTools.FieldRefAccess<CameraEffects, PostProcessingBehaviour>("m_postProcessing");

        // The flash drains the grading, with the scene values put back at the end.
        private static ColorGradingModel _grading;
        private static ColorGradingModel.Settings _saved;
        private static bool _savedEnabled;
        private static bool _flashing;
        private static int _flashId;
        private static bool _warnedFlash;

        // The two colours of the ink picture.
        private static readonly Color32 Ink = new Color32(14, 12, 12, 255);
        private static readonly Color32 Paper = new Color32(242, 238, 228, 255);

        // The inking canvas: a RawImage on an overlay canvas showing the inked
        // shot, with the white flash above it.
        private static RawImage _ink;
        private static Image _white;
        private static RenderTexture _grabTarget;
        private static Texture2D _grab;
        private static Texture2D _inkPicture;
        private static int _inkId;
        private static int _whiteId;
        private const int InkWidth = 640;
        private const float CutAngle = 10f;

        // How far the grey picture is blurred, the share of the half diagonal
        // around the focus whose median sets the threshold, and the number of
        // speed lines around the focus.
        private const int InkSoftness = 1;
        private const float FocusRadius = 0.4f;
        private const int SpeedLines = 96;

        // How long the ink image stays up.
        internal static float InkHides
        {
            get
            {
                return Plugin.ImpactEnabled.Value && Plugin.ImpactInk.Value
                    && Plugin.ImpactInkSeconds.Value > 0f ? Plugin.ImpactInkSeconds.Value + StartFade : 0f;
            }
        }

        internal static void Play(Vector3 point, bool crash = true)
        {
            if (!Plugin.ImpactEnabled.Value) { return; }
            if (Plugin.ImpactInk.Value && Plugin.ImpactInkSeconds.Value > 0f)
            {
                Plugin.Instance.StartCoroutine(InkFrame(++_inkId, point));
            }
            else
            {
                WhiteFlash();
            }
            Flash();
            Shake();
            Sound(point, crash);
        }

        // Two full-screen images on a top canvas: the inked shot, then the white
        // flash above it.
        private static void EnsureOverlay()
        {
            if (_ink && _white) { return; }
            GameObject root = new GameObject("IaidoKatana_impact_frame");
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            _ink = FullScreen<RawImage>(root, "ink");
            _ink.enabled = false;
            _white = FullScreen<Image>(root, "flash");
            _white.color = new Color(1f, 1f, 1f, 0f);
        }

        private static T FullScreen<T>(GameObject root, string name) where T : Graphic
        {
            T graphic = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
            graphic.transform.SetParent(root.transform, false);
            graphic.rectTransform.anchorMin = Vector2.zero;
            graphic.rectTransform.anchorMax = Vector2.one;
            graphic.rectTransform.offsetMin = Vector2.zero;
            graphic.rectTransform.offsetMax = Vector2.zero;
            graphic.raycastTarget = false;
            return graphic;
        }

        // Waiting one frame lets whatever triggered the play finish its own
        // writes before the shot is taken.
        private static IEnumerator InkFrame(int id, Vector3 point)
        {
            EnsureOverlay();
            yield return null;
            // The overlays are screen-space UI and stay out of the grab.
            yield return new WaitForEndOfFrame();
            Camera camera = Camera.main;
            if (id != _inkId) { yield break; }
            if (!camera) { WhiteFlash(); yield break; }

            // Recapture on every play rather than holding the picture.
            int w = InkWidth;
            int h = Mathf.Max(1, Mathf.RoundToInt(w * (float)Screen.height / Mathf.Max(1, Screen.width)));
            if (!_grab || _grab.width != w || _grab.height != h)
            {
                if (_grabTarget) { _grabTarget.Release(); UnityEngine.Object.Destroy(_grabTarget); }
                if (_grab) { UnityEngine.Object.Destroy(_grab); }
                if (_inkPicture) { UnityEngine.Object.Destroy(_inkPicture); }
                _grabTarget = new RenderTexture(w, h, 24) { name = "IaidoKatana_ink_grab" };
                _grab = new Texture2D(w, h, TextureFormat.RGB24, false) { name = "IaidoKatana_ink_read" };
                _inkPicture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { name = "IaidoKatana_ink", filterMode = FilterMode.Point };
            }
            RenderTexture prevTarget = camera.targetTexture;
            RenderTexture prevActive = RenderTexture.active;
            try
            {
                camera.targetTexture = _grabTarget;
                camera.Render();
                RenderTexture.active = _grabTarget;
                _grab.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            }
            finally
            {
                camera.targetTexture = prevTarget;
                RenderTexture.active = prevActive;
            }

            Color32[] pixels = _grab.GetPixels32();
            Vector3 screen = camera.WorldToScreenPoint(point);
            Vector2 cut = screen.z > 0f && Plugin.ImpactInkCut.Value
                ? new Vector2(screen.x / Mathf.Max(1, Screen.width) * w,
                    screen.y / Mathf.Max(1, Screen.height) * h)
                : new Vector2(-1f, -1f);

            Inkify(pixels, w, h, cut, Plugin.ImpactInkInvert.Value);
            _inkPicture.SetPixels32(pixels);
            _inkPicture.Apply(false);
            _ink.texture = _inkPicture;
            _ink.enabled = true;

            float end = Time.unscaledTime + Plugin.ImpactInkSeconds.Value;
            while (Time.unscaledTime < end && id == _inkId) { yield return null; }
            if (id != _inkId) { yield break; }
            _ink.enabled = false;
            WhiteFlash();
        }

        // Turns the shot into ink and paper: a blurred grey picture thresholded
        // at its median around the focus, fading to paper towards the edges,
        // speed lines cut out of the paper, and a slanted band through the hit
        // point with ink and paper swapped.
        internal static void Inkify(Color32[] pixels, int w, int h, Vector2 cut, bool invert)
        {
            byte[] grey = new byte[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                grey[i] = (byte)((c.r * 77 + c.g * 150 + c.b * 29) >> 8);
            }
            Blur(grey, w, h, InkSoftness);

            Vector2 focus = cut.x >= 0f ? cut : new Vector2(w * 0.5f, h * 0.5f);
            float radius = (float)Math.Sqrt(w * w + h * h) * 0.5f;

            int[] histogram = new int[256];
            int count = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (Distance(x, y, focus) / radius < FocusRadius)
                    {
                        histogram[grey[y * w + x]]++;
                        count++;
                    }
                }
            }
            int threshold = 128;
            int total = 0;
            for (int v = 0; v < 256 && count > 0; v++)
            {
                total += histogram[v];
                if (total >= count / 2)
                {
                    threshold = v;
                    break;
                }
            }

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int index = y * w + x;
                    float d = Distance(x, y, focus) / radius;
                    float fade = Smooth(FocusRadius, 0.85f, d) * 255f;
                    bool paper = (grey[index] + fade > threshold) != invert;
                    if (paper && SpeedLine(x - focus.x, y - focus.y, d)) { paper = false; }
                    pixels[index] = paper ? Paper : Ink;
                }
            }

            if (cut.x < 0f) { return; }
            float slope = (float)Math.Tan(CutAngle * Math.PI / 180.0);
            float halfLength = w * 0.45f;
            float thickness = Mathf.Max(2f, h * 0.014f);
            for (int x = Mathf.Max(0, (int)(cut.x - halfLength)); x < Mathf.Min(w, (int)(cut.x + halfLength)); x++)
            {
                float along = Mathf.Abs(x - cut.x) / halfLength;
                float half = thickness * (float)Math.Pow(1f - along, 0.7f);
                float centre = cut.y + (x - cut.x) * slope;
                for (int y = Mathf.Max(0, (int)(centre - half)); y <= Mathf.Min(h - 1, (int)(centre + half)); y++)
                {
                    int index = y * w + x;
                    pixels[index] = pixels[index].r > 128 ? Ink : Paper;
                }
            }
        }

        private static float Distance(int x, int y, Vector2 p)
        {
            return (float)Math.Sqrt((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y));
        }

        private static float Smooth(float from, float to, float v)
        {
            float t = Mathf.Clamp01((v - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        private const float ClickSeconds = 0.12f;
        internal const string DefaultExtraSounds =
            "sfx_sword_hit:0.975-1.235:1:0:0, sfx_pickaxe_hit_vibration_only:1.3:0.14:0:0,"
                + " sfx_metalbars_break:0.65-0.78:0.796:2.2:0.3,"
                + " sfx_metalbars_break:0.715-0.845:0.802:2.2:0.3"
            + " | sfx_sword_hit:1.024-1.297:1:0:0, sfx_pickaxe_hit_vibration_only:1.404:0.145:0:0,"
                + " sfx_metalbars_break:0.702-0.842:0.802:2.2:0.3,"
                + " sfx_metalbars_break:0.772-0.913:0.808:2.2:0.3"
            + " | sfx_sword_hit:0.926-1.173:1:0:0, sfx_pickaxe_hit_vibration_only:1.196:0.134:0:0,"
                + " sfx_metalbars_break:0.598-0.718:0.867:2.2:0.3,"
                + " sfx_metalbars_break:0.658-0.777:0.876:2.2:0.3"
            + " | sfx_sword_hit:0.975-1.235:1:0:0, sfx_pickaxe_hit_vibration_only:1.3:0.14:0:0,"
                + " sfx_metalbars_break:0.575-0.69:0.787:2.2:0.3,"
                + " sfx_build_hammer_metal:0.575-0.69:0.581:2.2:0,"
                + " fx_turret_newtarget:0.575-0.632:1.245:2.2:0"
            + " | sfx_sword_hit:1.024-1.297:1:0:0, sfx_pickaxe_hit_vibration_only:1.404:0.145:0:0,"
                + " sfx_metalbars_break:0.621-0.745:0.794:2.2:0.3,"
                + " sfx_build_hammer_metal:0.621-0.745:0.597:2.2:0,"
                + " fx_turret_newtarget:0.621-0.683:1.132:2.2:0"
            + " | sfx_sword_hit:0.926-1.173:1:0:0, sfx_pickaxe_hit_vibration_only:1.196:0.134:0:0,"
                + " sfx_metalbars_break:0.529-0.635:0.849:2.2:0.3,"
                + " sfx_build_hammer_metal:0.529-0.635:0.456:2.2:0,"
                + " fx_turret_newtarget:0.529-0.581:1.569:2.2:0";
        private static string _extraText;

        private static Layer[][] _extra = new Layer[0][];

        // A random pick whose index is exactly the last one shows as the same
        // clang twice running.
        private static int _lastSet = -1;

        // One layer of a sound set: a prefab's clip at a pitch or pitch range,
        // a volume, a cut length and a start.
        internal struct Layer
        {
            internal string Name;
            internal float Pitch;
            internal float PitchMax;
            internal float Volume;
            internal float Seconds;
            // Where in the clip playback starts.
            internal float Start;
        }

        // A white flash that holds for the flash time, then fades over the same
        // time.
        private static void WhiteFlash()
        {
            float alpha = Plugin.ImpactWhite.Value;
            float seconds = Plugin.ImpactFlashSeconds.Value;
            if (alpha <= 0f || seconds <= 0f) { return; }
            EnsureOverlay();
            Plugin.Instance.StartCoroutine(FadeWhite(++_whiteId, alpha, seconds));
        }

        private static IEnumerator FadeWhite(int id, float alpha, float seconds)
        {
            float start = Time.unscaledTime;
            while (id == _whiteId && _white)
            {
                float elapsed = Time.unscaledTime - start;
                float a = elapsed < seconds
                    ? alpha
                    : alpha * Mathf.Clamp01(1f - (elapsed - seconds) / seconds);
                _white.color = new Color(1f, 1f, 1f, a);
                if (a <= 0f) { yield break; }
                yield return null;
            }
        }

        // Desaturates the camera's colour grading and scales its contrast for
        // the flash time. The scene values are put back when the frame ends.
        private static void Flash()
        {
            float seconds = Plugin.ImpactFlashSeconds.Value;
            if (seconds <= 0f) { return; }
            CameraEffects effects = CameraEffects.instance;
            PostProcessingBehaviour postProcessing = effects ? PostProcessing(effects) : null;
            ColorGradingModel grading = postProcessing && postProcessing.profile ? postProcessing.profile.colorGrading : null;
            if (grading == null)
            {
                if (!_warnedFlash)
                {
                    Plugin.Log.LogWarning("no color grading on the camera, the impact frame has no flash");
                }
                _warnedFlash = true;
                return;
            }
            // A new frame inside an old one keeps the values the first one
            // saved, which are the scene's own.
            if (!_flashing || grading != _grading)
            {
                _grading = grading;
                _saved = grading.settings;
                _savedEnabled = grading.enabled;
            }
            ColorGradingModel.Settings settings = _saved;
            settings.basic.saturation = 0f;
            settings.basic.contrast = Mathf.Clamp(_saved.basic.contrast * Plugin.ImpactContrast.Value, 0f, 2f);
            grading.settings = settings;
            grading.enabled = true;
            _flashing = true;
            Plugin.Instance.StartCoroutine(EndFlash(++_flashId, seconds));
        }

        private static IEnumerator EndFlash(int id, float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            if (id == _flashId) { Restore(); }
        }

        internal static void Restore()
        {
            if (!_flashing) { return; }
            _flashing = false;
            if (_grading == null) { return; }
            _grading.settings = _saved;
            _grading.enabled = _savedEnabled;
        }

        private static void Shake()
        {
            float force = Plugin.ImpactShake.Value;
            GameCamera camera = GameCamera.instance;
            if (force <= 0f || !camera) { return; }
            camera.AddShake(camera.transform.position, ShakeRange, force, false);
        }

        private static readonly HashSet<string> WarnedSounds = new HashSet<string>();

        // The longest fade-out at a cut.
        private const float CrashFade = 0.30f;

        private static void Sound(Vector3 point, bool crash)
        {
            // The own parry sounds go first; without them the generic sounds
            // play.
            if (crash && OwnParrySounds.Play()) { return; }

            float volume = Plugin.ParrySoundVolume.Value;
            PlayLayer(point, Plugin.ImpactSound.Value, 0f,
                Plugin.ImpactVolume.Value * volume, 0f);
            if (!crash) { return; }

            PlayLayer(point, Plugin.ImpactCrash.Value, Plugin.ImpactCrashPitch.Value,
                Plugin.ImpactCrashVolume.Value * volume,
                Plugin.ImpactCrashSeconds.Value);
            Layer[][] sets = ExtraLayers();
            if (sets.Length == 0) { return; }
            // The pick never repeats the last set back to back.
            int pick = 0;
            if (sets.Length > 1)
            {
                pick = _lastSet < 0
                    ? UnityEngine.Random.Range(0, sets.Length)
                    : UnityEngine.Random.Range(0, sets.Length - 1);
                if (_lastSet >= 0 && pick >= _lastSet) { pick++; }
            }
            _lastSet = pick;
            Layer[] picked = sets[pick];
            foreach (Layer layer in picked)
            {
                PlayLayer(point, layer.Name,
                    layer.PitchMax > layer.Pitch
                        ? UnityEngine.Random.Range(layer.Pitch, layer.PitchMax) : layer.Pitch,
                    layer.Volume * volume, layer.Seconds, false, layer.Start);
            }
            if (Plugin.LogCounters.Value && picked.Length > 0)
            {
                Plugin.Log.LogInfo("impact: sound set " + (pick + 1) + " of " + sets.Length
                    + ", " + picked.Length + " extra sounds played");
            }
        }

        // Reparsed only when the configured text changes.
        private static Layer[][] ExtraLayers()
        {
            string text = Plugin.ImpactExtraSounds.Value ?? "";
            if (text == _extraText) { return _extra; }
            _extraText = text;
            _lastSet = -1;
            List<string> warnings = new List<string>();
            _extra = ParseSets(text, warnings).ToArray();
            foreach (string warning in warnings)
            {
                Plugin.Log.LogWarning("Impact.ExtraSounds: " + warning);
            }
            return _extra;
        }

        // Sets are separated by '|', layers by ',', each layer
        // name:pitch[-max]:volume:seconds with an optional :start on the end.
        // A set is played whole, and a malformed layer is skipped with a
        // warning.
        internal static List<Layer[]> ParseSets(string text, List<string> warnings)
        {
            List<Layer[]> sets = new List<Layer[]>();
            foreach (string line in (text ?? "").Split('|'))
            {
                List<Layer> set = ParseLayers(line, warnings);
                if (set.Count > 0) { sets.Add(set.ToArray()); }
            }
            return sets;
        }

        internal static List<Layer> ParseLayers(string text, List<string> warnings)
        {
            List<Layer> parsed = new List<Layer>();
            foreach (string field in (text ?? "").Split(','))
            {
                string layer = field.Trim();
                if (layer.Length == 0) { continue; }
                string[] parts = layer.Split(':');
                // The fifth field is the clip start; a garbled one is refused
                // rather than guessed.
                float start = 0f;
                if (parts.Length == 4 || (parts.Length == 5 && Number(parts[4], 0f, 4f, out start)))
                {
                    float pitch, pitchMax, volume, seconds;
                    if (parts[0].Trim().Length > 0 && Pitch(parts[1], out pitch, out pitchMax)
                        && Number(parts[2], 0f, 2f, out volume) && Number(parts[3], 0f, 4f, out seconds))
                    {
                        parsed.Add(new Layer { Name = parts[0].Trim(), Pitch = pitch,
                            PitchMax = pitchMax, Volume = volume, Seconds = seconds, Start = start });
                        continue;
                    }
                }
                warnings.Add("\"" + layer + "\" is not name:pitch:volume:seconds"
                    + " or name:pitch:volume:seconds:start (pitch 0 to 3 or a range like 2.8-3,"
                    + " volume 0 to 2, seconds and start 0 to 4), skipped");
            }
            return parsed;
        }

        private static bool Pitch(string text, out float low, out float high)
        {
            string[] parts = text.Split('-');
            if (parts.Length == 1)
            {
                bool result = Number(parts[0], 0f, 3f, out low);
                high = low;
                return result;
            }
            low = high = 0f;
            return parts.Length == 2
                && Number(parts[0], 0.1f, 3f, out low)
                && Number(parts[1], 0.1f, 3f, out high)
                && high >= low;
        }

        private static bool Number(string text, float min, float max, out float value)
        {
            // Invariant culture, so a decimal point reads the same in every
            // locale.
            return float.TryParse(text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value)
                && value >= min && value <= max;
        }

        // A quiet tap sound; a volume of 0 turns it off.
        internal static void Click(Vector3 point)
        {
            PlayLayer(point, Plugin.ImpactClick.Value, Plugin.ImpactClickPitch.Value,
                Plugin.ImpactClickVolume.Value, ClickSeconds, true);
        }

        internal static void PlayLayer(Vector3 point, string name, float pitch,
            float volume, float cut, bool spatial = false, float start = 0f)
        {
            if (string.IsNullOrEmpty(name) || volume <= 0f || !ZNetScene.instance) { return; }
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            ZSFX zsfx = prefab ? prefab.GetComponentInChildren<ZSFX>(true) : null;
            AudioSource source = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
            if (zsfx == null || source == null || zsfx.m_audioClips == null || zsfx.m_audioClips.Length == 0)
            {
                if (WarnedSounds.Add(name))
                {
                    Plugin.Log.LogWarning("impact sound '" + name + "' not found or has no clips");
                }
                return;
            }

            AudioClip clip = zsfx.m_audioClips[UnityEngine.Random.Range(0, zsfx.m_audioClips.Length)];
            if (!clip) { return; }
            // A start at or past the clip's end plays from the beginning.
            if (start >= clip.length - 0.05f) { start = 0f; }
            GameObject emitter = new GameObject("IaidoKatana_impact_sound");
            emitter.transform.position = point;
            // Volume is gain and a source caps at 1, so a loud thump is
            // several sources stacked at the same instant.
            int passes = Mathf.CeilToInt(volume);
            float each = volume / passes;
            // An unset pitch takes the prefab's own pitch range.
            float pick = pitch > 0f
                ? pitch
                : zsfx.m_maxPitch > 0f
                    ? UnityEngine.Random.Range(Mathf.Max(0.1f, zsfx.m_minPitch), zsfx.m_maxPitch)
                    : 1f;
            // Stacked sources are scheduled 20 ms out so they start together.
            double at = AudioSettings.dspTime + 0.02;
            AudioSource[] sounds = new AudioSource[passes];
            for (int i = 0; i < passes; i++)
            {
                AudioSource sound = emitter.AddComponent<AudioSource>();
                sound.outputAudioMixerGroup = source.outputAudioMixerGroup;
                sound.spatialBlend = 0f;
                if (spatial)
                {
                    // The emitter's own falloff, so distance reads the way the world
                    // source it copies already does.
                    sound.spatialBlend = source.spatialBlend;
                    sound.rolloffMode = source.rolloffMode;
                    sound.minDistance = source.minDistance;
                    sound.maxDistance = source.maxDistance;
                    sound.dopplerLevel = 0f;
                    if (source.rolloffMode == AudioRolloffMode.Custom)
                    {
                        sound.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                            source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                    }
                }
                sound.pitch = pick;
                sound.volume = start > 0f ? 0f : each;
                sound.clip = clip;
                if (start > 0f) { sound.time = start; }
                if (passes > 1)
                {
                    sound.PlayScheduled(at);
                }
                else
                {
                    sound.Play();
                }
                sounds[i] = sound;
            }
            // The emitter lives as long as the clip plays, or up to the cut.
            float destroyAfter = (clip.length - start) / Mathf.Max(0.1f, pick);
            if (cut <= 0f || cut >= destroyAfter)
            {
                cut = 0f;
            }
            else
            {
                destroyAfter = cut;
            }
            if (cut > 0f || start > 0f)
            {
                // Fade in past a start, fade out at a cut.
                Plugin.Instance.StartCoroutine(FadeOut(sounds, each, cut,
                    start > 0f ? StartFade : 0f, passes > 1 ? 0.02f : 0f));
            }
            UnityEngine.Object.Destroy(emitter, destroyAfter + 0.1f);
        }

        // Fade-in length when playback starts inside a clip.
        private const float StartFade = 0.03f;

        private static IEnumerator FadeOut(AudioSource[] sources, float volume, float cut,
            float fadeIn = 0f, float fadeInAt = 0f)
        {
            // The fade-out takes at most half the cut.
            float fade = Mathf.Min(CrashFade, cut * 0.5f);
            float start = Time.unscaledTime;
            while (sources[0])
            {
                float elapsed = Time.unscaledTime - start;
                bool closing = cut > 0f && elapsed >= cut;
                float gain = fadeIn > 0f
                    ? Mathf.Clamp01((elapsed - fadeInAt) / fadeIn) : 1f;
                if (cut > 0f && elapsed > cut - fade)
                {
                    gain *= Mathf.Clamp01((cut - elapsed) / fade);
                }
                foreach (AudioSource source in sources)
                {
                    if (!source) { continue; }
                    if (closing)
                    {
                        source.Stop();
                    }
                    else
                    {
                        source.volume = volume * gain;
                    }
                }
                if (closing || (cut <= 0f && elapsed >= fadeInAt + fadeIn)) { yield break; }
                yield return null;
            }
        }

        private static bool SpeedLine(float dx, float dy, float d)
        {
            const float farSpeed = FocusRadius * 0.8f;
            if (d < farSpeed) { return false; }
            double angle = Math.Atan2(dy, dx) + Math.PI;
            const double spacing = Math.PI * 2.0 / SpeedLines;
            int nearest = (int)Math.Round(angle / spacing) % SpeedLines;
            // A multiplicative hash of the ray index picks its jitter, start,
            // width and whether it shows at all.
            uint hash = (uint)(nearest * -1640531535);
            float jitter = ((hash >> 8) & 255) / 255f - 0.5f;
            // Distance of this ray's own start from the focus: 0.32 - 0.67.
            float start = farSpeed + ((hash >> 16) & 255) / 255f * 0.35f;
            float width = 0.0025f + ((hash >> 24) & 255) / 255f * 0.006f;
            if (d < start || ((hash >> 4) & 3u) == 0u) { return false; }
            double centre = (nearest + jitter * 0.6) * spacing;
            // Distance around the circle, not along the range: -pi and pi are
            // the same ray seen from opposite ends.
            double off = Math.Abs(angle - centre);
            if (off > Math.PI) { off = Math.PI * 2.0 - off; }
            return off < width * (0.6f + (d - start) * 2.5f);
        }

        private static void Blur(byte[] values, int w, int h, int r)
        {
            if (r <= 0) { return; }
            byte[] tmp = new byte[values.Length];
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                int sum = 0, n = 0;
                for (int x = -r; x < w; x++)
                {
                    if (x + r < w) { sum += values[row + x + r]; n++; }
                    if (x - r - 1 >= 0) { sum -= values[row + x - r - 1]; n--; }
                    if (x >= 0) { tmp[row + x] = (byte)(sum / n); }
                }
            }
            for (int x = 0; x < w; x++)
            {
                int sum = 0, n = 0;
                for (int y = -r; y < h; y++)
                {
                    if (y + r < h) { sum += tmp[(y + r) * w + x]; n++; }
                    if (y - r - 1 >= 0) { sum -= tmp[(y - r - 1) * w + x]; n--; }
                    if (y >= 0) { values[y * w + x] = (byte)(sum / n); }
                }
            }
        }
    }
}
