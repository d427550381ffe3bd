using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса на закртие чека коррекции
    /// </summary>
    [XmlRoot(ElementName = "CRep")]
    public class CRepResult : CommandResultBase
    {
        /// <summary>
        /// Номер неподтвержденного отчета
        /// </summary>
        [XmlAttribute(AttributeName = "UnDoc")]
        public uint UnDoc { get; set; }
        /// <summary>
        /// Дата неподтвержденного отчета
        /// </summary>
        [XmlAttribute(AttributeName = "DateUnDoc")]
        public string DateUnDoc { get; set; }
        /// <summary>
        /// Статус неподтвержденного документа
        /// </summary>
        [XmlAttribute(AttributeName = "OFDSt")]
        public uint OFDSt { get; set; }
        /// <summary>
        /// Номер ФД
        /// </summary>
        [XmlAttribute(AttributeName = "FD")]
        public uint Fd { get; set; }
        /// <summary>
        /// ФП
        /// </summary>
        [XmlAttribute(AttributeName = "FP")]
        public ulong Fp { get; set; }
    }
}
