/*
 * Swaps a player's animator controller for an override that plays the mod's clips in place of the
 * game attack clips listed in Replaces, using clips that Load reads once from an embedded asset
 * bundle. Step is the driver for each player: it decides whether the clips are wanted and holds
 * back any controller change while an attack plays. It also checks the mappings now and then
 * through Repair and builds a new override with Build when none fits the current controller. Each
 * animator's state lives in a Swap kept in a weak table. Assign installs a controller, and Trace
 * logs each distinct decision.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Iaido_Katana
{
    // The mod's own swing animations, loaded from an embedded asset bundle and swapped
    // into the player's animator while the katana is held.
    //
    // An override replaces a state's clip and keeps its transitions, so the animator
    // walks its states exactly as before and only what the blade does changes.
    internal static partial class ClipSwap
    {
        const string Resource = "Iaido_Katana.iaido_anims";
        internal const string HeavyTrigger = "swing_sledge";
        internal const string HeavyOutTrigger = "greatsword_secondary";
        const string HeavyOutClip = "Iaido Heavy Out";
        /// <summary>
        /// Seconds between routine mapping checks in Step; a call with validate set skips this
        /// wait.
        /// </summary>
        const float CheckInterval = 1f;
        /// <summary>
        /// The field reference is resolved once by reflection, and each call then reads the
        /// Character's animator field directly.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        // The game's clip each of our clips replaces, by name.
        static readonly Dictionary<string, string> Replaces = new Dictionary<string, string>
        {
            ["Greatsword BaseAttack (1)"] = "Iaido Draw",
            ["Greatsword BaseAttack (2)"] = "Iaido Overhead",
            ["Greatsword BaseAttack (3)"] = "Iaido Diagonal",
            ["Sledge-Attack1"] = "Iaido Heavy",
            ["Greatsword Secondary Attack"] = HeavyOutClip,
        };

        /// <summary>
        /// Keyed by the clip's asset name as found in the bundle; while it stays empty, Step
        /// returns at once and the player keeps the game's animations.
        /// </summary>
        static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
        static bool _loaded;

        /// <summary>
        /// True for a clip name that Load read from the bundle, whether or not Replaces maps a game
        /// clip to it.
        /// </summary>
        internal static bool IsOwn(string clipName) => Clips.ContainsKey(clipName);
        // Whether the bundle carries the heavy's exit clip.
        internal static bool HasHeavyOut => Clips.ContainsKey(HeavyOutClip);

        // Whether our override is the controller this player's animator runs.
        internal static bool On(Player player)
        {
            // A null or destroyed player gives no animator, so the result is false; it is true
            // only when a live override exists and is the controller actually running.
            var animator = player ? AnimatorOf(player) : null;
            return animator && Swaps.TryGetValue(animator, out var swap) && swap.Override
                && animator.runtimeAnimatorController == swap.Override;
        }

        // Which of our clips this is: 0 to 2 the three chain cuts, 3 the heavy,
        // 4 the heavy's exit, -1 none of ours.
        internal static int StepOf(string clipName)
        {
            // Worked example: for "Iaido Overhead" the key is "Greatsword BaseAttack (2)", whose
            // character after the prefix is '2', so the result is '2' - '1' = 1. "Iaido Heavy"
            // maps from "Sledge-Attack1" and falls through to 3.
            foreach (var map in Replaces)
            {
                if (map.Value != clipName) continue;
                // The length check accepts only a single digit followed by ")", so the subtraction
                // always reads a digit.
                if (map.Key.StartsWith("Greatsword BaseAttack (") && map.Key.Length == "Greatsword BaseAttack (".Length + 2)
                    return map.Key["Greatsword BaseAttack (".Length] - '1';
                return map.Key == "Greatsword Secondary Attack" ? 4 : 3;
            }
            return -1;
        }

        internal static void Load()
        {
            // The flag is set before reading, so a missing resource or a bundle that fails to load
            // is tried only once per session.
            if (_loaded) return;
            _loaded = true;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (stream == null) return;
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
                // the buffer is full or the stream ends.
                var data = new byte[stream.Length];
                var at = 0;
                while (at < data.Length)
                {
                    var read = stream.Read(data, at, data.Length - at);
                    if (read <= 0) break;
                    at += read;
                }
                var bundle = AssetBundle.LoadFromMemory(data);
                if (!bundle)
                {
                    Plugin.Log.LogWarning("own animation clips: the bundle did not load (made for another Unity version?)");
                    return;
                }
                // Clips with the same name overwrite earlier ones, so the last one loaded wins.
                foreach (var clip in bundle.LoadAllAssets<AnimationClip>()) Clips[clip.name] = clip;
                Plugin.Log.LogInfo("own animation clips: " + Clips.Count + " loaded (" + string.Join(", ", new List<string>(Clips.Keys).ToArray()) + ")");
            }
        }

        internal static void Step(Player player, bool validate = false)
        {
            // Without loaded clips or a live player, nothing is built or swapped.
            if (Clips.Count == 0 || !player) return;
            var animator = AnimatorOf(player);
            if (!animator || !animator.isInitialized)
            {
                Trace(player, "animator not ready", false, false, null, null);
                return;
            }

            // Our clips are on while the full-body moves are enabled and the katana is held.
            var want = Moves.FullBody && IaiStance.HoldsKatana(player);
            var current = animator.runtimeAnimatorController;
            Swap swap;
            Swaps.TryGetValue(animator, out swap);
            var on = swap != null && swap.Override && current == swap.Override;
            // A controller change is wanted here. Running it in mid-swing would reset or reroute
            // the attack's animation states, so the step leaves and the next call tries again.
            if (want != on && (player.InAttack() || AnimationSafety.Attacking(animator)))
            {
                // A controller change waits until no attack is playing.
                Trace(player, "controller change deferred until attack ends", want, on, current, swap);
                return;
            }

            // Now and then, and away from attacks, the override is checked for clips
            // that were mapped back elsewhere.
            Trace(player, "checked", want, on, current, swap);
            // The check runs only when the override is already running and no attack is playing.
            // With validate set, it runs at once instead of waiting for CheckAt.
            if (want && on && (validate || Time.time >= swap.CheckAt) && !player.InAttack() && !AnimationSafety.Attacking(animator))
            {
                // CheckAt is pushed forward before repairing, so a check runs at most once per
                // CheckInterval unless validate is set.
                swap.CheckAt = Time.time + CheckInterval;
                var mapped = Repair(swap);
                if (mapped > 0) Diagnostics.Snapshot("repaired " + mapped + " custom animation mappings before an attack", player, animator);
            }

            if (want == on) return;
            if (!want)
            {
                // Here on was true, which needs a non-null swap, so Original is the controller the
                // override was built from.
                Assign(animator, swap.Original);
                return;
            }

            if (!current) { Trace(player, "no controller to build on", want, on, current, swap); return; }
            // Replaced above zero with a null Override means an override that was built has since
            // been destroyed; this is recorded before the swap is thrown away.
            var invalid = swap != null && swap.Replaced > 0 && !swap.Override;
            if (NeedsRebuild(swap, current))
            {
                if (invalid) Diagnostics.Snapshot("rebuilding an invalid animation override", player, animator);
                if (swap != null) Swaps.Remove(animator);
                int replaced;
                // The Swap remembers the controller it was built from, so NeedsRebuild can tell
                // when the game later installs a different one.
                swap = new Swap { Original = current, Override = Build(current, out replaced), Replaced = replaced };
                Swaps.Add(animator, swap);
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("own animation clips for " + player.GetPlayerName() + ": " + replaced + " of the game's clips replaced");
            }
            // Build gives null when none of our clips matched. The Swap is still stored with
            // Replaced at 0, so NeedsRebuild stays false and no rebuild is tried until the game
            // changes its controller.
            if (swap.Override) Assign(animator, swap.Override);
        }

        // Rebuilt when nothing is built yet, the game changed its controller, or our
        // override was destroyed.
        static bool NeedsRebuild(Swap swap, RuntimeAnimatorController current)
            => swap == null || current != swap.Original || (swap.Replaced > 0 && !swap.Override);

        /// <summary>
        /// Reads the override's current pairs into the Swap's reusable buffer and points back at
        /// our clip any pair that Replaces covers. It applies them again only if something changed.
        /// For example, a pair left pointing at the game's own clip is counted and fixed, while one
        /// already on our clip is skipped.
        /// </summary>
        static int Repair(Swap swap)
        {
            swap.Override.GetOverrides(swap.Buffer);
            var repaired = 0;
            for (var i = 0; i < swap.Buffer.Count; i++)
            {
                var pair = swap.Buffer[i];
                if (!pair.Key || !Replaces.TryGetValue(pair.Key.name, out var wanted) ||
                    !Clips.TryGetValue(wanted, out var clip) || !clip || pair.Value == clip) continue;
                swap.Buffer[i] = new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip);
                repaired++;
            }
            if (repaired > 0) swap.Override.ApplyOverrides(swap.Buffer);
            return repaired;
        }

        /// <summary>
        /// The fields from _traceSeen to _traceController hold the last logged decision, so Trace
        /// can skip repeats. The line counter and window start limit how many lines are logged per
        /// window.
        /// </summary>
        static bool _traceSeen;
        static string _traceWhy;
        static bool _traceWant, _traceOn, _traceOriginal, _traceAlive;
        static RuntimeAnimatorController _traceController;
        static int _traceLines;
        const int TraceLimit = 300;
        const float TraceWindow = 60f;
        static float _traceSince;

        // The whole decision, logged once when it changes and kept whenever the debug
        // log is on.
        static void Trace(Player player, string why, bool want, bool on, RuntimeAnimatorController current, Swap swap)
        {
            // Only the local player's decisions are traced, and only while the counter log setting
            // is on.
            if (!Plugin.LogCounters.Value || player != Player.m_localPlayer) return;
            var original = swap != null && current == swap.Original;
            var alive = swap != null && swap.Override;
            // An entry identical in every field to the last one, including the same controller
            // object, is dropped.
            if (_traceSeen && _traceWhy == why && _traceWant == want && _traceOn == on
                && _traceOriginal == original && _traceAlive == alive && _traceController == current) return;
            _traceSeen = true;
            _traceWhy = why;
            _traceWant = want;
            _traceOn = on;
            _traceOriginal = original;
            _traceAlive = alive;
            _traceController = current;
            var entry = "clip swap: " + why + ", katana held " + want +
                ", own clips on " + on +
                ", controller " + (current ? current.name : "none") + (original ? " (the game's)" : "") +
                ", own override " + (swap == null ? "not built" : alive ? "alive" : "destroyed");
            Diagnostics.Remember(entry);
            if (Time.time - _traceSince >= TraceWindow) { _traceSince = Time.time; _traceLines = 0; }
            if (++_traceLines > TraceLimit)
            {
                if (_traceLines == TraceLimit + 1)
                    Plugin.Log.LogInfo("clip swap: " + TraceLimit + " state lines this minute, recent history still retained");
                return;
            }
            Plugin.Log.LogInfo(entry);
        }

        // Replaces our clips in a copy of the game's controller.
        static AnimatorOverrideController Build(RuntimeAnimatorController original, out int replaced)
        {
            // The copy starts with every state's clip mapped to itself; changing only the mapped
            // clips keeps the states and transitions of the controller it copies.
            var over = new AnimatorOverrideController(original);
            over.name = "IaidoKatana_clips";
            var target = over;
            var buffer = new List<KeyValuePair<AnimationClip, AnimationClip>>(target.overridesCount);
            // When the game's controller is itself an override, its own pairs are read.
            var chained = original as AnimatorOverrideController;
            // If the game's controller is itself an override, its pairs already carry the game's
            // replacements, so clips that Replaces doesn't cover keep them.
            if (chained != null) chained.GetOverrides(buffer); else target.GetOverrides(buffer);

            replaced = 0;
            for (var i = 0; i < buffer.Count; i++)
            {
                var pair = buffer[i];
                if (!pair.Key || !Replaces.TryGetValue(pair.Key.name, out var wanted)) continue;
                if (!Clips.TryGetValue(wanted, out var clip)) continue;
                buffer[i] = new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip);
                replaced++;
            }
            // An override that replaces nothing is not returned, so Step never installs a copy
            // that changes nothing.
            if (replaced == 0) return null;
            target.ApplyOverrides(buffer);
            return target;
        }

        /// <summary>
        /// Unwraps any chain of overrides down to the plain controller they all rest on.
        /// </summary>
        static RuntimeAnimatorController BaseOf(RuntimeAnimatorController controller)
        {
            while (true)
            {
                var over = controller as AnimatorOverrideController;
                if (over == null) break;
                controller = over.runtimeAnimatorController;
            }
            return controller;
        }

        // An override over the same base is swapped in place.  Any other change resets
        // the animator, so layer states, layer weights and parameters are carried across.
        static void Assign(Animator animator, RuntimeAnimatorController controller)
        {
            // When both resolve to the same base controller, the states are the same, so the
            // controller is set directly without saving or restoring anything.
            if (controller is AnimatorOverrideController && BaseOf(animator.runtimeAnimatorController) == BaseOf(controller))
            {
                animator.runtimeAnimatorController = controller;
                return;
            }
            // The current state, its progress and the weight of each layer are saved before the
            // switch resets them.
            var layers = animator.layerCount;
            var hashes = new int[layers];
            var times = new float[layers];
            var weights = new float[layers];
            for (var i = 0; i < layers; i++)
            {
                var state = animator.GetCurrentAnimatorStateInfo(i);
                hashes[i] = state.fullPathHash;
                times[i] = state.normalizedTime;
                weights[i] = animator.GetLayerWeight(i);
            }
            // Float, int and bool values are saved by name hash; trigger parameters fall outside
            // the switch and are not restored.
            var parameters = animator.parameters;
            var floats = new float[parameters.Length];
            var ints = new int[parameters.Length];
            var bools = new bool[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Float: floats[i] = animator.GetFloat(parameter.nameHash); break;
                    case AnimatorControllerParameterType.Int: ints[i] = animator.GetInteger(parameter.nameHash); break;
                    case AnimatorControllerParameterType.Bool: bools[i] = animator.GetBool(parameter.nameHash); break;
                }
            }
            // Setting the controller rebuilds the animator, so the saved values are written back
            // afterwards.
            animator.runtimeAnimatorController = controller;
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Float: animator.SetFloat(parameter.nameHash, floats[i]); break;
                    case AnimatorControllerParameterType.Int: animator.SetInteger(parameter.nameHash, ints[i]); break;
                    case AnimatorControllerParameterType.Bool: animator.SetBool(parameter.nameHash, bools[i]); break;
                }
            }
            // The loop is bounded by both layer counts in case the new controller has fewer
            // layers; a zero hash means no state was recorded for that layer, so it isn't played.
            for (var i = 0; i < layers && i < animator.layerCount; i++)
            {
                animator.SetLayerWeight(i, weights[i]);
                if (hashes[i] != 0) animator.Play(hashes[i], i, times[i]);
            }
        }

        /// <summary>
        /// Per-animator record: the controller the override was built from, the override itself,
        /// how many clips it replaced, when the next check is due, and a buffer that Repair reuses.
        /// </summary>
        sealed class Swap
        {
            internal RuntimeAnimatorController Original;
            internal AnimatorOverrideController Override;
            internal int Replaced;
            internal float CheckAt;
            internal readonly List<KeyValuePair<AnimationClip, AnimationClip>> Buffer = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        }
        /// <summary>
        /// The table is keyed by Animator and holds its keys weakly, so a Swap stays only as long
        /// as its managed Animator object is reachable.
        /// </summary>
        static readonly ConditionalWeakTable<Animator, Swap> Swaps = new ConditionalWeakTable<Animator, Swap>();
    }
}
