/*
 * Builds the SCh request for XmlSerializer and reads its reply into SChResult. The constructor
 * with arguments sets the three always-written values and rejects any Print other than 0 or 1. The
 * optional string tags are set afterwards and are written only when non-null.
 */
using System;
using Resto.Front.Api.Spark130.FFD12.Plugin.Enums;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot(ElementName = "SCh")]
    public class SChCommand
    {
        /// <summary>
        /// XmlSerializer needs this constructor. It skips the Print check, so a value set later
        /// through the property is sent as is.
        /// </summary>
        public SChCommand() { }

        public SChCommand(uint p1054, uint p1055, uint print)
        {
            if (print != 0 && print != 1)
                throw new ArgumentException("A value must be 0 or 1.", "print");

            P1054 = p1054;
            P1055 = p1055;
            Print = print;
        }

        [XmlElement(ElementName = "p1054")]
        public uint P1054 { get; set; }

        [XmlElement(ElementName = "p1055")]
        public uint P1055 { get; set; }

        /// <summary>
        /// P1011 goes out as an attribute of SCh, not as a child element, and is left out when
        /// null.
        /// </summary>
        [XmlAttribute(AttributeName = "p1011")]
        public string P1011 { get; set; }

        [XmlElement(ElementName = "Print")]
        public uint Print { get; set; }

        /// <summary>
        /// Each ShouldSerialize method keeps its element out of the output when the string is null;
        /// an empty string is still written as an empty element.
        /// </summary>
        [XmlElement(ElementName = "p1117")]
        public string P1117 { get; set; }

        public bool ShouldSerializeP1117() { return P1117 != null; }

        [XmlElement(ElementName = "p1227")]
        public string P1227 { get; set; }

        public bool ShouldSerializeP1227() { return P1227 != null; }

        [XmlElement(ElementName = "p1228")]
        public string P1228 { get; set; }

        public bool ShouldSerializeP1228() { return P1228 != null; }

        [XmlElement(ElementName = "p1009")]
        public string P1009 { get; set; }

        public bool ShouldSerializeP1009() { return P1009 != null; }

        [XmlElement(ElementName = "p1187")]
        public string P1187 { get; set; }

        public bool ShouldSerializeP1187() { return P1187 != null; }

        [XmlElement(ElementName = "p1036")]
        public string P1036 { get; set; }

        public bool ShouldSerializeP1036() { return P1036 != null; }

        [XmlElement(ElementName = "p1125")]
        public string P1125 { get; set; }

        public bool ShouldSerializeP1125() { return P1125 != null; }
    }

    [XmlRoot(ElementName = "SCh")]
    public class SChResult : CommandResultBase
    {
    }
}
