/*
 * Stand-in for the MelonLoader mod loader, which is not served by any registry. Only what the mod
 * calls, plus the loader's own part that the example and the tests play: Load finds a mod in an
 * assembly by its MelonInfo attribute and gives it its Info and logger. Preferences start with the
 * value that UserData/MelonPreferences.cfg holds under their category ("Name = value" lines below
 * "[Category]"), else with their default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Prints a mod's log lines to the console.</summary>
    public sealed class MelonLogger
    {
        private readonly string _name;

        public MelonLogger(string name)
        {
            _name = name;
        }

        public void Msg(string message)
        {
            Console.WriteLine("[" + _name + "] " + message);
        }

        public void Warning(string message)
        {
            Console.WriteLine("[" + _name + "] [WARNING] " + message);
        }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; private set; }
        public MelonLogger LoggerInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }

        /// <summary>The loader's part: the mod that the assembly's MelonInfo names, created, or null.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) return null;
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger(info.Name);
            return mod;
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = new MelonPreferences_Category(ReadSection(identifier));
            Categories[identifier] = category;
            return category;
        }

        /// <summary>The entry of that category and identifier, or null when there is none of type T.</summary>
        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier)
        {
            MelonPreferences_Category found;
            return Categories.TryGetValue(category, out found) ? found.GetEntry<T>(identifier) : null;
        }

        private static Dictionary<string, string> ReadSection(string section)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            string path = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (!File.Exists(path)) return values;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) inSection = line == "[" + section + "]";
                else if (inSection && line.Contains('=') && !line.StartsWith("#"))
                {
                    int equals = line.IndexOf('=');
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Trim('"');
                }
            }
            return values;
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _saved;
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>(StringComparer.Ordinal);

        internal MelonPreferences_Category(Dictionary<string, string> saved)
        {
            _saved = saved;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T> { Value = default_value };
            string text;
            if (_saved.TryGetValue(identifier, out text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries[identifier] = entry;
            return entry;
        }

        internal MelonPreferences_Entry<T> GetEntry<T>(string identifier)
        {
            object entry;
            return _entries.TryGetValue(identifier, out entry) ? entry as MelonPreferences_Entry<T> : null;
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the working directory.</summary>
        public static string UserDataDirectory
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "UserData"); }
        }
    }
}
