/*
 * Has no members; XmlRoot names its XML root element "response".
 */
using System.Xml.Serialization;

namespace AlnoVio.Core.Services.Responses
{
    [XmlRoot(ElementName = "response")]
    public class EmptyResponse
    {
    }
}
