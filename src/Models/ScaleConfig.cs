/*
 * Holds the scale's serial-port, parsing, weight, UI, audit and tare-preset settings with their
 * defaults, and stores them as indented JSON. Load resolves a path through GetConfigFilePath,
 * reads and deserializes the file, and falls back to a default instance when the file is missing,
 * unreadable or holds null. Save writes the current instance to the same resolved path. Both take
 * the same static lock, so loads and saves inside one process don't interleave; because the lock
 * is reentrant, Load can call Save while holding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using NLog;

namespace WeighingScale.Models
{
    public class ScaleConfig
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by all instances, so every load and save in the process is serialized regardless
        /// of which object calls it.
        /// </summary>
        private static readonly object _fileLock = new object();

        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public int Parity { get; set; } = 0;
        public int StopBits { get; set; } = 1;
        public int Handshake { get; set; } = 0;
        public bool DtrEnable { get; set; } = true;
        public bool RtsEnable { get; set; } = true;

        public string Protocol { get; set; } = "GenericAscii";
        public string CustomRegex { get; set; } = "";
        public string Unit { get; set; } = "kg";
        public int DecimalPlaces { get; set; } = 3;
        public int StableDebounceCount { get; set; } = 3;

        public decimal MinWeightThreshold { get; set; } = 0.005m;
        public decimal MaxWeightCapacity { get; set; } = 30.0m;

        public int PollingIntervalMs { get; set; } = 200;
        public string Hotkey { get; set; } = "F11";
        public bool AutoPressEnter { get; set; } = true;

        public bool ShowFloatingWidget { get; set; } = true;
        public bool MirrorToPoleDisplay { get; set; } = true;
        public bool EnableAudioChime { get; set; } = true;
        public bool AutoAddOnStablePLU { get; set; } = false;

        public bool EnableAntiFraud { get; set; } = true;
        public int AuditLogRetentionDays { get; set; } = 10;

        /// <summary>
        /// Preset tare weights are in grams; TarePreset.TareKg divides by 1000, so 85.0 becomes
        /// 0.085 kg.
        /// </summary>
        public List<TarePreset> TarePresets { get; set; } = new List<TarePreset>
        {
            new TarePreset { Id = 1, Name = "Plastic Box (Small)", TareGrams = 25.0m, Shortcut = "Ctrl+1" },
            new TarePreset { Id = 2, Name = "Sweet Box (500g)", TareGrams = 50.0m, Shortcut = "Ctrl+2" },
            new TarePreset { Id = 3, Name = "Sweet Box (1kg)", TareGrams = 85.0m, Shortcut = "Ctrl+3" },
            new TarePreset { Id = 4, Name = "Paper Bag", TareGrams = 5.0m, Shortcut = "Ctrl+4" },
            new TarePreset { Id = 5, Name = "Glass Jar", TareGrams = 120.0m, Shortcut = "Ctrl+5" }
        };

        /// <summary>
        /// Looks in the executing assembly's folder for three file names in order and returns the
        /// first that exists. If none exists, it returns the first name so that a new file is
        /// created under it.
        /// </summary>
        public static string GetConfigFilePath()
        {
            try
            {
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string expectedPath = Path.Combine(pluginFolder, "configweighingscale.json");
                if (File.Exists(expectedPath)) return expectedPath;

                // Check WeighingScale.json
                string fallback1 = Path.Combine(pluginFolder, "WeighingScale.json");
                if (File.Exists(fallback1)) return fallback1;

                // Check config.json
                string fallback2 = Path.Combine(pluginFolder, "config.json");
                if (File.Exists(fallback2)) return fallback2;

                return expectedPath;
            }
            catch
            {
                // Reached only if resolving the assembly folder throws; it then points at a Plugin
                // subfolder of the application's base directory.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "configweighingscale.json");
            }
        }

        public static ScaleConfig Load()
        {
            lock (_fileLock)
            {
                try
                {
                    string configFile = GetConfigFilePath();
                    if (File.Exists(configFile))
                    {
                        string json = File.ReadAllText(configFile);
                        // Replace is needed because the initializer already fills TarePresets with
                        // five entries; with the default Reuse handling, the presets read from the
                        // file would be appended to them, duplicating entries.
                        var config = JsonConvert.DeserializeObject<ScaleConfig>(json, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                        // A file containing only the JSON literal null deserializes to null and
                        // falls through to the defaults.
                        if (config != null) return config;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged but not rethrown, so a malformed file still yields a
                    // working default configuration.
                    _logger.Error(ex, "Failed to load config.json for WeighingScale");
                }

                // Return default instance if missing or corrupted
                var defaultConfig = new ScaleConfig();
                // The path is resolved again here, so an existing but corrupt file is left
                // untouched and the defaults live only in memory.
                if (!File.Exists(GetConfigFilePath())) defaultConfig.Save(); // Auto-generate default config file, never over the user's
                return defaultConfig;
            }
        }

        public void Save()
        {
            lock (_fileLock)
            {
                try
                {
                    string configFile = GetConfigFilePath();
                    string dir = Path.GetDirectoryName(configFile);
                    // GetDirectoryName can return null or empty for a root or bare path, and in
                    // that case no directory is created.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                    // The whole file is overwritten with every public property of this instance.
                    File.WriteAllText(configFile, json);
                }
                catch (Exception ex)
                {
                    // A failed write is swallowed, so callers get no signal that their settings
                    // weren't stored.
                    _logger.Error(ex, "Failed to save config.json for WeighingScale");
                }
            }
        }
    }
}
