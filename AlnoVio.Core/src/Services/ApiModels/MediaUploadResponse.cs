/*
 * Reads an upload reply rooted at rsp, taking the text of the media element and the stat attribute
 * as strings.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "rsp")]
    public class MediaUploadResponse
    {
        public string media { get; set; }

        [XmlAttribute()]
        public string stat { get; set; }
    }
}
