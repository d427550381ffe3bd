using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Тип штрихкода (атрибут TYPE команды AddBC)
    /// </summary>
    public enum CodeType
    {
        [XmlEnum("0")]
        EAN13,
        [XmlEnum("1")]
        QR
    }
}
