// Stand-in for Xamarin.Essentials: Preferences (string, int and bool values), kept in a file of the app's data folder
// (EssentialsHost.AppDataDirectory), read and written on each call, so that a later start reads what an earlier one wrote.
using System.IO;
using System.Text.Json.Nodes;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        const string FileName = "xamarin.essentials.preferences.json";
        static readonly object s_lock = new object();

        public static string Get(string key, string defaultValue) => Read(key, defaultValue);

        public static int Get(string key, int defaultValue) => Read(key, defaultValue);

        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);

        public static void Set(string key, string value) => Write(key, value == null ? null : JsonValue.Create(value));

        public static void Set(string key, int value) => Write(key, JsonValue.Create(value));

        public static void Set(string key, bool value) => Write(key, JsonValue.Create(value));

        static string FilePath => Path.Combine(EssentialsHost.AppDataDirectory, FileName);

        // A value stored with another type reads as the default.
        static T Read<T>(string key, T defaultValue)
        {
            lock (s_lock)
                return Load()[key] is JsonValue value && value.TryGetValue(out T stored) ? stored : defaultValue;
        }

        // A null value removes the key.
        static void Write(string key, JsonNode value)
        {
            lock (s_lock)
            {
                JsonObject values = Load();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Directory.CreateDirectory(EssentialsHost.AppDataDirectory);
                string temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, values.ToJsonString());
                File.Move(temporary, FilePath, true);
            }
        }

        static JsonObject Load()
        {
            return File.Exists(FilePath) ? (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath)) : new JsonObject();
        }
    }
}
