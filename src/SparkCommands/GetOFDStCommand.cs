using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос статуса обмена с ОФД
    /// </summary>
    [XmlRoot(ElementName = "GetOFDSt")]
    public class GetOFDStCommand
    {
    }
}
