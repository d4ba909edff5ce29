// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), written from the
// plug-in's calls: the plug-in attributes, BaseUnityPlugin with its Logger and Config, a config
// file with Bind, and a log source that prints lines as BepInEx's console does.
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
    /// <summary>
    /// Names a plug-in: its GUID (which also names its config file), display name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }
    }

    /// <summary>
    /// Another plug-in this one needs. Only recorded: the stand-in loads no other plug-ins.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>
    /// The base of a plug-in. Logger and Config are made on first use from the class's
    /// [BepInPlugin], so they work however the component was created.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;

        protected ManualLogSource Logger => logger ?? (logger = new ManualLogSource(Metadata.Name));

        /// <summary>
        /// BepInEx/config/&lt;GUID&gt;.cfg under the current working directory.
        /// </summary>
        public ConfigFile Config => config ?? (config = new ConfigFile(
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Metadata.GUID + ".cfg"), true, Metadata));

        private BepInPlugin Metadata
            => GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One setting. Setting Value saves the file, as BepInEx does by default.
    /// </summary>
    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T value;

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        // Sets the value from the file's text without saving; text that doesn't parse keeps the
        // default, as BepInEx keeps a setting it can't read.
        internal void Load(string text)
        {
            try
            {
                value = (T)ConfigFile.Parse(text, typeof(T));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
            }
        }

        internal object Boxed => value;
    }

    /// <summary>
    /// A config file of [Section] headers and "Key = value" lines. Values found in the file are
    /// kept until a Bind claims them, and a claimed value wins over the default.
    /// </summary>
    public class ConfigFile
    {
        private sealed class Binding
        {
            public string Section, Key, Description;
            public Type Type;
            public object Entry;
            public Func<object> Current, Default;
        }

        private readonly BepInPlugin owner;
        private readonly List<Binding> bindings = new List<Binding>();
        // Values read from the file, by section and key, including those no Bind has claimed.
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath))
                Read();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Binding old = bindings.FirstOrDefault(b => b.Section == section && b.Key == key);
            if (old != null)
                return (ConfigEntry<T>)old.Entry;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (read.TryGetValue((section, key), out string text))
                entry.Load(text);
            bindings.Add(new Binding
            {
                Section = section, Key = key, Description = description, Type = typeof(T), Entry = entry,
                Current = () => entry.Boxed, Default = () => entry.DefaultValue,
            });
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Writes every section in name order, each bound setting with its description as a "##"
        /// comment, its type and default as "#" comments, and "Key = value". Values read from the
        /// file that no Bind claimed are written back as they were.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            var sections = bindings.Select(b => b.Section).Concat(read.Keys.Select(k => k.Item1))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (Binding b in bindings.Where(b => b.Section == section))
                {
                    if (!string.IsNullOrEmpty(b.Description))
                        foreach (string line in b.Description.Split('\n'))
                            text.AppendLine("## " + line.TrimEnd('\r'));
                    text.AppendLine("# Setting type: " + b.Type.Name);
                    text.AppendLine("# Default value: " + Format(b.Default()));
                    text.AppendLine(b.Key + " = " + Format(b.Current()));
                    text.AppendLine();
                }
                foreach (var orphan in read.Where(r => r.Key.Item1 == section
                    && !bindings.Any(b => b.Section == section && b.Key == r.Key.Item2)))
                {
                    text.AppendLine(orphan.Key.Item2 + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // Numbers in the invariant culture, so 0.45 is written "0.45" whatever the machine's
        // locale; booleans in lower case.
        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    /// <summary>
    /// A named log source. Each line is printed as BepInEx's console prints it,
    /// "[Info   :Cosmic Weather] text", and kept in Lines so a host or test can read it back.
    /// </summary>
    public class ManualLogSource
    {
        /// <summary>
        /// Every line logged by any source, in order.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
