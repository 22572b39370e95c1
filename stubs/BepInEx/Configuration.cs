// Stand-in for BepInEx.Configuration (BepInEx can't be had here): ConfigFile binding typed entries, reading an
// existing .cfg and writing it plainly ("[Section]", "# description", "key = value"), saving when a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Carries only the description text, unlike BepInEx's ConfigDescription, which also holds
    /// acceptable values and tags.
    /// </summary>
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Read(value, SettingType); }
            catch (Exception) { Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored: {value}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_Value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { m_Value = defaultValue; }

        public T Value
        {
            get => m_Value;
            // No acceptable-value clamping is applied and no SettingChanged event is raised here,
            // unlike BepInEx; the only effect of a changed value is the optional save.
            set
            {
                if (Equals(m_Value, value)) return;
                m_Value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(definition, out ConfigEntryBase had))
                return had as ConfigEntry<T> ?? throw new ArgumentException($"The setting {definition} is already bound as {had.SettingType.Name}");
            var e = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = e;
            if (!order.Contains(definition)) order.Add(definition);
            if (orphans.TryGetValue(definition, out string text)) { orphans.Remove(definition); Quiet(e, text); }
            if (SaveOnConfigSet) Save();
            return e;
        }

        void Quiet(ConfigEntryBase e, string text) { bool s = SaveOnConfigSet; SaveOnConfigSet = false; e.SetSerializedValue(text); SaveOnConfigSet = s; }

        /// <summary>
        /// Orphaned values kept from an earlier read are not cleared first and no ConfigReloaded
        /// event is raised, unlike BepInEx's Reload.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (!order.Contains(def)) order.Add(def);
                if (entries.TryGetValue(def, out ConfigEntryBase e)) Quiet(e, value);
                else orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigDefinition d in order.OrderBy(x => x.Section, StringComparer.Ordinal))
            {
                if (d.Section != section) { if (section != null) sb.AppendLine(); sb.AppendLine("[" + d.Section + "]"); section = d.Section; }
                sb.AppendLine();
                if (entries.TryGetValue(d, out ConfigEntryBase e))
                {
                    // Description lines are prefixed "# " where BepInEx writes "## ", and no
                    // header line naming the owning plugin is written.
                    foreach (string l in e.Description.Description.Split('\n')) if (l.Trim().Length > 0) sb.AppendLine("# " + l.Trim());
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {Write(e.DefaultValue, e.SettingType)}");
                    sb.AppendLine($"{d.Key} = {e.GetSerializedValue()}");
                }
                else sb.AppendLine($"{d.Key} = {orphans[d]}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t == typeof(float)) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
