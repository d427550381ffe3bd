using System.Xml.Serialization;
using Resto.Front.Api.Spark130.FFD12.Plugin.Enums;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot(ElementName = "Setup")]
    public class SetupCommand
    {
        public SetupCommand() { }

        #region Printer

        /// <summary>
        /// Модель принтера
        /// </summary>
        [XmlElement(ElementName = "Model", Type = typeof(PrinterType))]
        public PrinterType? Model { get; set; }
        /// <summary>
        /// Должно ли сериализоваться значение модели
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeModel() { return Model.HasValue; }

        /// <summary>
        /// Скорость COM-порта принтера чеков или портера этикеток
        /// </summary>
        [XmlElement(ElementName = "PrBaudrate")]
        public string PrBaudrate { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение скорости порта
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePrBaudrate() { return !string.IsNullOrEmpty(PrBaudrate); }

        /// <summary>
        /// Ширина бумаги
        /// </summary>
        [XmlElement(ElementName = "Paper")]
        public int? Paper { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение ширины бумаги
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePaper() { return Paper.HasValue; }

        /// <summary>
        /// Шрифт принтера
        /// </summary>
        [XmlElement(ElementName = "Font")]
        public string Font { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение шрифта
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeFont() { return !string.IsNullOrEmpty(Font); }

        /// <summary>
        /// Временная зона принтера
        /// </summary>
        [XmlElement(ElementName = "TZ")]
        public TimeZone? Tz { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение временной зоны
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeTz() { return Tz.HasValue; }

        #endregion // Printer

        #region Check

        public SetupCommand(RoundingType rounding)
        {
            Rounding = rounding;
        }

        /// <summary>
        /// Режим округления
        /// </summary>
        [XmlElement(ElementName = "Round", Type = typeof(RoundingType))]
        public RoundingType? Rounding { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение округления
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeRounding() { return Rounding.HasValue; }

        [XmlElement(ElementName = "Line", Type = typeof(PrintLineType))]
        public PrintLineType? LineType { get; set; }

        public bool ShouldSerializeLineType() { return LineType.HasValue; }

        /// <summary>
        /// Режим автоотрезки
        /// </summary>
        [XmlElement(ElementName = "CUT", Type = typeof(AutoCutMode))]
        public AutoCutMode? CutType { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение режима автоотрезки
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeCutType() { return CutType.HasValue; }

        [XmlElement(ElementName = "Qr", Type = typeof(QRAlignment))]
        public QRAlignment? QRAlignmentType { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение положение QR-кода в документе
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeQRAlignmentType() { return QRAlignmentType.HasValue; }

        /// <summary>
        /// Длительность непечатного конца
        /// </summary>
        [XmlElement(ElementName = "Prst")]
        public uint? Prst { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение длительности непечатного конца
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePrst() { return Prst.HasValue; }

        /// <summary>
        /// Добавка к длительности непечатного конца
        /// </summary>
        [XmlElement(ElementName = "PrstTime")]
        public uint? PrstTime { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение добавки к длительности непечатного конца
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePrstTime() { return PrstTime.HasValue; }

        #endregion // Check

        #region Drawer

        /// <summary>
        /// Номер вывода, на который подключается денежный ящик.
        /// </summary>
        [XmlElement(ElementName = "Pin")]
        public uint? Pin { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение номера вывода
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePin() { return Pin.HasValue; }

        /// <summary>
        /// Длительность управляющего импульса.
        /// </summary>
        [XmlElement(ElementName = "PulseOn")]
        public uint? PulseOn { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение длительности управляющего импульса
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePulseOn() { return PulseOn.HasValue; }

        /// <summary>
        /// Длительность паузы между импульсами.
        /// </summary>
        [XmlElement(ElementName = "PulseOff")]
        public uint? PulseOff { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение длительности паузы между импульсами
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializePulseOff() { return PulseOff.HasValue; }

        #endregion

        /// <summary>
        /// Шапка настройки
        /// </summary>
        [XmlElement(ElementName = "Header")]
        public SetupHeader Header { get; set; }

        /// <summary>
        /// Должно ли сериализоваться значение шапки
        /// </summary>
        /// <returns>Надо ли сериализовать</returns>
        public bool ShouldSerializeHeader()
        {
            return Header != null;
        }
    }

    [XmlRoot(ElementName = "Setup")]
    public class SetupResult : CommandResultBase { }

    public class SetupHeader
    {
        /// <summary>
        /// Строка, в которую помещается значение.
        /// </summary>
        [XmlIgnore]
        public int? Line { get; set; }

        [XmlAttribute(AttributeName = "LINE")]
        public string LineString
        {
            get => Line?.ToString();
            set => Line = !string.IsNullOrEmpty(value) ? int.Parse(value) : default(int?);
        }

        [XmlAttribute(AttributeName = "FN")]
        public string Fn { get; set; }

        /// <summary>
        /// Признак сохранения предыдущих значений шапки.
        /// </summary>
        [XmlIgnore]
        public uint? Keep { get; set; }     

        [XmlAttribute(AttributeName = "keep")]
        public string KeepString
        {
            get => Keep?.ToString();
            set => Keep = !string.IsNullOrEmpty(value) ? uint.Parse(value) : default(uint?);
        }

        [XmlText]
        public string Value { get; set; }
    }
}
