/*
 * Keeps diagnostic state for the local player's animator in static fields, and each method writes
 * to the BepInEx log only when its config switch is on. Remember and Record fill a bounded history
 * that Snapshot prints after a throttled dump of the attack layer's state. Watch times how long
 * the attack flag stays set and calls Snapshot at two thresholds. Step dumps the controller's
 * layers, clips and parameters once, then logs the clips playing whenever that line changes while
 * a katana is held. Watch resets all its state when it sees a different player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Iaido_Katana
{
    // Prints the animation clips and parameters a humanoid player's Animator actually uses, so a mod-made
    // animation can be built to fit, and logs the animator's state when an attack seems stuck.
    internal static partial class Diagnostics
    {
        /// <summary>
        /// Set on the first dump so the controller summary is written only once per session.
        /// </summary>
        private static bool _dumped;
        /// <summary>
        /// The last "playing" line written, so Step logs only when the line changes.
        /// </summary>
        private static string _lastPlaying;
        /// <summary>
        /// Time the attack flag was first seen set; -1 means it is not set.
        /// </summary>
        private static float _attackSince = -1f;
        /// <summary>
        /// How many long-attack logs have been written for the current attack, from 0 to 2.
        /// </summary>
        private static int _longAttackLogs;
        /// <summary>
        /// Timestamped messages, oldest first, printed in full by every snapshot that gets through.
        /// </summary>
        private static readonly Queue<string> History = new Queue<string>();
        private const int HistoryLimit = 64;

        // A snapshot on every call would flood the log with identical attack states. One every few
        // seconds is enough to show where the animator went.
        private static float _lastSnapshot = -SnapshotInterval;
        /// <summary>
        /// Starting _lastSnapshot at minus this interval lets the very first snapshot through, even
        /// at time zero.
        /// </summary>
        private const float SnapshotInterval = 5f;

        // Keeps the latest messages for the next snapshot.
        internal static void Remember(string message)
        {
            // The null check keeps this quiet if the config entry is not bound yet.
            if (Plugin.LogCounters?.Value != true)
                return;
            // At 64 entries the oldest is dropped before the new one is added, so the queue never
            // holds more than 64.
            if (History.Count >= HistoryLimit)
                History.Dequeue();
            History.Enqueue($"{DateTime.UtcNow:O} {message}");
        }

        /// <summary>
        /// Adds the message to the history and also logs it at once.
        /// </summary>
        internal static void Record(string message)
        {
            if (Plugin.LogCounters?.Value != true)
                return;
            Remember(message);
            Plugin.Log.LogInfo("katana safety: " + message);
        }

        internal static void Snapshot(string why, Player player, Animator animator)
        {
            if (Plugin.LogCounters?.Value != true)
                return;
            // The reason is recorded even when the snapshot itself is throttled, so it still
            // reaches the log and the next snapshot's history.
            Record(why);
            if (Time.time - _lastSnapshot < SnapshotInterval)
                return;
            _lastSnapshot = Time.time;
            if (player && animator && animator.isInitialized)
            {
                int layer = AnimationSafety.AttackLayer(animator);
                AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
                // Outside a transition next is the default struct, so the log shows hash 0 at
                // 0.000.
                AnimatorStateInfo next = animator.IsInTransition(layer)
                    ? animator.GetNextAnimatorStateInfo(layer)
                    : default;
                var playing = animator.GetCurrentAnimatorClipInfo(layer);
                Plugin.Log.LogInfo(
                    $"katana snapshot: layer {layer}, clip {(playing.Length > 0 && playing[0].clip ? playing[0].clip.name : "none")}, " +
                    $"state {state.fullPathHash} at {state.normalizedTime:0.000}, next {next.fullPathHash} at {next.normalizedTime:0.000}, " +
                    $"speed {animator.speed:0.0000}, weapon {player.GetCurrentWeapon()?.m_shared.m_name ?? "none"}, " +
                    $"own clips {ClipSwap.On(player)}, warp {SwingWarp.Active}, counter {Counter.AnimationPlaying}");
            }
            // The history comes along unconditionally, also when the animator could not be read.
            foreach (string line in History)
                Plugin.Log.LogInfo("katana history: " + line);
        }

        // Logs an attack flag that stays on for a long time, once after 4 s and once after 12 s.
        internal static void Watch(Player player, Animator animator)
        {
            if (!Plugin.LogCounters.Value || !animator)
                return;
            // A different player starts clean: timers, log count, history and snapshot throttle
            // are all reset.
            if (_watchPlayer != player)
            {
                _watchPlayer = player;
                _attackSince = -1f;
                _longAttackLogs = 0;
                History.Clear();
                _lastSnapshot = -SnapshotInterval;
            }
            // Leaving the attack resets the count, so a later stuck attack gets both logs again.
            if (!player.InAttack())
            {
                _attackSince = -1f;
                _longAttackLogs = 0;
                return;
            }
            if (_attackSince < 0f)
                _attackSince = Time.time;
            float held = Time.time - _attackSince;
            // Example: at 5 s held with no logs yet the threshold is 4 s, so it logs and the count
            // becomes 1. The threshold is then 12 s, so the next log comes at 12 s, and after that
            // the count of 2 stops further logs.
            if (_longAttackLogs >= 2 || held < (_longAttackLogs == 0 ? 4f : 12f))
                return;
            _longAttackLogs++;
            Snapshot($"attack flag held for {held:0.0} s", player, animator);
            // This line reads layer 0, while the snapshot above reads the attack layer.
            var clips = animator.GetCurrentAnimatorClipInfo(0);
            Plugin.Log.LogInfo(
                $"in an attack animation for {held:0.0} s: " +
                $"clip {(clips.Length > 0 && clips[0].clip ? clips[0].clip.name : "none")}, " +
                $"in transition {animator.IsInTransition(0)}, animator speed {animator.speed:0.00}, " +
                $"weapon {player.GetCurrentWeapon()?.m_shared.m_name ?? "none"}, " +
                $"swing warp {SwingWarp.Active}, counter swing {Counter.AnimationPlaying}, own clips {ClipSwap.On(player)}");
        }

        private static Player _watchPlayer;

        internal static void Step(Player player, Animator animator)
        {
            if (!Plugin.DumpAnimationClips.Value || !animator || !animator.runtimeAnimatorController)
                return;

            if (!_dumped)
            {
                _dumped = true;
                RuntimeAnimatorController runtime = animator.runtimeAnimatorController;
                // Destroyed clips are skipped, and Distinct keeps a clip used by several states
                // from being listed more than once.
                var clips = runtime.animationClips.Where(c => c).Select(c => c.name).Distinct()
                    .OrderBy(n => n).ToList();

                Plugin.Log.LogInfo(
                    $"player animator '{runtime.name}': {animator.layerCount} layers, {clips.Count} clips, " +
                    $"{(animator.isHuman ? "humanoid rig (animations can be retargeted)" : "generic rig (animations must be made on this skeleton)")}, " +
                    $"avatar '{(animator.avatar ? animator.avatar.name : "none")}'");

                for (int layer = 0; layer < animator.layerCount; layer++)
                    Plugin.Log.LogInfo($"  layer {layer}: {animator.GetLayerName(layer)}");
                Plugin.Log.LogInfo("  clips: " + string.Join(", ", clips));
                Plugin.Log.LogInfo("  parameters: " + string.Join(", ",
                    animator.parameters.Select(p => $"{p.name} ({p.type})")));
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!Katana.IsKatana(weapon))
                return;

            // Only the layers with weight to them, or the line repeats idle entries every frame.
            var layers = new List<string>();
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                // Layer 0 is always listed, and any other layer only when its weight is above
                // 0.01.
                if (animator.GetLayerWeight(layer) <= 0.01f && layer > 0)
                    continue;
                var playing = animator.GetCurrentAnimatorClipInfo(layer);
                var names = playing.Where(c => c.clip).Select(c => c.clip.name);
                layers.Add($"{layer}:{string.Join("+", names)}");
            }

            string line = string.Join(" | ", layers) +
                (player.IsBlocking() ? " [blocking]" : "") +
                (player.InAttack() ? " [attack]" : "");
            // Step runs often, so an unchanged line is not written again.
            if (line == _lastPlaying)
                return;
            _lastPlaying = line;
            Plugin.Log.LogInfo("playing: " + line);
        }
    }
}
