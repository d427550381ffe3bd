/*
 * Builds TestMarkFN, which sends only the hex marking code, in a p2000 element, for checking.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("TestMarkFN")]
    public class TestMarkFNCommand
    {
        /// <summary>
        /// Needed by XmlSerializer; P2000 stays null.
        /// </summary>
        public TestMarkFNCommand() { }

        /// <param name="p2000">штриход код в HEX</param>
        public TestMarkFNCommand(string p2000)
        {
            P2000 = p2000;
        }

        /// <summary>
        /// штриход код в HEX
        /// </summary>
        [XmlElement("p2000")]
        public string P2000 { get; set; }
    }
}
