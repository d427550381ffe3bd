using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат закрытия операции
    /// </summary>
    [XmlRoot(ElementName="OCh")]
    public class OChResult : CommandResultBase
    {
    }
}
