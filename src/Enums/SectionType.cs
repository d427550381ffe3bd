using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Номер раздела параметров ККТ (SEC команды RParam, NAME ответа)
    /// </summary>
    public enum SectionType
    {
        [XmlEnum("1")]
        Reg,
        [XmlEnum("2")]
        Check,
        [XmlEnum("3")]
        Print,
        [XmlEnum("4")]
        Cashier,
        [XmlEnum("5")]
        Taxes
    }
}
