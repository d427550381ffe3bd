using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Результат запроса типа фискального документа ККМ
    /// </summary>
    [XmlRoot(ElementName = "GetDocStat")]
    public class GetDocStatResult : CommandResultBase
    {
        /// <summary>
        /// Тип фискального документа
        /// </summary>
        [XmlAttribute(AttributeName = "N")]
        public uint N { get; set; }

        /// <summary>
        /// Тип фискального документа
        /// </summary>
        [XmlElement(ElementName = "DType")]
        public DocumentType DType { get; set; }

        /// <summary>
        /// Статус передачи фискального документа
        /// </summary>
        [XmlElement(ElementName = "DStat")]
        public DocumentStatus DStat { get; set; }

    }

    /// <summary>
    /// Тип фискального документа
    /// </summary>
    public enum DocumentType
    {
        /// <summary>
        /// Нет документа
        /// </summary>
        None,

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

    /// <summary>
    /// Статус передачи фискального документа
    /// </summary>
    public enum DocumentStatus
    {
        /// <summary>
        /// Нет активного документа
        /// </summary>
        None,

        /// <summary>
        /// Документ сформирован, но еще не передан
        /// </summary>
        Formed,

        /// <summary>
        /// ККТ передано подтверждение приема ФД
        /// </summary>
        TransmittedToRetail,

        /// <summary>
        /// ФД  успешно обработан ОФД, но ККТ еще не получил подтверждение
        /// </summary>
        OkRetailNotGot,

        /// <summary>
        /// ОФД получил подтверждение успешной обработки ФД
        /// </summary>
        OkOFD,

        /// <summary>
        /// ОФД вернул ошибку обработки ФД
        /// </summary>
        Failure,

        /// <summary>
        /// Истек срок ожидания ответа от ОФД по данному ФД 
        /// </summary>
        Expired,

        /// <summary>
        /// Передача невозможна (нет готовности налогового сервиса)
        /// </summary>
        NoReadiness,
    }
}
