/*
 * Builds the SNonFD command, whose single R attribute must be 0 or 1; the value constructor throws
 * ArgumentException for anything else.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("SNonFD")]
    public class SNonFDCommand
    {
        /// <summary>
        /// Serializer constructor; it skips the check.
        /// </summary>
        public SNonFDCommand() { }

        /// <param name="r">0 или 1</param>
        public SNonFDCommand(UInt32 r)
        {
            if ((r != 0) && (r != 1))
            {
                throw new ArgumentException("A value must be 0 or 1.", nameof(r));
            }
            R = r;
        }
        [XmlAttribute("R")]
        public UInt32 R { get; set; }
    }
}
