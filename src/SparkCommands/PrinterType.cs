/*
 * Lists printer kinds, which XmlSerializer reads and writes as the digit strings shown.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    public enum PrinterType
    {
        [XmlEnum("0")]
        None,
        [XmlEnum("1")]
        Epson,
        [XmlEnum("2")]
        Rongta
    }
}
