/*
 * Harmony patches that route the game's blocking, attacking, animation, control and player-update
 * calls into the katana systems. Around BlockAttack a transpiler replaces the fixed parry window,
 * while prefix, postfix and finalizer swap the parry clank, drop stagger, start a counter and
 * rescale block wear; the finalizer clears the shared Guarding field and the swapped sound even
 * when the call throws. Attack start, hit trigger and the animator's fixed update drive the swing
 * warp and the counter, and CutShape stores a per-attack yaw that CutTurn reads back. Most hooks
 * act only for the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using static ItemDrop.ItemData;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Iaido_Katana
{
    public static class Patches
    {
        /// <summary>
        /// Refs to private game fields, resolved once by name, that read or write them on any
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
            AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacter =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimAnimator =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseTimer =
            AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class ParryWindowAndCounter
        {
            // The fixed 0.25 s that BlockAttack compares with the block timer becomes the
            // katana's own parry window.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Looks for a load of m_blockTimer followed at once by a float constant equal to
                // Katana.VanillaParryWindow, keeping the constant's index.
                var code = instructions.ToList();
                var blockTimer = AccessTools.Field(typeof(Humanoid), nameof(Humanoid.m_blockTimer));
                var window = AccessTools.Method(typeof(Katana), nameof(Katana.ParryWindow));
                var matches = new List<int>();
                for (var i = 0; i < code.Count - 1; i++)
                {
                    if (code[i].LoadsField(blockTimer) && code[i + 1].opcode == OpCodes.Ldc_R4 &&
                        (float)code[i + 1].operand == Katana.VanillaParryWindow)
                    {
                        matches.Add(i + 1);
                    }
                }

                // Zero or several matches leave the method's IL unchanged, so the call goes in
                // only where the spot is unambiguous.
                if (matches.Count != 1)
                {
                    Plugin.Log.LogError(
                        $"could not find the parry window in Humanoid.BlockAttack ({matches.Count} matches, game update?), katanas keep 250 ms");
                    return code;
                }

                // The constant becomes a call to Katana.ParryWindow with Ldarg_0 inserted before
                // it, so the method gets this Humanoid and its result is what the block timer is
                // compared with; labels on the constant move to the load so branches still land
                // before the argument is pushed.
                var at = matches[0];
                var push = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[at]);
                code[at] = new CodeInstruction(OpCodes.Call, window);
                code.Insert(at, push);
                return code;
            }

            private static void Prefix(Humanoid __instance, out bool __state)
            {
                // A parry counts only for the local player while Katana.IsKatanaParry holds;
                // stagger is guarded only when ParryNoStagger is on, and Guarding is cleared for
                // every other block.
                __state = ReferenceEquals(__instance, Player.m_localPlayer) &&
                          Katana.IsKatanaParry(__instance);
                NoStaggerOnParry.Guarding = __state && Plugin.ParryNoStagger.Value ? __instance : null;
                if (__state)
                {
                    // Swap is given the current blocker; whatever it swaps, the Finalizer
                    // restores.
                    ParryClank.Swap(Katana.CurrentBlocker(__instance));
                }
            }

            private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result,
                bool __state)
            {
                // After a successful parry the stagger bar is emptied too, but only while the
                // player still has stamina.
                if (__result && __state && Plugin.ParryNoStagger.Value && __instance.HaveStamina(0f))
                {
                    NoStaggerOnParry.EmptyBar(__instance);
                }

                // A counter starts only when the block succeeded and there is an attacker, and is
                // told whether the hit was ranged.
                if (__result && __state && attacker)
                {
                    Counter.Start(__instance as Player, attacker, hit.m_ranged);
                }
            }

            /// <summary>
            /// Runs even when BlockAttack throws, so neither the guard nor the swapped block effect
            /// outlives this call.
            /// </summary>
            private static void Finalizer()
            {
                NoStaggerOnParry.Guarding = null;
                ParryClank.Restore();
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        private static class NoStaggerOnParry
        {
            /// <summary>
            /// The humanoid whose stagger is dropped, set by ParryWindowAndCounter only for the
            /// span of one parrying BlockAttack.
            /// </summary>
            internal static Humanoid Guarding;

            /// <summary>
            /// For the guarded humanoid the game's AddStaggerDamage is skipped and reports false,
            /// so the parried hit adds no stagger; anyone else passes through.
            /// </summary>
            private static bool Prefix(Character __instance, float damage, ref bool __result)
            {
                if (Guarding == null || !ReferenceEquals(__instance, Guarding))
                {
                    return true;
                }

                __result = false;
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "katana parry: {0:0.#} stagger from the parried hit not added", damage));
                }

                return false;
            }

            private static readonly AccessTools.FieldRef<Character, float> StaggerDamage =
                AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");

            /// <summary>
            /// Sets m_staggerDamage to zero outright, logging what it held.
            /// </summary>
            internal static void EmptyBar(Character character)
            {
                var was = StaggerDamage(character);
                StaggerDamage(character) = 0f;
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "katana parry: stagger bar emptied (was {0:0.#})", was));
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class BlockWear
        {
            /// <summary>
            /// Durability is recorded only for katana blocks that are not parries; anything else
            /// gets a null blocker so the postfix returns at once.
            /// </summary>
            private static void Prefix(Humanoid __instance, out (ItemDrop.ItemData Blocker, float Durability) __state)
            {
                var blocker = Katana.CurrentBlocker(__instance);
                __state = Katana.IsKatana(blocker) && !Katana.IsKatanaParry(__instance)
                    ? (blocker, blocker.m_durability)
                    : (null, 0f);
            }

            private static void Postfix((ItemDrop.ItemData Blocker, float Durability) __state)
            {
                var blocker = __state.Blocker;
                // No loss, or a gain, leaves durability as the game set it.
                if (blocker == null || blocker.m_durability >= __state.Durability)
                {
                    return;
                }

                // The wear the game took is scaled by the blade's block power against its base sword's.
                var baseRating = Katana.BaseBlockPower.TryGetValue(blocker.m_shared.m_name, out var rated)
                    ? rated
                    : 0f;
                // Worked: durability 100 falls to 98, so lost is 2; if BlockWearScale returned
                // 0.5, kept is 1 and durability ends at 99. A name missing from BaseBlockPower
                // passes a base of 0.
                var lost = __state.Durability - blocker.m_durability;
                var kept = lost * Katana.BlockWearScale(blocker.m_shared.m_blockPower, baseRating);
                blocker.m_durability = __state.Durability - kept;
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "block wear: {0:0.00} by the game, {1:0.00} like its base sword (block {2:0}, base {3:0})",
                        lost, kept, blocker.m_shared.m_blockPower, baseRating));
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class WarpStart
        {
            // The animator loads the swap's clip when the attack begins, so the clip is switched
            // before the original runs.
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Runs for any humanoid; only the local player's katana triggers the clip step,
                // called with true here and with false from Stance.
                if (__instance is Player player &&
                    ReferenceEquals(__instance, Player.m_localPlayer) &&
                    Katana.IsKatana(player.GetCurrentWeapon()))
                {
                    ClipSwap.Step(player, true);
                }

                // Thunderclap gets the input first and Daisho only if Thunderclap declines; when
                // either takes it, the game's StartAttack is skipped and reports false.
                if (!Thunderclap.TryStart(__instance, secondaryAttack) && !Daisho.TryStart(__instance, secondaryAttack))
                {
                    return true;
                }

                __result = false;
                return false;
            }

            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer) ||
                    !Katana.IsKatana(__instance.GetCurrentWeapon()))
                {
                    return;
                }

                var attack = CurrentAttack(__instance);

                // An attack taken by Thunderclap or Daisho arrives with __result false, so no warp
                // begins for it.
                if (__result && attack != null)
                {
                    if (Plugin.LogCounters.Value)
                    {
                        Plugin.Log.LogInfo(string.Format(
                            "katana {0} swing started: animation {1}, chain {2}",
                            secondaryAttack ? "heavy" : "normal", attack.m_attackAnimation,
                            ChainLevel(attack)));
                    }

                    // Any counter swing still running ends before the new swing's warp starts.
                    Counter.EndSwing();
                    // Normal swings append the chain level and heavies do not: an
                    // m_attackAnimation of X at chain 2 gives X2.
                    var animation = attack.m_attackAnimation + (secondaryAttack ? "" : ChainLevel(attack).ToString());
                    // Animations starting with shovel get an even warp lasting HeavyDuration on
                    // heavies and 0 otherwise; all other animations get Begin with the speed and
                    // strike boost chosen below.
                    if (attack.m_attackAnimation.StartsWith("shovel"))
                    {
                        // A heavy draws from the sheath first (IaiStance).
                        if (secondaryAttack && __instance is Player player)
                        {
                            IaiStance.StartHeavy(player);
                        }

                        SwingWarp.BeginEven(animation, ChainLevel(attack),
                            secondaryAttack ? Plugin.HeavyDuration.Value : 0f, Player.m_localPlayer, attack);
                    }
                    else
                    {
                        // A normal swing whose chain step has a full-body cut takes that cut's shape
                        // and strike boost.
                        var fullBody = !secondaryAttack && Moves.HasFullBody(ChainLevel(attack));
                        if (fullBody)
                        {
                            CutShape.Apply(attack, ChainLevel(attack));
                        }

                        // Heavies use HeavySpeed and HeavyStrikeBoost; normal swings run at speed
                        // 1 with the full-body or the normal boost.
                        SwingWarp.Begin(animation,
                            secondaryAttack ? Plugin.HeavySpeed.Value : 1f,
                            secondaryAttack
                                ? Plugin.HeavyStrikeBoost.Value
                                : fullBody ? Plugin.FullBodyStrikeBoost.Value : Plugin.NormalStrikeBoost.Value,
                            secondaryAttack ? Plugin.HeavyDuration.Value : 0f, Player.m_localPlayer, attack);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class HeavyRoute
        {
            // With the blade already out, the heavy plays the greatsword_secondary clip instead of
            // the sheathed sledge swing.
            private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                // Only the local player's katana attacks are rerouted.
                if (!(character is Player player) || !ReferenceEquals(character, Player.m_localPlayer) ||
                    !Katana.IsKatana(weapon))
                {
                    return;
                }

                // The reroute needs all four: the sledge heavy, a heavy-out clip in ClipSwap, own
                // clips on, and the blade already out.
                if (__instance.m_attackAnimation != "swing_sledge" || !ClipSwap.HasHeavyOut ||
                    !ClipSwap.On(player) || !IaiStance.BladeOut(player))
                {
                    return;
                }

                __instance.m_attackAnimation = "greatsword_secondary";
                // Chain levels and random animations are zeroed so the heavy plays as a single
                // clip.
                __instance.m_attackChainLevels = 0;
                __instance.m_attackRandomAnimations = 0;
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("katana heavy with the blade out: plays on greatsword_secondary");
                }
            }
        }

        /// <summary>
        /// Each full-body swing's hit area and turn, by chain step.
        /// </summary>
        internal static class CutShape
        {
            /// <summary>
            /// One cut's hit area: attack type, angle in degrees, ray width and range in metres,
            /// and the yaw its direction turns.
            /// </summary>
            private struct Shape
            {
                internal Attack.AttackType Type;
                internal float Angle;
                internal float Ray;
                internal float Range;
                internal float Yaw;
            }

            // The first cut is a horizontal sweep, the next two are vertical, the last with a wider ray.
            private static readonly Shape[] Shapes =
            {
                new Shape {Type = Attack.AttackType.Horizontal, Angle = 80f, Ray = 0.4f, Range = 3f, Yaw = 29f},
                new Shape {Type = Attack.AttackType.Vertical, Angle = 80f, Ray = 0.4f, Range = 3f, Yaw = 9f},
                new Shape {Type = Attack.AttackType.Vertical, Angle = 80f, Ray = 0.5f, Range = 3f, Yaw = 10f}
            };

            /// <summary>
            /// Each shaped Attack's yaw, keyed weakly so entries go when the Attack is collected;
            /// StrongBox gives the value the reference type the table needs.
            /// </summary>
            private static readonly ConditionalWeakTable<Attack, StrongBox<float>> Turns =
                new ConditionalWeakTable<Attack, StrongBox<float>>();

            internal static int Count => Shapes.Length;

            /// <summary>
            /// Expects a step from 0 to Count minus 1.
            /// </summary>
            internal static (float Angle, float Range, float Yaw) Of(int step) =>
                (Shapes[step].Angle, Shapes[step].Range, Shapes[step].Yaw);

            internal static void Apply(Attack attack, int step)
            {
                // Steps outside the table leave the attack and any turn already stored unchanged.
                if (step < 0 || step >= Shapes.Length)
                {
                    return;
                }

                var shape = Shapes[step];
                attack.m_attackType = shape.Type;
                attack.m_attackAngle = shape.Angle;
                attack.m_attackRayWidth = shape.Ray;
                attack.m_attackRange = shape.Range;
                // Vertical cuts zero both character height fields; a horizontal cut keeps the
                // attack's own.
                if (shape.Type == Attack.AttackType.Vertical)
                {
                    attack.m_attackHeightChar1 = 0f;
                    attack.m_attackHeightChar2 = 0f;
                }

                // Remove comes first because ConditionalWeakTable.Add throws on a key already
                // present, so an Attack shaped again gets the new yaw.
                Turns.Remove(attack);
                Turns.Add(attack, new StrongBox<float>(shape.Yaw));
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "katana cut {0} hit area: {1} {2:0} degrees, ray {3} m, {4} m, turned {5:0} degrees right",
                        step, shape.Type, shape.Angle, shape.Ray, shape.Range, shape.Yaw));
                }
            }

            internal static float Turn(Attack attack)
            {
                // Attacks never shaped turn by 0.
                return Turns.TryGetValue(attack, out var value) ? value.Value : 0f;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
        private static class CutTurn
        {
            private static void Postfix(Attack __instance, ref Vector3 attackDir)
            {
                var turn = CutShape.Turn(__instance);
                // A positive yaw turns right about world up: 29 degrees takes forward (0, 0, 1) to
                // about (0.48, 0, 0.87).
                if (turn != 0f)
                {
                    attackDir = Quaternion.AngleAxis(turn, Vector3.up) * attackDir;
                }
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static class HeavyChop
        {
            private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
                AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

            private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
                AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

            private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
                AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

            private static void Postfix(Attack __instance)
            {
                // Only the local player's heavy, read from m_currentAttackIsSecondary, chops.
                if (!(Owner(__instance) is Player player) || !ReferenceEquals(player, Player.m_localPlayer) ||
                    !Secondary(player))
                {
                    return;
                }

                var weapon = Weapon(__instance);
                // Weapons Chop does not take, and flametal weapons, skip the chop.
                if (!Chop.On(weapon) || Plugin.IsFlametal(weapon))
                {
                    return;
                }

                var dir = player.transform.forward;
                // The facing is flattened; a facing almost straight up or down leaves too little
                // to normalize and is skipped.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f)
                {
                    return;
                }

                // The heavy also chops trees, logs and stumps in front of it.
                var chopped = Chop.CutAround(player, weapon, player.GetCenterPoint(), dir.normalized,
                    __instance.m_attackRange, Plugin.HeavyAngle.Value, 3f);
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "katana heavy chop: {0} trees, logs or stumps (chop {1:0}, tier {2})",
                        chopped, Chop.Damage(weapon), Chop.Tier(weapon)));
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
        private static class WarpHit
        {
            // The counter's own swing handles its hit itself; a warped swing is told of it first.
            private static bool Prefix(Humanoid __instance)
            {
                // Other characters keep the game's trigger.
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return true;
                }

                // With no warp running, a counter swing's hit goes to Counter alone and the game's
                // trigger is skipped; otherwise the warp hears of the hit and the game's trigger
                // runs.
                if (Counter.OwnsSwing && !SwingWarp.Active)
                {
                    Counter.OnSwingHit();
                    return false;
                }

                SwingWarp.OnHit();
                return true;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
        private static class AnimationSpeed
        {
            /// <summary>
            /// The local player's pause state at the last fixed step, reset when the local player
            /// object changes.
            /// </summary>
            private static bool _wasPaused;
            private static Player _pausedPlayer;

            private static void Postfix(CharacterAnimEvent __instance, float __0)
            {
                var character = AnimCharacter(__instance);
                if (!(character is Player player) || !ReferenceEquals(character, Player.m_localPlayer))
                {
                    return;
                }

                var anim = AnimAnimator(__instance);
                // A positive m_pauseTimer means the animator is paused; HitStop fires only on the
                // step a pause begins, not on every paused step.
                var paused = PauseTimer(__instance) > 0f;
                if (!ReferenceEquals(player, _pausedPlayer))
                {
                    _wasPaused = false;
                }

                if (paused && !_wasPaused)
                {
                    IaiStance.HitStop(player);
                }

                _wasPaused = paused;
                _pausedPlayer = player;
                // Counter steps before SwingWarp and both get the pause flag; __0 is the hooked
                // method's first argument, passed on to the warp.
                Counter.StepSwing(player, anim, paused);
                SwingWarp.Step(player, anim, __0, paused);
                Diagnostics.Step(player, anim);
                Diagnostics.Watch(player, anim);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class KatanaUnequipTrace
        {
            private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
                AccessTools.FieldRefAccess<Character, Animator>("m_animator");

            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
            {
                // Acts only when the local player unequips the katana that is its current weapon.
                __state = ReferenceEquals(__instance, Player.m_localPlayer) &&
                          Katana.IsKatana(item) &&
                          ReferenceEquals(__instance.GetCurrentWeapon(), item);
                if (!__state)
                {
                    return;
                }

                var anim = AnimatorOf(__instance);
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo(
                        $"katana taken out of the hand: in attack {__instance.InAttack()}, swing warp {SwingWarp.Active}, counter swing {Counter.AnimationPlaying}, " +
                        $"animator speed {(anim ? anim.speed : -1f):0.00}, own clips {ClipSwap.On(__instance as Player)}");
                }
            }

            // Once the katana has really left the hand, its warped swing and counter end.
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
            {
                // If the katana is still the current weapon after the call, nothing is cancelled.
                if (!__state || ReferenceEquals(__instance.GetCurrentWeapon(), item))
                {
                    return;
                }

                SwingWarp.Cancel("katana removed", SwingWarp.Active);
                Counter.Cancel(__instance as Player);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Stance
        {
            private static void Postfix(Player __instance)
            {
                // Thunderclap and Daisho update only for the local player, while the clip swap and
                // stance step for every player.
                if (ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    Thunderclap.Update(__instance);
                    Daisho.Update(__instance);
                }

                ClipSwap.Step(__instance, false);
                IaiStance.Step(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class StanceRecordingEnds
        {
            /// <summary>
            /// A prefix, so the stance recording stops while the player object still exists.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                IaiStance.StopRecording(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        private static class SheatheBeforePuttingAway
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // When IaiStance asks for a delay, HideHandItems is skipped and reports false,
                // leaving the items in hand.
                if (!(__instance is Player player) || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                    !IaiStance.DelayHide(player))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        // Damage taken during the Ranbu falls with its progress, to RanbuResistMax at its end.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class RanbuResist
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Any player in a Daisho move is covered, not only the local one; RanbuResistMax
                // 0.5 at progress 0.4 scales the damage by 0.8.
                if (__instance is Player player && Daisho.Busy(player))
                {
                    hit.m_damage.Modify(1f - Plugin.RanbuResistMax.Value * Daisho.Progress(player));
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class ThunderControls
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack,
                ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block,
                ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun,
                bool dodge)
            {
                // Thunderclap edits the inputs first, so Daisho sees its changes; dodge is passed
                // by value and cannot be changed.
                Thunderclap.Controls(__instance, ref movedir, ref attack, ref attackHold,
                    ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold, ref jump,
                    ref crouch, ref run, ref autoRun, dodge);
                Daisho.Controls(__instance, ref movedir, ref attack, ref attackHold,
                    ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold, ref jump,
                    ref crouch, ref run, ref autoRun, dodge);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.IsDodgeInvincible))]
        private static class ThunderInvincible
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                // OR-ed in, so this can only add invincibility.
                __result |= Thunderclap.Invincible(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]
        private static class ThunderDash
        {
            private static void Postfix(Humanoid __instance)
            {
                // Every humanoid's fixed update is passed on, not only the player's.
                Thunderclap.FixedStep(__instance);
            }
        }

        // The local player's speed events are recorded; while the warp drives the Animator they
        // are not applied.
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        private static class IgnoreSpeedEvents
        {
            private static bool Prefix(CharacterAnimEvent __instance, float __0)
            {
                // Speed events of other characters are applied as the game does.
                if (!ReferenceEquals(Patches.AnimCharacter(__instance), Player.m_localPlayer))
                {
                    return true;
                }

                // The counter records each of the local player's speed events, whether or not it
                // is applied.
                Counter.RecordGameSpeed(__0);
                if (!SwingWarp.OverridesSpeedEvents)
                {
                    return true;
                }

                SwingWarp.RecordGameSpeed(__0);
                return false;
            }
        }
    }
}
