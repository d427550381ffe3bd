using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Закрыть (скан)фискальный чек
    /// </summary>
    [XmlRoot(ElementName = "FCh")]
    public class FChCommand
    {
    }
}
