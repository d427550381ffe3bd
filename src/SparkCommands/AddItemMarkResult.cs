/*
 * Reads an AddItemMark reply: the shared result attributes plus a p2004 attribute that is kept as
 * raw text.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddItemMark")]
	public class AddItemMarkResult : CommandResultBase
	{
        [XmlAttribute(AttributeName = "p2004")]
        public string P2004 { get; set; }
	}
}
