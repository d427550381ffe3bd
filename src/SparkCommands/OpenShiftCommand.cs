using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Команда открытия смены
    /// </summary>
    [XmlRoot(ElementName = "OpenShift")]
    public class OpenShiftCommand
    {
        /// <remarks>
        /// Печатать чек открытия смены <c>0</c><br />
        /// Играет роль, только если для закрытия чека открытия смены указан тег p1038, без него принтер будет печатать чек по умолчанию <c>p1038=1</c>, что регистрирует ККТ в онлайн-кассу
        /// </remarks>
        [XmlAttribute(AttributeName = "Print")] public uint Print { get; set; } = 1;

        [XmlAttribute(AttributeName = "F")]
        public string F { get; set; }

        /// <remarks>Номер смены</remarks>
        [XmlElement(ElementName = "p1009")]
        public string P1009 { get; set; }

        public bool ShouldSerializeP1009()
        {
            return !string.IsNullOrEmpty(P1009);
        }

        /// <remarks>Для пакетного режима ОФД, режим работы принтера для передачи ОФД: 1 сразу, 0 - пакетом</remarks>
        [XmlElement(ElementName = "p1187")]
        public string P1187 { get; set; }

        public bool ShouldSerializeP1187()
        {
            return !string.IsNullOrEmpty(P1187);
        }
        
        /// <remarks>Принтер по умолчанию передает <c>p1276=4</c>. Если тег <c>p1276</c> не указан, то принтер автоматически находит номер прошивки ФН и подставляет нужный тег <c>p1276</c></remarks>
        [XmlElement(ElementName = "p1276")]
        public string P1276 { get; set; }

        public bool ShouldSerializeP1276()
        {
            return !string.IsNullOrEmpty(P1276);
        }

        /// <remarks>Если <c>p1277=1</c>, то кассир является зарегистрированным оператором ккт</remarks>
        [XmlElement(ElementName = "p1277")]
        public string P1277 { get; set; }

        public bool ShouldSerializeP1277()
        {
            return !string.IsNullOrEmpty(P1277);
        }
    }
}
