using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос операционных счетчиков фискального накопителя
    /// </summary>
    [XmlRoot(ElementName = "GetFNStat")]
    public class GetFNStatCommand
    {
        /// <remarks>Режим печати (значение не обязательно)</remarks>
        [XmlAttribute(AttributeName = "Mod")]
        public uint Mod { get; set; }
    }
}
