using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Enums
{
    /// <summary>
    /// Режим округления суммы чека (элемент Round команд Setup и RParam)
    /// </summary>
    public enum RoundingType
    {
        [XmlEnum("0")]
        NoRounding,
        [XmlEnum("1")]
        RoundToRub
    }
}
