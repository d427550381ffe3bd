using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Код модели ПТК ККТ (элемент MODEL ответа GetVerKKT)
    /// </summary>
    public enum PrinterModel
    {
        [XmlEnum("0")]
        Unknown,
        [XmlEnum("130")]
        Spark130F
    }
}
