using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос операционных счетчиков фискального накопителя
    /// </summary>
    [XmlRoot(ElementName = "GetShStat")]
    public class GetShStatCommand
    {
        /// <remarks>Режим печати (значение не обязательно)</remarks>
        [XmlAttribute(AttributeName = "Mod")]
        public uint Mod { get; set; }

        /// <remarks>Печатать текущую смену <c>0</c> или прошлую смену <c>1</c> (значение не обязательно)</remarks>
        [XmlAttribute(AttributeName = "Print")]
        public uint Print { get; set; }
    }
}
