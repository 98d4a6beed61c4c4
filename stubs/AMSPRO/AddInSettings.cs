// Stand-in for the host program's API (namespace AMSPRO): the host's settings store for one
// add-in, a JSON file of key/value pairs in the user's application-data folder. It is not the
// host program.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AMSPRO
{
    public sealed class AddInSettings : IAddInSettings
    {
        private readonly Dictionary<string, JToken> values = new Dictionary<string, JToken>(StringComparer.Ordinal);

        /// <summary>The store of one add-in; an existing file is read at once.</summary>
        public AddInSettings(string addInName, string folder = null)
        {
            FilePath = Path.Combine(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AMSPRO", "AddIns"),
                addInName + ".settings.json");
            if (File.Exists(FilePath))
                foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties()) values[p.Name] = p.Value;
        }

        public string FilePath { get; }

        public T Get<T>(string key, T defaultValue)
        {
            JToken token;
            if (!values.TryGetValue(key, out token) || token.Type == JTokenType.Null) return defaultValue;
            try { return token.ToObject<T>(); }
            catch (Exception) { return defaultValue; }
        }

        public bool TryGet(string key, out string value)
        {
            JToken token;
            value = values.TryGetValue(key, out token) && token.Type != JTokenType.Null
                ? (token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None)) : null;
            return value != null;
        }

        public void Set<T>(string key, T value) => values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var o = new JObject();
            foreach (var kv in values) o[kv.Key] = kv.Value;
            File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
        }
    }
}
