/*
 * A BepInEx plugin that changes the game's Skills class through Harmony patches: every skill gain
 * becomes exactly one whole level, and the skill loss on death can be switched off. Awake binds
 * two config options, patches every RaiseSkill overload with a prefix/postfix pair, then wraps
 * OnDeath and LowerAllSkills. The RaiseSkill prefix finds the skill object by reflection, records
 * its level and fills its progress; the postfix then sets the level to one above the recorded
 * whole level. The death patches share the static _handlingDeath flag. Reflected members are
 * cached in static fields that all patch calls share.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InstantLvlUpSkills
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class InstantLvlUpSkillsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "InstantLvlUpSkills.Valheim";
        public const string PluginName = "InstantLvlUpSkills";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so the static patch methods can read them; each patch treats a null entry, as
        /// before Awake runs, the same as a disabled option.
        /// </summary>
        internal static ConfigEntry<bool> EnabledConfig;
        internal static ConfigEntry<bool> RemoveDeathSkillPenaltyConfig;
        internal static ManualLogSource ModLog;

        /// <summary>
        /// Cached reflection handles; the three skill members are filled lazily by
        /// CacheSkillMembers on the first raise rather than in Awake.
        /// </summary>
        private static MethodInfo _getSkillMethod;
        private static MethodInfo _getNextLevelRequirementMethod;
        private static FieldInfo _skillLevelField;
        private static FieldInfo _skillAccumulatorField;
        /// <summary>
        /// True only between the OnDeath prefix and postfix, so LowerAllSkillsPrefix can tell a
        /// death-time call from any other call.
        /// </summary>
        private static bool _handlingDeath = false;

        private Harmony _harmony;

        private void Awake()
        {
            ModLog = Logger;

            EnabledConfig = Config.Bind(
                "General",
                "Enabled",
                true,
                "When enabled, every normal skill-gain event immediately grants exactly one full skill level, up to level 100."
            );


            RemoveDeathSkillPenaltyConfig = Config.Bind(
                "Death Penalty",
                "Remove Skill Penalty",
                true,
                "When enabled, dying does not reduce skill levels or erase partial progress toward the next skill level."
            );
            // An exact-signature lookup; if it returns null, GetSkillObject scans for a matching
            // overload at runtime instead.
            _getSkillMethod = AccessTools.Method(
                typeof(Skills),
                "GetSkill",
                new Type[] { typeof(Skills.SkillType) }
            );

            if (_getSkillMethod == null)
            {
                Logger.LogWarning("Skills.GetSkill(SkillType) was not found. Runtime fallback discovery will be used.");
            }

            // Keyed by PluginGuid, so the UnpatchSelf call in OnDestroy removes only patches made
            // under this id.
            _harmony = new Harmony(PluginGuid);

            MethodInfo prefix = AccessTools.Method(typeof(InstantLvlUpSkillsPlugin), nameof(RaiseSkillPrefix));
            MethodInfo postfix = AccessTools.Method(typeof(InstantLvlUpSkillsPlugin), nameof(RaiseSkillPostfix));

            int patchedCount = 0;

            // Matching by name alone patches every RaiseSkill overload whatever its parameters,
            // which is why the prefix scans its arguments for the skill type.
            MethodInfo[] methods = typeof(Skills).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];

                if (method == null || method.Name != "RaiseSkill")
                {
                    continue;
                }

                // Each overload is patched in its own try, so one failure is logged without
                // stopping the rest; patchedCount counts only successful patches.
                try
                {
                    _harmony.Patch(
                        method,
                        prefix: new HarmonyMethod(prefix),
                        postfix: new HarmonyMethod(postfix)
                    );

                    patchedCount++;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not patch a Skills.RaiseSkill overload: " + ex.Message);
                }
            }
            PatchDeathPenalty();


            Logger.LogInfo(
                "InstantLvlUpSkills " +
                PluginVersion +
                " loaded. Patched " +
                patchedCount +
                " Skills.RaiseSkill method(s)."
            );
        }

        private void PatchDeathPenalty()
        {
            try
            {
                // OnDeath must take no parameters; LowerAllSkills is looked up by name alone.
                MethodInfo onDeath = AccessTools.Method(
                    typeof(Skills),
                    "OnDeath",
                    Type.EmptyTypes
                );

                MethodInfo lowerAll = AccessTools.Method(
                    typeof(Skills),
                    "LowerAllSkills"
                );

                // Both methods are required: without OnDeath the flag is never set, so a
                // LowerAllSkills patch would never block anything.
                if (onDeath == null)
                {
                    Logger.LogWarning("Skills.OnDeath() was not found. Death penalty removal will be unavailable.");
                    return;
                }

                if (lowerAll == null)
                {
                    Logger.LogWarning("Skills.LowerAllSkills(...) was not found. Death penalty removal will be unavailable.");
                    return;
                }

                MethodInfo onDeathPrefix = AccessTools.Method(
                    typeof(InstantLvlUpSkillsPlugin),
                    nameof(SkillsOnDeathPrefix)
                );

                MethodInfo onDeathPostfix = AccessTools.Method(
                    typeof(InstantLvlUpSkillsPlugin),
                    nameof(SkillsOnDeathPostfix)
                );

                MethodInfo lowerAllPrefix = AccessTools.Method(
                    typeof(InstantLvlUpSkillsPlugin),
                    nameof(LowerAllSkillsPrefix)
                );

                // The prefix and postfix bracket OnDeath, so any LowerAllSkills call made during
                // it sees _handlingDeath set.
                _harmony.Patch(
                    onDeath,
                    prefix: new HarmonyMethod(onDeathPrefix),
                    postfix: new HarmonyMethod(onDeathPostfix)
                );

                _harmony.Patch(
                    lowerAll,
                    prefix: new HarmonyMethod(lowerAllPrefix)
                );

                Logger.LogInfo("Death skill penalty protection initialized.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not initialize death skill penalty protection: " + ex.Message);
            }
        }

        private static void SkillsOnDeathPrefix()
        {
            _handlingDeath = true;
        }

        private static void SkillsOnDeathPostfix()
        {
            _handlingDeath = false;
        }

        /// <summary>
        /// Returning false makes Harmony skip the original LowerAllSkills; it is skipped only
        /// during OnDeath with both Enabled and Remove Skill Penalty on, so turning off Enabled
        /// also restores the death penalty.
        /// </summary>
        private static bool LowerAllSkillsPrefix()
        {
            if (!_handlingDeath)
            {
                return true;
            }

            if (EnabledConfig == null || !EnabledConfig.Value)
            {
                return true;
            }

            if (RemoveDeathSkillPenaltyConfig == null || !RemoveDeathSkillPenaltyConfig.Value)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Removes this plugin's patches when the component is destroyed; any exception from
        /// unpatching is swallowed.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (_harmony != null)
                {
                    _harmony.UnpatchSelf();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carried from prefix to postfix through Harmony's __state; Valid is set only once the
        /// skill object and its level field were found.
        /// </summary>
        private sealed class RaiseState
        {
            public object Skill;
            public float BeforeLevel;
            public bool Valid;
        }

        /// <summary>
        /// __args hands over all arguments as an object array, so one prefix serves every overload.
        /// </summary>
        private static void RaiseSkillPrefix(Skills __instance, object[] __args, ref RaiseState __state)
        {
            // A fresh state for every call, so a return on any early path leaves Valid false and
            // the postfix does nothing.
            __state = new RaiseState();

            if (EnabledConfig == null || !EnabledConfig.Value || __instance == null)
            {
                return;
            }

            try
            {
                Skills.SkillType skillType;
                if (!TryGetSkillType(__args, out skillType))
                {
                    return;
                }

                object skill = GetSkillObject(__instance, skillType);
                if (skill == null)
                {
                    return;
                }

                CacheSkillMembers(skill);

                if (_skillLevelField == null)
                {
                    return;
                }

                // Recorded before the original method runs; the postfix computes its target from
                // this value rather than from the changed level.
                float beforeLevel = Convert.ToSingle(_skillLevelField.GetValue(skill));

                __state.Skill = skill;
                __state.BeforeLevel = beforeLevel;
                __state.Valid = true;

                // At or above 100 the level is pinned to 100 with no progress; the original still
                // runs, and the postfix repeats the same clamp.
                if (beforeLevel >= 100f)
                {
                    _skillLevelField.SetValue(skill, 100f);

                    if (_skillAccumulatorField != null)
                    {
                        _skillAccumulatorField.SetValue(skill, 0f);
                    }

                    return;
                }

                // Fills the progress to the full requirement for the next level before the
                // original method runs. A requirement of 0, meaning the method was missing,
                // returned null or threw, leaves the progress untouched.
                if (_skillAccumulatorField != null)
                {
                    float nextRequirement = GetNextLevelRequirement(skill);

                    if (nextRequirement > 0f)
                    {
                        _skillAccumulatorField.SetValue(skill, nextRequirement);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningOnce("RaiseSkill prefix failed: " + ex.Message);
            }
        }

        private static void RaiseSkillPostfix(ref RaiseState __state)
        {
            if (
                EnabledConfig == null ||
                !EnabledConfig.Value ||
                __state == null ||
                !__state.Valid ||
                __state.Skill == null ||
                _skillLevelField == null
            )
            {
                return;
            }

            try
            {
                float beforeLevel = __state.BeforeLevel;

                // Uses the recorded level, not the current one, so a skill that was already capped
                // stays at exactly 100.
                if (beforeLevel >= 100f)
                {
                    _skillLevelField.SetValue(__state.Skill, 100f);

                    if (_skillAccumulatorField != null)
                    {
                        _skillAccumulatorField.SetValue(__state.Skill, 0f);
                    }

                    return;
                }

                // For example, a recorded 23.4 gives floor 23 + 1 = 24 and a recorded 99.5 gives
                // 100. If the original left 24 (within 0.001) it is kept; a result of 23.9 or 25
                // is set back to 24.
                float oneLevelTarget = Mathf.Min(100f, Mathf.Floor(beforeLevel) + 1f);
                float afterLevel = Convert.ToSingle(_skillLevelField.GetValue(__state.Skill));

                if (Mathf.Abs(afterLevel - oneLevelTarget) > 0.001f)
                {
                    _skillLevelField.SetValue(__state.Skill, oneLevelTarget);
                }

                // Clears leftover progress so the next gain again starts from an empty bar and
                // gives exactly one level.
                if (_skillAccumulatorField != null)
                {
                    _skillAccumulatorField.SetValue(__state.Skill, 0f);
                }
            }
            catch (Exception ex)
            {
                LogWarningOnce("RaiseSkill postfix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first argument whose runtime type is SkillType; null args or no such
        /// argument gives false, and the prefix leaves the state invalid.
        /// </summary>
        private static bool TryGetSkillType(object[] args, out Skills.SkillType skillType)
        {
            skillType = default(Skills.SkillType);

            if (args == null)
            {
                return false;
            }

            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];

                if (arg is Skills.SkillType)
                {
                    skillType = (Skills.SkillType)arg;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the cached GetSkill if Awake found it; otherwise it looks for a GetSkill overload
        /// taking one SkillType, caches it for later calls, and invokes it. A missing method or any
        /// exception gives null.
        /// </summary>
        private static object GetSkillObject(Skills skills, Skills.SkillType skillType)
        {
            if (skills == null)
            {
                return null;
            }

            try
            {
                if (_getSkillMethod == null)
                {
                    MethodInfo[] methods = typeof(Skills).GetMethods(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    );

                    for (int i = 0; i < methods.Length; i++)
                    {
                        MethodInfo method = methods[i];

                        if (method == null || method.Name != "GetSkill")
                        {
                            continue;
                        }

                        ParameterInfo[] parameters = method.GetParameters();

                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Skills.SkillType))
                        {
                            _getSkillMethod = method;
                            break;
                        }
                    }
                }

                if (_getSkillMethod == null)
                {
                    return null;
                }

                return _getSkillMethod.Invoke(skills, new object[] { skillType });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves m_level, m_accumulator and GetNextLevelRequirement on the skill's runtime type;
        /// they are looked up again whenever the cached level field's declaring type differs from
        /// that type. A missing m_level leaves the field null, which makes the prefix stop.
        /// </summary>
        private static void CacheSkillMembers(object skill)
        {
            if (skill == null)
            {
                return;
            }

            Type type = skill.GetType();

            if (_skillLevelField == null || _skillLevelField.DeclaringType != type)
            {
                _skillLevelField = AccessTools.Field(type, "m_level");
                _skillAccumulatorField = AccessTools.Field(type, "m_accumulator");
                _getNextLevelRequirementMethod = AccessTools.Method(type, "GetNextLevelRequirement", Type.EmptyTypes);
            }
        }

        /// <summary>
        /// Returns 0 for a missing method, a null result or an exception, and the prefix takes 0 to
        /// mean the progress must not be changed.
        /// </summary>
        private static float GetNextLevelRequirement(object skill)
        {
            if (skill == null || _getNextLevelRequirementMethod == null)
            {
                return 0f;
            }

            try
            {
                object result = _getNextLevelRequirementMethod.Invoke(skill, null);

                if (result == null)
                {
                    return 0f;
                }

                return Convert.ToSingle(result);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// One flag for both patches: after the first warning, every later prefix or postfix
        /// failure in the session is silent.
        /// </summary>
        private static bool _loggedWarning = false;

        private static void LogWarningOnce(string message)
        {
            if (_loggedWarning)
            {
                return;
            }

            _loggedWarning = true;

            if (ModLog != null)
            {
                ModLog.LogWarning(message);
            }
        }
    }
}
