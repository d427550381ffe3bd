/*
 * Total carries no data; serializing it gives an empty Total element.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("Total")]
    public class TotalCommand { }
}
