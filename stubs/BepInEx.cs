// Stand-in for BepInEx, the plug-in loader: only the members that src/ uses. The host (example/)
// sets Paths.BepInExRootPath and creates the plug-in on a GameObject, as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises SettingChanged, as it does in
        /// BepInEx.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A plain .cfg file: "[Section]" headers, "## description" and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, string value)> _bound = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// A key bound twice gets a new entry and a second file line here, where BepInEx returns
        /// the entry already bound. A stored value that fails to convert throws out of Bind here,
        /// where BepInEx logs a warning and keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _bound.Add((section, key, description, Format(entry.Value)));
            Save();
            return entry;
        }

        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var group in _bound.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.description, e.key + " = " + e.value });
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console and to BepInEx/LogOutput.log.</summary>
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + _source + "] " + data;
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
