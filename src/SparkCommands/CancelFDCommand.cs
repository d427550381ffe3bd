/*
 * Serializes to an empty CancelFD element that carries no data.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "CancelFD")]
	public class CancelFDCommand
	{
		public CancelFDCommand() { }
	}
}
