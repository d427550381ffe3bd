using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Ответ на запрос чтения разделов параметров ККТ
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamResult:CommandResultBase
    {
        /// <summary>
        /// Номер запрашиваемого раздела
        /// </summary>
        [XmlAttribute(AttributeName = "NAME")]
        public SectionType Name { get; set; }
    }
}
