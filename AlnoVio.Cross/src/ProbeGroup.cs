/*
 * Titled list of known probes; the short name defaults to "A", and the constructor leaves Subtitle
 * unset.
 */
using System.Collections.Generic;
using AlnoVio.Core.Models;

namespace AlnoVio.Cross
{
    public class ProbeGroup : List<KnownProbe>
    {
        public string Title { get; set; }
        public string ShortName { get; set; }
        public string Subtitle { get; set; }
        public ProbeGroup(string title, string shortName = "A")
        {
            Title = title;
            ShortName = shortName;
        }
    }
}
