using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{

    /// <summary>
    /// Результат запроса операционных счетчиков фискального накопителя
    /// </summary>
    [XmlRoot(ElementName = "GetShStat")]
    public class GetShStatResult : CommandResultBase
    {
        /// <summary>
        /// Состояние смены при запросе операционных счетчиков фискального накопителя
        /// </summary>
        [XmlAttribute(AttributeName = "SHIFT")]
        public uint Shift { get; set; }

        /// <summary>
        /// Состояние смены
        /// </summary>
        [XmlAttribute(AttributeName = "State")]
        public uint State { get; set; }

        /// <summary>
        /// Количество документов в открытой смене
        /// </summary>
        [XmlAttribute(AttributeName = "COUNT")]
        public uint Count { get; set; }

        /// <summary>
        /// Информация о смене открытой
        /// </summary>
        [XmlElement(ElementName = "INCOME")]
        public SumCountersResult Income { get; set; }

        /// <summary>
        /// Информация о чеках возврата
        /// </summary>
        [XmlElement(ElementName = "REFUND")]
        public SumCountersResult Refund { get; set; }

        /// <summary>
        /// Информация о выдачах
        /// </summary>
        [XmlElement(ElementName = "PAYOUT")]
        public SumCountersResult Payout { get; set; }

        /// <summary>
        /// Информация о возвратах
        /// </summary>
        [XmlElement(ElementName = "RETURN")]
        public SumCountersResult Return { get; set; }

        /// <summary>
        /// Информация о чеках коррекции
        /// </summary>
        [XmlElement(ElementName = "CORR")]
        public CorrCountersResult Corr { get; set; }
    }

    /// <summary>
    /// Данные о суммах операций по всем итогам ККМ
    /// </summary>
    [Serializable]
    public class SumCountersResult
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
    /// Данные о суммах операций по всем итогам
    /// </summary>
    [Serializable]
    public class TotalsResult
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
    public class TaxResult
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
    public class CorrCountersResult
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

    /// <summary>
    /// Данные о суммах операций
    /// </summary>
    [Serializable]
    public class CorrSumResult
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
