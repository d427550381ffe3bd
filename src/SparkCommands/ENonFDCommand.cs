using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Закрыть оообычный нефискальный чек
    /// </summary>
    [XmlRoot(ElementName = "ENonFD")]
    public class ENonFDCommand
    {
    }
}
