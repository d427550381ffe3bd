/*
 * Builds the SetCashier request, with every value as an attribute of one element, and reads the
 * reply into SetCashierResult.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot(ElementName = "SetCashier")]
    public class SetCashierCommand
    {
        public SetCashierCommand() { }

        public SetCashierCommand(string p1021)
        {
            P1021 = p1021;
        }

        [XmlAttribute(AttributeName = "p1021")]
        public string P1021 { get; set; }

        /// <summary>
        /// ИНН кассира
        /// </summary>
        [XmlAttribute(AttributeName = "p1203")]
        public string P1203 { get; set; }

        public bool ShouldSerializeP1203() { return P1203 != null; }

        /// <summary>
        /// Neither constructor sets keep, so it is written as 0 unless assigned.
        /// </summary>
        [XmlAttribute(AttributeName = "keep")]
        public uint keep { get; set; }
    }

    [XmlRoot(ElementName = "SetCashier")]
    public class SetCashierResult : CommandResultBase { }
}
