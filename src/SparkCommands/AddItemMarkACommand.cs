/*
 * Builds an AddItemMarkA request whose only content is an optional p2007 group. Without SetTag2007
 * the request serializes as an empty AddItemMarkA element.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddItemMarkA")]
	public class AddItemMarkACommand
    {
		public AddItemMarkACommand() { }

		[XmlElement(ElementName = "p2007")]
		public AddItemMarkAP2007Tag P2007 { get; set; }
		public bool ShouldSerializeP2007()
		{
			return P2007 != null;
		}

		/// <summary>
		/// Replaces any earlier group. Inside it, p2000 and p2110 are each written only when the
		/// argument is non-null, so passing both as null yields an empty p2007 element.
		/// </summary>
		public void SetTag2007(string p2000, string p2110)
		{
			P2007 = new AddItemMarkAP2007Tag(p2000, p2110);
		}
	}

	[Serializable]
	public class AddItemMarkAP2007Tag
	{
		public AddItemMarkAP2007Tag() { }
		public AddItemMarkAP2007Tag(string p2000, string p2110)
		{
			P2000 = p2000;
			P2110 = p2110;
		}

		[XmlElement(ElementName = "p2000")]
		public string P2000 { get; set; }
		public bool ShouldSerializeP2000()
		{
            return P2000 != null;
		}

		[XmlElement(ElementName = "p2110")]
		public string P2110 { get; set; }
		public bool ShouldSerializeP2110()
		{
            return P2110 != null;
		}
	}
}
