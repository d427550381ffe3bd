/*
 * Reply to TestMark. The check results come back as attributes of the root element and are kept as
 * raw strings, so any parsing of length or result codes is left to the caller.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("TestMark")]
    public class TestMarkResult : CommandResultBase
    {
        /// <summary>
        /// Длина кода в битах
        /// </summary>
        [XmlAttribute("p2004")]
        public string p2004 { get; set; }

        /// <summary>
        /// Длинный результат проверки
        /// </summary>
        [XmlAttribute("Rezult")]
        public string Rezult { get; set; }
              
        [XmlAttribute("LENGTH")]
        public string LENGTH { get; set; }
        
        [XmlAttribute("Ext")]
        public string Ext { get; set; }
    }
}
