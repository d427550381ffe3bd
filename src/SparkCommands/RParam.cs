/*
 * Declares the XmlSerializer targets for the device's RParam replies. Every reply class here uses
 * the same RParam root element and derives from RParamResult, and each one exposes a different set
 * of child elements as properties. Because the root name is shared, the XML alone cannot tell
 * which class fits, so the caller must pick the type that matches the parameter group it asked
 * for. Helper classes carry the repeating shapes: HeaderLine holds text with an FN attribute, and
 * TaxesData with TaxEntry holds up to ten VAL/NAME pairs. Elements absent from a reply leave the
 * property at its default, null for strings and 0 for numbers.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// The uint properties (RegNo, P1205, P1057, P1062, WorkMode, ExtWorkMode) are parsed as
    /// numbers, so their text must be an unsigned integer or deserialization of the whole reply
    /// fails. The string properties keep the raw text unchanged.
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamRegResult : RParamResult
    {
        [XmlElement(ElementName = "RegNo")]
        public uint RegNo { get; set; }
        /// <summary>
        /// FD and DT are kept as raw strings, so any number or date parsing is left to the code
        /// that reads them.
        /// </summary>
        [XmlElement(ElementName = "FD")]
        public string FD { get; set; }
        [XmlElement(ElementName = "DT")]
        public string DT { get; set; }
        [XmlElement(ElementName = "p1205")]
        public uint P1205 { get; set; }
        [XmlElement(ElementName = "p1101")]
        public string P1101 { get; set; }
        [XmlElement(ElementName = "p1013")]
        public string P1013 { get; set; }
        [XmlElement(ElementName = "p1188")]
        public string P1188 { get; set; }
        [XmlElement(ElementName = "p1189")]
        public string P1189 { get; set; }
        [XmlElement(ElementName = "p1190")]
        public string P1190 { get; set; }
        [XmlElement(ElementName = "p1209")]
        public string P1209 { get; set; }
        [XmlElement(ElementName = "p1037")]
        public string P1037 { get; set; }
        [XmlElement(ElementName = "p1018")]
        public string P1018 { get; set; }
        [XmlElement(ElementName = "p1048")]
        public string P1048 { get; set; }
        [XmlElement(ElementName = "p1009")]
        public string P1009 { get; set; }
        [XmlElement(ElementName = "p1187")]
        public string P1187 { get; set; }
        [XmlElement(ElementName = "p1017")]
        public string P1017 { get; set; }
        [XmlElement(ElementName = "p1046")]
        public string P1046 { get; set; }
        [XmlElement(ElementName = "p1036")]
        public string P1036 { get; set; }
        [XmlElement(ElementName = "p1117")]
        public string P1117 { get; set; }
        [XmlElement(ElementName = "p1060")]
        public string P1060 { get; set; }
        /// <summary>
        /// The last four properties are uint, so a missing element gives 0, which cannot be told
        /// apart from an explicit 0 in the reply.
        /// </summary>
        [XmlElement(ElementName = "p1057")]
        public uint P1057 { get; set; }
        [XmlElement(ElementName = "p1062")]
        public uint P1062 { get; set; }
        [XmlElement(ElementName = "WorkMode")]
        public uint WorkMode { get; set; }
        [XmlElement(ElementName = "ExtWorkMode")]
        public uint ExtWorkMode { get; set; }
    }

    /// <summary>
    /// Paper, Width and Length are int while PrBaudrate and Font stay strings, so a baud rate such
    /// as "115200" comes back as text rather than a number.
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamPrintResult : RParamResult
    {
        [XmlElement(ElementName = "Model")]
        public string Model { get; set; }
        [XmlElement(ElementName = "PrBaudrate")]
        public string PrBaudrate { get; set; }
        [XmlElement(ElementName= "Paper")]
        public int Paper { get; set; }
        [XmlElement(ElementName = "Width")]
        public int Width { get; set; }
        [XmlElement(ElementName = "Font")]
        public string Font { get; set; }
        [XmlElement(ElementName = "Length")]
        public int Length { get; set; }
        /// <summary>
        /// Prst and PrstTime are unsigned, so a negative value in the reply cannot be stored and
        /// makes deserialization fail.
        /// </summary>
        [XmlElement(ElementName = "Prst")]
        public uint Prst { get; set; }
        [XmlElement(ElementName = "PrstTime")]
        public uint PrstTime { get; set; }
    }

    /// <summary>
    /// Each address is a string paired with an int port, for example AddrOFD with PortOFD, and a
    /// reply that omits a port yields 0 for it.
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamLanResult : RParamResult
    {
        [XmlElement(ElementName = "TCPIP")]
        public string TcpIp { get; set; }
        [XmlElement(ElementName = "NetMask")]
        public string NetMask { get; set; }
        [XmlElement(ElementName = "PortKKT")]
        public int PortKkt { get; set; }
        [XmlElement(ElementName = "DNS")]
        public string Dns { get; set; }
        [XmlElement(ElementName = "Gateway")]
        public string Gateway { get; set; }
        [XmlElement(ElementName = "AddrOFD")]
        public string AddrOfd { get; set; }
        [XmlElement(ElementName = "PortOFD")]
        public int PortOfd { get; set; }
        [XmlElement(ElementName = "AddrOISM")]
        public string AddrOism { get; set; }
        [XmlElement(ElementName = "PortOISM")]
        public int PortOism { get; set; }
        [XmlElement(ElementName = "AddrOKP")]
        public string AddrOkp { get; set; }
        [XmlElement(ElementName = "PortOKP")]
        public int PortOkp { get; set; }
        /// <summary>
        /// ExtOFDCl and both timeouts are uint and are read as whole numbers with no unit
        /// conversion here.
        /// </summary>
        [XmlElement(ElementName = "ExtOFDCl")]
        public uint ExtOfdCl { get; set; }
        [XmlElement(ElementName = "TimeoutFN")]
        public uint TimeoutFn { get; set; }
        [XmlElement(ElementName = "TimeoutOFD")]
        public uint TimeoutOfd { get; set; }
    }

    /// <summary>
    /// Holds only the baud rate, as text; any other element in the reply is skipped, since
    /// XmlSerializer ignores unknown elements by default.
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamComResult : RParamResult
    {
        [XmlElement(ElementName = "Baudrate")]
        public string Baudrate { get; set; }
    }
    //============================
    //Команда запроса шапки
    //============================
    [XmlRoot(ElementName = "RParam")]
    public class RParamHeader1Result : RParamResult
    {
        /// <summary>
        /// The header replies come as four classes of identical shape, each with Line1 to Line10,
        /// and an element such as Line11 would be dropped silently. A LineN element that is absent
        /// leaves its property null, so readers must check it before using Fn or Value.
        /// </summary>
        [XmlElement(ElementName = "Line1")]
        public HeaderLine Line1 { get; set; }

        [XmlElement(ElementName = "Line2")]
        public HeaderLine Line2 { get; set; }

        [XmlElement(ElementName = "Line3")]
        public HeaderLine Line3 { get; set; }

        [XmlElement(ElementName = "Line4")]
        public HeaderLine Line4 { get; set; }

        [XmlElement(ElementName = "Line5")]
        public HeaderLine Line5 { get; set; }

        [XmlElement(ElementName = "Line6")]
        public HeaderLine Line6 { get; set; }

        [XmlElement(ElementName = "Line7")]
        public HeaderLine Line7 { get; set; }

        [XmlElement(ElementName = "Line8")]
        public HeaderLine Line8 { get; set; }

        [XmlElement(ElementName = "Line9")]
        public HeaderLine Line9 { get; set; }

        [XmlElement(ElementName = "Line10")]
        public HeaderLine Line10 { get; set; }
    }

    [XmlRoot(ElementName = "RParam")]
    public class RParamHeader2Result : RParamResult
    {
        /// <summary>
        /// Same shape as RParamHeader1Result; only the caller's choice of type separates it from
        /// the other three header classes.
        /// </summary>
        [XmlElement(ElementName = "Line1")]
        public HeaderLine Line1 { get; set; }

        [XmlElement(ElementName = "Line2")]
        public HeaderLine Line2 { get; set; }

        [XmlElement(ElementName = "Line3")]
        public HeaderLine Line3 { get; set; }

        [XmlElement(ElementName = "Line4")]
        public HeaderLine Line4 { get; set; }

        [XmlElement(ElementName = "Line5")]
        public HeaderLine Line5 { get; set; }

        [XmlElement(ElementName = "Line6")]
        public HeaderLine Line6 { get; set; }

        [XmlElement(ElementName = "Line7")]
        public HeaderLine Line7 { get; set; }

        [XmlElement(ElementName = "Line8")]
        public HeaderLine Line8 { get; set; }

        [XmlElement(ElementName = "Line9")]
        public HeaderLine Line9 { get; set; }

        [XmlElement(ElementName = "Line10")]
        public HeaderLine Line10 { get; set; }
    }

    [XmlRoot(ElementName = "RParam")]
    public class RParamHeader3Result : RParamResult
    {
        /// <summary>
        /// Same ten-line shape again; a reply deserialized into the wrong header class still
        /// succeeds, because the elements match.
        /// </summary>
        [XmlElement(ElementName = "Line1")]
        public HeaderLine Line1 { get; set; }

        [XmlElement(ElementName = "Line2")]
        public HeaderLine Line2 { get; set; }

        [XmlElement(ElementName = "Line3")]
        public HeaderLine Line3 { get; set; }

        [XmlElement(ElementName = "Line4")]
        public HeaderLine Line4 { get; set; }

        [XmlElement(ElementName = "Line5")]
        public HeaderLine Line5 { get; set; }

        [XmlElement(ElementName = "Line6")]
        public HeaderLine Line6 { get; set; }

        [XmlElement(ElementName = "Line7")]
        public HeaderLine Line7 { get; set; }

        [XmlElement(ElementName = "Line8")]
        public HeaderLine Line8 { get; set; }

        [XmlElement(ElementName = "Line9")]
        public HeaderLine Line9 { get; set; }

        [XmlElement(ElementName = "Line10")]
        public HeaderLine Line10 { get; set; }
    }

    [XmlRoot(ElementName = "RParam")]
    public class RParamHeader4Result : RParamResult
    {
        /// <summary>
        /// Same ten-line shape as the other three header classes.
        /// </summary>
        [XmlElement(ElementName = "Line1")]
        public HeaderLine Line1 { get; set; }

        [XmlElement(ElementName = "Line2")]
        public HeaderLine Line2 { get; set; }

        [XmlElement(ElementName = "Line3")]
        public HeaderLine Line3 { get; set; }

        [XmlElement(ElementName = "Line4")]
        public HeaderLine Line4 { get; set; }

        [XmlElement(ElementName = "Line5")]
        public HeaderLine Line5 { get; set; }

        [XmlElement(ElementName = "Line6")]
        public HeaderLine Line6 { get; set; }

        [XmlElement(ElementName = "Line7")]
        public HeaderLine Line7 { get; set; }

        [XmlElement(ElementName = "Line8")]
        public HeaderLine Line8 { get; set; }

        [XmlElement(ElementName = "Line9")]
        public HeaderLine Line9 { get; set; }

        [XmlElement(ElementName = "Line10")]
        public HeaderLine Line10 { get; set; }
    }

    //===========================================================
    //Вспомогательные классы структуры шапки
    //===========================================================

    public class HeaderLine
    {
        /// <summary>
        /// The FN attribute and the element text are read independently, so an element with text
        /// but no FN gives a HeaderLine whose Fn is null.
        /// </summary>
        [XmlAttribute(AttributeName = "FN")]
        public string Fn { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    /// <summary>
    /// The C# names differ in case from the XML (Name, INN, keep), so renaming a property leaves
    /// the mapping unchanged, but editing ElementName changes what is read.
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamCashierResult : RParamResult
    {
        [XmlElement(ElementName = "Name")]
        public string cashierName { get; set; }

        [XmlElement(ElementName = "INN")]
        public string cashierInn { get; set; }

        /// <summary>
        /// keep is an int here, while SetCashierCommand sends keep as a uint.
        /// </summary>
        [XmlElement(ElementName = "keep")]
        public int cashierKeep { get; set; }
    }

    //============================
    // Команда запроса налогов
    //============================
    [XmlRoot(ElementName = "RParam")]
    public class RParamTaxesResult : RParamResult
    {
        /// <summary>
        /// Data wraps the tax entries one level down, so the reply nests RParam, then Data, then T1
        /// to T10; a reply without Data leaves this property null.
        /// </summary>
        [XmlElement(ElementName = "Data")]
        public TaxesData Data { get; set; }
    }

    //===========================================================
    //Вспомогательные классы структуры налогов
    //===========================================================
    public class TaxesData
    {
        /// <summary>
        /// These are ten fixed slots rather than a list, and an unused slot stays null rather than
        /// holding an empty TaxEntry.
        /// </summary>
        [XmlElement(ElementName = "T1")]
        public TaxEntry T1 { get; set; }

        [XmlElement(ElementName = "T2")]
        public TaxEntry T2 { get; set; }

        [XmlElement(ElementName = "T3")]
        public TaxEntry T3 { get; set; }

        [XmlElement(ElementName = "T4")]
        public TaxEntry T4 { get; set; }

        [XmlElement(ElementName = "T5")]
        public TaxEntry T5 { get; set; }

        [XmlElement(ElementName = "T6")]
        public TaxEntry T6 { get; set; }

        [XmlElement(ElementName = "T7")]
        public TaxEntry T7 { get; set; }

        [XmlElement(ElementName = "T8")]
        public TaxEntry T8 { get; set; }

        [XmlElement(ElementName = "T9")]
        public TaxEntry T9 { get; set; }

        [XmlElement(ElementName = "T10")]
        public TaxEntry T10 { get; set; }
    }

    public class TaxEntry
    {
        /// <summary>
        /// VAL is an int attribute, so a missing VAL gives 0 and non-integer text makes the whole
        /// reply fail to deserialize; NAME stays as raw text.
        /// </summary>
        [XmlAttribute(AttributeName = "VAL")]
        public int Val { get; set; }

        [XmlAttribute(AttributeName = "NAME")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Line, Round, QR and TZ map to enums, so each element's text must match an enum member as
    /// XmlSerializer maps it, or deserialization throws; Cut stays a plain uint.
    /// </summary>
    [XmlRoot(ElementName = "RParam")]
    public class RParamCheckResult : RParamResult
    {
        [XmlElement(ElementName = "Line")]
        public Enums.PrintLineType Line { get; set; }
        [XmlElement(ElementName = "CUT")]
        public uint Cut { get; set; }
        [XmlElement(ElementName = "Round")]
        public Enums.RoundingType Round { get; set; }
        [XmlElement(ElementName = "QR")]
        public Enums.QRAlignment Qr { get; set; }
        [XmlElement(ElementName = "TZ")]
        public Enums.TimeZone Tz { get; set; }
    }

    [XmlRoot(ElementName = "RParam")]
    public class RParamDrawerResult : RParamResult
    {
        /// <summary>
        /// Pin, PulseOn and PulseOff are unsigned values read as numbers with no range check here.
        /// </summary>
        [XmlElement(ElementName = "Pin")]
        public uint Pin { get; set; }
        [XmlElement(ElementName = "PulseOn")]
        public uint PulseOn { get; set; }
        [XmlElement(ElementName = "PulseOff")]
        public uint PulseOff { get; set; }
    }

    [XmlRoot(ElementName = "RParam")]
    public class RParamFlagResult : RParamResult
    {
        /// <summary>
        /// Flag is numeric while PowerOn is kept as text.
        /// </summary>
        [XmlElement(ElementName = "Flag")]
        public uint Flag { get; set; }

        [XmlElement(ElementName = "PowerOn")]
        public string PowerOn { get; set; }
    }
}
