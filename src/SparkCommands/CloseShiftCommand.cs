/*
 * Builds a CloseShift request with the attributes F and Print and four optional string elements.
 * Each element is left out when it is null or empty. Print defaults to 1. F has no check, but a
 * null F writes no attribute at all.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "CloseShift")]
	public class CloseShiftCommand
    {
		public CloseShiftCommand() { }

		[XmlAttribute(AttributeName = "F")]
		public string F { get; set; }

		[XmlElement(ElementName = "p1009")]
		public string P1009 { get; set; }
		public bool ShouldSerializeP1009()
		{
            return !string.IsNullOrEmpty(P1009);
		}

		[XmlElement(ElementName = "p1187")]
		public string P1187 { get; set; }
		public bool ShouldSerializeP1187()
		{
            return !string.IsNullOrEmpty(P1187);
		}

		[XmlElement(ElementName = "p1278")]
		public string P1278 { get; set; }
		public bool ShouldSerializeP1278()
		{
            return !string.IsNullOrEmpty(P1278);
		}

		[XmlElement(ElementName = "p1279")]
		public string P1279 { get; set; }
		public bool ShouldSerializeP1279()
		{
            return !string.IsNullOrEmpty(P1279);
		}

		[XmlAttribute(AttributeName = "Print")]
		public uint Print { get; set; } = 1;
    }
}
