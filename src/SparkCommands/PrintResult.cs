using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат печати данных 
    /// </summary>
    [XmlRoot(ElementName = "Print")]
    public class PrintResult : CommandResultBase
    {
    }
}
