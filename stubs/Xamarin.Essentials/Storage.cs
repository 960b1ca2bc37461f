// Stand-in for the Xamarin.Essentials package: Preferences and SecureStorage, kept in one JSON file
// (essentials.json in $FENROMEX_DATA_DIR, or in LocalApplicationData/FenroMex) so they last between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    static class EssentialsFile
    {
        static readonly object Lock = new object();

        static string FilePath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("FENROMEX_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroMex");
                return Path.Combine(dir, "essentials.json");
            }
        }

        static Dictionary<string, Dictionary<string, string>> Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, Dictionary<string, string>>();
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        }

        public static string Get(string section, string key)
        {
            lock (Lock)
            {
                return Load().TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;
            }
        }

        // A null value removes the key.
        public static void Set(string section, string key, string value)
        {
            lock (Lock)
            {
                var all = Load();
                if (!all.TryGetValue(section, out var values))
                    all[section] = values = new Dictionary<string, string>();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }
    }

    public static class Preferences
    {
        public static string Get(string key, string defaultValue) => EssentialsFile.Get("preferences", key) ?? defaultValue;

        public static bool Get(string key, bool defaultValue)
        {
            string value = EssentialsFile.Get("preferences", key);
            return value == null ? defaultValue : bool.Parse(value);
        }

        public static int Get(string key, int defaultValue)
        {
            string value = EssentialsFile.Get("preferences", key);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public static void Set(string key, string value) => EssentialsFile.Set("preferences", key, value);

        public static void Set(string key, bool value) => EssentialsFile.Set("preferences", key, value.ToString());

        public static void Set(string key, int value) => EssentialsFile.Set("preferences", key, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Secure values go into the same JSON file as preferences, under the section "secure", as
    /// plain text, whereas Xamarin.Essentials encrypts them with the platform keystore or keychain.
    /// </summary>
    public static class SecureStorage
    {
        public static Task<string> GetAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            // Answered on a worker thread, as the phone does.
            return Task.Run(() => EssentialsFile.Get("secure", key));
        }

        public static Task SetAsync(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            EssentialsFile.Set("secure", key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            bool found = EssentialsFile.Get("secure", key) != null;
            EssentialsFile.Set("secure", key, null);
            return found;
        }
    }
}
