// Stand-in for MelonLoader: the mod base class and its info attribute, a logger that writes to the console, and
// preferences whose values come from UserData/MelonPreferences.cfg where that file sets them.
using System;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The author argument is dropped here, while MelonLoader's attribute keeps it as Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;

        internal MelonPreferences_Category(string identifier) { _identifier = identifier; }

        // The cfg is TOML: a [Category] line, then `Entry = value` lines (strings and key names in quotes).
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T> { Value = default_value };
            string file = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"), section = null;
            if (!File.Exists(file)) return entry;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == _identifier && line.Split('=', 2) is { Length: 2 } kv && kv[0].Trim() == identifier)
                {
                    string v = kv[1].Trim().Trim('"');
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), v) : (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
