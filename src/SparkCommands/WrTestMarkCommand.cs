/*
 * Builds WrTestMark with one Request string. Having no XmlElement attribute, it is written as an
 * element named Request, and the constructor stores it without checking its length.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("WrTestMark")]
    public class WrTestMarkCommand
    {
        public WrTestMarkCommand() { }

        /// <param name="request">Строка, содержащая GTIN, серию и порядковый номер. Длина строки должна быть равна 40 байтам</param>
        public WrTestMarkCommand(string request)
        {
            Request = request;
        }

        /// <summary>
        /// Строка, содержащая GTIN, серию и порядковый номер. Длина строки должна быть равна 40 байтам
        /// </summary>
        public string Request { get; set; }
    }
}
