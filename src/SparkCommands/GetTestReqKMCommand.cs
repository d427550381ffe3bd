using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос сведений о коде маркировки
    /// </summary>
    [XmlRoot(ElementName = "GetTestReqKM")]
    public class GetTestReqKMCommand
    {
        /// <summary>
        /// Список сведений о реквизитах кода маркировки
        /// </summary>
        [XmlElement(ElementName = "p2000")]
        public string P2000 { get; set; }

        /// <summary>
        /// Код маркировки. 
        /// Для чтения GS выделять символом &#8226; или заменить GS на #29.
        /// Максимальное количество байт - 68, включая невидимые символы.
        /// </summary>
        [XmlElement(ElementName = "p2003")]
        public string P2003 { get; set; }

        /// <summary>
        /// Номер документа, переданный для уточнения статуса товара
        /// </summary>
        [XmlElement(ElementName = "p2102")]
        public string P2102 { get; set; }

        /// <summary>
        /// Дата и время формирования документа  формат «ДД.ММ.ГГГГ ЧЧ:ММ:СС». (значение не обязательно. Если значение не задано, то будет использоваться время терминала).
        /// </summary>
        [XmlElement(ElementName = "p1023")]
        public string P1023 { get; set; }

        /// <summary>
        /// Признак необходимости запроса дополнительной информации об этикетке. <br />
        /// 1 - Да <br />
        /// 0 - Нет
        /// </summary>
        [XmlElement(ElementName = "p2108")]
        public string P2108 { get; set; }

        /// <summary>
        /// Мера количества товара
        /// </summary>
        [XmlElement(ElementName = "p1291")]
        public P1291Tag P1291 { get; set; }

        public GetTestReqKMCommand()
        {
        }

        /// <summary>
        /// Запрос сведений о коде маркировки
        /// </summary>
        /// <param name="p2003">Код маркировки</param>
        /// <param name="p1023">Дата и время формирования документа</param>
        public GetTestReqKMCommand(string p2003, string p1023)
        {
            P2003 = p2003;
            P1023 = p1023;
        }

        public bool ShouldSerializeP1291()
        {
            return P1291 != null;
        }

        public void SetMeasuredUnit(string numerator, string denominator)
        {
            P1291 = new P1291Tag(numerator, denominator);
        }
    }

    [Serializable]
    public class P1291Tag
    {
        public P1291Tag()
        {
        }

        public P1291Tag(string numerator, string denominator)
        {
            P1293 = numerator;
            P1294 = denominator;
        }

        /// <summary>
        /// Числитель[выраженный дробью] [выраженный целым числом]
        /// </summary>
        [XmlElement(ElementName = "p1293")]
        public string P1293 { get; set; }

        public bool ShouldSerializeP1293()
        {
            return P1293 != null;
        }

        /// <summary>
        /// Знаменатель [выраженный целым числом]
        /// </summary>
        [XmlElement(ElementName = "p1294")]
        public string P1294 { get; set; }

        public bool ShouldSerializeP1294()
        {
            return P1294 != null;
        }
    }
}
