using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос типа документа ККМ
    /// </summary>
    [XmlRoot(ElementName = "GetDocStat")]
    public class GetDocStatCommand
    {
    }
}
