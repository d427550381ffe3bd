/*
 * Reads a CntrlCdrw reply and adds a DRAWER attribute, parsed as an unsigned integer.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "CntrlCdrw")]
	public class CntrlCdrwResult : CommandResultBase
	{
		[XmlAttribute(AttributeName = "DRAWER")]
		public uint Drawer { get; set; }
	}
}
