// Stand-in for the game's Skills: not the game; only what the mod calls.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Ride = 110,
        All = 999
    }

    // Level 0..100 per skill; the factor is level / 100.
    private readonly Dictionary<SkillType, float> _levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill)
    {
        return _levels.TryGetValue(skill, out var level) ? level : 0f;
    }

    public float GetSkillFactor(SkillType skill)
    {
        return GetSkillLevel(skill) / 100f;
    }

    // Damage factor for one hit: an unskilled hit lands between 0.4 and 0.6 of full, a master's near full.
    public float GetRandomSkillFactor(SkillType skill)
    {
        var factor = GetSkillFactor(skill);
        var high = Mathf.Lerp(0.6f, 1f, factor);
        var low = Mathf.Lerp(0.4f, 0.9f, factor);
        return UnityEngine.Random.Range(low, high);
    }

    public void SetSkillLevel(SkillType skill, float level)
    {
        _levels[skill] = level < 0f ? 0f : level > 100f ? 100f : level;
    }

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        SetSkillLevel(skill, GetSkillLevel(skill) + 0.1f * factor);
    }
}
