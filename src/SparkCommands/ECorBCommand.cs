using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Закрыть чек коррекции
    /// </summary>
    [XmlRoot(ElementName = "ECorB")]
    public class ECorBCommand
    {
        /// <summary>
        /// Сумма наличных. Учитываются электронные платежи и авансы. Принтер автоматически рассчитывает значение <c> p1215 </c> - полная сумма и <c> p1217 </c> - остаток расчета, которые можно считать из результата. (значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1031")]
        public decimal P1031 { get; set; }
        /// <summary>
        /// Сумма оплаты электронными. Учитываются наличные и авансы. Принтер автоматически рассчитывает значение <c> p1215 </c> - полная сумма и <c> p1217 </c> - остаток расчета, которые можно считать из результата. 
        /// </summary>
        [XmlElement(ElementName = "p1081")]
        public decimal P1081 { get; set; }
        /// <summary>
        /// Полная сумма по чеку (значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1215")]
        public decimal P1215 { get; set; }
        /// <summary>
        /// Сумма чека коррекции. Заменяемая. (значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1216")]
        public decimal P1216 { get; set; }
        /// <summary>
        /// Остаток расчета (значение не обязательно)
        /// </summary>
        [XmlElement(ElementName = "p1217")]
        public decimal P1217 { get; set; }

        public ECorBCommand()
        { }
        /// <summary>
        /// Закрыть чек коререкции
        /// </summary>
        /// <param name="p1031">Сумма наличных. Учитываются электронные платежи и авансы. Принтер автоматически рассчитывает значение <c> p1215 </c> - полная сумма и <c> p1217 </c> - остаток расчета, которые можно считать из результата. (значение не обязательно)</param>
        /// <param name="p1081">Сумма оплаты электронными. Учитываются наличные и авансы. Принтер автоматически рассчитывает значение <c> p1215 </c> - полная сумма и <c> p1217 </c> - остаток расчета, которые можно считать из результата.</param>
        public ECorBCommand(decimal p1031, decimal p1081)
        {
            P1031 = p1031;
            P1081 = p1081;
        }
    }
}
