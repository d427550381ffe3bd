using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Запрос статуса маркировки
    /// </summary>
    [XmlRoot(ElementName = "GetMarkSt")]
    public class GetMarkStCommand
    {

    }
}
