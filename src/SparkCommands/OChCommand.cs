using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Закрыть операцию
    /// </summary>
    [XmlRoot(ElementName = "OCh")]
    public class OChCommand
    {
    }
}
