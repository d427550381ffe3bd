using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос статуса уведомлений
    /// </summary>
    [XmlRoot(ElementName = "GetNoticeSt")]
    public class GetNoticeStCommand
    {
    }
}
