/*
 * Extension helpers: a deep copy made by a JSON round trip, and a conversion of HTML to plain text
 * that keeps block breaks.
 */
using System;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Newtonsoft.Json;
using ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling;
using System.Net;

namespace AlnoVio.Core.Extensions
{
    public static class ObjectExtensions
    {
        public static T CloneJson<T>(this T source)
        {
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            // Replace makes deserialization overwrite collections that a constructor already
            // filled, instead of adding to them.
            var deserializeSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source), deserializeSettings);
        }
        public static string ParseHtml(this string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }
            var result = html;
            // A CRLF is appended after each closing block tag and br. So two paragraphs "a" and
            // "b" come out as "a", CRLF, "b", CRLF rather than "ab"; "<br/>" without a space is
            // not matched.
            result = Regex.Replace(
                    result,
                    "(<(/h.|/p|/ul|/ol|/div|/hr|br /|/li|br|/blockquote)>)", "$&\r\n");
            var doc = new HtmlDocument();
            doc.LoadHtml(result);
            result = doc.DocumentNode.InnerText;
            // InnerText keeps entities such as &amp;, so they are decoded here.
            result = WebUtility.HtmlDecode(result);
            return result;
        }
    }
}
