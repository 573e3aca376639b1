/*
 * Collects timestamped breadcrumbs in a bounded queue and, when counter logging is on, writes
 * throttled animator snapshots together with that history. Watch runs per call and tracks how long
 * the player's attack flag stays up, logging at 4 s and 12 s. Step, gated by its own setting,
 * dumps the animator's controller, layers, clips and parameters once. While a katana is held, it
 * also logs the playing clips whenever they change. All state is static and shared between these
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Iaido_Katana
{
    // Finding stuck attacks, in one file: the breadcrumb history, the
    // throttled animator snapshot, the watchdog that logs an attack flag that
    // stays up too long, and the animation dump.
    internal static partial class Diagnostics
    {
        /// <summary>
        /// Static, so the full controller dump happens once per session, for the first animator
        /// that reaches it.
        /// </summary>
        private static bool _dumped;
        /// <summary>
        /// The last "playing" line that was printed, used to drop repeats.
        /// </summary>
        private static string _lastPlaying;
        /// <summary>
        /// The queue drops its oldest entry to stay at 64, so a snapshot shows at most the last 64
        /// breadcrumbs.
        /// </summary>
        private const int HistoryLimit = 64;

        // single-threaded diagnostics, so plain statics are enough for both
        // the throttled history snapshot and the long-attack breadcrumbs
        private const float SnapshotInterval = 5f;
        /// <summary>
        /// Starting one interval in the past lets the first snapshot pass the throttle at once,
        /// because 0 - (-5) = 5 is not under 5.
        /// </summary>
        private static float _lastSnapshot = -SnapshotInterval;
        /// <summary>
        /// -1 means no attack is being timed.
        /// </summary>
        private static float _attackSince = -1;
        /// <summary>
        /// Counts the logs already made for the current attack, from 0 to 2.
        /// </summary>
        private static int _longAttackLogs;
        private static Player _watchPlayer;
        private static readonly Queue<string> History = new Queue<string>();

        // Breadcrumbs are kept only while the counter logging is on.
        internal static void Remember(string message)
        {
            // A null setting counts as off.
            if (Plugin.LogCounters?.Value != true) return;
            if (History.Count >= HistoryLimit) History.Dequeue();
            // A UTC round-trip timestamp, so lines can be ordered against other logs.
            History.Enqueue(string.Format("{0:O} {1}", System.DateTime.UtcNow, message));
        }

        // A breadcrumb that is also written to the log.
        internal static void Record(string message)
        {
            if (Plugin.LogCounters?.Value != true) return;
            Remember(message);
            Plugin.Log.LogInfo("katana safety: " + message);
        }

        // A throttled dump: the breadcrumb plus the animator's state and the
        // breadcrumb history.
        internal static void Snapshot(string why, Player player, Animator animator)
        {
            if (Plugin.LogCounters?.Value != true) return;
            Record(why);
            // The breadcrumb above is kept even when throttled. Only the animator detail and the
            // history printout are limited to once every 5 s.
            if (Time.time - _lastSnapshot < SnapshotInterval) return;
            _lastSnapshot = Time.time;
            if (player && animator && animator.isInitialized)
            {
                // The layer comes from AnimationSafety.AttackLayer, not layer 0, so the state
                // reflects the attack layer.
                int layer = AnimationSafety.AttackLayer(animator);
                AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
                // Outside a transition, next stays default and logs hash 0 at time 0.
                AnimatorStateInfo next = animator.IsInTransition(layer)
                    ? animator.GetNextAnimatorStateInfo(layer) : default;
                AnimatorClipInfo[] clips = animator.GetCurrentAnimatorClipInfo(layer);
                // Only the first clip is named. An empty list or a destroyed clip logs "none".
                string clip = clips.Length > 0 && clips[0].clip ? clips[0].clip.name : "none";
                Plugin.Log.LogInfo(string.Format("katana snapshot: layer {0}, clip {1}, state {2} at {3:0.000}, ",
                    layer, clip, current.fullPathHash, current.normalizedTime) +
                    string.Format("next {0} at {1:0.000}, speed {2:0.0000}, weapon {3}, ",
                    next.fullPathHash, next.normalizedTime, animator.speed,
                    player.GetCurrentWeapon()?.m_shared.m_name ?? "none") +
                    string.Format("own clips {0}, warp {1}, counter {2}",
                    ClipSwap.On(player), SwingWarp.Active, Counter.AnimationPlaying));
            }
            // The history includes the breadcrumb that was just recorded.
            foreach (string line in History) Plugin.Log.LogInfo("katana history: " + line);
        }

        // While an attack flag stays up, log a snapshot once it has been up
        // for 4 s and once more at 12 s. A new player starts the history over.
        internal static void Watch(Player player, Animator animator)
        {
            // Unlike Remember, this reads Value directly, so Plugin.LogCounters must already
            // exist.
            if (!Plugin.LogCounters.Value || !animator) return;
            // A different player object resets the timer, the log count, the history and the
            // throttle.
            if (_watchPlayer != player)
            {
                _watchPlayer = player;
                _attackSince = -1;
                _longAttackLogs = 0;
                History.Clear();
                _lastSnapshot = -SnapshotInterval;
            }
            // Leaving the attack clears the timer, so every new attack can log at 4 s and 12 s
            // again.
            if (!player.InAttack())
            {
                _attackSince = -1;
                _longAttackLogs = 0;
                return;
            }
            if (_attackSince < 0) _attackSince = Time.time;
            float seconds = Time.time - _attackSince;
            // For an attack that starts at 10 s, the first log comes at 14 s, the second at 22 s,
            // and none after that.
            if (_longAttackLogs >= 2 || seconds < (_longAttackLogs == 0 ? 4f : 12f)) return;
            _longAttackLogs++;
            // Snapshot's own 5 s throttle can still drop its detailed part if another snapshot ran
            // just before.
            Snapshot(string.Format("attack flag held for {0:0.0} s", seconds), player, animator);
            // This line reads layer 0, unlike the snapshot's attack layer.
            AnimatorClipInfo[] clips = animator.GetCurrentAnimatorClipInfo(0);
            string clip = clips.Length > 0 && clips[0].clip ? clips[0].clip.name : "none";
            Plugin.Log.LogInfo(string.Format("in an attack animation for {0:0.0} s: clip {1}, in transition {2}, animator speed {3:0.00}, ",
                seconds, clip, animator.IsInTransition(0), animator.speed) +
                string.Format("weapon {0}, swing warp {1}, counter swing {2}, own clips {3}",
                player.GetCurrentWeapon()?.m_shared.m_name ?? "none",
                SwingWarp.Active, Counter.AnimationPlaying, ClipSwap.On(player)));
        }

        // Animation dump, for building the daisho animations in a modeling
        // tool. Logged once, the first time an animator is seen: every clip
        // the controller can play, the layers, and the parameters, together
        // with the avatar's name and whether the rig is humanoid. After that,
        // while a katana is out, the clip names the animator is actually
        // playing, printed only when they change.
        internal static void Step(Player player, Animator animator)
        {
            if (!Plugin.DumpAnimationClips.Value) return;
            if (!animator || !animator.runtimeAnimatorController) return;
            if (!_dumped)
            {
                _dumped = true;
                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                // Where(c => c) drops null or destroyed clips. Names are deduplicated and sorted.
                List<string> clips = controller.animationClips
                    .Where(c => c).Select(c => c.name).Distinct().OrderBy(n => n).ToList();
                Plugin.Log.LogInfo($"player animator '{controller.name}': {animator.layerCount} layers, {clips.Count} clips, " +
                    (animator.isHuman ? "humanoid rig (animations can be retargeted)" : "generic rig (animations must be made on this skeleton)") +
                    ", avatar '" + (animator.avatar ? animator.avatar.name : "none") + "'");
                for (int layer = 0; layer < animator.layerCount; layer++)
                    Plugin.Log.LogInfo($"  layer {layer}: {animator.GetLayerName(layer)}");
                Plugin.Log.LogInfo("  clips: " + string.Join(", ", clips));
                Plugin.Log.LogInfo("  parameters: " + string.Join(", ",
                    animator.parameters.Select(p => $"{p.name} ({p.type})")));
            }
            // Without a katana nothing is printed, and _lastPlaying is kept. A re-drawn katana in
            // the same state prints nothing new.
            if (!Katana.IsKatana(player.GetCurrentWeapon()))
            {
                return;
            }
            List<string> playing = new List<string>();
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                // Layer 0 is always listed. Other layers are listed only above a weight of 0.01.
                if (animator.GetLayerWeight(layer) <= 0.01f && layer > 0) continue;
                IEnumerable<string> names = animator.GetCurrentAnimatorClipInfo(layer)
                    .Where(c => c.clip).Select(c => c.clip.name);
                // The format is "layer:clipA+clipB", and a layer with no clips shows as "layer:".
                playing.Add($"{layer}:{string.Join("+", names)}");
            }
            string line = string.Join(" | ", playing) + (player.IsBlocking() ? " [blocking]" : "") + (player.InAttack() ? " [attack]" : "");
            // Printed only when the text changes, so a steady state logs one line.
            if (line == _lastPlaying) return;
            _lastPlaying = line;
            Plugin.Log.LogInfo("playing: " + line);
        }
    }
}
