// Stand-in for BepInEx: one bound setting.
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    // What the config file needs from an entry of any type.
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }

        // The entry's lines in the file: description, comments, then "Key = value".
        string Text();
    }

    public class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private readonly string _section;
        private readonly string _key;
        private readonly T _default;
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue,
            ConfigDescription description, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _default = defaultValue;
            _description = description;
            _value = Clamp(value);
        }

        // Setting a new value clamps it and saves the file.
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value))
                {
                    return;
                }
                _value = v;
                // The file is saved on every real change, as BepInEx does by default, but no
                // SettingChanged event is raised here, unlike BepInEx.
                _file.Save();
            }
        }

        string IConfigEntry.Section => _section;
        string IConfigEntry.Key => _key;

        string IConfigEntry.Text()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(_description?.Description))
            {
                foreach (string line in _description.Description.Split('\n'))
                {
                    sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                }
            }
            sb.Append("# Setting type: ").Append(typeof(T).Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigText.Write(_default)).Append('\n');
            if (_description?.AcceptableValues != null)
            {
                sb.Append(_description.AcceptableValues.Comment()).Append('\n');
            }
            sb.Append(_key).Append(" = ").Append(ConfigText.Write(_value)).Append('\n');
            return sb.ToString();
        }

        private T Clamp(T value)
        {
            AcceptableValueBase range = _description?.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }
    }
}
