using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса фискального документа
    /// </summary>
    [XmlRoot(ElementName = "GetFDocFull")]
    public class GetFDocFullResult : CommandResultBase
    {
    }
}
