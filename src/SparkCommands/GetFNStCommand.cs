using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Запрос статуса фискального накопителя.<br />
    /// Данный контроллер используется для считывания информация о статусе фискального накопителя ФН.<br />
    /// Если во время выполнения контроллера происходит ошибка, то ответ принтера будет сформирован с ошибкой.
    /// </summary>
    [XmlRoot(ElementName = "GetFNSt")]
    public class GetFNStCommand
    {
    }
}
