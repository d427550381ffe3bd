using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос типа документа по его номеру в ФП
    /// </summary>
    [XmlRoot(ElementName = "GetFDocType")]
    public class GetFDocTypeCommand
    {
        /// <summary>
        /// Номер фискального документа.
        /// </summary>
        [XmlAttribute(AttributeName = "FD")]
        public uint Fd { get; set; }

        public GetFDocTypeCommand()
        {
        }

        /// <summary>
        /// Запрос типа документа по его номеру в ФП
        /// </summary>
        /// <param name="fd">
        /// Номер фискального документа.
        /// </param>
        public GetFDocTypeCommand(uint fd)
        {
            Fd = fd;
        }
    }
}
