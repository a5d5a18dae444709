// Stand-in for MelonLoader, the mod loader the game runs under, which cannot be had here. Plain:
// it loads a mod as the loader does (create it, give it its logger, apply every Harmony patch in
// its assembly, call OnInitializeMelon), logs to the console, and keeps MelonPreferences as
// "[Category]" / "Key = value" lines in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace MelonLoader
{
    /// <summary>Names the mod class of an assembly, so the loader can find and create it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version)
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
        /// <summary>Every loaded mod, so <see cref="Melon{T}"/> can find its own.</summary>
        internal static readonly List<MelonMod> Loaded = new();

        /// <summary>Named after the mod's class until the loader names it from MelonInfo.</summary>
        protected MelonMod() => LoggerInstance = new MelonLogger.Instance(GetType().Name);

        public MelonLogger.Instance LoggerInstance { get; private set; }
        public Harmony HarmonyInstance { get; private set; } = null!;

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }

        public virtual void OnApplicationQuit()
        {
        }

        /// <summary>
        /// Loads the mod that the assembly names in its <see cref="MelonInfoAttribute"/>, as the
        /// loader does when it finds the mod's file.
        /// </summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo attribute.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(assembly.GetName().Name);
            Loaded.Add(mod);
            mod.HarmonyInstance.PatchAll(assembly);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class Melon<T> where T : MelonMod
    {
        public static T Instance => (T)MelonMod.Loaded.Find(m => m is T)!;
        public static MelonLogger.Instance Logger => Instance.LoggerInstance;
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");

            public void Error(string text) => Console.WriteLine($"[{_name}] ERROR: {text}");
        }
    }

    /// <summary>An event that hands its subscribers the old and the new value.</summary>
    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> _subscribers = new();

        public void Subscribe(Action<T1, T2> action) => _subscribers.Add(action);

        internal void Invoke(T1 a, T2 b)
        {
            foreach (var action in _subscribers.ToArray()) action(a, b);
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();

        /// <summary>Where the preferences live; the host may point it elsewhere.</summary>
        public static string FilePath { get; set; } = Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = Categories.Find(c => c.Identifier == identifier);
            if (category == null)
            {
                category = new MelonPreferences_Category(identifier);
                Categories.Add(category);
            }
            return category;
        }

        public static void Save()
        {
            var text = new StringBuilder();
            foreach (var category in Categories)
            {
                text.Append('[').Append(category.Identifier).AppendLine("]");
                foreach (var entry in category.Entries) text.Append(entry.Identifier).Append(" = ").AppendLine(entry.ValueText);
                text.AppendLine();
            }
            string? folder = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            if (folder != null) Directory.CreateDirectory(folder);
            File.WriteAllText(FilePath, text.ToString());
        }

        /// <summary>
        /// Reads the file again and applies each value that changed, as the loader does when it
        /// sees the file edited while the game runs.
        /// </summary>
        public static void Load()
        {
            var values = ReadFile();
            foreach (var category in Categories)
            {
                foreach (var entry in category.Entries)
                {
                    if (values.TryGetValue((category.Identifier, entry.Identifier), out string? text)) entry.ValueText = text;
                }
            }
        }

        /// <summary>Every value in the file, by category and key; empty when there is no file.</summary>
        internal static Dictionary<(string category, string key), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(FilePath)) return values;
            string? section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                int eq = line.IndexOf('=');
                if (section != null && eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim().Trim('"');
            }
            return values;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        /// <summary>Creates the entry, taking its value from the file when the file has one.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            if (MelonPreferences.ReadFile().TryGetValue((Identifier, identifier), out string? text)) entry.ValueText = text;
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        /// <summary>The value as the file holds it (invariant culture).</summary>
        internal abstract string ValueText { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;

        internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier)
        {
            _value = defaultValue;
        }

        /// <summary>Raised with the old and new value whenever the value changes.</summary>
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T old = _value;
                _value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }

        internal override string ValueText
        {
            get => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
            set
            {
                // A value the file cannot give as T leaves the entry as it was.
                try
                {
                    Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), value, true)
                        : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
                {
                }
            }
        }
    }
}
