/*
 * Holds a remembered probe and converts it to and from one line of tab-separated Name=value pairs:
 * Serialize writes all seven fields, and the two-argument constructor reads them back, requiring
 * Id, Name and Address and treating the rest as optional. KeyFor builds a key string for a
 * numbered slot, which the parsing constructor stores in Key. AliasOrName and ToString choose
 * display text, preferring a non-blank alias.
 */
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Models
{
    public class KnownProbe
    {
        public string Key { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public bool IsLe { get; set; }
        public DateTime? LastUsed { get; set; }

        public string Alias { get; set; }

        public string Color { get; set; }

        public bool HasColorAssigned => !String.IsNullOrWhiteSpace(Color);

        /// <summary>
        /// Builds a probe directly, so Key, LastUsed, Alias and Color stay null.
        /// </summary>
        public KnownProbe(Guid id, string name, string address, bool isLe)
        {
            Id = id;
            Name = name;
            Address = address;
            IsLe = isLe;
        }

        public KnownProbe(string key, string data)
        {
            Key = key;
            var args = new Dictionary<string, string>();
            foreach (var item in data.Split('\t'))
            {
                var parts = item.Split('=');
                // Add throws on a repeated name, and an entry without '=' throws on parts[1].
                args.Add(parts[0], parts[1]);
            }

            Id = Guid.Parse(args["Id"]);
            Name = args["Name"];
            Address = args["Address"];
            if (args.ContainsKey("IsLe"))
            {
                if (Boolean.TryParse(args["IsLe"], out bool val))
                {
                    IsLe = val;
                }
            }
            if (args.ContainsKey("LastUsed"))
            {
                // An unparsable or empty value, such as the empty text Serialize writes for a null
                // LastUsed, leaves LastUsed null.
                if (DateTime.TryParse(args["LastUsed"], out DateTime val))
                {
                    LastUsed = val;
                }
            }
            if (args.ContainsKey("Alias"))
            {
                Alias = args["Alias"];
            }
            if (args.ContainsKey("Color"))
            {
                Color = args["Color"];
            }
        }

        public string Serialize()
        {
            return String.Format(
                "Id={0}\tName={1}\tAddress={2}\tIsLe={3}\tLastUsed={4}\tAlias={5}\tColor={6}",
                Id,
                Name,
                Address,
                IsLe,
                LastUsed.ToString(),
                Alias,
                Color
            );
        }

        /// <summary>
        /// For example, 3 gives "known-probe:3".
        /// </summary>
        public static string KeyFor(int i)
        {
            return String.Format("known-probe:{0}", i);
        }

        public string AliasOrName()
        {
            if (String.IsNullOrWhiteSpace(Alias))
                return Name;
            return Alias;
        }

        public override string ToString()
        {
            if (String.IsNullOrWhiteSpace(Alias))
                return Name;
            // Alias "Kitchen" with Name "P1" gives "Kitchen (P1)".
            return $"{Alias} ({Name})";
        }
    }
}
