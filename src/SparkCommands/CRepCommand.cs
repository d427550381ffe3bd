/*
 * Builds a CRep request whose Print attribute is written as 1 unless changed.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "CRep")]
	public class CRepCommand
	{
		[XmlAttribute(AttributeName = "Print")]
		public uint Print { get; set; } = 1;
	}
}
