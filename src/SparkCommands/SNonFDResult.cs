/*
 * Reply to SNonFD; it adds nothing to CommandResultBase.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("SNonFD")]
    public class SNonFDResult : CommandResultBase { }
}
