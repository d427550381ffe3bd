/*
 * Holds the printer's reply to a GetPrnSt request, adding one PREVIOUS attribute to the inherited
 * result fields.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса состояния принтера
    /// </summary>
    [XmlRoot(ElementName = "GetPrnSt")]
    public class GetPrnStResult : CommandResultBase
    {
        /// <summary>
        /// When the reply has no PREVIOUS attribute, XmlSerializer leaves this at zero.
        /// </summary>
        [XmlAttribute(AttributeName = "PREVIOUS")]
        public uint Previous { get; set; }
    }
}
