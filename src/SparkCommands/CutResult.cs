using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат команды отрезки чека
    /// </summary>
    [XmlRoot(ElementName = "Cut")]
    public class CutResult : CommandResultBase
    {
    }
}
