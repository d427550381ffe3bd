using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса статуса фискального накопителя
    /// </summary>
    [XmlRoot(ElementName = "GetFNSt")]
    public class GetFNStResult : CommandResultBase
    {
        /// <remarks>Идентификатор фискального накопителя</remarks>
        [XmlElement(ElementName = "p1041")]
        public string P1041 { get; set; }

        /// <remarks>Код фискального накопителя</remarks>
        [XmlElement(ElementName = "p1190")]
        public ElementWithNum P1190 { get; set; }

        /// <remarks>Жизненный этап фискального накопителя<br />1. Введен новый тег <c>LPhase</c> в ответ на запрос <c>GetFNSt</c></remarks>
        [XmlElement(ElementName = "LPhase")]
        public LPhaseElement LPhase { get; set; }

        /// <remarks>Срок действия ФН.<br />Если присутствует только атрибут LAST, то <c>THRU</c> фактически равен <c>LAST</c></remarks>
        [XmlElement(ElementName = "VALID")]
        public ValidElement VALID { get; set; }

        /// <remarks>Состояние смены</remarks>
        [XmlElement(ElementName = "ShState")]
        public string ShState { get; set; }

        /// <remarks>Дата и время окончания срока действия ФН</remarks>
        [XmlElement(ElementName = "CDT")]
        public string CDT { get; set; }

        /// <remarks>Флаг автоматического режима, если принтер в фискальном режиме и флаг выставлен, то принтер не требует разорванной смены и не выдаёт ошибку «Буфер переполнен», обрабатывает только команды печати документов, остальные возвращают код ошибки BAD_SESSION(145)</remarks>
        [XmlElement(ElementName = "AFlag")]
        public string AFlag { get; set; }

        /// <remarks>Текущая дата и время в ФН</remarks>
        [XmlElement(ElementName = "DATE")]
        public string Date { get; set; }

        /// <remarks>Номер фискального документа или 0, если документов в ФН ещё нет</remarks>
        [XmlElement(ElementName = "FDN")]
        public uint Fdn { get; set; }

        /// <remarks>Код изменений: 0x0 - это код предыдущей операции</remarks>
        [XmlIgnore]
        public string Code { get; set; }

        [XmlElement(ElementName = "Code")]
        public string CodeHex
        {
            get { return "0x" + Code; }
            set { Code = value.StartsWith("0x") ? value.Substring(2) : value; }
        }

        /// <remarks>Команда на отправке ответа на запрос</remarks>
        [XmlElement(ElementName = "CMD")]
        public string Cmd { get; set; }
    }

    public class ElementWithNum
    {
        /// <remarks>Группа кодов ККТ</remarks>
        [XmlAttribute(AttributeName = "NUM")]
        public string Num { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class LPhaseElement
    {
        /// <remarks>Жизненный этап фискального накопителя</remarks>
        [XmlAttribute(AttributeName = "NUM")]
        public string Num { get; set; }

        /// <remarks>Жизненный этап фискального накопителя</remarks>
        [XmlText]
        public string Value { get; set; }
    }

    public class ValidElement
    {
        [XmlAttribute(AttributeName = "THRU")]
        public string Thru { get; set; }

        [XmlAttribute(AttributeName = "LAST")]
        public string Last { get; set; }

        [XmlText]
        public int Remaining { get; set; }
    }
}
