// Stand-in for UnityEngine.PlayerPrefs (Unity engine): the keys are kept in PlayerPrefs.json under
// Application.persistentDataPath, read on first use and written on each change.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static string loadedFrom;
        static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        // The values of the current data folder (read again if the folder changes).
        static Dictionary<string, object> Values
        {
            get
            {
                var file = FilePath;
                if (values == null || loadedFrom != file)
                {
                    values = File.Exists(file)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file), ReadSettings) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                    loadedFrom = file;
                }
                return values;
            }
        }

        /// <summary>
        /// Unity keeps changes in memory until Save or a normal quit; here each Set, and DeleteAll,
        /// rewrites the whole file through a temporary file that is moved over the old one.
        /// </summary>
        static void Set(string key, object value)
        {
            lock (gate) { Values[key] = value; Write(); }
        }

        static void Write()
        {
            var file = FilePath;
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(Values, Formatting.Indented));
            File.Move(temp, file, true);
        }

        public static void SetInt(string key, int value) => Set(key, (long)value);
        public static void SetFloat(string key, float value) => Set(key, (double)value);

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is double d ? (float)d : defaultValue;
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }



        public static void DeleteAll()
        {
            lock (gate) { Values.Clear(); Write(); }
        }

        public static void Save()
        {
            lock (gate) Write();
        }
    }
}
