/*
 * SaveItemMark has no request fields, so it serializes to an empty element, while the reply
 * carries one p2106 attribute.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot(ElementName = "SaveItemMark")]
    public class SaveItemMarkCommand { }

    [XmlRoot(ElementName = "SaveItemMark")]
    public class SaveItemMarkResult : CommandResultBase
    {
        [XmlAttribute(AttributeName = "p2106")]
        public string P2106 { get; set; }
    }
}
