using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Команда открытия выдвижной денежной стойки.
    /// </summary>
    [XmlRoot(ElementName = "OpenCdrw")]
    public class OpenCdrwCommand
    {
    }
}
