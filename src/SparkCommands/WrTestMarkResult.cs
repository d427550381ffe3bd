/*
 * Reply to WrTestMark. Its four root attributes are parsed as integers, so a non-integer value
 * makes deserialization fail and a missing one leaves 0. The numbers are kept as sent; no bits of
 * p2106 or p2109 are split out here.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("WrTestMark")]
    public class WrTestMarkResult : CommandResultBase
    {
        /// <summary>
        /// Структура ProhibitMode Режимы блокировки устройства (Если p2105 = 1, то p2106 = 1)
        /// </summary>
        [XmlAttribute("p2005")]
        public int P2005 { get; set; }

        /// <summary>
        /// Структура ProverkaMode Режимы проверки кодов маркировки (Если p2105 = 2, то p2106 = 2)
        /// </summary>
        [XmlAttribute("p2105")]
        public int P2105 { get; set; }

        /// <summary>
        /// (4 bit) Признак блокировки устройства
        /// </summary>
        [XmlAttribute("p2106")]
        public int P2106 { get; set; }

        /// <summary>
        /// (4 bit) Результат проверки кода маркировки
        /// </summary>
        [XmlAttribute("p2109")]
        public int P2109 { get; set; }
    }
}
