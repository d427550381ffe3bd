/*
 * Builds an AddTXT request with FN as an attribute and one Str element, which default to "000000"
 * and a single space.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddTXT")]
	public class AddTXTCommand
	{
        [XmlAttribute(AttributeName = "FN")]
        public string Fn { get; set; } = "000000";

		[XmlElement(ElementName = "Str")]
		public string Str { get; set; } = " ";
    }
}
