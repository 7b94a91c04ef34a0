/*
 * Stand-in for the framework's JSON serializer and file helper. The serializer hands on to
 * Newtonsoft.Json; JSON strings that look like dates stay strings unless the target type is a date.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Braroro.Elvovia.Libs.Serialization
{
    public enum JsonFormat
    {
        Indented,
        Unindented
    }

    public interface IJsonSerializer
    {
        string Serialize(object value, JsonFormat format = JsonFormat.Unindented);

        byte[] SerializeBytes(object value);

        T Deserialize<T>(string json);

        T Deserialize<T>(byte[] json);

        void SerializeFile(string path, object value, JsonFormat format);

        IEnumerable<KeyValuePair<string, object>> ReadFileSections(string path);
    }

    public class JsonNetSerializer : IJsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public string Serialize(object value, JsonFormat format = JsonFormat.Unindented) =>
            JsonConvert.SerializeObject(value, format == JsonFormat.Indented ? Formatting.Indented : Formatting.None, Settings);

        public byte[] SerializeBytes(object value) => Encoding.UTF8.GetBytes(this.Serialize(value));

        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public T Deserialize<T>(byte[] json) => this.Deserialize<T>(Encoding.UTF8.GetString(json));

        public void SerializeFile(string path, object value, JsonFormat format) => File.WriteAllText(path, this.Serialize(value, format));

        public IEnumerable<KeyValuePair<string, object>> ReadFileSections(string path) =>
            this.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }
}

namespace Braroro.Elvovia.Libs.IO
{
    public interface IFileHelper
    {
        bool FileExists(string path);

        string Combine(params string[] paths);

        string GetDirectoryName(string path);
    }

    public class FileHelper : IFileHelper
    {
        public bool FileExists(string path) => File.Exists(path);

        public string Combine(params string[] paths) => Path.Combine(paths);

        public string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    }
}
