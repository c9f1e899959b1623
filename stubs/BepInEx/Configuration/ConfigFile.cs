// Stand-in for BepInEx: a plugin's config file and the settings bound to it.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;

        // The values saved in the file, read once: (section, key) -> raw text.
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        // Every entry bound so far, in bind order.
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Takes the saved value if the file has one that parses, else the default; then saves the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (IConfigEntry bound in _entries)
            {
                if (bound.Section == section && bound.Key == key)
                {
                    return (ConfigEntry<T>)bound;
                }
            }
            T value = _saved.TryGetValue((section, key), out string text) ? ConfigText.Read(text, defaultValue) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, grouped by section in the order the sections were first bound.
        internal void Save()
        {
            List<string> sections = new List<string>();
            foreach (IConfigEntry entry in _entries)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }
            StringBuilder sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (IConfigEntry entry in _entries)
                {
                    if (entry.Section == section)
                    {
                        sb.Append(entry.Text()).Append('\n');
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
