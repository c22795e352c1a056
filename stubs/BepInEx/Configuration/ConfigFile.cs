// Stand-in for BepInEx.Configuration.ConfigFile: settings bound from code and kept in a .cfg file
// of "[Section]" blocks, each setting with its "##"/"#" comments and a "Key = value" line.
// Keys found in the file but not bound are kept and written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin ownerMetadata;
        private bool disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), each Bind and each change of a value rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file for keys no Bind has claimed yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// The setting of that section and key: the existing one, or a new one holding the value read
        /// from the file (or the default).
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (ioLock)
            {
                ConfigEntryBase existing;
                if (entries.TryGetValue(configDefinition, out existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("The defined setting already exists with a different setting type - " + existing.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                string text;
                if (OrphanedEntries.TryGetValue(configDefinition, out text))
                {
                    bool was = disableSaving;
                    disableSaving = true;
                    try { entry.SetSerializedValue(text); }
                    finally { disableSaving = was; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (ioLock)
            {
                ConfigEntryBase e;
                entries.TryGetValue(new ConfigDefinition(section, key), out e);
                entry = e as ConfigEntry<T>;
                return entry != null;
            }
        }

        /// <summary>Reads the file again: bound settings take its values, other keys are kept aside.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                bool was = disableSaving;
                disableSaving = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                        ConfigDefinition def;
                        try { def = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }
                        ConfigEntryBase entry;
                        if (entries.TryGetValue(def, out entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { disableSaving = was; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every setting (and every kept unknown key) to the file, by section.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringWriter();
                // Every line ends in \n here, whatever the platform; BepInEx's own Save writes
                // through a StreamWriter without setting its line ending, so on Windows its file
                // gets \r\n line endings.
                sb.NewLine = "\n";
                if (ownerMetadata != null)
                {
                    sb.WriteLine("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                    sb.WriteLine("## Plugin GUID: " + ownerMetadata.GUID);
                    sb.WriteLine();
                }
                var items = entries.Select(kv => new { Def = kv.Key, Entry = kv.Value, Text = (string)null })
                    .Concat(OrphanedEntries.Select(kv => new { Def = kv.Key, Entry = (ConfigEntryBase)null, Text = kv.Value }));
                foreach (var section in items.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.WriteLine("[" + section.Key + "]");
                    foreach (var item in section.OrderBy(x => x.Def.Key, StringComparer.Ordinal))
                    {
                        sb.WriteLine();
                        if (item.Entry != null)
                        {
                            item.Entry.WriteDescription(sb);
                            sb.WriteLine(item.Def.Key + " = " + item.Entry.GetSerializedValue());
                        }
                        else sb.WriteLine(item.Def.Key + " = " + item.Text);
                    }
                    sb.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !disableSaving) Save();
        }
    }
}
