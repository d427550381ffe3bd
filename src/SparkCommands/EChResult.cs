using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат закрытия чека
    /// </summary>
    [XmlRoot(ElementName = "ECh")]
    public class EChResult : CommandResultBase
    {
    }
}
