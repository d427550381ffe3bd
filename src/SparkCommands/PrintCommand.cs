using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Печать данных
    /// </summary>
    [XmlRoot(ElementName = "Print")]
    public class PrintCommand
    {
    }
}
