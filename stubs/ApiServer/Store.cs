// Server replacement (stand-in for the account server): keeps every body the app posts, one file per
// entry under {store}/{kind}/NNNNNN.json, and uploaded files under {store}/files/{path}.
using System.Text.Json.Nodes;

namespace AlnoVio.Stubs.ApiServer
{
    public class Store
    {
        private readonly object _lock = new object();

        public Store(string dir)
        {
            Dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(Dir);
        }

        public string Dir { get; }

        /// <summary>Saves one entry of a kind and gives its sequence number (1, 2, ...).</summary>
        public int Add(string kind, JsonNode body)
        {
            lock (_lock)
            {
                var dir = Path.Combine(Dir, kind);
                Directory.CreateDirectory(dir);
                var seq = Directory.GetFiles(dir, "*.json").Length + 1;
                File.WriteAllText(Path.Combine(dir, $"{seq:D6}.json"), body?.ToJsonString() ?? "null");
                return seq;
            }
        }

        /// <summary>Entries of a kind in the order they came, with their sequence numbers.</summary>
        public IList<(int Seq, JsonNode Body)> All(string kind)
        {
            lock (_lock)
            {
                var dir = Path.Combine(Dir, kind);
                if (!Directory.Exists(dir))
                    return new List<(int, JsonNode)>();
                return Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => (int.Parse(Path.GetFileNameWithoutExtension(f)), JsonNode.Parse(File.ReadAllText(f))))
                    .ToList();
            }
        }

        public IList<string> Kinds()
        {
            lock (_lock)
            {
                return Directory.GetDirectories(Dir).Select(Path.GetFileName).OrderBy(k => k).ToList();
            }
        }

        /// <summary>Writes an uploaded file under files/; the relative path is kept, ".." segments are dropped.</summary>
        public string SaveFile(string relativePath, byte[] data)
        {
            var full = FilePath(relativePath);
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, data);
            }
            return full;
        }

        public byte[] ReadFile(string relativePath)
        {
            var full = FilePath(relativePath);
            return File.Exists(full) ? File.ReadAllBytes(full) : null;
        }

        public IList<string> Files()
        {
            var root = Path.Combine(Dir, "files");
            if (!Directory.Exists(root))
                return new List<string>();
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).OrderBy(f => f).ToList();
        }

        private string FilePath(string relativePath)
        {
            var parts = (relativePath ?? "").Split('/', '\\')
                .Where(p => p.Length > 0 && p != "." && p != "..")
                .Select(p => string.Concat(p.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
            return Path.Combine(new[] { Dir, "files" }.Concat(parts).ToArray());
        }
    }
}
