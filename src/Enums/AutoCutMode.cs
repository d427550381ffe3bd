using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Enums
{
    /// <summary>
    /// Режим автоотрезки (элемент CUT команды Setup)
    /// </summary>
    public enum AutoCutMode
    {
        [XmlEnum("0")]
        None,
        [XmlEnum("1")]
        Full,
        [XmlEnum("2")]
        Partial
    }
}
