/*
 * Builds an AddItem request for one item line, serialized into p-tag elements under the AddItem
 * root. The constructor fills the scalar fields that are always written. The Set methods attach
 * the nested groups P1224Tag, P1163Tag and AddItemP1260Tag, which stay out of the XML until they
 * are assigned. Each optional member is paired with a ShouldSerialize method that XmlSerializer
 * calls by name, so null strings and unset nullable numbers leave no element. P1214 and P1212
 * default to 4 and 1 and are always written.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddItem")]
	public class AddItemCommand
	{
		public AddItemCommand() { }
		/// <summary>
		/// Each argument goes into the property with the same number. P1197, P1191 and every
		/// optional member keep their defaults until the caller sets them.
		/// </summary>
		public AddItemCommand(
			string p1030,
			int p2108,
			decimal p1023,
			uint p1079,
			uint p1043,
			uint p1199)
		{
			P1030 = p1030;
			P2108 = p2108;
			P1023 = p1023;
			P1079 = p1079;
			P1043 = p1043;
			P1199 = p1199;
		}

		/* Наименование предмета расчёта */
		[XmlElement(ElementName = "p1030")]
		public string P1030 { get; set; }

		[XmlElement(ElementName = "p2108")]
		public int P2108 { get; set; }

		[XmlElement(ElementName = "p1197")]
		public string P1197 { get; set; }

		/// <summary>
		/// Written in invariant form with a dot as decimal separator, whatever the machine's
		/// locale.
		/// </summary>
		[XmlElement(ElementName = "p1023")]
		public decimal P1023 { get; set; }

		[XmlElement(ElementName = "p1079")]
		public uint P1079 { get; set; }

		[XmlElement(ElementName = "p1043")]
		public uint P1043 { get; set; }

		[XmlElement(ElementName = "p1199")]
		public uint P1199 { get; set; }

		/// <summary>
		/// Leaving this unset omits p1229. ShouldSerializeP1229 tests HasValue, so an explicit 0 is
		/// still written.
		/// </summary>
		[XmlElement(ElementName = "p1229")]
		public uint? P1229 { get; set; }
		public bool ShouldSerializeP1229()
		{
			return P1229.HasValue;
		}

        [XmlElement(ElementName = "p1231")]
        public string P1231 { get; set; }
        /// <summary>
        /// Unlike the plain null checks on the other members, this check also drops an empty
        /// string: P1231 = "" produces no p1231 element.
        /// </summary>
        public bool ShouldSerializeP1231()
        {
            return !string.IsNullOrEmpty(P1231);
        }

		[XmlElement(ElementName = "p1230")]
		public uint? P1230 { get; set; }
		public bool ShouldSerializeP1230()
		{
            return P1230.HasValue;
		}

		[XmlElement(ElementName = "p1260")]
		public AddItemP1260Tag P1260 { get; set; }
		public bool ShouldSerializeP1260()
		{
            return P1260 != null;
		}

		/// <summary>
		/// P1191 has no ShouldSerialize method. It is omitted when null, but "" writes an empty
		/// element.
		/// </summary>
		[XmlElement(ElementName = "p1191")]
		public string P1191 { get; set; }

		[XmlElement(ElementName = "p1224")]
		public P1224Tag P1224 { get; set; }
		public bool ShouldSerializeP1224()
		{
            return P1224 != null;
		}

		[XmlElement(ElementName = "p1226")]
		public string P1226 { get; set; }
		public bool ShouldSerializeP1226()
		{
            return P1226 != null;
		}

		/// <summary>
		/// As a plain uint this can never be omitted, so 4 is sent unless the caller overwrites it.
		/// </summary>
		[XmlElement(ElementName = "p1214")]
		public uint P1214 { get; set; } = 4;

		/// <summary>
		/// Likewise always written, and 1 is sent unless changed.
		/// </summary>
		[XmlElement(ElementName = "p1212")]
		public uint P1212 { get; set; } = 1;

		[XmlElement(ElementName = "p1222")]
		public string P1222 { get; set; }
		public bool ShouldSerializeP1222()
		{
            return P1222 != null;
		}

		[XmlElement(ElementName = "p1162")]
		public string P1162 { get; set; }
		public bool ShouldSerializeP1162()
		{
            return P1162 != null;
		}

		[XmlElement(ElementName = "p1163")]
		public P1163Tag P1163 { get; set; }
		public bool ShouldSerializeP1163()
		{
			return P1163 != null;
		}

		/// <summary>
		/// Replaces any existing P1224 group. The name goes to p1225 and the phone to p1171, and a
		/// null argument drops only that child.
		/// </summary>
		public void SetContractor(string contractorName, string contractorPhone)
		{
			P1224 = new P1224Tag(contractorName, contractorPhone);
		}

		/// <summary>
		/// Fills only p1300 and p1301 of the marking group. The other fourteen values stay null and
		/// are not written.
		/// </summary>
		public void SetMarkingP1163(string p1300, string p1301)
		{
			P1163 = new P1163Tag(p1300, p1301);
		}

		/// <summary>
		/// Calling this again replaces the previous group, so the request never holds two p1260
		/// elements.
		/// </summary>
		public void Set1260Data(string p1262, string p1263, string p1264, string p1265)
		{
			P1260 = new AddItemP1260Tag(p1262, p1263, p1264, p1265);
		}
	}

	[Serializable]
	public class P1163Tag
	{
		public P1163Tag() { }
		/// <summary>
		/// All sixteen parameters default to null, so a caller can name only the tags it needs. For
		/// example, new P1163Tag(p1305: code) writes just p1305.
		/// </summary>
		public P1163Tag(
			string p1300 = null,
			string p1301 = null,
			string p1302 = null,
			string p1303 = null,
			string p1304 = null,
			string p1305 = null,
			string p1306 = null,
			string p1307 = null,
			string p1308 = null,
			string p1309 = null,
			string p1320 = null,
			string p1321 = null,
			string p1322 = null,
			string p1323 = null,
			string p1324 = null,
			string p1325 = null)
		{
			P1300 = p1300;
			P1301 = p1301;
			P1302 = p1302;
			P1303 = p1303;
			P1304 = p1304;
			P1305 = p1305;
			P1306 = p1306;
			P1307 = p1307;
			P1308 = p1308;
			P1309 = p1309;
			P1320 = p1320;
			P1321 = p1321;
			P1322 = p1322;
			P1323 = p1323;
			P1324 = p1324;
			P1325 = p1325;
		}

		[XmlElement(ElementName = "p1300")]
		public string P1300 { get; set; }
		public bool ShouldSerializeP1300()
		{
            return P1300 != null;
		}

		[XmlElement(ElementName = "p1301")]
		public string P1301 { get; set; }
		public bool ShouldSerializeP1301()
		{
            return P1301 != null;
		}

		[XmlElement(ElementName = "p1302")]
		public string P1302 { get; set; }
		public bool ShouldSerializeP1302()
		{
			return P1302 != null;
		}

		[XmlElement(ElementName = "p1303")]
		public string P1303 { get; set; }
		public bool ShouldSerializeP1303()
		{
            return P1303 != null;
		}

		[XmlElement(ElementName = "p1304")]
		public string P1304 { get; set; }
		public bool ShouldSerializeP1304()
		{
            return P1304 != null;
		}

		[XmlElement(ElementName = "p1305")]
		public string P1305 { get; set; }
		public bool ShouldSerializeP1305()
		{
            return P1305 != null;
		}

		[XmlElement(ElementName = "p1306")]
		public string P1306 { get; set; }
		public bool ShouldSerializeP1306()
		{
            return P1306 != null;
		}

		[XmlElement(ElementName = "p1307")]
		public string P1307 { get; set; }
		public bool ShouldSerializeP1307()
		{
            return P1307 != null;
		}

		[XmlElement(ElementName = "p1308")]
		public string P1308 { get; set; }
		public bool ShouldSerializeP1308()
		{
            return P1308 != null;
		}

		[XmlElement(ElementName = "p1309")]
		public string P1309 { get; set; }
		public bool ShouldSerializeP1309()
		{
            return P1309 != null;
		}

		[XmlElement(ElementName = "p1320")]
		public string P1320 { get; set; }
		public bool ShouldSerializeP1320()
		{
            return P1320 != null;
		}

		[XmlElement(ElementName = "p1321")]
		public string P1321 { get; set; }
		public bool ShouldSerializeP1321()
		{
            return P1321 != null;
		}

		[XmlElement(ElementName = "p1322")]
		public string P1322 { get; set; }
		public bool ShouldSerializeP1322()
		{
            return P1322 != null;
		}

		[XmlElement(ElementName = "p1323")]
		public string P1323 { get; set; }
		public bool ShouldSerializeP1323()
		{
            return P1323 != null;
		}

		[XmlElement(ElementName = "p1324")]
		public string P1324 { get; set; }
		public bool ShouldSerializeP1324()
		{
            return P1324 != null;
		}

		[XmlElement(ElementName = "p1325")]
		public string P1325 { get; set; }
		public bool ShouldSerializeP1325()
		{
            return P1325 != null;
		}
	}

	[Serializable]
	public class P1224Tag
	{
		public P1224Tag() { }
		public P1224Tag(string contractorName, string contractorPhone)
		{
            P1225 = contractorName;
			P1171 = contractorPhone;
		}

		[XmlElement(ElementName = "p1225")]
		public string P1225 { get; set; }
		public bool ShouldSerializeP1225()
		{
            return P1225 != null;
		}

		[XmlElement(ElementName = "p1171")]
		public string P1171 { get; set; }
		public bool ShouldSerializeP1171()
		{
            return P1171 != null;
		}
	}

	/// <summary>
	/// Uses the same four tag numbers as P1261Tag but adds a constructor. Each child is written
	/// only when non-null.
	/// </summary>
	[Serializable]
	public class AddItemP1260Tag
	{
		public AddItemP1260Tag() { }
		public AddItemP1260Tag(string p1262, string p1263, string p1264, string p1265)
		{
			P1262 = p1262;
			P1263 = p1263;
			P1264 = p1264;
			P1265 = p1265;
		}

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
}
