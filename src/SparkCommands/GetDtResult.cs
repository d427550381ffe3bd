using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат команды запроса даты и времени
    /// </summary>
    [XmlRoot(ElementName = "GetDT")]
    public class GetDtResult : CommandResultBase
    {
        /// <summary>
        /// Дата и время 
        /// </summary>
        [XmlAttribute(AttributeName = "DT")]
        public string Dt { get; set; }
    }
}
