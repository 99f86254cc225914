/*
 * Runs the plugin outside the game. It builds the plugin and sends it Awake by reflection. It then
 * turns each input line into a call on one shared Skills object, and after each recognised command
 * it prints every skill except None. An unknown line only prints a message. OnDestroy is sent on
 * each unload command, or once at the end of input if no unload came.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace InstantLvlUpSkills.Example
{
    /// <summary>
    /// Plays the loader and the game: loads the plugin, then turns each line of standard input
    /// into a game event.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            InstantLvlUpSkillsPlugin plugin = new InstantLvlUpSkillsPlugin();
            Send(plugin, "Awake");

            Skills skills = new Skills();
            bool unloaded = false;
            string line;

            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (words.Length == 0)
                {
                    continue;
                }

                Skills.SkillType skillType;

                // TryParse is case-sensitive and also accepts numbers, so "raise 2 0.5" raises
                // Axes. A name it rejects falls through to the unknown-command branch.
                if (words[0] == "raise" && words.Length > 1 && Enum.TryParse(words[1], out skillType))
                {
                    // Amounts are parsed with the invariant culture, so "0.5" reads the same on
                    // any locale. Text that is not a number throws and ends the run.
                    skills.RaiseSkill(skillType, words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 1f);
                }
                else if (words[0] == "die")
                {
                    skills.OnDeath();
                }
                else if (words[0] == "lower" && words.Length > 1)
                {
                    skills.LowerAllSkills(float.Parse(words[1], CultureInfo.InvariantCulture));
                }
                else if (words[0] == "unload")
                {
                    Send(plugin, "OnDestroy");
                    unloaded = true;
                }
                else
                {
                    Console.WriteLine("Unknown event or skill: " + line);
                    continue;
                }

                foreach (Skills.SkillType type in Enum.GetValues<Skills.SkillType>())
                {
                    if (type != Skills.SkillType.None)
                    {
                        // GetSkill creates a zeroed entry for a type it has not seen, so this
                        // printout also adds every type to the set that LowerAllSkills walks.
                        Skills.Skill skill = skills.GetSkill(type);
                        Console.WriteLine(type + ": level " + skill.m_level.ToString(CultureInfo.InvariantCulture) + ", progress " + skill.m_accumulator.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }

            if (!unloaded)
            {
                Send(plugin, "OnDestroy");
            }
        }

        /// <summary>
        /// Sends a Unity message: the plugin's private method of that name, called by reflection.
        /// </summary>
        public static void Send(InstantLvlUpSkillsPlugin plugin, string message)
        {
            typeof(InstantLvlUpSkillsPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }
    }
}
