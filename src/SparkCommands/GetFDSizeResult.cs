using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Ответ на запрос объема памяти, занятого файлом данных фискального накопителя
    /// </summary>
    [XmlRoot(ElementName = "GetFDSize")]
    public class GetFDSizeResult : CommandResultBase
    {
        /// <summary>
        /// Объем памяти, занятого файлом данных фискального накопителя
        /// </summary>
        [XmlAttribute(AttributeName = "SIZE")]
        public uint Size { get; set; }
    }
}
