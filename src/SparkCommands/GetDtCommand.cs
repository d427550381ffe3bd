using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    ///  Команда запроса даты и времени
    /// </summary>
    [XmlRoot(ElementName = "GetDT")]
    public class GetDtCommand
    {
    }
}
