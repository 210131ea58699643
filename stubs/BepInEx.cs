// Stand-in for BepInEx, the plug-in loader: the plug-in base class and attribute, its paths, its
// configuration file (<ConfigPath>/<GUID>.cfg, read at the start and written as settings are bound)
// and its logging (to standard output).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every bound setting in the order it was bound: its section, key, description and value as text.
        private readonly List<(string Section, string Key, string Description, string Value)> _bound =
            new List<(string Section, string Key, string Description, string Value)>();
        private readonly string _path;

        // "[Section]" lines open a section; "Key = value" lines inside it are the saved values.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // Unlike BepInEx, this stub ignores saveOnInit. BepInEx writes a missing file straight
            // away when it is true. Here a missing file is only written by the first Bind.
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                {
                    _saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_saved.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Parse(text, typeof(T));
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }

            // Unlike BepInEx, binding a section and key a second time gives a new entry and adds a
            // second line to the file. BepInEx returns the entry already bound and checks its
            // type.
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues, value);
            _bound.Add((section, key, configDescription.Description, Format(entry.Value)));
            Save();
            return entry;
        }

        // Each section once, each of its settings as its description in a "## " line, then "Key = value".
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _bound.GroupBy(setting => setting.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var setting in section)
                {
                    text.Append("## ").Append(setting.Description).Append('\n');
                    text.Append(setting.Key).Append(" = ").Append(setting.Value).Append("\n\n");
                }
            }

            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        private static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(AcceptableValueBase acceptable, T value)
        {
            _acceptable = acceptable;
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx also saves the config file when a value is set, since it saves on set by
                // default. This stub leaves the file unchanged until the next Bind.
                _value = Clamp(value);
                // Unlike BepInEx, this stub raises SettingChanged even when the clamped value
                // equals the old one. BepInEx returns early in that case.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T value) => _acceptable != null ? (T)_acceptable.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }

        // Down in the frame its main key goes down while its own modifiers are held; other held
        // keys do not matter.
        public bool IsDown()
        {
            // Unlike this stub, BepInEx's IsDown also returns false while a modifier key outside
            // the shortcut is held.
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
            {
                return false;
            }

            foreach (KeyCode modifier in _modifiers ?? Array.Empty<KeyCode>())
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        // "F7", or "F7 + LeftControl" with modifiers.
        public override string ToString()
        {
            var parts = new List<string> { MainKey.ToString() };
            foreach (KeyCode modifier in _modifiers ?? Array.Empty<KeyCode>())
            {
                parts.Add(modifier.ToString());
            }
            return string.Join(" + ", parts);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true));
            }
            return new KeyboardShortcut(keys[0], keys.GetRange(1, keys.Count - 1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        // One line each: "[Level  :    Source] text".
        private void Log(string level, object data) =>
            System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
