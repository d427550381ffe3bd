/*
 * Reads a CCh reply. CHECK, FD and FP arrive as attributes, and Kassa, DateFd, TimeFd and SumCk
 * arrive as child elements; the date and time are kept as strings.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "CCh")]
	public class CChResult : CommandResultBase
	{
		[XmlAttribute(AttributeName = "CHECK")]
		public uint Check { get; set; }

		[XmlAttribute(AttributeName = "FD")]
		public uint Fd { get; set; }

		[XmlAttribute(AttributeName = "FP")]
		public uint Fp { get; set; }

		[XmlElement(ElementName = "Kassa")]
		public string Kassa { get; set; }

		[XmlElement(ElementName = "DateFD")]
		public string DateFd { get; set; }

		[XmlElement(ElementName = "TimeFD")]
		public string TimeFd { get; set; }

		/// <summary>
		/// Parsed in invariant form, so a comma decimal separator in the reply makes
		/// deserialization throw.
		/// </summary>
		[XmlElement(ElementName = "SumCk")]
		public decimal SumCk { get; set; }
	}
}
