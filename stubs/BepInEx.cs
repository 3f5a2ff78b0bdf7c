// Stand-in for BepInEx, the plug-in loader, which is not served here: the plug-in base class, its
// attribute and paths, the log sources, and the .cfg settings file that the plug-in binds.
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// The stub keeps only the name, while BepInEx's attribute also keeps the guid and the version.
    /// </summary>
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>Where .cfg files go; the host may set it (stand-in only setter).</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            Logger.Sources.Add(Log);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static readonly List<ManualLogSource> Sources = new();
    }

    /// <summary>Writes to standard output while it is in Logger.Sources.</summary>
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            if (Logger.Sources.Contains(this))
            {
                Console.WriteLine($"[{level}: {sourceName}] {data}");
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value in this stub neither clamps it to the acceptable values nor saves the
        /// file, and BepInEx's entry does both.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    /// <summary>
    /// Reads "[Section]" and "Key = Value" lines from the file when it exists, and writes every bound
    /// entry back under its section with its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = new();

        /// <summary>
        /// saveOnInit is ignored here, so nothing is written until the first Bind, while BepInEx
        /// writes the file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string text = line.Trim();
                if (text.StartsWith('['))
                {
                    section = text.Trim('[', ']');
                }
                else if (!text.StartsWith('#') && text.Split('=', 2) is [string key, string value])
                {
                    fileValues[section + "." + key.Trim()] = value.Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new() { Value = defaultValue };
            if (fileValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (SystemException)
                {
                    // A value that does not parse as the entry's type leaves the default.
                }
            }

            entry.Value = (T)(configDescription.AcceptableValues?.Clamp(entry.Value) ?? entry.Value);
            entries.Add((section, key, configDescription.Description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Each entry gets only its description line here, while BepInEx also writes comment
            // lines with the setting's type and default value.
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(section =>
                section.SelectMany(e => new[] { "## " + e.Description, $"{e.Key} = {Convert.ToString(e.Value(), CultureInfo.InvariantCulture)}", "" })
                    .Prepend($"[{section.Key}]")));
        }
    }
}
