/*
 * Maps an AddItemMarkA reply onto the shared result attributes only.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddItemMarkA")]
	public class AddItemMarkAResult : CommandResultBase
	{
	}
}
