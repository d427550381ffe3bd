using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Запрос состояния принтера
    /// </summary>
    [XmlRoot(ElementName = "GetPrnSt")]
    public class GetPrnStCommand
    {
    }
}
