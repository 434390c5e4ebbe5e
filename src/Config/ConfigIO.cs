/*
 * Loads, saves and caches the single HeliConfig as indented JSON. The config path is resolved
 * once: the mod folder if a probe file can be written there, otherwise a folder under the user's
 * application-data directory, with Profiles created beside it. Current loads on first access, and
 * Load, Adopt and ResetToDefaults all replace the cached instance. A missing file is written out
 * with defaults; an unreadable one is copied to .corrupt and defaults are used in memory only.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace BetterHeliControls.Config
{
    public static class ConfigIO
    {
        public const string FileName = "BetterHeliControls.json";

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore, // tolerant of older schemas
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        private static string _path;
        private static HeliConfig _current;

        public static HeliConfig Current
        {
            get => _current ?? (_current = Load());
        }

        public static string ConfigPath
        {
            get
            {
                // Cached after the first call, so the writability probe and any fallback warning
                // happen once per run.
                if (_path != null) return _path;

                string preferred = Path.Combine(ModEntry.ModFolder, FileName);
                if (IsWritable(ModEntry.ModFolder))
                {
                    _path = preferred;
                }
                else
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "7DaysToDie", "BetterHeliControls");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, FileName);
                    Log.Warn("Mod folder is not writable; using " + _path);
                }
                return _path;
            }
        }

        public static string ProfilesDir
        {
            get
            {
                string dir = Path.Combine(Path.GetDirectoryName(ConfigPath) ?? ".", "Profiles");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string Serialize(object o) => JsonConvert.SerializeObject(o, Settings);
        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public static HeliConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    Log.Out("No config found; writing defaults.");
                    _current = new HeliConfig();
                    Save(_current);
                    return _current;
                }

                string json = File.ReadAllText(ConfigPath);
                // A file holding only null deserialises to null and is replaced with defaults.
                var cfg = JsonConvert.DeserializeObject<HeliConfig>(json, Settings) ?? new HeliConfig();
                Migrate(cfg);
                _current = cfg;
                Log.Out("Loaded config from " + ConfigPath);
                return _current;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to read config, falling back to defaults: " + ex.Message);
                // The broken file is copied, not moved, and stays in place until a later save
                // overwrites it.
                TryBackupCorrupt();
                _current = new HeliConfig();
                return _current;
            }
        }

        public static void Save(HeliConfig cfg = null)
        {
            cfg = cfg ?? _current;
            if (cfg == null) return;
            try
            {
                // Writing to a temporary file first means a failed serialise or write leaves the
                // existing config untouched.
                string tmp = ConfigPath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(cfg, Settings));
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                File.Move(tmp, ConfigPath);
                Log.Out("Saved config to " + ConfigPath);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save config: " + ex.Message);
            }
        }

        /// <summary>Adopt an externally-built config (the UI's working copy) and persist it.</summary>
        public static void Adopt(HeliConfig cfg)
        {
            if (cfg == null) return;
            _current = cfg;
            // Clears any manual variants this instance has cached, so they are rebuilt from its
            // current settings.
            cfg.InvalidateModelCache();
            Save(cfg);
        }

        public static void ResetToDefaults()
        {
            _current = new HeliConfig();
            Save(_current);
        }

        /// <summary>Runs the upgrade chain from whatever version is on disk to the current version.</summary>
        private static void Migrate(HeliConfig cfg)
        {
            if (cfg.ConfigVersion < 1)
            {
                cfg.ConfigVersion = 1;
            }
        }

        private static void TryBackupCorrupt()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    File.Copy(ConfigPath, ConfigPath + ".corrupt", overwrite: true);
            }
            catch { }
        }

        private static bool IsWritable(string dir)
        {
            try
            {
                string probe = Path.Combine(dir, ".writetest");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }
}
