/*
 * Builds the SCorB request. The constructor sets three uint values and a required P1174Tag, checks
 * that Print is 0 or 1 and defaults it to 1. The optional string elements are written only when
 * non-null. P1174Tag and P1174TagFFD12 share one XML shape: a p1174 element holding p1179 and
 * p1178 children.
 */
using System;
using Resto.Front.Api.Spark130.FFD12.Plugin.Enums;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot(ElementName = "SCorB")]
    public class SCorBCommand
    {
        /// <summary>
        /// XmlSerializer uses this constructor. A command built this way has P1174 null, so no
        /// p1174 element is written, and Print is 0.
        /// </summary>
        public SCorBCommand() { }

        public SCorBCommand(uint p1054, uint p1055, uint p1173, P1174Tag p1174, uint print = 1)
        {
            if (print != 0 && print != 1)
                throw new ArgumentException("A value must be 0 or 1.", "print");

            P1054 = p1054;
            P1055 = p1055;
            P1173 = p1173;
            // A null tag is rejected here, so a command built through this constructor always
            // carries p1174.
            P1174 = p1174 ?? throw new ArgumentNullException("p1174");
            Print = print;
        }

        /// <summary>
        /// Unlike SCh, Print is an attribute of the root element here, for example &lt;SCorB
        /// Print="1"&gt;.
        /// </summary>
        [XmlAttribute(AttributeName = "Print")]
        public uint Print { get; set; }

        [XmlElement(ElementName = "p1054")]
        public uint P1054 { get; set; }

        [XmlElement(ElementName = "p1055")]
        public uint P1055 { get; set; }

        [XmlElement(ElementName = "p1173")]
        public uint P1173 { get; set; }

        [XmlElement(ElementName = "p1174")]
        public P1174Tag P1174 { get; set; } 

        [XmlElement(ElementName = "p1008")]
        public string P1008 { get; set; }

        public bool ShouldSerializeP1008() { return P1008 != null; }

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
    }

    public class P1174Tag
    {
        public P1174Tag() { }

        /// <summary>
        /// Both strings are stored without checks, and a null one is simply omitted from the p1174
        /// element.
        /// </summary>
        public P1174Tag(string p1179, string p1178)
        {
            P1179 = p1179;
            P1178 = p1178;
        }

        [XmlElement(ElementName = "p1179")]
        public string P1179 { get; set; }

        [XmlElement(ElementName = "p1178")]
        public string P1178 { get; set; }
    }

    public class P1174TagFFD12
    {
        public P1174TagFFD12() { }

        public P1174TagFFD12(string p1179, string p1178)
        {
            P1179 = p1179;
            P1178 = p1178;
        }

        [XmlElement(ElementName = "p1179")]
        public string P1179 { get; set; }

        [XmlElement(ElementName = "p1178")]
        public string P1178 { get; set; }
    }

    [XmlRoot(ElementName = "SCorB")]
    public class SCorBResult : CommandResultBase { }
}
