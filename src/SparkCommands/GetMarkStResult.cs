using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса статуса маркировки
    /// </summary>
    [XmlRoot(ElementName = "GetMarkSt")]
    public class GetMarkStResult : CommandResultBase
    {
    }
}
