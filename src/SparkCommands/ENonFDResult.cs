using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат закрытия нефискального чека
    /// </summary>
    [XmlRoot(ElementName = "ENonFD")]
    public class ENonFDResult : CommandResultBase
    {
    }
}
