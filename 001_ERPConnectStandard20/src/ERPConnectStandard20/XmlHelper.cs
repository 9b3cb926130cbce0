/*
 * Provides the XML plumbing for RFC data: shared reader and writer settings, a recursive element
 * lookup, attribute access, a reversible rewrite of RFC names into XML-usable names, hand-written
 * text escaping, and conversion of scalar RFC values to and from strings. ScalarToXmlPersist and
 * XmlPersistToScalar are counterparts per RFCTYPE, e.g. a DATE "20240131" is written as
 * "2024-01-31" and read back as "20240131". OriginalNameToXmlName and XmlNameToOriginalName form a
 * similar pair for names.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ERPConnect
{
	/// <summary>Contains helper methods related to <b>xml</b> processing.</summary>
	internal static class XmlHelper
	{
		/// <summary>
		/// Fragment conformance allows several top-level elements, and CheckCharacters is off so
		/// the writer does not reject characters.
		/// </summary>
		internal static readonly XmlWriterSettings writerSettings = new XmlWriterSettings
		{
			CheckCharacters = false,
			ConformanceLevel = ConformanceLevel.Fragment,
			Encoding = Wellano.Common.Encoding.Utf8NoPreamble.Instance
		};
		/// <summary>
		/// Comments, processing instructions and whitespace-only nodes are skipped, and the null
		/// XmlResolver means no external resources are resolved.
		/// </summary>
		internal static readonly XmlReaderSettings readerSettings = new XmlReaderSettings
		{
			CheckCharacters = false,
			ConformanceLevel = ConformanceLevel.Fragment,
			IgnoreComments = true,
			IgnoreProcessingInstructions = true,
			IgnoreWhitespace = true,
			ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None,
			XmlResolver = null
		};

		/// <summary>
		/// Depth-first pre-order search returning the first node whose trimmed name equals NodeName
		/// or "rfc:" + NodeName (case-sensitive), or null if none matches.
		/// </summary>
		internal static XmlNode FindNodeInNode(XmlNode node, string NodeName)
		{
			if (node.Name.Trim() == NodeName || node.Name.Trim() == ("rfc:" + NodeName))
				return node;

			foreach (XmlNode childNode in node.ChildNodes)
			{
				XmlNode retVal = FindNodeInNode(childNode, NodeName);
				if (retVal != null)
					return retVal;
			};
			return null;
		}

		/// <summary>
		/// Scans attributes by exact name; a missing "Tag" attribute yields an empty string, while
		/// any other missing attribute throws ERPException.
		/// </summary>
		internal static string GetAttributeValueFromNode(XmlNode node, string AttributeName)
		{
			foreach (XmlAttribute attribute in node.Attributes)
				if (attribute.Name == AttributeName)
					return attribute.Value;

			if (AttributeName.Equals("Tag"))
				return "";

			throw new ERPException("Could not find attribute '" + AttributeName + "' in node '" + node.Name + "'");
		}

		/// <summary>
		/// Examples: "/BIC/X" becomes "_-BIC_-X", "0CALDAY" becomes "_NU-0CALDAY", "___A" becomes
		/// "_US-___A"; "&lt;" and "&gt;" become entity text.
		/// </summary>
		internal static string OriginalNameToXmlName(string originalName)
		{
			string ret = originalName;
			if (ret.StartsWith("___", StringComparison.Ordinal))
				ret = "_US-" + ret;
			else if (Regex.IsMatch(ret, "^[0-9].*", RegexOptions.Compiled))
				ret = "_NU-" + ret;
			// Existing marker sequences are rewritten before "?" and "/" are encoded, so
			// XmlNameToOriginalName can tell them apart from the encoded forms.
			ret = ret.Replace("_FZ_", "_UFZU-");
			ret = ret.Replace("_ST_", "_USTU-");
			ret = ret.Replace("_x002F_", "_Ux002FU-");
			ret = ret.Replace("?", "_FZ-");
			ret = ret.Replace("/", "_-");
			ret = ret.Replace("<", "&lt;");
			ret = ret.Replace(">", "&gt;");
			return ret;
		}

		/// <summary>
		/// A name containing "-" is treated as output of OriginalNameToXmlName and reversed, e.g.
		/// "_-BIC_-X" back to "/BIC/X"; other names get the underscore-only decoding, where a
		/// leading "___" is dropped and "_ST_" and "_x002F_" both map to "/".
		/// </summary>
		internal static string XmlNameToOriginalName(string xmlName)
		{
			string ret = xmlName;
			if (xmlName.Contains("-"))
			{
				if (ret.StartsWith("_US-", StringComparison.Ordinal))
					ret = ret.Substring(4);
				else if (ret.StartsWith("_NU-", StringComparison.Ordinal))
					ret = ret.Substring(4);

				ret = ret.Replace("_UFZU-", "_FZ_");
				ret = ret.Replace("_USTU-", "_ST_");
				ret = ret.Replace("_Ux002FU-", "_x002F_");
				ret = ret.Replace("_FZ-", "?");
				ret = ret.Replace("_-", "/");
			}
			else
			{
				if (ret.StartsWith("___", StringComparison.Ordinal))
					ret = ret.Substring(3);

				ret = ret.Replace("_FZ_", "?");
				ret = ret.Replace("_ST_", "/");
				ret = ret.Replace("_x002F_", "/");
			}
			ret = ret.Replace("&lt;", "<");
			ret = ret.Replace("&gt;", ">");
			return ret;
		}

		/// <summary>
		/// Writes the decimal code point as a character reference, e.g. a tab becomes "&amp;#9;".
		/// </summary>
		static void AppendNumericCharacterReference(StringBuilder sb, char c)
		{
			sb.Append("&#");
			sb.Append((int)c);
			sb.Append(";");
		}

		// Would've preferred to use an XmlWriter, but XmlTextWriter doesn't check for invalid XML entities, and XmlTextReader won't accept them back.

		// ***************************************************************
		// appendXml
		//
		// x0020-x007F are written as is (markup characters escaped);
		// tab, LF, CR, x0080-xD7FF and xE000-xFFFD become character references;
		// other control characters become spaces, anything else the replacement character.
		// ***************************************************************
		internal static void AppendXMLString(StringBuilder sb, string s)
		{
			// The double quote is escaped as well, so the output also fits inside attribute
			// values. Surrogate halves and U+FFFE/U+FFFF fall to the last branch one char at a
			// time, so a surrogate pair yields two "&#65533;".
			for (int l = s.Length, i = 0; i < l; ++i)
			{
				char c = s[i];
				if (c == '&')
					sb.Append("&amp;");
				else if (c == '<')
					sb.Append("&lt;");
				else if (c == '>')
					sb.Append("&gt;");
				else if (c == '"')
					sb.Append("&quot;");
				else if (c >= '\x20' && c <= '\x7F')
					sb.Append(c);
				else if (c <= '\x1F') // Must be one of { 0-31 }
				{
					// These three are emitted as references because a reader would otherwise
					// normalize literal line breaks and, inside attributes, turn them into spaces.
					if (c == '\t' || c == '\n' || c == '\r')
						AppendNumericCharacterReference(sb, c);
					else
						sb.Append(' ');
				}
				else if ((c >= '\x80' && c <= '\xD7FF') || (c >= '\xE000' && c <= '\xFFFD'))
					AppendNumericCharacterReference(sb, c);
				else
					sb.Append("&#65533;"); // Invalid unicode character - output the replacement char.
			}
		}

		/// <summary>
		/// A null value returns null; an unhandled type returns a message string instead of
		/// throwing.
		/// </summary>
		internal static string ScalarToXmlPersist(object value, RFCTYPE rfcType)
		{
			if (value == null)
				return null;
			switch (rfcType)
			{
				case RFCTYPE.BYTE:
				case RFCTYPE.XSTRING:
					return Convert.ToBase64String((byte[])value);

				case RFCTYPE.CHAR:
				case RFCTYPE.NUM:
				case RFCTYPE.STRING:
					return value.ToString();

				case RFCTYPE.DATE:
					// "20240131" gets "-" at index 6 first, then at 4, giving "2024-01-31";
					// inserting at the higher index first keeps the lower index valid. Other
					// lengths pass through.
					string dateString = value.ToString();
					if (dateString.Length == 8)
						return dateString.Insert(6, "-").Insert(4, "-");
					else
						return dateString;

				case RFCTYPE.FLOAT:
					// "R" round-trip format with a dot decimal separator so the double parses back
					// to the same value.
					return ((double)value).ToString("R", Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.BCD:
				case RFCTYPE.INT:
				case RFCTYPE.INT1:
				case RFCTYPE.INT2:
				case RFCTYPE.INT8:
					return Convert.ToString(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.UTCLONG:
					return ((UtcLong)value).Ticks.ToString();

				case RFCTYPE.TIME:
					// "1230" becomes "12:30:00" and "123045" becomes "12:30:45".
					string timeString = value.ToString();
					if (timeString.Length == 4)
						return timeString.Insert(2, ":") + ":00";
					else if (timeString.Length == 6)
						return timeString.Insert(4, ":").Insert(2, ":");
					else
						return timeString;

				default:
					return rfcType.ToString() + " not supported here";
			}
		}

		/// <summary>
		/// Null or empty input yields the type's empty value (empty string, zero, empty array,
		/// UtcLong.Undefined); unsupported types throw.
		/// </summary>
		internal static object XmlPersistToScalar(string value, RFCTYPE rfcType)
		{
			switch (rfcType)
			{
				case RFCTYPE.CHAR:
				case RFCTYPE.NUM:
				case RFCTYPE.STRING:
					if (value == null)
						return string.Empty;
					return value;

				case RFCTYPE.DATE:
					if (value == null)
						return string.Empty;

					// "2024-01-31": Remove(4,1) gives "202401-31", then Remove(6,1) gives
					// "20240131".
					if (value.Length == 10)
						return value.Remove(4, 1).Remove(6, 1);
					else
						return value;

				case RFCTYPE.TIME:
					if (value == null)
						return string.Empty;

					// "12:30:45" becomes "123045"; a five-character "12:30" is returned unchanged.
					if (value.Length == 8)
						return value.Remove(2, 1).Remove(4, 1);
					else
						return value;

				case RFCTYPE.BCD:
					if (String.IsNullOrEmpty(value))
						return Decimal.Zero;
					return Convert.ToDecimal(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.INT:
					if (String.IsNullOrEmpty(value))
						return 0;
					return Convert.ToInt32(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.FLOAT:
					if (String.IsNullOrEmpty(value))
						return 0.0;
					return Convert.ToDouble(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.BYTE:
				case RFCTYPE.XSTRING:
					if (String.IsNullOrEmpty(value))
						return new byte[0];
					return Convert.FromBase64String(value);

				case RFCTYPE.INT2:
					if (String.IsNullOrEmpty(value))
						return (short)0;
					return Convert.ToInt16(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.INT1:
					if (String.IsNullOrEmpty(value))
						return (byte)0;
					return Convert.ToByte(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.INT8:
					if (String.IsNullOrEmpty(value))
						return 0L;
					return Convert.ToInt64(value, Wellano.Common.StringHelper.DecimalFormatDot);

				case RFCTYPE.UTCLONG:
					if (String.IsNullOrEmpty(value))
						return UtcLong.Undefined;
					// Parses the tick count that ScalarToXmlPersist writes for UTCLONG.
					return new UtcLong(Int64.Parse(value, CultureInfo.InvariantCulture));

				default:
					throw new ERPException(String.Format(CultureInfo.InvariantCulture, Messages.Type_0_notsupportedinthiscontext, rfcType.ToString()));
			}
		}
	}
}
