using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат команды открытия выдвижной денежной стойки
    /// </summary>
    [XmlRoot(ElementName = "OpenCdrw")]
    public class OpenCdrwResult : CommandResultBase
    {
    }
}
