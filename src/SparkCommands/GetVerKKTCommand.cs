using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос статуса версии ККТ
    /// </summary>
    [XmlRoot(ElementName = "GetVerKKT")]
    public class GetVerKKTCommand
    {
        /// <summary>
        /// Запрос статуса версии ККТ
        /// </summary>
        public GetVerKKTCommand()
        { }
    }
}
