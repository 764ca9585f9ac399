/*
 * Maps an error reply whose root is rsp. The query child echoes the md5 and deviceID attributes,
 * and the msg attribute of the err child becomes Error.Message. The hash check and media upload
 * replies also use the rsp root.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using System.Xml.Serialization;

    [XmlType(AnonymousType =true)]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "rsp", Namespace = "", IsNullable = true)]
    public class ErrorResponse
    {
        public ErrorResponseQuery query { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "err")]
        public ErrorResponseError Error { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public class ErrorResponseQuery
    {
        [XmlAttribute()]
        public string md5 { get; set; }
        
        [XmlAttribute()]
        public string deviceID { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public class ErrorResponseError
    {
        [XmlAttribute(AttributeName = "msg")]
        public string Message { get; set; }
    }
}
