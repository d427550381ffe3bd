using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса статуса версии ККТ
    /// </summary>
    [XmlRoot(ElementName = "GetVerKKT")]
    public class GetVerKKTResult:CommandResultBase
    {
        /// <summary>
        /// Имя родителя прошивки
        /// 0 - dt
        /// 1 - spark1
        /// </summary>
        [XmlAttribute(AttributeName = "NAME")]
        public string Name { get; set; }
        /// <summary>
        /// Имя устройства 
        /// </summary>
        [XmlElement(ElementName = "ID")]
        public string Id { get; set; }

        /// <summary>
        /// Код модели ПТК ККТ
        /// </summary>
        [XmlElement(ElementName = "MODEL")]
        public PrinterModel Model { get; set; }
        /// <summary>
        /// Версия прошивки ККТ
        /// </summary>
        [XmlElement(ElementName = "VER")]
        public string Ver { get; set; }
        /// <summary>
        /// Контрольная сумма установленной прошивки
        /// </summary>
        [XmlElement(ElementName = "CRC32")]
        public string Crc32 { get; set; }
    }
}
