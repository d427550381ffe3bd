/*
 * Reply to TestMarkFN with the same four root attributes as the TestMark reply, read as raw
 * strings; an attribute missing from the reply leaves its property null.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("TestMarkFN")]
    public class TestMarkFNResult : CommandResultBase
    {
        /// <summary>
        /// Длина кода в битах
        /// </summary>
        [XmlAttribute("p2004")]
        public string P2004 { get; set; }

        /// <summary>
        /// Длинный результат проверки
        /// </summary>
        [XmlAttribute("Rezult")]
        public string Rezult { get; set; }

        [XmlAttribute("LENGTH")]
        public string Length { get; set; }

        [XmlAttribute("Ext")]
        public string Ext { get; set; }
    }
}
