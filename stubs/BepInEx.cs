/*
 * Stand-in for BepInEx 5 (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration, BepInEx.Logging):
 * plugin base class, config file, log source, plugin list and input state. It is not BepInEx; it
 * holds only what the plugin calls and what the start and the tests need to load it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetMouseButton(int button);
        bool GetMouseButtonDown(int button);
        Vector3 mousePosition { get; }
        Vector2 mouseScrollDelta { get; }
    }

    /// <summary>Input of one frame, set by the start or a test; EndFrame clears the presses.</summary>
    public class InputState : IInputSystem
    {
        public readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public bool MouseHeld, MouseDown;
        public Vector3 mousePosition { get; set; }
        public Vector2 mouseScrollDelta { get; set; }
        public bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
        public bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Only button 0 ever reads as pressed here, whereas Unity reports every mouse button.
        /// </summary>
        public bool GetMouseButton(int button) => button == 0 && (MouseHeld || MouseDown);
        public bool GetMouseButtonDown(int button) => button == 0 && MouseDown;

        public void EndFrame()
        {
            Down.Clear();
            MouseDown = false;
            mouseScrollDelta = new Vector2(0f, 0f);
        }
    }

    public static class UnityInput
    {
        public static readonly InputState State = new InputState();
        /// <summary>
        /// Current always returns this settable state, whereas BepInEx reads the real keyboard and
        /// mouse through Unity's input.
        /// </summary>
        public static IInputSystem Current => State;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Puts the plugin on its own GameObject, as the host does, and lists it.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Configuration
{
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
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                var clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                file?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A config file of "[Section]" and "Key = value" lines, read at Bind and written on each change.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> stored;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            stored = Read();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = description };
            entry.BoxedValue = stored.TryGetValue(section + "\n" + key, out var text) && TryParse(text, typeof(T), out var parsed)
                ? parsed : defaultValue;
            entry.file = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        private Dictionary<string, string> Read()
        {
            var result = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return result;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var cut = line.IndexOf('=');
                    result[section + "\n" + line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Only string, enum, bool, int and float values are parsed, so any other type falls back
        /// to its default. BepInEx converts many more types.
        /// </summary>
        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type.IsEnum && Enum.GetNames(type).Contains(text)) value = Enum.Parse(type, text);
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            return value != null;
        }

        public void Save()
        {
            var lines = new List<string>();
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on save; BepInEx writes such orphaned entries back. The setting type, default value
            // and range lines that BepInEx adds are left out too.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + (e.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Messages go straight to the console, whereas BepInEx passes them to its log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info: " + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error: " + SourceName + "] " + data);
    }
}
