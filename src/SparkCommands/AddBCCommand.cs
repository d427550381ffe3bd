/*
 * Describes an AddBC request as XML: TYPE, X, Y and ALIGN are attributes of the AddBC root, the
 * value is the text of a VAL element, and TEXT is a child element. AddBCText has the same
 * single-text-node shape as AddBCVal.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
	[XmlRoot(ElementName = "AddBC")]
	public class AddBCCommand
    {
		public AddBCCommand() { }
		/// <summary>
		/// Align stays 0 and Text stays null, so the output carries ALIGN="0" and no TEXT element.
		/// </summary>
		public AddBCCommand(CodeType type, uint x, uint y, string value)
		{
			Type = type;
			X = x;
			Y = y;
			Val = new AddBCVal(value);
		}

		[XmlAttribute(AttributeName = "TYPE")]
		public CodeType Type { get; set; }

		[XmlAttribute(AttributeName = "X")]
		public uint X { get; set; }

		[XmlAttribute(AttributeName = "Y")]
		public uint Y { get; set; }

		[XmlElement(ElementName = "VAL")]
		public AddBCVal Val { get; set; }

		[XmlAttribute(AttributeName = "ALIGN")]
		public uint Align { get; set; }

		[XmlElement(ElementName = "TEXT")]
		public string Text { get; set; }

		/// <summary>
		/// XmlSerializer finds this method by name. Null drops TEXT, but an empty string still
		/// writes an empty TEXT element.
		/// </summary>
		public bool ShouldSerializeText()
		{
			return Text != null;
		}
    }

	public class AddBCVal
	{
		public AddBCVal() { }
		public AddBCVal(string value)
		{
			Val = value;
		}

		[XmlText]
		public string Val { get; set; }
	}

	public class AddBCText
	{
		public AddBCText() { }
		public AddBCText(string text)
		{
			Text = text;
		}

		[XmlText]
		public string Text { get; set; }
	}
}
