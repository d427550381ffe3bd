/*
 * Maps an AddDR reply onto the shared result attributes, with no fields of its own.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddDR")]
	public class AddDRResult : CommandResultBase
	{
	}
}
