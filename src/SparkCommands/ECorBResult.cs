using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат закрытия чека коррекции
    /// </summary>
    [XmlRoot(ElementName = "ECorB")]
    public class ECorBResult : CommandResultBase
    {
        /// <summary>
        /// Фискальный признак документа.
        /// </summary>
        [XmlAttribute(AttributeName = "CHECK")]
        public uint Check { get; set; }
        /// <summary>
        /// Номер ФД документа
        /// </summary>
        [XmlAttribute(AttributeName = "FD")]
        public uint Fd { get; set; }
        /// <summary>
        /// Фискальный признак (ФП) документа, если возвращенный принтером Check равер 0
        /// </summary>
        [XmlAttribute(AttributeName = "FP")]
        public uint Fp { get; set; }
        /// <summary>
        /// Регистрационный номер принтера
        /// </summary>
        [XmlElement(ElementName = "Kassa")]
        public string Kassa { get; set; }
        /// <summary>
        /// Заводской номер принтера
        /// </summary>
        [XmlElement(ElementName = "Automat")]
        public string Automat { get; set; }
        /// <summary>
        /// Дата документа
        /// </summary>
        [XmlElement(ElementName = "DateFD")]
        public string DateFd { get; set; }
        /// <summary>
        /// Время документа
        /// </summary>
        [XmlElement(ElementName = "TimeFD")]
        public string TimeFd { get; set; }
        /// <summary>
        /// Полная сумма по чеку с учетом скидок
        /// </summary>
        [XmlElement(ElementName = "SumCk")]
        public decimal SumCk { get; set; }
    }
}
