// Stand-in for the BepInEx mod loader: only the members the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub drops the version argument, whereas BepInEx parses it into the plugin's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.Guid + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name)
        {
            _name = name;
        }

        public void LogInfo(string message)
        {
            Console.WriteLine("[Info   :" + _name + "] " + message);
        }

        public void LogWarning(string message)
        {
            Console.WriteLine("[Warning:" + _name + "] " + message);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value has no setter in this stub, unlike BepInEx's ConfigEntry, where Value can be set.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>
    /// Each Bind reads the file; a key that is missing is written under its section, after a
    /// comment line with its description, and gets the default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Every call rereads the file and may rewrite it. BepInEx instead reads the file once when
        /// the ConfigFile is created and looks up bound values in memory.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            string current = null;
            int sectionEnd = -1;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }

                if (current != section)
                {
                    continue;
                }

                if (line.Length > 0)
                {
                    sectionEnd = i + 1;
                }

                int equals = line.IndexOf('=');

                if (!line.StartsWith("#") && equals > 0 && line.Substring(0, equals).Trim() == key)
                {
                    string text = line.Substring(equals + 1).Trim();
                    return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
            }

            string[] entry = new string[] { "# " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) };

            if (sectionEnd < 0)
            {
                if (lines.Count > 0)
                {
                    lines.Add("");
                }

                lines.Add("[" + section + "]");
                lines.AddRange(entry);
            }
            else
            {
                lines.InsertRange(sectionEnd, entry);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
