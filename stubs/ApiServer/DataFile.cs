// Server replacement (stand-in for the account server): reads the account's definitions from its data
// file (data.json beside this file), again whenever the file changes, so an edit shows at the next sync.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlnoVio.Stubs.ApiServer
{
    public class DataFile
    {
        private readonly object _lock = new object();
        private DateTime _stamp;
        private long _length = -1;
        private JsonObject _data;

        public DataFile(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
        }

        public string Path { get; }

        /// <summary>A fresh copy of the file's root object (callers may change it).</summary>
        public JsonObject Load()
        {
            lock (_lock)
            {
                var info = new FileInfo(Path);
                if (_data == null || info.LastWriteTimeUtc != _stamp || info.Length != _length)
                {
                    _data = (JsonObject)JsonNode.Parse(File.ReadAllText(Path),
                        documentOptions: new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    _stamp = info.LastWriteTimeUtc;
                    _length = info.Length;
                }
                return (JsonObject)_data.DeepClone();
            }
        }

        /// <summary>The key of a section: a short hash of its content, so it changes when the section does.</summary>
        public static string Key(JsonNode section)
        {
            var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(section?.ToJsonString() ?? "null"));
            return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
        }
    }
}
