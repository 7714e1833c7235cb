/*
 * Builds a two-layer settings store. The constructor reads the shipped defaults and the user's
 * saved file into separate dictionaries. Lookups try the saved layer first and then the defaults.
 * SetProperty changes only the saved layer, and SaveProperties writes only that layer back to
 * disk. The typed getters all go through GetString, so a key missing from both layers reads as an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Torvobex
{
    /// <summary>
    /// Settings as key=value lines: the defaults in settings.cfg beside the exe, then the user's
    /// saved values in settings.cfg of ConfigDirectory, which win.
    /// </summary>
    internal class Config
    {
        private Dictionary<string, string> defaults;
        private Dictionary<string, string> saved;

        public Config()
        {
            defaults = ReadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "settings.cfg"));
            saved = ReadFile(Path.Combine(ConfigDirectory, "settings.cfg"));
            // An empty or missing IncomingFolder falls back to the Downloads folder in the user's
            // profile. The fallback goes into the defaults, so SaveProperties does not write it
            // unless it is also set with SetProperty.
            if (GetString("IncomingFolder").Length == 0)
            {
                defaults["IncomingFolder"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        public string ConfigDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppIdentity.GetAppName()); }
        }

        /// <summary>
        /// The key=value lines of a file; none when it is missing.
        /// </summary>
        internal static Dictionary<string, string> ReadFile(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int split = line.IndexOf('=');
                    // Testing split > 0 skips lines with no '=' and lines that start with it, so
                    // an empty key never enters. A later duplicate key overwrites the earlier one.
                    if (split > 0)
                    {
                        values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            return values;
        }

        public string GetString(string key)
        {
            // The saved dictionary serves as the lock for reads, writes and saving, so SetProperty
            // cannot change it while a lookup or a save is walking it.
            lock (saved)
            {
                string value;
                if (saved.TryGetValue(key, out value) || defaults.TryGetValue(key, out value))
                {
                    return value;
                }
                return "";
            }
        }

        public bool GetBool(string key)
        {
            return GetBool(key, false);
        }

        public bool GetBool(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetString(key), out value) ? value : defaultValue;
        }

        public int GetInt(string key)
        {
            // Throws when the value is empty or not a number, unlike GetBool, which falls back to
            // a default.
            return int.Parse(GetString(key));
        }

        public void SetProperty(string key, object value)
        {
            lock (saved)
            {
                saved[key] = Convert.ToString(value);
            }
        }

        public void SaveProperties()
        {
            Directory.CreateDirectory(ConfigDirectory);
            List<string> lines = new List<string>();
            lock (saved)
            {
                foreach (KeyValuePair<string, string> pair in saved)
                {
                    lines.Add(pair.Key + "=" + pair.Value);
                }
            }
            File.WriteAllLines(Path.Combine(ConfigDirectory, "settings.cfg"), lines);
        }
    }
}
