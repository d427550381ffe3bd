using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса статуса обмена с ОФД
    /// </summary>
    [XmlRoot(ElementName = "GetOFDSt")]
    public class GetOFDStResult : CommandResultBase
    {
        /// <remarks>Идентификатор фискального накопителя</remarks>
        [XmlElement(ElementName = "p1041")]
        public string P1041 { get; set; }

        [XmlElement(ElementName = "OFDSt")]
        public uint? OFDSt { get; set; }

        [XmlElement(ElementName = "Count")]
        public uint Count { get; set; }

        /// <remarks>
        /// Ответ ОФД. Если ответ отсутствует, то <c>PendingNo</c> равняется 0; при передаче документа происходит увеличение <c>PendingNo</c>, получение квитанции приводит к уменьшению <c>PendingNo</c>; если <c>PendingNo</c> # 0, то в тег 1108 будут записаны номер квитанции и дата и время получения в формате "<c>&lt;N&gt; &lt;ГГГГММДД&gt; &lt;ЧЧММСС&gt;</c>".
        /// </remarks>
        [XmlElement(ElementName = "PendingNo")]
        public string PendingNo { get; set; }

        /// <remarks>Время истечения срока ожидания получения ответа от сервера ОФД</remarks>
        [XmlElement(ElementName = "DT")]
        public string Dt { get; set; }
    }
}
