// Stand-in for the BepInEx loader's plug-in base, attribute and configuration (BepInEx,
// BepInEx.Configuration). Settings live in memory; the host writes them as a player edits the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public bool IsDown() => Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);
        public override string ToString() => string.Join(" + ", (Modifiers ?? Array.Empty<KeyCode>()).Append(MainKey));
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Reads the value as the configuration file writes it.</summary>
        public void SetSerializedValue(string text)
        {
            // Text that fails to parse throws here, unlike BepInEx, which logs a warning and keeps
            // the old value.
            var type = BoxedValue.GetType();
            BoxedValue = type == typeof(bool) ? bool.Parse(text)
                : type == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture)
                : type.IsEnum ? Enum.Parse(type, text, true)
                : type == typeof(Vector2) ? new Vector2(float.Parse(text.Split(',')[0], CultureInfo.InvariantCulture), float.Parse(text.Split(',')[1], CultureInfo.InvariantCulture))
                : type == typeof(KeyboardShortcut) ? Shortcut(text)
                : throw new NotSupportedException(type.Name);
        }

        private static KeyboardShortcut Shortcut(string text)
        {
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new(keys[^1], keys[..^1]);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(value, this.value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File?.SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public readonly List<ConfigEntryBase> Entries = new();
        public EventHandler SettingChanged;

        /// <summary>
        /// Each call adds a new entry, unlike BepInEx, which returns the entry already bound under
        /// that section and key and starts from the value saved in the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key };
            entry.Value = defaultValue;
            entry.File = this;
            Entries.Add(entry);
            return entry;
        }
    }
}
