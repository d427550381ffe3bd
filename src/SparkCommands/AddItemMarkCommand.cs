/*
 * Builds an AddItemMark request. The constructor sets five fields that are always written, and
 * SetMeasuredUnit optionally adds a p1291 group that holds a numerator in p1293 and a denominator
 * in p1294.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddItemMark")]
	public class AddItemMarkCommand
    {
		public AddItemMarkCommand() { }
		public AddItemMarkCommand(
			string p2000,
			uint p2003,
			uint p2102,
			string p1023,
			int p2108)
		{
			P2000 = p2000;
			P2003 = p2003;
			P2102 = p2102;
			P1023 = p1023;
			P2108 = p2108;
		}

		[XmlElement(ElementName = "p2000")]
		public string P2000 { get; set; }

		/// <summary>
		/// This P1023 is a string, unlike the decimal P1023 in AddItemCommand, so the caller
		/// supplies the exact text of the element.
		/// </summary>
		[XmlElement(ElementName = "p1023")]
		public string P1023 { get; set; }

		[XmlElement(ElementName = "p2108")]
		public int P2108 { get; set; }

		[XmlElement(ElementName = "p2102")]
		public uint P2102 { get; set; }

		[XmlElement(ElementName = "p2003")]
		public uint P2003 { get; set; }

		[XmlElement(ElementName = "p1291")]
		public AddItemMarkP1291Tag P1291 { get; set; }
		public bool ShouldSerializeP1291()
		{
			return P1291 != null;
		}

		/// <summary>
		/// Replaces any previous group. For example, SetMeasuredUnit("1", "2") yields
		/// &lt;p1291&gt;&lt;p1293&gt;1&lt;/p1293&gt;&lt;p1294&gt;2&lt;/p1294&gt;&lt;/p1291&gt;.
		/// </summary>
		public void SetMeasuredUnit(string numerator, string denominator)
		{
			P1291 = new AddItemMarkP1291Tag(numerator, denominator);
		}
	}

	[Serializable]
	public class AddItemMarkP1291Tag
	{
		public AddItemMarkP1291Tag() { }
		public AddItemMarkP1291Tag(string numerator, string denominator)
		{
			P1293 = numerator;
			P1294 = denominator;
		}

		[XmlElement(ElementName = "p1293")]
		public string P1293 { get; set; }
		public bool ShouldSerializeP1293()
		{
            return P1293 != null;
		}

		[XmlElement(ElementName = "p1294")]
		public string P1294 { get; set; }
		public bool ShouldSerializeP1294()
		{
            return P1294 != null;
		}
	}
}
