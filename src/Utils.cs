/*
 * Gathers static helpers: XML round-tripping for the command and result classes, hex encoding of
 * marking data, a bit test, and timing wrappers that log how long a call took through
 * PluginContext.Log.
 */
using Resto.Front.Api.Attributes;
using System;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
	public static class Utils
	{
		/// <summary>
		/// The empty prefix/namespace pair suppresses the xsi and xsd declarations. Together with
		/// no XML declaration and no indentation, this yields a one-line fragment such as &lt;CCh
		/// /&gt;.
		/// </summary>
		public static string SerializeXml<T>(T obj)
		{
			var ns = new XmlSerializerNamespaces();
			ns.Add("", "");

			var xmlSerializer = new XmlSerializer(typeof(T));
			using (var textWriter = new StringWriter())
			{
				using (var xmlWriter = XmlWriter.Create(textWriter, new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true }))
				{
					xmlSerializer.Serialize(xmlWriter, obj, ns);
					return textWriter.ToString();
				}
			}
		}

		/// <summary>
		/// The reply's root name must match the target type's XmlRoot, for example CCh for
		/// CChResult; otherwise Deserialize throws InvalidOperationException.
		/// </summary>
		public static TResult DeserializeXml<TResult>(string xml)
		{
			var serializer = new XmlSerializer(typeof(TResult));
			using (var reader = new StringReader(xml))
			{
				return (TResult)serializer.Deserialize(reader);
			}
		}

		/// <summary>
		/// Concatenates three parts: the marking type code, the GTIN as 12 hex digits, and the
		/// serial's CP866 bytes in hex. For example, gtinCode 255 gives 0000000000FF and serial
		/// "AB" gives 4142.
		/// </summary>
		public static string Create1162TagValue(string markingTypeCode, long gtinCode, string serial)
		{
			var sb = new StringBuilder();
			sb.Append(markingTypeCode);

			var gtinHex = gtinCode.ToString("X12");
			// X12 only pads, so a GTIN that needs more than 12 hex digits is cut to its low 12
			// digits here.
			sb.Append(gtinHex.Substring(gtinHex.Length - 12));

			var serialBytes = Encoding.GetEncoding("CP866").GetBytes(serial);   
			sb.Append(BitConverter.ToString(serialBytes).Replace("-", string.Empty));

            return sb.ToString();
		}

		/// <summary>
		/// Returns the hex of the string's bytes in Encoding.Default with the dashes removed. For
		/// example, "AB" becomes 4142 under any ASCII-compatible default.
		/// </summary>
		public static string Create2000TagValue(string markingCodeString)
		{
			return BitConverter.ToString(Encoding.Default.GetBytes(markingCodeString)).Replace("-", "");
		}

		/// <summary>
		/// Turns each pair of hex digits into one char code, so "4142" gives "AB". Null, an odd
		/// length or a non-hex digit throws inside the try block. The message then goes to the
		/// console, and an empty string is returned instead of the partial text.
		/// </summary>
		public static string ConvertHex(String hexString)
		{
			try
			{
				string ascii = string.Empty;

				for (int i = 0; i < hexString.Length; i += 2)
				{
					var hs = hexString.Substring(i, 2);
					var decval = Convert.ToUInt32(hs, 16);
					char character = Convert.ToChar(decval);
					ascii += character;

				}

				return ascii;
			}
			catch (Exception ex) { Console.WriteLine(ex.Message); }

			return string.Empty;
		}

		/// <summary>
		/// Positions 0 to 15 pick a mask, and any other position leaves the mask at 0 and returns
		/// false. For example, value 0x0005 at position 2 uses mask 0x0004 and returns true.
		/// </summary>
		public static bool GetBit(uint value, int bitPosition)
		{
			uint mask = 0;
			switch (bitPosition)
			{
				case 0: mask = 0x0001; break;
				case 1: mask = 0x0002; break;
				case 2: mask = 0x0004; break;
				case 3: mask = 0x0008; break;
				case 4: mask = 0x0010; break;
				case 5: mask = 0x0020; break;
				case 6: mask = 0x0040; break;
				case 7: mask = 0x0080; break;
				case 8: mask = 0x0100; break;
				case 9: mask = 0x0200; break;
				case 10: mask = 0x0400; break;
				case 11: mask = 0x0800; break;
				case 12: mask = 0x1000; break;
				case 13: mask = 0x2000; break;
				case 14: mask = 0x4000; break;
				case 15: mask = 0x8000; break;
			}

			return mask != 0 && (value & mask) == mask;
		}

		private static string Pattern => "<(.*?)>";

		/// <summary>
		/// Returns the text inside the first pair of angle brackets, so "&lt;Print&gt;b__0" gives
		/// "Print". A name without brackets comes back unchanged.
		/// </summary>
		private static string GetMethodName(this string funcName)
		{
			string name = funcName;
			var match = Regex.Match(name, Pattern);
			if (match.Success)
			{
				name = match.Groups[1].Value;
			}

			return name;
		}

		/// <summary>
		/// Runs func once and logs the name with the elapsed time as minutes:seconds.milliseconds,
		/// for example 0:02.345; hours are not shown. If func throws, nothing is logged and the
		/// exception propagates.
		/// </summary>
		internal static T WatchTimer<T>(Func<T> func)
		{
			string funcName = GetMethodName(func.GetMethodInfo().Name);

			var stopwatch = new Stopwatch();
			stopwatch.Start();

			var result = func();

			stopwatch.Stop();
			PluginContext.Log.Info($"{funcName} :: Execution time (mins) : {stopwatch.Elapsed:m\\:ss\\.fff}");

			return result;
		}

		/// <summary>
		/// Same timing and logging as the generic overload, for calls that return nothing.
		/// </summary>
		internal static void WatchTimer(Action func)
		{
			string funcName = GetMethodName(func.GetMethodInfo().Name);

			var stopwatch = new Stopwatch();
			stopwatch.Start();

			func();

			stopwatch.Stop();
			PluginContext.Log.Info($"{funcName} :: Execution time (mins) : {stopwatch.Elapsed:m\\:ss\\.fff}");
		}

	}
}
