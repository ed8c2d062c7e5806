// Stands in for MelonLoader's preferences and environment: categories of typed entries kept in a file under the user data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> categories = new Dictionary<string, MelonPreferences_Category>();
        // What the file held, by category and entry, for entries not (yet) created in this run.
        private static Dictionary<string, Dictionary<string, string>> saved;

        /// <summary>The file the preferences are kept in.</summary>
        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null, bool is_hidden = false, bool is_inlined = true)
        {
            if (categories.TryGetValue(identifier, out MelonPreferences_Category had)) return had;
            var category = new MelonPreferences_Category(identifier);
            categories[identifier] = category;
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
            => categories.TryGetValue(identifier, out MelonPreferences_Category category) ? category : null;

        /// <summary>Writes every entry, and whatever else the file held, back to the file.</summary>
        public static void Save()
        {
            var all = new Dictionary<string, Dictionary<string, string>>();
            foreach (var pair in Saved()) all[pair.Key] = new Dictionary<string, string>(pair.Value);
            foreach (MelonPreferences_Category category in categories.Values)
            {
                if (!all.TryGetValue(category.Identifier, out Dictionary<string, string> entries)) all[category.Identifier] = entries = new Dictionary<string, string>();
                foreach (MelonPreferences_Entry entry in category.Entries) entries[entry.Identifier] = entry.ValueText;
            }
            using (var w = new StreamWriter(FilePath))
            {
                foreach (var pair in all)
                {
                    w.WriteLine("[" + pair.Key + "]");
                    foreach (var entry in pair.Value) w.WriteLine(entry.Key + " = " + entry.Value);
                    w.WriteLine();
                }
            }
            saved = all;
        }

        /// <summary>The file's value for an entry, or null when it has none.</summary>
        internal static string SavedValue(string category, string entry)
            => Saved().TryGetValue(category, out Dictionary<string, string> entries) && entries.TryGetValue(entry, out string text) ? text : null;

        private static Dictionary<string, Dictionary<string, string>> Saved()
        {
            if (saved != null) return saved;
            // Kept only once the file was read, so a failed read is not remembered as an empty file.
            var read = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return saved = read;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2);
                    if (!read.TryGetValue(name, out current)) read[name] = current = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return saved = read;
        }
    }

    public class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        internal string Identifier { get; }
        internal IReadOnlyList<MelonPreferences_Entry> Entries => entries;

        /// <summary>A new entry: the file's value when it holds one this type can read, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false, bool dont_save_default = false, object validator = null, string oldIdentifier = null)
        {
            MelonPreferences_Entry<T> had = GetEntry<T>(identifier);
            if (had != null) return had;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            string text = MelonPreferences.SavedValue(Identifier, identifier);
            if (text != null)
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
        {
            foreach (MelonPreferences_Entry entry in entries) if (entry.Identifier == identifier) return entry as MelonPreferences_Entry<T>;
            return null;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        private protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        internal string Identifier { get; }

        /// <summary>The value as the file keeps it.</summary>
        internal abstract string ValueText { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) { Value = value; }

        public T Value { get; set; }

        internal override string ValueText
            => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string userData = Path.Combine(Environment.CurrentDirectory, "UserData");

        /// <summary>The user data folder; it is made when first asked for, and a host may point it elsewhere.</summary>
        public static string UserDataDirectory
        {
            get { Directory.CreateDirectory(userData); return userData; }
            set { userData = value; }
        }
    }
}
