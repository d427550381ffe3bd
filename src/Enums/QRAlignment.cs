using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Enums
{
    /// <summary>
    /// Положение QR-кода в документе (элемент Qr команды Setup, QR ответа RParam)
    /// </summary>
    public enum QRAlignment
    {
        [XmlEnum("0")]
        Left,
        [XmlEnum("1")]
        Center,
        [XmlEnum("2")]
        Right
    }
}
