using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Закрыть чек
    /// </summary>
    /// <param name="printQuantity">Печатать <c>1 -</c> Предварительный чек/<c>2 -</c> Печатать промежуточный чек, идет открытие документа нового типа/<c>3 -</c> Печатать окончательный чек, закрытие документа</param>
    /// <param name="discount">Процент скидки/наценки на чек</param>
    /// <param name="p1031">Сумма наличных</param>
    /// <param name="p1081Value">*Сумма оплаты электронными</param>
    /// <param name="p1081Comment">Список через пробел номеров калькуляционного предмета расчета для типа оплаты «Электронными», для указанных расчетов будет отображаться ответ о состоянии передачи ФД на ОФД (ЕСМА) в фискальном режиме.</param>
    [XmlRoot(ElementName = "ECh")]
    public class EChCommand
    {
        /// <summary>
        /// Печатать <c>1 -</c> Предварительный чек/<c>2 -</c> Печатать промежуточный чек, идет открытие документа нового типа/<c>3 -</c> Печатать окончательный чек, закрытие документа
        /// </summary>
        [XmlAttribute(AttributeName = "F")]
        public uint F { get; set; }
        /// <summary>
        /// Процент скидки \ наценки на чек
        /// </summary>
        [XmlAttribute(AttributeName = "D")]
        public decimal D { get; set; }
        /// <summary>
        /// Сумма наличных
        /// </summary>
        [XmlElement(ElementName = "p1031")]
        public decimal P1031 { get; set; }
        /// <summary>
        /// Электронными
        /// </summary>
        [XmlElement(ElementName = "p1081")]
        public P1081Tag P1081 { get; set; }
        /// <summary>
        /// Сумма по чеку. Пересчитывается автоматически. Заменяемая.(значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1215")]
        public decimal P1215 { get; set; }
        /// <summary>
        /// Сумма чека коррекции. Пересчитывается автоматически. Заменяемая.(значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1216")]
        public decimal P1216 { get; set; }
        /// <summary>
        /// Остаток расчета. Пересчитывается автоматически. Заменяемая.(значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1217")]
        public decimal P1217 { get; set; }

        public EChCommand()
        { }

        /// <summary>
        /// Закрыть чек
        /// </summary>
        /// <param name="printQuantity">Печатать <c>1 -</c> Предварительный чек/<c>2 -</c> Печатать промежуточный чек, идет открытие документа нового типа/<c>3 -</c> Печатать окончательный чек, закрытие документа</param>
        /// <param name="discount">Процент скидки/наценки на чек</param>
        /// <param name="p1031">Сумма наличных</param>
        /// <param name="p1081Value">*Сумма оплаты электронными</param>
        /// <param name="p1081Comment">Список через пробел номеров калькуляционного предмета расчета для типа оплаты «Электронными», для указанных расчетов будет отображаться ответ о состоянии передачи ФД на ОФД (ЕСМА) в фискальном режиме.</param>
        public EChCommand(uint printQuantity, decimal discount, decimal p1031, decimal p1081Value, string p1081Comment = "")
        {
            P1031 = p1031;
            P1081 = new P1081Tag(p1081Value, p1081Comment);
            F = printQuantity;
            D = discount;
        }
    }

    [Serializable]
    public class P1081Tag
    {

        public P1081Tag()
        {
        }

        public P1081Tag(decimal value, string comment = "")
        {
            Value = value;
            Cmt = comment;
        }

        /// <summary>
        /// Список через пробел номеров калькуляционного предмета расчета для типа оплаты «Электронными», для указанных расчетов будет отображаться ответ о состоянии передачи ФД на ОФД (ЕСМА) в фискальном режиме.
        /// </summary>
        [XmlAttribute(AttributeName = "CMT")]
        public string Cmt { get; set; }

        [XmlText]
        public decimal Value { get; set; }
    }
}
