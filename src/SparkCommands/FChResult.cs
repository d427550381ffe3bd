using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат команды закрытия (скан)фискального документа 
    /// </summary>
    [XmlRoot(ElementName = "FCh")]
    public class FChResult : CChResult
    {
    }
}
