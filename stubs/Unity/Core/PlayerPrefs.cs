// Stand-in for Unity's engine: PlayerPrefs, kept in a JSON file in the data folder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, int> ints;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>Read again whenever the data folder changes (a new player or test).</summary>
        static Dictionary<string, int> Ints
        {
            get
            {
                if (ints != null && loadedFrom == FilePath) return ints;
                loadedFrom = FilePath;
                ints = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(FilePath)) : null;
                return ints ??= new Dictionary<string, int>();
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Ints.TryGetValue(key, out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Ints));
        }
    }
}
