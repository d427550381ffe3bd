using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Чтение параметров ККТ   
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamCommand
    {
        /// <summary>
        /// Номер раздела
        /// </summary>
        [XmlElement(ElementName = "SEC")]
        public SectionType Sec { get; set; }
    }
}
