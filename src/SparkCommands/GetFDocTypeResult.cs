using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Результат запроса типа фискального документа по его номеру в ФП
    /// </summary>
    /// <remarks>
    /// При запросе последнего документа ФД=0xFFFFFFFF ответ может иметь коды ошибок:
    /// 141 Разорванная  сессия  ФН  (нет последнего ФД)
    /// 143 Нет  открытой  смены
    /// </remarks>
    [XmlRoot(ElementName = "GetFDocType")]
    public class GetFDocTypeResult : CommandResultBase
    {
        /// <summary>
        /// Номер фискального документа.
        /// </summary>
        [XmlAttribute(AttributeName = "FD")]
        public uint Fd { get; set; }

        /// <summary>
        /// Тип фискального документа
        /// </summary>
        [XmlAttribute(AttributeName = "TYPE")]
        public FiscalDocumentType Type { get; set; }
    }
    /// <summary>
    /// Тип фискального документа
    /// </summary>
    public enum FiscalDocumentType
    {
        /// <summary>
        /// Нет документа
        /// </summary>
        None = 0,

        /// <summary>
        /// Чек регистрации
        /// </summary>
        Registration = 1,

        /// <summary>
        /// Чек закрытия смены
        /// </summary>
        Closing = 2,

        /// <summary>
        /// Чек коррекции
        /// </summary>
        Correction = 3,

        /// <summary>
        /// Кассовый чек
        /// </summary>
        Check = 4,

        /// <summary>
        /// Подтверждение оператора
        /// </summary>
        OperatorAcknowledgment = 5,

        /// <summary>
        /// Сообщение оператора
        /// </summary>
        OperatorMessage = 6,

        /// <summary>
        /// Электронная подпись
        /// </summary>
        DigitalSignature = 7
    }
}
