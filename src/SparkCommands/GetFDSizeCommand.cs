using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Получение объема памяти, занятого файлом данных фискального накопителя
    /// </summary>
    [XmlRoot(ElementName = "GetFDSize")]
    public class GetFDSizeCommand
    {
    }
}
