// Stand-in for the game's Skills component: only the members the plugin calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Axes,
        Run,
        Jump
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement()
        {
            return (m_level + 1f) * 2f;
        }
    }

    private const float DeathPenaltyFactor = 0.05f;

    private readonly Dictionary<SkillType, Skill> _skills = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (!_skills.TryGetValue(skillType, out skill))
        {
            skill = new Skill();
            _skills[skillType] = skill;
        }

        return skill;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);

        if (skill.m_level >= 100f)
        {
            return;
        }

        // The raw factor is added here. The game's own RaiseSkill scales it by the skill's
        // increase step first.
        skill.m_accumulator += factor;

        if (skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_level += 1f;
            skill.m_accumulator = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        LowerAllSkills(DeathPenaltyFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in _skills.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}
