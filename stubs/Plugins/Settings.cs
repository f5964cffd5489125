// Stand-in for Plugin.Settings: values kept in a JSON file, so they last across runs.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, bool value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        /// <summary>Where the values are kept: the user's application data unless set.</summary>
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Prirenix", "settings.json");

        public static ISettings Current { get; } = new FileSettings();

        class FileSettings : ISettings
        {
            Dictionary<string, bool> Read() => File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(FilePath))
                : new Dictionary<string, bool>();

            /// <summary>
            /// Both methods ignore fileName and share one file, unlike Plugin.Settings, which keeps
            /// values stored under different file names apart.
            /// </summary>
            public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
            {
                bool value;
                return Read().TryGetValue(key, out value) ? value : defaultValue;
            }

            public bool AddOrUpdateValue(string key, bool value, string fileName = null)
            {
                var values = Read();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
                return true;
            }
        }
    }
}
