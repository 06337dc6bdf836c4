// Stand-in for BepInEx 6 (IL2CPP), which no registry serves here: only the members the plug-in
// calls. BasePlugin sets up Log and Config as BepInEx does when it loads a plug-in; ConfigFile
// reads and writes a plain ini file; ManualLogSource writes to the console and BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        /// <summary>
        /// Names the log source after the plug-in and opens BepInEx/config/GUID.cfg under the
        /// current folder, from the subclass's BepInPlugin attribute.
        /// </summary>
        protected BasePlugin()
        {
            var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", plugin.GUID + ".cfg"));
        }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }

        internal ConfigEntry(T value) => Value = value;
    }

    /// <summary>
    /// A plain ini file: "[Section]", then "## description" and "Key = value" for each entry.
    /// Values are read and written culture-invariant.
    /// </summary>
    public sealed class ConfigFile
    {
        private sealed class Entry
        {
            public string Section, Key, Description, Value;
        }

        private readonly string path;
        private readonly List<Entry> entries = new List<Entry>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "", description = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.StartsWith("##")) description = line.Substring(2).Trim();
                else if (eq > 0 && !line.StartsWith("#"))
                {
                    entries.Add(new Entry
                    {
                        Section = section, Key = line.Substring(0, eq).Trim(),
                        Value = line.Substring(eq + 1).Trim(), Description = description,
                    });
                    description = null;
                }
            }
        }

        /// <summary>
        /// Returns the value saved under section and key or, where the file lacks it, the default,
        /// which is then written into the file with its description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Entry saved = entries.Find(e => e.Section == section && e.Key == key);
            if (saved != null)
                return new ConfigEntry<T>((T)Convert.ChangeType(saved.Value, typeof(T), CultureInfo.InvariantCulture));

            entries.Add(new Entry
            {
                Section = section, Key = key, Description = description,
                Value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture),
            });
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (Entry e in section)
                {
                    if (e.Description != null) text.AppendLine("## " + e.Description);
                    text.AppendLine($"{e.Key} = {e.Value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        private readonly string logPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "LogOutput.log");

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{sourceName}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
    }
}
