using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат запроса статуса уведомлений
    /// </summary>
    [XmlRoot(ElementName = "GetNoticeSt")]
    public class GetNoticeStResult : CommandResultBase
    {
    }
}
