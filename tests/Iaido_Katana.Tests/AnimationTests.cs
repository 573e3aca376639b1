/*
 * Checks that the katana's animator override is in place while the weapon is held and gone once
 * hand items are hidden. Also checks that the debug settings log swings, dump the animator once
 * and write pose files. Each test starts the host on a fresh root, presses input, then runs frames
 * so the mod's timed code can act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class AnimationTests
    {
        /// <summary>
        /// Gives null when layer 0 has no clip info, because FirstOrDefault returns a default entry
        /// whose clip is null.
        /// </summary>
        private static string Playing() => Host.Player.GetAnimator().GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip?.name;

        [Fact]
        public void TheKatanasOwnClipsPlayWhileItIsHeldAndTheGamesOnesOnceItIsPutAway()
        {
            Host.Start(StartTests.NewRoot());
            Assert.IsType<AnimatorOverrideController>(Host.Player.GetAnimator().runtimeAnimatorController);
            Host.Press(attack: true);
            Frames.Run(0.2f);
            Assert.Equal("Iaido Draw", Playing());
            Frames.Run(1.5f);
            Host.Player.HideHandItems();
            Frames.Run(3f);
            Assert.IsNotType<AnimatorOverrideController>(Host.Player.GetAnimator().runtimeAnimatorController);
        }

        [Fact]
        public void DebugSettingsLogTheSwingsDumpTheAnimatorOnceAndRecordPoses()
        {
            string root = StartTests.NewRoot();
            var lines = new List<string>();
            Action<LogLevel, string, string> record = (level, source, text) => lines.Add(text);
            Logger.LogWritten += record;
            try
            {
                Host.Start(root);
                Host.Set("Debug.LogCounters", "true");
                Host.Set("Debug.DumpAnimationClips", "true");
                Host.Set("Debug.RecordPoses", "true");
                Host.Press(attack: true);
                Frames.Run(1.5f);
                Host.Player.HideHandItems();
                Frames.Run(3f);
            }
            finally
            {
                // Unsubscribing in finally stops the static event from feeding this list in later
                // tests, even when the body throws.
                Logger.LogWritten -= record;
            }
            Assert.Contains(lines, l => l.StartsWith("katana normal swing started"));
            // Exactly one dump line, even though the swing and the put-away both run with the
            // setting on.
            Assert.Single(lines, l => l.StartsWith("player animator "));
            Assert.True(Directory.GetFiles(Path.Combine(root, "IaidoPoses")).Length > 0);
        }
    }
}
