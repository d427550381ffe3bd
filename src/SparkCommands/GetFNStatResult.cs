using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Результат запроса операционных счетчиков фискального накопителя
    /// </summary>
    /// <remarks>
    /// При вызове данного протокола с ошибкой веденной информации принтер будет возвращать ответ с кодом ошибки 12 COM_FORMAT_ERR , а будет являться значением одного из кодов измененений предыдущей операции, которые представлены в таблице:<br />0x03 BAD_TAG 12 - ошибка формата полей команды 
    /// </remarks>
    [XmlRoot(ElementName = "GetFNStat")]
    public class GetFNStatResult : CommandResultBase
    {
        /// <summary>
        /// Идентификатор фискального накопителя
        /// </summary>
        [XmlAttribute(AttributeName = "p1041")]
        public string P1041 { get; set; }

        /// <summary>
        /// Информация о смене открытой
        /// </summary>
        [XmlElement(ElementName = "INCOME")]
        public FNSumCountersResult Income { get; set; }

        /// <summary>
        /// Информация о чеках возврата
        /// </summary>
        [XmlElement(ElementName = "REFUND")]
        public FNSumCountersResult Refund { get; set; }

        /// <summary>
        /// Информация о выдачах
        /// </summary>
        [XmlElement(ElementName = "PAYOUT")]
        public FNSumCountersResult Payout { get; set; }

        /// <summary>
        /// Информация о возвратах
        /// </summary>
        [XmlElement(ElementName = "RETURN")]
        public FNSumCountersResult Return { get; set; }

        /// <summary>
        /// Информация о чеках коррекции
        /// </summary>
        [XmlElement(ElementName = "CORR")]
        public FNCorrCountersResult Corr { get; set; }

        /// <summary>
        /// Информация об итоговых суммах за все время работ ФН
        /// </summary>
        [XmlElement(ElementName = "ACCUM")]
        public FNAccumCountersResult Accum { get; set; }
    }

    /// <summary>
    /// Информация об итоговых суммах за все время работ ФН
    /// </summary>
    [Serializable]
    public class FNAccumCountersResult
    {
        /// <summary>
        /// Суммарные данные по всем итогам
        /// </summary>
        [XmlAttribute(AttributeName = "GT")]
        public decimal Gt { get; set; }
    }

    /// <summary>
    /// Данные о суммах операций по всем итогам ККМ
    /// </summary>
    [Serializable]
    public class FNSumCountersResult
    {
        /// <summary>
        /// Количество документов в открытой смене
        /// </summary>
        [XmlAttribute(AttributeName = "COUNT")]
        public uint Count { get; set; }

        /// <summary>
        /// Итоги
        /// </summary>
        [XmlElement(ElementName = "TOTAL")]
        public TotalsResult Total { get; set; }

        /// <summary>
        /// Выручка от продаж товаров или услуг
        /// </summary>
        [XmlElement(ElementName = "TAX")]
        public TaxResult Tax { get; set; }
    }

    /// <summary>
    /// Итоги за время работы фискального накопителя
    /// </summary>
    [Serializable]
    public class FNTotalsResult
    {
        /// <summary>
        /// Суммарные данные
        /// </summary>
        [XmlAttribute(AttributeName = "GT")]
        public decimal Gt { get; set; }

        /// <summary>
        /// Сумма наличных платежей
        /// </summary>
        [XmlAttribute(AttributeName = "p1136")]
        public decimal P1136 { get; set; }

        /// <summary>
        /// Сумма безналичных платежей
        /// </summary>
        [XmlAttribute(AttributeName = "p1138")]
        public decimal P1138 { get; set; }

        /// <summary>
        /// Сумма по чеку (БСО)
        /// </summary>
        [XmlAttribute(AttributeName = "p1218")]
        public decimal P1218 { get; set; }

        /// <summary>
        /// Общая сумма расчетов предоплатой (зачетом аванса и (или) предыдущих платежей
        /// </summary>
        [XmlAttribute(AttributeName = "p1219")]
        public decimal P1219 { get; set; }

        /// <summary>
        /// Общая сумма расчетов постоплатой (в кредит)
        /// </summary>
        [XmlAttribute(AttributeName = "p1220")]
        public decimal P1220 { get; set; }
    }

    /// <summary>
    /// Данные о суммах налогов
    /// </summary>
    [Serializable]
    public class FNTaxResult
    {
        /// <summary>
        /// Сумма выручки с НДС 20%
        /// </summary>
        [XmlAttribute(AttributeName = "p1139")]
        public decimal P1139 { get; set; }

        /// <summary>
        /// Сумма выручки с НДС 10%
        /// </summary>
        [XmlAttribute(AttributeName = "p1140")]
        public decimal P1140 { get; set; }

        /// <summary>
        /// Сумма выручки с НДС 0%
        /// </summary>
        [XmlAttribute(AttributeName = "p1141")]
        public decimal P1141 { get; set; }

        /// <summary>
        /// Сумма выручки с НДС 20%/120%
        /// </summary>
        [XmlAttribute(AttributeName = "p1142")]
        public decimal P1142 { get; set; }

        /// <summary>
        /// Сумма выручки с НДС 10%/110%
        /// </summary>
        [XmlAttribute(AttributeName = "p1143")]
        public decimal P1143 { get; set; }

        /// <summary>
        /// Сумма выручки с НДС не облагается
        /// </summary>
        [XmlAttribute(AttributeName = "p1183")]
        public decimal P1183 { get; set; }
    }

    /// <summary>
    /// Информация о чеках коррекции
    /// </summary>
    [Serializable]
    public class FNCorrCountersResult
    {
        /// <summary>
        /// Количество документов по чекам типа приход
        /// </summary>
        [XmlAttribute(AttributeName = "COUNT")]
        public uint Count { get; set; }

        [XmlElement(ElementName = "INCOME")]
        public CorrSumResult Income { get; set; }

        [XmlElement(ElementName = "REFUND")]
        public CorrSumResult Refund { get; set; }

        [XmlElement(ElementName = "PAYOUT")]
        public CorrSumResult Payout { get; set; }

        [XmlElement(ElementName = "RETURN")]
        public CorrSumResult Return { get; set; }
    }

    [Serializable]
    public class FNCorrSumResult
    {
        /// <summary>
        /// Количество документов по чекам типа приход
        /// </summary>
        [XmlAttribute(AttributeName = "COUNT")]
        public uint Count { get; set; }

        /// <remarks>Сумма расчетов по чекам данного типа без учета скидок и наценок по чеку</remarks>
        [XmlAttribute(AttributeName = "TOTAL")]
        public decimal Total { get; set; }
    }
}
