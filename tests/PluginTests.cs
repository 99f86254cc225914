/*
 * Checks what the loaded plugin does to the Skills stub, using the same reflection calls as the
 * example. While the plugin is loaded, each raise gives a whole level with progress reset, a
 * fractional level loses its fraction, a skill at 100 keeps its level but loses its progress, and
 * death lowers nothing. Config keys switch these changes off, and OnDestroy restores the stub's
 * own results. Parallelism is off because every test changes the process-wide current directory.
 */
using System;
using System.IO;
using InstantLvlUpSkills.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstantLvlUpSkills.Tests
{
    /// <summary>
    /// Each test loads the plugin as the example does, in a fresh working directory that holds
    /// its own config file, and unloads it afterwards.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the old directory is captured
        /// before it changes. Each test also gets its own empty temp folder.
        /// </summary>
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
        private readonly Skills _skills = new Skills();
        private InstantLvlUpSkillsPlugin _plugin;

        public PluginTests()
        {
            Directory.SetCurrentDirectory(_directory);
        }

        public void Dispose()
        {
            if (_plugin != null)
            {
                Program.Send(_plugin, "OnDestroy");
            }

            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_directory, true);
        }

        private void Load(string config)
        {
            // With null no file is written, so the plugin's Bind calls create one with defaults.
            // The relative path lands in the temp folder because the constructor made it the
            // current directory, and the BaseUnityPlugin stub looks there too.
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
                File.WriteAllText(Path.Combine("BepInEx", "config", InstantLvlUpSkillsPlugin.PluginGuid + ".cfg"), config);
            }

            _plugin = new InstantLvlUpSkillsPlugin();
            Program.Send(_plugin, "Awake");
        }

        private Skills.Skill Swords
        {
            get { return _skills.GetSkill(Skills.SkillType.Swords); }
        }

        /// <summary>
        /// A raise gives only progress, and a death lowers levels.
        /// </summary>
        private void AssertTheGamesOwnBehaviour()
        {
            // Without the plugin, level 0 needs (0 + 1) × 2 = 2 progress, so one raise of 1 leaves
            // level 0 with progress 1.
            _skills.RaiseSkill(Skills.SkillType.Swords);

            Assert.Equal(0f, Swords.m_level);
            Assert.Equal(1f, Swords.m_accumulator);

            // A death takes 3 × 0.05 off, which leaves 2.85.
            Swords.m_level = 3f;
            _skills.OnDeath();

            Assert.True(Swords.m_level < 3f);
        }

        [Fact]
        public void EachRaiseGrantsOneWholeLevel()
        {
            Load(null);

            _skills.RaiseSkill(Skills.SkillType.Swords);
            _skills.RaiseSkill(Skills.SkillType.Swords);

            Assert.Equal(2f, Swords.m_level);
            Assert.Equal(0f, Swords.m_accumulator);
        }

        [Fact]
        public void RaiseDropsTheFractionAndStopsAt100()
        {
            Load(null);
            Swords.m_level = 12.4f;
            Skills.Skill axes = _skills.GetSkill(Skills.SkillType.Axes);
            axes.m_level = 100f;
            axes.m_accumulator = 5f;

            _skills.RaiseSkill(Skills.SkillType.Swords);
            _skills.RaiseSkill(Skills.SkillType.Axes);

            // 12.4 becomes 13: the fraction is dropped and one level is added.
            Assert.Equal(13f, Swords.m_level);
            Assert.Equal(100f, axes.m_level);
            Assert.Equal(0f, axes.m_accumulator);
        }

        [Fact]
        public void DeathCostsNothingWhileOtherLoweringStillLowers()
        {
            Load(null);
            Swords.m_level = 3f;
            Swords.m_accumulator = 1f;

            _skills.OnDeath();

            // Death leaves both level and progress as they were, yet a direct LowerAllSkills(0.5)
            // still halves 3 to 1.5, so only the death path is blocked.
            Assert.Equal(3f, Swords.m_level);
            Assert.Equal(1f, Swords.m_accumulator);

            _skills.LowerAllSkills(0.5f);

            Assert.Equal(1.5f, Swords.m_level);
        }

        [Fact]
        public void EnabledFalseGivesTheGamesOwnBehaviour()
        {
            Load("[General]\nEnabled = false\n");

            AssertTheGamesOwnBehaviour();
        }

        [Fact]
        public void RemoveSkillPenaltyFalseKeepsLevelUpsButDeathLowers()
        {
            // With only this key off, a raise still gives a whole level, 0 to 1, and a death then
            // takes level below 1.
            Load("[Death Penalty]\nRemove Skill Penalty = false\n");

            _skills.RaiseSkill(Skills.SkillType.Swords);

            Assert.Equal(1f, Swords.m_level);

            _skills.OnDeath();

            Assert.True(Swords.m_level < 1f);
        }

        [Fact]
        public void UnloadGivesBackTheGamesOwnBehaviour()
        {
            Load(null);
            Program.Send(_plugin, "OnDestroy");

            AssertTheGamesOwnBehaviour();
        }
    }
}
