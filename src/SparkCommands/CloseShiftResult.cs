/*
 * Reads a CloseShift reply. FP is parsed as ulong, wider than the uint FP in CChResult.
 * ShouldSerializeMsgOfd only affects writing, where it drops an empty MsgOFD.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "CloseShift")]
	public class CloseShiftResult : CommandResultBase
	{
		[XmlAttribute(AttributeName = "Shift")]
		public uint Shift { get; set; }

		[XmlAttribute(AttributeName = "FD")]
		public uint Fd { get; set; }

		[XmlAttribute(AttributeName = "FP")]
		public ulong Fp { get; set; }

		[XmlAttribute(AttributeName = "MsgOFD")]
		public string MsgOfd { get; set; }
		public bool ShouldSerializeMsgOfd()
		{
			return !string.IsNullOrEmpty(MsgOfd);
		}
	}
}
