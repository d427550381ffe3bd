using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос содержимого фискального документа
    /// </summary>
    [XmlRoot(ElementName = "GetFDocFull")]
    public class GetFDocFullCommand
    {
        /// <summary>
        /// Номер фискального документа. Фиксируется при первом выполнении запроса. В дальнейшем выдаётся очередное сообщение. NUM=x для запроса последнего сообщения нужно ввести значение NUM <c>= 0xFFFFFFFF</c> На ОФД каждый фискальный документ может содержать до 1023 тегов.
        /// </summary>
        [XmlAttribute(AttributeName = "FD")]
        public uint Fd { get; set; }

        public GetFDocFullCommand()
        {
        }

        /// <summary>
        /// Запрос содержимого фискального документа
        /// </summary>
        /// <param name="fd">
        /// Номер фискального документа. Фиксируется при первом выполнении запроса. В дальнейшем выдаётся очередное сообщение. NUM=x для запроса последнего сообщения нужно ввести значение NUM <c>= 0xFFFFFFFF</c> На ОФД каждый фискальный документ может содержать до 1023 тегов.
        /// </param>
        public GetFDocFullCommand(uint fd)
        {
            Fd = fd;
        }
    }
}
