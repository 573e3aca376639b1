/*
 * Swaps the player's greatsword-style attack clips for the katana's own clips, loaded from an
 * embedded asset bundle, whenever the katana is held. Load reads the bundle once into a name-keyed
 * clip table. Step is called repeatedly for a player: it builds an override controller on the
 * animator's current controller, remembers it per animator, and switches between the override and
 * the original only while no attack is playing. Assign carries layer states, weights and parameter
 * values across any switch that changes the base controller. While the override is on, Repair
 * periodically puts back any replaced clip that no longer points at the bundle's clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Iaido_Katana
{
    /// <summary>
    /// Own attack animations. While the katana is held, the game's greatsword clips on the player's
    /// animator are replaced by name through an override controller built on the animator's own one.
    /// </summary>
    internal static partial class ClipSwap
    {
        /// <summary>
        /// Manifest resource name of the embedded asset bundle; if it is absent, no clips load and
        /// every swap stays off.
        /// </summary>
        const string Resource = "Iaido_Katana.iaido_anims";

        /// <summary>
        /// Per-animator record of the override built for it and the controller it was built on.
        /// </summary>
        private sealed partial class Swap
        {
            /// <summary>
            /// The controller the override was built on; Step puts it back when the katana is put
            /// away, and a different current controller forces a rebuild.
            /// </summary>
            internal RuntimeAnimatorController Original;
            /// <summary>
            /// Null when Build found no clip to replace, or once the override object no longer
            /// exists.
            /// </summary>
            internal AnimatorOverrideController Override;
            /// <summary>
            /// How many of the game's clips Build replaced; zero means the override was never kept.
            /// </summary>
            internal int Replaced;
            /// <summary>
            /// Game time at which Repair may next run while the override is on.
            /// </summary>
            internal float CheckAt;

            /// <summary>
            /// Reused by Repair for every check, so the periodic check does not allocate a new list
            /// each time.
            /// </summary>
            internal readonly List<KeyValuePair<AnimationClip, AnimationClip>> Buffer
                = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        }

        // The game's clips, by name, and the bundle's clip each one is replaced with.
        static readonly Dictionary<string, string> Replaces = new Dictionary<string, string>
        {
            { "Greatsword BaseAttack (1)", "Iaido Draw" },
            { "Greatsword BaseAttack (2)", "Iaido Overhead" },
            { "Greatsword BaseAttack (3)", "Iaido Diagonal" },

            // The heavy attack.
            { "Sledge-Attack1", "Iaido Heavy" },

            { "Greatsword Secondary Attack", "Iaido Heavy Out" }
        };

        /// <summary>
        /// The triggers the heavy attack and its follow-up are played by.
        /// </summary>
        internal const string HeavyTrigger = "swing_sledge";
        /// <summary>
        /// Used by other code to play the follow-up; HasHeavyOut tells whether the bundle supplied
        /// its clip.
        /// </summary>
        internal const string HeavyOutTrigger = "greatsword_secondary";
        const string HeavyOutClip = "Iaido Heavy Out";

        /// <summary>
        /// Seconds between two Repair checks while the override stays on, unless Step is called
        /// with validate.
        /// </summary>
        const float CheckInterval = 1f;

        /// <summary>
        /// Reads the character's private animator field.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// The bundle's clips by clip name, filled once by Load; when it is empty, Step does
        /// nothing.
        /// </summary>
        static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// Keyed by animator without keeping it alive, so an animator that goes away takes its
        /// record with it.
        /// </summary>
        static readonly ConditionalWeakTable<Animator, Swap> Swaps = new ConditionalWeakTable<Animator, Swap>();
        /// <summary>
        /// Set before the load is attempted, so a missing or failed bundle is never retried.
        /// </summary>
        static bool _loaded;

        internal static bool IsOwn(string clipName)
        {
            // True only for names of clips that Load actually read from the bundle.
            return Clips.ContainsKey(clipName);
        }

        internal static bool HasHeavyOut
        {
            get { return Clips.ContainsKey(HeavyOutClip); }
        }

        /// <summary>
        /// True only when the animator exists, has a record, and is currently running that record's
        /// override; a destroyed override counts as false through Unity's object check.
        /// </summary>
        internal static bool On(Player player)
        {
            Animator animator = player ? AnimatorOf(player) : null;
            Swap swap;
            return animator && Swaps.TryGetValue(animator, out swap) && swap.Override
                   && ReferenceEquals(animator.runtimeAnimatorController, swap.Override);
        }

        /// <summary>
        /// The place of one of the bundle's clips in the attack chain: 0 to 2 for the base attacks,
        /// 3 for the heavy, 4 for its follow-up. -1 for any other clip.
        /// </summary>
        internal static int StepOf(string clipName)
        {
            // Looks up the game clip that a bundle clip replaces, by value, so it answers from the
            // table even if the bundle lacks that clip.
            foreach (KeyValuePair<string, string> pair in Replaces)
            {
                if (pair.Value == clipName)
                {
                    string source = pair.Key;
                    // The key must be the prefix plus exactly two characters, a digit and the
                    // closing bracket. For example, "Iaido Overhead" maps to "Greatsword
                    // BaseAttack (2)", and '2' - '1' gives 1.
                    if (source.StartsWith("Greatsword BaseAttack (") && source.Length == "Greatsword BaseAttack (".Length + 2)
                        return source["Greatsword BaseAttack (".Length] - '1';

                    // Every other mapped clip is the heavy, 3, except the secondary attack, which
                    // is the follow-up, 4.
                    return source == "Greatsword Secondary Attack" ? 4 : 3;
                }
            }

            return -1;
        }

        internal static void Load()
        {
            // Repeated calls return at once, whether or not the first one succeeded.
            if (_loaded)
                return;
            _loaded = true;

            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                // No embedded bundle: the table stays empty and Step returns at its first check
                // from then on.
                if (resource == null)
                    return;

                byte[] bytes = new byte[resource.Length];
                int filled = 0;
                // Read may return fewer bytes than asked, so reading repeats until the buffer is
                // full or the stream ends.
                while (filled < bytes.Length)
                {
                    int read = resource.Read(bytes, filled, bytes.Length - filled);
                    if (read <= 0)
                        break;
                    filled += read;
                }

                // Loaded from memory because the bundle is an embedded resource, not a file on
                // disk.
                AssetBundle bundle = AssetBundle.LoadFromMemory(bytes);
                if (!bundle)
                {
                    Plugin.Log.LogWarning("own animation clips: the bundle did not load (made for another Unity version?)");
                    return;
                }

                // Clips are keyed by their asset name; if two share a name, the later one wins.
                foreach (AnimationClip clip in bundle.LoadAllAssets<AnimationClip>())
                    Clips[clip.name] = clip;

                Plugin.Log.LogInfo("own animation clips: " + Clips.Count + " loaded ("
                    + string.Join(", ", new List<string>(Clips.Keys).ToArray()) + ")");
            }
        }

        /// <summary>
        /// Puts the player's animator on the override while full-body moves are on and the katana is
        /// held, and back on its own controller otherwise. A change waits until no attack is playing.
        /// </summary>
        internal static void Step(Player player, bool validate = false)
        {
            // Nothing to swap without loaded clips or a player.
            if (Clips.Count == 0 || !player)
                return;

            Animator animator = AnimatorOf(player);
            // An animator that is not yet initialized is retried on a later call.
            if (!animator || !animator.isInitialized)
            {
                Trace(player, "animator not ready", false, false, null, null);
                return;
            }

            // The target state: own clips only when full-body moves are on and the katana is in
            // hand.
            bool want = Moves.FullBody && IaiStance.HoldsKatana(player);
            RuntimeAnimatorController current = animator.runtimeAnimatorController;
            Swap swap;
            Swaps.TryGetValue(animator, out swap);
            // The override counts as on only if it still exists and is the animator's current
            // controller.
            bool on = swap != null && swap.Override != null && ReferenceEquals(current, swap.Override);
            // Switching controllers mid-attack would cut the playing clip, so any change waits for
            // both the character's attack flag and the animator's attack check to clear.
            if (want != on && (player.InAttack() || AnimationSafety.Attacking(animator)))
            {
                Trace(player, "controller change deferred until attack ends", want, on, current, swap);
                return;
            }

            Trace(player, "checked", want, on, current, swap);

            // A periodic check runs only while the override is on. Passing validate forces it
            // regardless of CheckAt.
            if (want && on && (validate || Time.time >= swap.CheckAt))
            {
                // Repair is also held back during an attack; CheckAt is not advanced then, so it
                // runs as soon as the attack ends.
                if (!player.InAttack() && !AnimationSafety.Attacking(animator))
                {
                    swap.CheckAt = Time.time + CheckInterval;
                    int repaired = Repair(swap);
                    if (repaired > 0)
                    {
                        Diagnostics.Snapshot(
                            "repaired " + repaired + " custom animation mappings before an attack",
                            player,
                            animator);
                    }
                }
            }

            // Already in the wanted state: nothing more to do.
            if (want == on)
                return;

            if (!want)
            {
                // Turning off: on was true, so swap exists here, and its original controller is
                // put back.
                Assign(animator, swap.Original);
                return;
            }

            // Turning on with no controller on the animator leaves nothing to build an override
            // on.
            if (current == null)
            {
                Trace(player, "no controller to build on", want, on, current, swap);
                return;
            }

            // True when an earlier build did replace clips but its override no longer exists; only
            // that case takes a diagnostic snapshot before rebuilding.
            bool invalid = swap != null && swap.Replaced > 0 && swap.Override == null;
            if (NeedsRebuild(swap, current))
            {
                if (invalid)
                    Diagnostics.Snapshot("rebuilding an invalid animation override", player, animator);
                // The old record is removed first, because ConditionalWeakTable.Add throws on an
                // existing key.
                if (swap != null)
                    Swaps.Remove(animator);

                int replaced;
                swap = new Swap
                {
                    Original = current,
                    Override = Build(current, out replaced),
                    Replaced = replaced
                };
                // A record is kept even when Build returned null, so the same controller is not
                // rebuilt on every call; NeedsRebuild only fires again if the controller changes.
                Swaps.Add(animator, swap);

                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("own animation clips for " + player.GetPlayerName()
                        + ": " + replaced + " of the game's clips replaced");
            }

            // No override means none of the game's clips matched, and the animator keeps its
            // controller.
            if (swap.Override != null)
                Assign(animator, swap.Override);
        }

        static bool NeedsRebuild(Swap swap, RuntimeAnimatorController current)
        {
            // A rebuild is needed when there is no record, when the animator's controller is not
            // the one the override was built on, or when a useful override has been destroyed.
            return swap == null
                   || !ReferenceEquals(current, swap.Original)
                   || (swap.Replaced > 0 && swap.Override == null);
        }

        static int Repair(Swap swap)
        {
            // Each pair is the game's clip and what currently plays in its place.
            swap.Override.GetOverrides(swap.Buffer);

            int repaired = 0;
            for (int i = 0; i < swap.Buffer.Count; i++)
            {
                KeyValuePair<AnimationClip, AnimationClip> pair = swap.Buffer[i];
                string ownName;
                AnimationClip expected;
                // Skipped: pairs with no game clip, game clips not in the table, table entries the
                // bundle lacks, and pairs that already hold the bundle's clip.
                if (pair.Key == null
                    || !Replaces.TryGetValue(pair.Key.name, out ownName)
                    || !Clips.TryGetValue(ownName, out expected)
                    || expected == null
                    || ReferenceEquals(pair.Value, expected))
                {
                    continue;
                }

                swap.Buffer[i] = new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, expected);
                repaired++;
            }

            // Overrides are written back only when something changed; the return value is reported
            // by Step in a snapshot.
            if (repaired > 0)
                swap.Override.ApplyOverrides(swap.Buffer);

            return repaired;
        }

        static void Trace(
            Player player,
            string why,
            bool want,
            bool on,
            RuntimeAnimatorController current,
            Swap swap)
        {
            // Only the local player's state is traced, and only when counter logging is on.
            if (!Plugin.LogCounters.Value || player != Player.m_localPlayer)
                return;

            bool original = swap != null && ReferenceEquals(current, swap.Original);
            bool alive = swap != null && swap.Override != null;
            // An identical state to the last trace, same reason and same controller included, is
            // neither remembered nor logged again.
            if (_traceSeen && _traceWhy == why && _traceWant == want && _traceOn == on
                && _traceOriginal == original && _traceAlive == alive
                && ReferenceEquals(_traceController, current))
            {
                return;
            }

            _traceSeen = true;
            _traceWhy = why;
            _traceWant = want;
            _traceOn = on;
            _traceOriginal = original;
            _traceAlive = alive;
            _traceController = current;

            string line = "clip swap: " + why
                          + ", katana held " + want
                          + ", own clips on " + on
                          + ", controller " + (current ? current.name : "none")
                          + (original ? " (the game's)" : "")
                          + ", own override " + (swap == null ? "not built" : (alive ? "alive" : "destroyed"));
            // Every new state is kept in the diagnostic history before the rate limit is applied.
            Diagnostics.Remember(line);

            // A rate limit, not a silence: the recent history is still remembered.
            if (Time.time - _traceSince >= TraceWindow)
            {
                _traceSince = Time.time;
                _traceLines = 0;
            }

            // At most 300 lines per 60-second window reach the log. The 301st writes one notice
            // and later lines are dropped until the window restarts.
            if (++_traceLines > TraceLimit)
            {
                if (_traceLines == TraceLimit + 1)
                    Plugin.Log.LogInfo("clip swap: " + TraceLimit + " state lines this minute, recent history still retained");
                return;
            }

            Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// Together with TraceWindow, the rate limit for logged trace lines.
        /// </summary>
        const int TraceLimit = 300;
        const float TraceWindow = 60f;

        static bool _traceSeen;
        static string _traceWhy;
        static bool _traceWant;
        static bool _traceOn;
        static bool _traceOriginal;
        static bool _traceAlive;
        static RuntimeAnimatorController _traceController;
        static int _traceLines;
        static float _traceSince;

        /// <summary>
        /// Builds an override on the given controller with each game clip from the table replaced
        /// by the bundle's clip. It returns null, and a count of zero, when no clip matched.
        /// </summary>
        static AnimatorOverrideController Build(RuntimeAnimatorController original, out int replaced)
        {
            AnimatorOverrideController over = new AnimatorOverrideController(original)
            {
                name = "IaidoKatana_clips"
            };

            // The buffer's capacity is sized to the number of overridable clips.
            List<KeyValuePair<AnimationClip, AnimationClip>> buffer = new List<KeyValuePair<AnimationClip, AnimationClip>>(over.overridesCount);
            AnimatorOverrideController otherOverride = original as AnimatorOverrideController;
            if (otherOverride != null)
            {
                // When another mod has already swapped clips on this controller, the bundle
                // must replace those, not reset to the base clips.
                otherOverride.GetOverrides(buffer);
            }
            else
            {
                // A plain controller starts from its own clips.
                over.GetOverrides(buffer);
            }

            replaced = 0;
            for (int i = 0; i < buffer.Count; i++)
            {
                AnimationClip clip = buffer[i].Key;
                string ownName;
                AnimationClip own;
                // Matching is by the game clip's name; the value already in the pair is replaced
                // whatever it was.
                if (clip && Replaces.TryGetValue(clip.name, out ownName) && Clips.TryGetValue(ownName, out own))
                {
                    buffer[i] = new KeyValuePair<AnimationClip, AnimationClip>(clip, own);
                    replaced++;
                }
            }

            // An override with none of its clips changed is not one to keep.
            if (replaced == 0)
                return null;

            // Only a kept override has its overrides applied.
            over.ApplyOverrides(buffer);
            return over;
        }

        /// <summary>
        /// Follows nested overrides down to the controller they are all built on.
        /// </summary>
        static RuntimeAnimatorController BaseOf(RuntimeAnimatorController controller)
        {
            while (controller is AnimatorOverrideController nested)
                controller = nested.runtimeAnimatorController;
            return controller;
        }

        /// <summary>
        /// Puts a controller on the animator. An override of the same base controller is assigned
        /// as it is; any other controller gets the layers' states, weights and the parameters'
        /// values carried over, since Unity does not keep them when the controller changes.
        /// </summary>
        static void Assign(Animator animator, RuntimeAnimatorController controller)
        {
            // Both controllers share one base, so states and parameters carry over on their own
            // and are not copied.
            if (controller is AnimatorOverrideController
                && ReferenceEquals(BaseOf(animator.runtimeAnimatorController), BaseOf(controller)))
            {
                animator.runtimeAnimatorController = controller;
                return;
            }

            int layers = animator.layerCount;
            // For each layer, the state's full path hash, normalized time and weight are saved
            // before the switch.
            int[] states = new int[layers];
            float[] times = new float[layers];
            float[] weights = new float[layers];
            for (int i = 0; i < layers; i++)
            {
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(i);
                states[i] = info.fullPathHash;
                times[i] = info.normalizedTime;
                weights[i] = animator.GetLayerWeight(i);
            }

            // Parameters are read from the animator's current controller and restored by name
            // hash; trigger parameters are not carried.
            AnimatorControllerParameter[] parameters = animator.parameters;
            float[] floats = new float[parameters.Length];
            int[] ints = new int[parameters.Length];
            bool[] bools = new bool[parameters.Length];
            for (int p = 0; p < parameters.Length; p++)
            {
                AnimatorControllerParameter param = parameters[p];
                if (param.type == AnimatorControllerParameterType.Float)
                    floats[p] = animator.GetFloat(param.nameHash);
                else if (param.type == AnimatorControllerParameterType.Int)
                    ints[p] = animator.GetInteger(param.nameHash);
                else if (param.type == AnimatorControllerParameterType.Bool)
                    bools[p] = animator.GetBool(param.nameHash);
            }

            animator.runtimeAnimatorController = controller;

            for (int p = 0; p < parameters.Length; p++)
            {
                AnimatorControllerParameter param = parameters[p];
                if (param.type == AnimatorControllerParameterType.Float)
                    animator.SetFloat(param.nameHash, floats[p]);
                else if (param.type == AnimatorControllerParameterType.Int)
                    animator.SetInteger(param.nameHash, ints[p]);
                else if (param.type == AnimatorControllerParameterType.Bool)
                    animator.SetBool(param.nameHash, bools[p]);
            }

            // After the parameters, so the controller's own transitions do not immediately
            // replace where Valheim put each layer.
            for (int i = 0; i < layers && i < animator.layerCount; i++)
            {
                animator.SetLayerWeight(i, weights[i]);
                // A zero hash is skipped, leaving that layer where the new controller starts it.
                if (states[i] != 0)
                    animator.Play(states[i], i, times[i]);
            }
        }
    }
}
