/*
 * Builds an AddDR request in which p1008 is a child element of the AddDR root. The setters attach
 * p1192 and the nested p1084 pair, and each of these is left out while still null. P1256Tag,
 * P1261Tag and P1270Tag group further optional p-tags in the same way. Every member that has a
 * ShouldSerialize method is written only when it holds a value, so a group whose members are all
 * null serializes as an empty element.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddDR")]
	public class AddDRCommand
	{
		public AddDRCommand() { }
		/// <summary>
		/// P1008 has no ShouldSerialize check, so any non-null value is written, and an empty
		/// string gives an empty p1008 element.
		/// </summary>
		public AddDRCommand(string p1008) 
		{
			P1008 = p1008;
		}

		[XmlElement(ElementName = "p1008")]
		public string P1008 { get; set; }

		[XmlElement(ElementName = "p1192")]
		public string P1192 { get; set; }
		/// <summary>
		/// Only null removes p1192; an empty string still produces an empty element.
		/// </summary>
		public bool ShouldSerializeP1192()
		{
			return P1192 != null;
		}

		/// <summary>
		/// Replaces any earlier pair. A null argument drops only that child from inside p1084, and
		/// the p1084 element itself stays.
		/// </summary>
		public void SetP1084(string p1085, string p1086)
		{
			P1084 = new P1084Tag(p1085, p1086);
		}
		public void SetP1192(string p1192)
		{
			P1192 = p1192;
		}

		[XmlElement(ElementName = "p1084")]
		public P1084Tag P1084 { get; set; }
		public bool ShouldSerializeP1084()
		{
			return P1084 != null;
		}
	}

	/// <summary>
	/// Each member is written only when non-null. A P1256Tag with all seven members null still
	/// serializes as an empty element wherever its parent emits it.
	/// </summary>
	[Serializable]
	public class P1256Tag
	{
		public P1256Tag() { }

		[XmlElement(ElementName = "p1227")]
		public string P1227 { get; set; }
		public bool ShouldSerializeP1227()
		{
			return P1227 != null;
		}

		[XmlElement(ElementName = "p1228")]
		public string P1228 { get; set; }
		public bool ShouldSerializeP1228()
		{
			return P1228 != null;
		}

		[XmlElement(ElementName = "p1243")]
		public string P1243 { get; set; }
		public bool ShouldSerializeP1243()
		{
			return P1243 != null;
		}

		[XmlElement(ElementName = "p1244")]
		public string P1244 { get; set; }
		public bool ShouldSerializeP1244()
		{
			return P1244 != null;
		}

		[XmlElement(ElementName = "p1245")]
		public string P1245 { get; set; }
		public bool ShouldSerializeP1245()
		{
			return P1245 != null;
		}

		[XmlElement(ElementName = "p1246")]
		public string P1246 { get; set; }
		public bool ShouldSerializeP1246()
		{
			return P1246 != null;
		}

		[XmlElement(ElementName = "p1254")]
		public string P1254 { get; set; }
		public bool ShouldSerializeP1254()
		{
			return P1254 != null;
		}
	}

	/// <summary>
	/// Groups four optional strings. All four null gives an empty element rather than no element.
	/// </summary>
	[Serializable]
	public class P1261Tag
	{
		public P1261Tag() { }

		[XmlElement(ElementName = "p1262")]
		public string P1262 { get; set; }
		public bool ShouldSerializeP1262()
		{
			return P1262 != null;
		}

		[XmlElement(ElementName = "p1263")]
		public string P1263 { get; set; }
		public bool ShouldSerializeP1263()
		{
			return P1263 != null;
		}

		[XmlElement(ElementName = "p1264")]
		public string P1264 { get; set; }
		public bool ShouldSerializeP1264()
		{
			return P1264 != null;
		}

		[XmlElement(ElementName = "p1265")]
		public string P1265 { get; set; }
		public bool ShouldSerializeP1265()
		{
			return P1265 != null;
		}
	}

	[Serializable]
	public class P1270Tag
	{
		public P1270Tag() { }

		/// <summary>
		/// Nullable, so an unset number is left out through HasValue, while an explicit 0 is
		/// written.
		/// </summary>
		[XmlElement(ElementName = "p1271")]
		public uint? P1271 { get; set; }
		public bool ShouldSerializeP1271()
		{
			return P1271.HasValue;
		}

		[XmlElement(ElementName = "p1272")]
		public string P1272 { get; set; }
		public bool ShouldSerializeP1272()
		{
			return P1272 != null;
		}

		[XmlElement(ElementName = "p1273")]
		public string P1273 { get; set; }
		public bool ShouldSerializeP1273()
		{
			return P1273 != null;
		}
	}

	/// <summary>
	/// Holds the pair that SetP1084 builds: p1085 and p1086, each written only when non-null.
	/// </summary>
	[Serializable]
	public class P1084Tag
	{
		public P1084Tag() { }
		public P1084Tag(string p1085, string p1086)
		{
			P1085 = p1085;
			P1086 = p1086;
		}

		[XmlElement(ElementName = "p1085")]
		public string P1085 { get; set; }
		public bool ShouldSerializeP1085()
		{
			return P1085 != null;
		}

		[XmlElement(ElementName = "p1086")]
		public string P1086 { get; set; }
		public bool ShouldSerializeP1086()
		{
			return P1086 != null;
		}
	}


}
