// Stand-in for BepInEx (BepInEx.dll): ConfigFile, a plugin's settings file on disk ([Section] headers, "Key = Value"
// lines with comment blocks) and the settings bound to it. Not the real mod loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly bool _saveOnInit;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Sections in the order of their first bind.
        private readonly List<string> _sections = new List<string>();
        // Values the file holds for keys not bound (yet), in file order; written back on Save.
        private readonly List<FileValue> _unbound = new List<FileValue>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath)) { throw new ArgumentNullException(nameof(configPath)); }
            ConfigFilePath = Path.GetFullPath(configPath);
            _saveOnInit = saveOnInit;
            if (File.Exists(ConfigFilePath)) { Reload(); }
            else if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            CheckName(section, nameof(section));
            CheckName(key, nameof(key));
            if (!ValueText.Supports(typeof(T)))
            {
                throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported.");
            }

            ConfigEntryBase existing = Find(section, key);
            if (existing != null)
            {
                if (existing is ConfigEntry<T> same) { return same; }
                throw new ArgumentException("The setting " + section + "." + key + " is already bound as " + existing.SettingType.Name + ".");
            }

            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (!_sections.Contains(section)) { _sections.Add(section); }

            int held = FindUnbound(section, key);
            if (held >= 0)
            {
                entry.SetSerializedValue(_unbound[held].Text);
                _unbound.RemoveAt(held);
            }

            // In BepInEx a bound value that changes also saves the file while SaveOnConfigSet is
            // on, its default; this stub has no such property and writes only here with saveOnInit
            // or on an explicit Save.
            if (_saveOnInit) { Save(); }
            return entry;
        }

        // Reads the file again into every bound entry (clamped); keys not bound are kept for Save.
        public void Reload()
        {
            // BepInEx raises ConfigReloaded after a reload; this stub has no such event.
            List<FileValue> values = ReadFile(ConfigFilePath);
            _unbound.Clear();
            foreach (FileValue v in values)
            {
                ConfigEntryBase entry = Find(v.Section, v.Key);
                if (entry != null)
                {
                    entry.SetSerializedValue(v.Text);
                    continue;
                }
                int held = FindUnbound(v.Section, v.Key);
                if (held >= 0) { _unbound[held] = v; }
                else { _unbound.Add(v); }
            }
        }

        // Writes the whole file: bound sections in bind order, then sections that only hold unbound values.
        public void Save()
        {
            var sections = new List<string>(_sections);
            foreach (FileValue v in _unbound)
            {
                if (!sections.Contains(v.Section)) { sections.Add(v.Section); }
            }

            var sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Definition.Section != section) { continue; }
                    string description = entry.Description.Description;
                    if (description.Length > 0)
                    {
                        foreach (string line in description.Split('\n'))
                        {
                            sb.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
                        }
                    }
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(ValueText.Write(entry.DefaultValue)).AppendLine();
                    if (entry.Description.AcceptableValues != null)
                    {
                        sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    }
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine().AppendLine();
                }
                foreach (FileValue v in _unbound)
                {
                    if (v.Section != section) { continue; }
                    sb.Append(v.Key).Append(" = ").Append(v.Text).AppendLine().AppendLine();
                }
            }

            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private ConfigEntryBase Find(string section, string key)
        {
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Definition.Section == section && entry.Definition.Key == key) { return entry; }
            }
            return null;
        }

        private int FindUnbound(string section, string key)
        {
            for (int i = 0; i < _unbound.Count; i++)
            {
                if (_unbound[i].Section == section && _unbound[i].Key == key) { return i; }
            }
            return -1;
        }

        // Names must survive a write and read of the file unchanged.
        private static void CheckName(string name, string what)
        {
            if (string.IsNullOrEmpty(name) || name != name.Trim() || name.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0 || name.StartsWith("#"))
            {
                throw new ArgumentException("Invalid config " + what + " name: \"" + name + "\".");
            }
        }

        // "[Section]" starts a section, "Key = Value" holds a value, "#" lines are comments; other lines are ignored.
        private static List<FileValue> ReadFile(string path)
        {
            var values = new List<FileValue>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) { continue; }
                values.Add(new FileValue(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            return values;
        }

        private readonly struct FileValue
        {
            public FileValue(string section, string key, string text)
            {
                Section = section;
                Key = key;
                Text = text;
            }

            public readonly string Section;
            public readonly string Key;
            public readonly string Text;
        }
    }
}
