/*
 * Maps a fixed set of ten lowercase hex colors to names and back, and picks black or white text
 * for a background hex.
 */
namespace AlnoVio.Core.Helpers
{
    public static class ColorsHelper
    {
        /// <summary>
        /// For every listed hex x, GetColorHexByString(GetColorNameForHex(x)) returns x.
        /// </summary>
        public static string GetColorNameForHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return string.Empty;
            }
            // Matching is exact and case-sensitive: "#FF0000" is not found and comes back
            // unchanged, as does any unknown value; blank input gives an empty string.
            switch (hex)
            {
                case "#ff0000":
                    return "red";
                case "#ffffff":
                    return "white";
                case "#9b9b9b":
                    return "gray";
                case "#000000":
                    return "black";
                case "#ff7600":
                    return "orange";
                case "#0000ff":
                    return "blue";
                case "#00ff00":
                    return "green";
                case "#ff80e3":
                    return "pink";
                case "#8800ff":
                    return "purple";
                case "#ffec00":
                    return "yellow";
                default:
                    return hex;
            }
        }
        public static string GetColorHexByString(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }
            // Names are the inverse of the table above; an unknown or differently cased name is
            // returned as given.
            switch (name)
            {
                case "red":
                    return "#ff0000";
                case "white":
                    return "#ffffff";
                case "gray":
                    return "#9b9b9b";
                case "black":
                    return "#000000";
                case "orange":
                    return "#ff7600";
                case "blue":
                    return "#0000ff";
                case "green":
                    return "#00ff00";
                case "pink":
                    return "#ff80e3";
                case "purple":
                    return "#8800ff";
                case "yellow":
                    return "#ffec00";
                default:
                    return name;
            }
        }
        /// <summary>
        /// Only black and red backgrounds get white text; every other value, including blank or
        /// uppercase hex, gets black.
        /// </summary>
        public static string GetForegroundColorForHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return "black";
            }
            if (hex == "#000000" || hex == "#ff0000")
            {
                return "white";
            }
            return "black";
        }
    }
}
