using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Enums
{
    /// <summary>
    /// Часовой пояс ККТ (элемент TZ команд Setup и RParam): смещение от UTC в часах
    /// </summary>
    public enum TimeZone
    {
        [XmlEnum("0")]
        Utc,
        [XmlEnum("2")]
        Utc2,
        [XmlEnum("3")]
        Utc3,
        [XmlEnum("4")]
        Utc4,
        [XmlEnum("5")]
        Utc5,
        [XmlEnum("6")]
        Utc6,
        [XmlEnum("7")]
        Utc7,
        [XmlEnum("8")]
        Utc8,
        [XmlEnum("9")]
        Utc9,
        [XmlEnum("10")]
        Utc10,
        [XmlEnum("11")]
        Utc11,
        [XmlEnum("12")]
        Utc12
    }
}
