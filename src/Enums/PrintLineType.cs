using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Enums
{
    /// <summary>
    /// Печать разделительной линии в документе (элемент Line команд Setup и RParam)
    /// </summary>
    public enum PrintLineType
    {
        [XmlEnum("0")]
        None,
        [XmlEnum("1")]
        Line
    }
}
