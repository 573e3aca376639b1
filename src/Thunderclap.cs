/*
 * Runs one player's charged dash attack as a timed state kept in static fields, tracking one
 * player at a time. TryStart checks the weapon, pays the stamina and starts the clock. Update then
 * turns the body during the gather, fixes the line at release, hits each target as the dash passes
 * it, and ends the state once the sheathe time is over. FixedStep moves the rigidbody along that
 * line on physics steps, and Controls blanks the player's input for as long as the state runs.
 * Every timing check reads Elapsed against _start, and a _start of -1 marks the attack as idle.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Iaido_Katana;

/// <summary>
///     A gathered secondary attack with the flametal weapon: after a short wind-up the wielder dashes forward, hitting
///     every enemy, tree, log and stump on the line.
/// </summary>
internal static class Thunderclap
{
    // What the dash stands on, small props and terrain included.
    private static int? _ground;
    /// <summary>
    /// Each mask is built on first access and cached in its nullable field, so the layer-name
    /// lookup runs once.
    /// </summary>
    private static int Ground => _ground ??= LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    // What a cut stops on; the small props don't count, or bushes would stop the player dead.
    private static int? _walls;
    internal static int Walls => _walls ??= LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");

    // What counts as rock.
    private static int? _rock;
    internal static int Rock => _rock ??= LayerMask.GetMask("Default", "static_solid");

    private static int? _creatures;
    /// <summary>
    /// Several character and hitbox layers, so a creature is found whichever of its colliders the
    /// sweep meets; repeats are folded by the caught set in Release.
    /// </summary>
    private static int Creatures => _creatures ??= LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");

    private const float WallMargin = 0.35f;  // Stops short of whatever it hits.
    private const float BodyHeight = 1f;     // Walls are checked roughly at chest height.
    private const float WallRadius = 0.4f;   // Slightly fatter than a body, for the wall sweep.
    private const float MaxStep = 0.6f;      // Ground that rises no more than this is walkable.
    private const float TurnSpeed = 270f;    // Degrees a second. The wind-up turns you; the started dash doesn't.
    private const float Push = 8f;           // Knockback of the cut.
    private const float GraceAfter = 0.08f;  // A little past the end of the dash, still untouchable.

    // Particle system prefab of Eikthyr's shockwave, thrown along the line as the trail.
    private const string TrailFx = "fx_eikthyr_forwardshockwave";

    internal const float DashSeconds = 0.25f;   // How long the dash takes.
    /// <summary>
    /// Measured from where the player stands once the dash has finished, not from its start.
    /// </summary>
    internal const float TrailAhead = 4.25f; // How far ahead of the wielder the trail is spawned.

    /// <summary>
    /// The one player whose attack is running; Busy compares against it, so no second player can
    /// share the state.
    /// </summary>
    private static Player _player;
    /// <summary>
    /// Time.time of the press, or -1 while idle; Elapsed only means something while this is zero or
    /// more.
    /// </summary>
    private static float _start = -1f;
    private static float _prep;       // How long it is gathered for.
    private static bool _released;    // The cut has come out of the sheath.
    /// <summary>
    /// Start point, flat direction and length of the line are fixed at release; _groundY then
    /// follows the terrain as FixedStep moves along it.
    /// </summary>
    private static Vector3 _from;
    private static Vector3 _dir;
    private static float _distance;
    private static float _groundY;
    private static bool _impact;      // The frame has been drawn already, so later hits in the line don't.
    private static bool _trailMade;   // The trail has been thrown, once, however far the dash goes.

    // The rigidbody and the queue clear aren't public.
    private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    /// <summary>
    /// Empties the player's queued actions at the start, so none of them runs during the gather.
    /// </summary>
    private static readonly Action<Player> ClearQueue =
        AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "ClearActionQueue"));

    /// <summary>
    /// One caught character. Hit is set before any damage, so each entry is dealt with at most
    /// once.
    /// </summary>
    private sealed class Target
    {
        internal Character Who;
        internal float At;    // How far along the line it is, for when the hit comes.
        internal bool Hit;
    }

    // A tree, log or stump on the line, chopped the way a swing chops it.
    private sealed class TreeTarget
    {
        internal IDestructible Tree;
        internal Vector3 Point;  // Where along the line it was standing.
        internal float At;       // How far along it is, for when the hit comes.
        internal bool Hit;
    }

    // Caught on the way. Resolved once, when the line is drawn, so later frames don't anew.
    private static readonly List<Target> Targets = new();

    // Same, for trees, logs and stumps.
    private static readonly List<TreeTarget> Trees = new();

    // Players only in pvp when allowed; the training dummy always; anything else by the AI's own view.
    internal static bool Enemy(Player player, Character who)
    {
        // Another player counts only when the setting allows it and both players have pvp switched
        // on.
        if (who.IsPlayer()) return Plugin.CounterInPvP.Value && player.IsPVPEnabled() && who.IsPVPEnabled();
        if (who.GetFaction() == Character.Faction.TrainingDummy) return true;
        BaseAI ai = who.GetBaseAI();
        // Read as IsEnemy or (an AI exists and can be aggravated), so creatures that can be
        // angered are hit too.
        return BaseAI.IsEnemy(player, who) || ai && ai.IsAggravatable();
    }

    /// <summary>True while this player is gathering or dashing.</summary>
    internal static bool Busy(Player player) { return _start >= 0f && player == _player; }

    // The seconds the dash is over; a swing or block that lands inside them turns away.
    internal static bool Invincible(Player player)
    {
        // With a 0.5 s gather, this runs from release at 0.5 s until 0.5 + 0.25 + 0.08 = 0.83 s
        // after the press.
        return Busy(player) && _released && Elapsed < _prep + DashSeconds + GraceAfter;
    }

    private static float Elapsed { get { return Time.time - _start; } }

    /// <summary>
    /// Returns false when the press isn't this attack's to answer, and true whenever it is
    /// consumed, even if nothing starts.
    /// </summary>
    internal static bool TryStart(Humanoid humanoid, bool secondary)
    {
        if (!secondary || !Plugin.ThunderOn.Value || humanoid is not Player player || player != Player.m_localPlayer)
            return false;
        if (!Plugin.IsFlametal(player.GetCurrentWeapon())) return false;

        // Already gathering ignores further presses rather than spending stamina again. Airborne ignores the press too.
        if (Busy(player) || player.InAttack() || player.InDodge() || player.IsSwimming() || !player.IsOnGround()) return true;

        // Example: 40 stamina with no equipment modifier stays 40, status effects adjust it
        // through the ref, and a skill factor of 0.5 takes off 40 * 0.33 * 0.5 = 6.6, leaving
        // 33.4.
        float cost = Plugin.ThunderStamina.Value * (1f + player.GetEquipmentAttackStaminaModifier());
        player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
        cost -= cost * 0.33f * player.GetSkillFactor(Skills.SkillType.Swords);
        if (!player.HaveStamina(cost))
        {
            if (Hud.instance) Hud.instance.StaminaBarEmptyFlash();
            return true;  // Handled, so nothing else answers the press.
        }
        player.UseStamina(cost);
        ClearQueue(player);

        // Every per-attack flag is reset before the stance starts; Trees is cleared later, in
        // FindTrees at release.
        _player = player;
        _start = Time.time;
        _prep = Plugin.ThunderPrep.Value;
        _released = false;
        _impact = false;
        _trailMade = false;
        Targets.Clear();

        IaiStance.StartThunder(player, _prep);
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"thunderclap: gathering for {_prep:0.00} s, {cost:0} stamina");
        return true;
    }

    internal static void Update(Player player)
    {
        if (!Busy(player)) return;

        bool holding = Plugin.IsFlametal(player.GetCurrentWeapon());
        // && binds tighter than ||, so a stagger cancels only before release; once the cut is out,
        // the dash carries on through it.
        if (player.IsDead() || !holding || player.IsSwimming() || !_released && player.IsStaggering())
        {
            Cancel(player, player.IsStaggering() ? "staggered" : "interrupted");
            return;
        }

        if (!_released)
        {
            // Following the camera while gathering.
            Aim(player);
            // Release can come in the same frame the gather ends, and hits can land in that frame
            // too.
            if (Elapsed >= _prep) Release(player);
        }

        if (_released) HitPassed(player);

        // The trail is thrown once the dash is over.
        if (_released && !_trailMade && Elapsed >= _prep + DashSeconds) LightningTrail(player);

        // The state stays busy past the dash until the sheathe time, so Controls keeps blocking
        // input until then.
        if (Elapsed >= Thunder.SheathedAt(_prep))
            _start = -1f;
    }

    internal static void Controls(Player player, ref Vector3 move, ref bool attack, ref bool attackHold, ref bool secondary,
        ref bool secondaryHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun,
        bool dodge)
    {
        if (!Busy(player)) return;

        // A dodge, or a jump with the block held, cancels the gather; once the dash is under way it goes on regardless.
        if (dodge || blockHold && jump)
        {
            // Outside that window, both before release and after the grace period, the dodge ends
            // the state early.
            if (!Invincible(player)) { Cancel(player, "dodged"); return; }
        }

        // Nothing else happens while it is wound back: no parry, no attack, no movement.
        move = Vector3.zero;
        // Zeroed through the refs, so the caller gets blank input on every frame the state runs.
        attack = attackHold = secondary = secondaryHold = block = blockHold = jump = crouch = run = autoRun = false;
    }

    private static void Cancel(Player player, string why)
    {
        // A cancel before release doesn't return the stamina paid in TryStart.
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"thunderclap: {why}{(_released ? " after the cut" : ", stamina lost")}");
        _start = -1f;
        IaiStance.StopThunder(player);
    }

    // The body turns toward the wielder's line of sight until the cut leaves; the dash then holds the direction it
    // left with.
    private static void Aim(Player player)
    {
        Vector3 dir = player.GetLookDir();
        dir.y = 0f;
        // A look almost straight up or down leaves nearly nothing flat, so the turn is skipped
        // that frame.
        if (dir.sqrMagnitude < 0.01f) return;

        // At 270 degrees a second and 60 frames a second, the body turns at most 4.5 degrees per
        // frame.
        Quaternion to = Quaternion.RotateTowards(player.transform.rotation, Quaternion.LookRotation(dir.normalized),
            TurnSpeed * Time.deltaTime);
        player.transform.rotation = to;
        // Both the transform and the rigidbody are set, so the physics step doesn't undo the turn.
        BodyOf(player).rotation = to;
    }

    // The whole line is decided here, once: how far it can go, which enemies it can catch, and when each of them gets hit.
    private static void Release(Player player)
    {
        _released = true;
        _from = player.transform.position;
        _dir = player.transform.forward;
        _dir.y = 0f;
        // If the facing gives no usable flat direction, world forward is used instead.
        _dir = _dir.sqrMagnitude > 0.01f ? _dir.normalized : Vector3.forward;
        _groundY = _from.y;
        // Example: a maximum of 8 m with a wall 5 m ahead gives 5 - 0.35 = 4.65 m, before the step
        // check.
        _distance = Reach(_from, _dir, Plugin.ThunderDistance.Value);

        Targets.Clear();
        // A character with several colliders shows up several times in the sweep; the set keeps
        // one entry for each.
        HashSet<Character> caught = new();

        // Everyone the body sweeps through on its way.
        foreach (RaycastHit hit in Physics.SphereCastAll(_from + Vector3.up * BodyHeight, Plugin.ThunderWidth.Value,
                     _dir, _distance, Creatures))
        {
            Character who = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
            // caught.Add runs before Enemy, so a non-enemy is marked as seen too; At is the
            // character's distance along the line, clamped to 0..distance.
            if (who && who != player && !who.IsDead() && caught.Add(who) && Enemy(player, who))
                Targets.Add(new Target { Who = who, At = Mathf.Clamp(Vector3.Dot(who.transform.position - _from, _dir), 0f, _distance) });
        }

        // And those in front of the line's end, within a counter's swing.
        Vector3 end = _from + _dir * _distance + Vector3.up * BodyHeight;
        int added = 0;
        foreach (Character who in Character.GetAllCharacters())
        {
            if (!who || who == player || who.IsDead() || caught.Contains(who) || !Enemy(player, who)) continue;
            Vector3 at = who.GetCenterPoint();
            // Checked from the line's end point at chest height, using the counter's range and
            // angle settings.
            if (!Katana.InSwing(at - end, _dir, who.GetRadius(), Plugin.CounterAreaRange.Value, Plugin.CounterAreaAngle.Value, 3f))
                continue;
            // A wall between them stops the hit.
            if (Physics.Linecast(end, at, Walls)) continue;
            caught.Add(who);
            // At the full distance, so these are hit as the dash nears its end.
            Targets.Add(new Target { Who = who, At = _distance });
            added++;
        }
        // In the order it comes along.
        Targets.Sort((a, b) => a.At.CompareTo(b.At));
        // Runs after the line is fixed, because it reads _from, _dir and _distance.
        FindTrees(player);

        if (Plugin.LogCounters.Value)
            Plugin.Log.LogInfo($"thunderclap: cut, dash {_distance:0.0} m, {Targets.Count} on the way " +
                               $"({added} in front of its end), {Trees.Count} trees, logs or stumps to chop");
    }

    private static void FindTrees(Player player)
    {
        Trees.Clear();
        // Trees stays empty unless Chop.On accepts the current weapon, and then HitPassed chops
        // nothing.
        if (!Chop.On(player.GetCurrentWeapon())) return;

        HashSet<IDestructible> seen = new();

        // A little past the line's end, so a tree right where the dash stops is still caught.
        Vector3 start = _from + Vector3.up * BodyHeight;
        // The sweep reaches 0.35 + 0.4 = 0.75 m beyond _distance.
        foreach (RaycastHit hit in Physics.SphereCastAll(start, Plugin.ThunderWidth.Value, _dir,
                     _distance + WallMargin + WallRadius, Chop.Mask))
        {
            IDestructible tree = Chop.Tree(hit.collider);
            if (tree is null || !seen.Add(tree)) continue;

            // The nearest point of the collider's bounds to the line's start; At is clamped, so a
            // tree past the end counts as reached at the end.
            Vector3 at = hit.collider.ClosestPointOnBounds(start);
            Trees.Add(new TreeTarget { Tree = tree, Point = at, At = Mathf.Clamp(Vector3.Dot(at - _from, _dir), 0f, _distance) });
        }
    }

    // Thrown once, and left to travel and fade by itself.
    private static void LightningTrail(Player player)
    {
        // Set first, so a disabled option or a missing prefab still counts as done and isn't tried
        // again every frame.
        _trailMade = true;
        if (!Plugin.ThunderTrailOn.Value || !ZNetScene.instance) return;

        GameObject prefab = ZNetScene.instance.GetPrefab(TrailFx);
        if (prefab)
        {
            // Faces back along the line from a point 4.25 m ahead of where the player now stands.
            Object.Instantiate(prefab, player.transform.position + _dir * TrailAhead, Quaternion.LookRotation(-_dir));
            return;
        }
        Plugin.Log.LogWarning($"thunderclap: effect '{TrailFx}' not found");
    }

    // Shortened by a wall, but not by a tree, and by a step up too high to walk.
    internal static float Reach(Vector3 from, Vector3 dir, float max)
    {
        // Left at max when the sweep meets nothing but trees.
        float reach = max;
        float wall = max;
        foreach (RaycastHit hit in Physics.SphereCastAll(from + Vector3.up * BodyHeight, WallRadius, dir, max, Walls))
        {
            // Trees are skipped here so they are chopped instead of stopping the dash; only the
            // nearest other hit counts.
            if (hit.distance < wall && Chop.Tree(hit.collider) is null)
                wall = hit.distance;
        }
        if (wall < max)
            reach = Mathf.Max(0f, wall - WallMargin);

        float lastY = from.y;
        // Ten samples along the reach found so far; a sample with no ground keeps the last height
        // and is skipped.
        for (int i = 1; i <= 10; i++)
        {
            float d = reach * i / 10f;
            if (!GroundAt(from + dir * d, lastY, out float y))
                continue;
            // The rise is measured from the last ground found, so a slope climbs fine but a single
            // jump of more than 0.6 m stops it. Example: with a reach of 4.65 m, a 0.8 m rise at
            // the fourth sample cuts it to 4.65 * 3 / 10 = 1.395 m.
            if (y - lastY > MaxStep)
            {
                reach = reach * (i - 1) / 10f;
                break;
            }
            lastY = y;
        }
        return reach;
    }

    /// <summary>
    /// Casts 4 m down from 2 m above lastY, so only ground within 2 m of it is found; on a miss y
    /// keeps lastY and false is returned.
    /// </summary>
    private static bool GroundAt(Vector3 point, float lastY, out float y)
    {
        y = lastY;
        if (!Physics.Raycast(new Vector3(point.x, lastY + 2f, point.z), Vector3.down, out RaycastHit hit, 4f, Ground))
            return false;
        y = hit.point.y;
        return true;
    }

    // How far the dash has come, easing out toward its end.
    private static float Travelled(float elapsedInCut)
    {
        // Quadratic ease-out: at half the dash time, 1 - 0.5 * 0.5 = 0.75 of the distance is
        // covered; past the dash time t stays at 1.
        float t = Mathf.Clamp01(elapsedInCut / DashSeconds);
        return _distance * (1f - (1f - t) * (1f - t));
    }

    internal static void FixedStep(Character character)
    {
        if (character != _player || !_released || _start < 0f) return;

        float inCut = Elapsed - _prep;
        // Runs one extra physics step, so the final, fully eased position is still applied.
        if (inCut > DashSeconds + Time.fixedDeltaTime) return;

        Vector3 at = _from + _dir * Travelled(inCut);
        if (GroundAt(at, _groundY, out float y))
            _groundY = y;
        // The height follows ground found near the previous height; with no ground found, the last
        // height is kept.
        at.y = _groundY;

        Rigidbody body = BodyOf(character);
        body.position = at;
        // Velocity is zeroed so physics adds nothing on top of the placed position.
        body.linearVelocity = Vector3.zero;
    }

    private static void HitPassed(Player player)
    {
        // Targets within 0.5 m ahead of the body count as passed, so the hit lands just before the
        // body reaches them.
        float reached = Travelled(Elapsed - _prep) + 0.5f;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();

        foreach (Target target in Targets)
        {
            // Each target is marked before damage, so it is never hit twice, even if it died or
            // vanished in between.
            if (target.Hit || target.At > reached) continue;
            target.Hit = true;

            Character who = target.Who;
            if (!who || who.IsDead()) continue;

            HitData hit = new HitData();
            hit.m_damage = weapon.GetDamage();
            // The weapon's damage is scaled by the setting and by a random sword skill factor.
            hit.m_damage.Modify(Plugin.ThunderDamage.Value * player.GetRandomSkillFactor(Skills.SkillType.Swords));
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = _dir;
            hit.m_attacker = player.GetZDOID();
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_pushForce = Push;
            // Neither blocking nor dodging avoids it.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            who.Damage(hit);

            // Only the first hit of the dash passes ImpactFrame.InkHides to the effect and plays
            // the impact frame; later hits pass zero.
            KatanaFx.HitEffect(weapon.m_shared.m_hitEffect, hit.m_point, Quaternion.LookRotation(_dir), _impact ? 0f : ImpactFrame.InkHides);
            Counter.LocalFreeze(who, Plugin.ImpactFreeze.Value);
            if (!_impact)
            {
                _impact = true;
                ImpactFrame.Play(hit.m_point, false);
            }
            // One skill raise for each enemy actually hit.
            player.RaiseSkill(Skills.SkillType.Swords, 1f);

            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"thunderclap on {who.m_name}: {hit.m_damage.GetTotalDamage():0} before resistances, {target.At:0.0} m along");
        }

        foreach (TreeTarget tree in Trees)
        {
            if (tree.Hit || tree.At > reached) continue;
            tree.Hit = true;

            // A tree that was chopped or removed compares equal to null as a Unity object and is
            // skipped.
            if (tree.Tree is not Component body || !body) continue;

            Chop.Hit(player, weapon, tree.Tree, tree.Point, _dir, 1f);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"thunderclap chop on {body.name}: chop {Chop.Damage(weapon):0}, tier {Chop.Tier(weapon)}, {tree.At:0.0} m along");
        }
    }
}
