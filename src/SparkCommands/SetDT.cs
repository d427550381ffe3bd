/*
 * Sends a date-time string in the DT attribute exactly as given, with no format check, and reads
 * the DT attribute of the reply into SetDtResult.Dt.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot(ElementName = "SetDT")]
    public class SetDtCommand
    {
        public SetDtCommand() {}

        public SetDtCommand(string dt)
        {
            DT = dt;
        }

        [XmlAttribute(AttributeName = "DT")]
        public string DT { get; set; }
    }

    [XmlRoot(ElementName = "SetDT")]
    public class SetDtResult : CommandResultBase
    {
        [XmlAttribute(AttributeName = "DT")]
        public string Dt { get; set; }
    }
}
