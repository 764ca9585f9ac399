// Part of the package stand-ins: a key/value store kept as an XML file in the app's data folder, behind
// Plugin.Settings (CrossSettings) and Xamarin.Essentials Preferences.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AlnoVio.Stubs
{
    internal sealed class KeyValueFile
    {
        private static readonly object Lock = new object();
        private readonly string _fileName;

        public KeyValueFile(string fileName)
        {
            _fileName = fileName;
        }

        private string FilePath => Path.Combine(AppDataFolder.Path, _fileName);

        /// <summary>The stored value, or null when the key is absent.</summary>
        public string Get(string key)
        {
            lock (Lock)
            {
                return Find(Load(), key)?.Attribute("value")?.Value;
            }
        }

        public bool Contains(string key) => Get(key) != null;

        public void Set(string key, string value)
        {
            lock (Lock)
            {
                var doc = Load();
                var entry = Find(doc, key);
                if (entry == null)
                {
                    doc.Root.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
                }
                else
                {
                    entry.SetAttributeValue("value", value);
                }
                doc.Save(FilePath);
            }
        }

        public void Remove(string key)
        {
            lock (Lock)
            {
                var doc = Load();
                Find(doc, key)?.Remove();
                doc.Save(FilePath);
            }
        }

        private XDocument Load()
        {
            var path = FilePath;
            return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("settings"));
        }

        private static XElement Find(XDocument doc, string key) =>
            doc.Root.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
    }
}
