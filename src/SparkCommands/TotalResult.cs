/*
 * Reply to Total. Unlike the mark replies, its values arrive as child elements and are parsed into
 * numbers, so a non-numeric value makes deserialization fail.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("Total")]
    public class TotalResult : CommandResultBase
    {
        /// <summary>
        /// Номер чека с начала смены 
        /// </summary>
        [XmlElement("Npr")]
        public uint Npr { get; set; }

        /// <summary>
        /// Сумма чека без округления 
        /// </summary>
        [XmlElement("Sum")]
        public decimal Sum { get; set; }
        /// <summary>
        /// Сумма чека после округления
        /// </summary>
        [XmlElement("RoundSum")]
        public decimal RoundSum { get; set; }

        /// <summary>
        /// Общая сумма скидок\надбавок по чеку
        /// </summary>
        [XmlElement("Discount")]
        public decimal Discount { get; set; }
    }
}
