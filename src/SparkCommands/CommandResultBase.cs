/*
 * Holds the status attributes that the result classes share. RC, KKTRC, TAG, PARAMETER and error
 * map directly, and FNRC passes through the FnrcHex property. Preformat is virtual and by default
 * returns the XML unchanged.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	public abstract class CommandResultBase
	{
		[XmlAttribute(AttributeName = "RC")]
		public int Rc { get; set; }

		[XmlAttribute(AttributeName = "KKTRC")]
		public int Kktrc { get; set; }

		[XmlIgnore]
		public int Fnrc { get; set; }

		/// <summary>
		/// For example, reading FNRC="0x1A" sets Fnrc to 26, and Fnrc 26 writes back as "0x1A". A
		/// value that is not hex throws during deserialization.
		/// </summary>
		[XmlAttribute(AttributeName = "FNRC")]
		public string FnrcHex
		{
			get
			{
				return "0x" + Fnrc.ToString("X");
			}
			set
			{
				Fnrc = System.Convert.ToInt32(value, 16);
			}
		}

		[XmlAttribute(AttributeName = "TAG")]
		public string Tag { get; set; }

		[XmlAttribute(AttributeName = "PARAMETER")]
		public string Parameter { get; set; }

		[XmlAttribute(AttributeName = "error")]
		public string Error { get; set; }

		public virtual string Preformat(string xml)
		{
			return xml;
		}
	}
}
