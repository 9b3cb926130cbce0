using System;
using System.Globalization;
using System.Text;

namespace ERPConnect
{
	/// <summary>More detailed information about the codepage of an <see cref="R3Connection">R/3 connection</see>.</summary>
	/// <remarks>A SAPEncodingInfo instance is associated with each <see cref="R3Connection"/>.</remarks>
	public sealed class SAPEncodingInfo
	{
		const ushort invalidCodepage = 65535;

		readonly CodepagePair codepagePair;
		readonly bool twoBytesPerCharacter;
		readonly bool isBigEndian;
		Encoding encoding;

		internal SAPEncodingInfo(SAPEncodingInfo copyFrom)
		{
			codepagePair = new CodepagePair(copyFrom.codepagePair);
			encoding = (copyFrom.encoding == null ? null : Encoding.GetEncoding(copyFrom.encoding.CodePage));
			isBigEndian = copyFrom.isBigEndian;
			twoBytesPerCharacter = copyFrom.twoBytesPerCharacter;
		}

		SAPEncodingInfo(CodepagePair codepagePair, bool isBigEndian)
		{
			this.codepagePair = codepagePair;
			twoBytesPerCharacter = (codepagePair.sapCodepage == 4102 || codepagePair.sapCodepage == 4103);
			this.isBigEndian = isBigEndian;
		}

		/// <summary>The SAP codepage. (Currently captured at construction time.)</summary>
		/// <remarks>If you'd rather work with <see cref="GetEncoding"/>'s return value, bear in mind that
		/// SAP may use a number that isn't valid for .NET. (SAP codepage 6300 is handled by a special Encoding which is used transparently by <see cref="GetEncoding"/>.)
		/// If you want to do the conversion yourself, you will have to handle this special case yourself and detect invalid SAP codepages.</remarks>
		public ushort SAPCodepage { get { return codepagePair.sapCodepage; } }

		/// <summary>Returns true if the SAP codepage uses 2 bytes per character (UTF-16).</summary>
		public bool TwoBytesPerCharacter { get { return twoBytesPerCharacter; } }

		/// <summary>Returns true if the byte order is big-endian.</summary>
		public bool IsBigEndian { get { return isBigEndian; } }

		readonly static CodepagePair[] codepagePairs = new CodepagePair[]
		{
			new CodepagePair(0120, 0500),
			new CodepagePair(0410, 0870),
			new CodepagePair(0500, 21025),
			new CodepagePair(0610, 1026),
			new CodepagePair(0700, 0875),
			new CodepagePair(0800, 20424),
			new CodepagePair(1100, 28591),
			new CodepagePair(1160, 1252),
			new CodepagePair(1401, 28592),
			new CodepagePair(1404, 1250),
			new CodepagePair(1405, 1250),
			new CodepagePair(1500, 28595),
			new CodepagePair(1504, 1251),
			new CodepagePair(1610, 28599),
			new CodepagePair(1614, 1254),
			new CodepagePair(1700, 28597),
			new CodepagePair(1704, 1253),
			new CodepagePair(1800, 28598),
			new CodepagePair(1810, 28598),
			new CodepagePair(1904, 1257),
			new CodepagePair(4102, 1201),
			new CodepagePair(4103, 1200),
			new CodepagePair(4110, 65001),
			new CodepagePair(6300, invalidCodepage),
			new CodepagePair(8000, 932),
			new CodepagePair(8300, 950),
			new CodepagePair(8304, 950),
			new CodepagePair(8400, 936),
			new CodepagePair(8404, 936),
			new CodepagePair(8500, 949),
			new CodepagePair(8504, 949),
			new CodepagePair(8600, 874),
			new CodepagePair(8604, 874),
			new CodepagePair(8704, 1256)
		};

		/// <summary>Gets a default SAPEncodingInfo (corresponding to codepage 1100)</summary>
		public static SAPEncodingInfo DefaultLittleEndian { get; } = new SAPEncodingInfo(FindCodepagePair(1100), false);

		/// <summary>Gets a SAPEncodingInfo corresponding the codepage 4103. [little-endian].</summary>
		/// <remarks>It is an .Net encoding (System.Text.UnicodeEncoding).</remarks>
		public static SAPEncodingInfo UTF16LittleEndian { get; } = new SAPEncodingInfo(FindCodepagePair(4103), false);

		/// <summary>Gets a SAPEncodingInfo corresponding the codepage 4102. [big-endian].</summary>
		/// <remarks>It is a .Net encoding (System.Text.UnicodeEncoding).</remarks>
		public static SAPEncodingInfo UTF16BigEndian { get; } = new SAPEncodingInfo(FindCodepagePair(4102), true);

		struct CodepagePair
		{
			internal readonly ushort sapCodepage;
			internal readonly ushort netCodepage;

			internal CodepagePair(CodepagePair copyFrom)
			{
				sapCodepage = copyFrom.sapCodepage;
				netCodepage = copyFrom.netCodepage;
			}

			internal CodepagePair(ushort sapCodepage, ushort netCodepage)
			{
				this.sapCodepage = sapCodepage;
				this.netCodepage = netCodepage;
			}
		}

		internal static SAPEncodingInfo Create(string sapCodepage, R3Connection r3Connection) { return Create(sapCodepage, r3Connection, false); }
		internal static SAPEncodingInfo Create(string sapCodepage, bool isBigEndian) { return Create(sapCodepage, null, isBigEndian); }

		static SAPEncodingInfo Create(string sapCodepage, R3Connection r3Connection, bool isBigEndian)
		{
			if (sapCodepage == null) throw new ArgumentNullException("sapCodepage");
			CodepagePair pair = FindCodepagePair(ushort.Parse(sapCodepage, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture));
			if (pair.sapCodepage == 4103) isBigEndian = false;
			else if (pair.sapCodepage == 4102) isBigEndian = true;
			else if (r3Connection != null)
			{
				r3Connection.SAPEncodingInfo = new SAPEncodingInfo(pair, false);
				isBigEndian = CheckForBigEndian(r3Connection);
			}
			return new SAPEncodingInfo(pair, isBigEndian);
		}

		static CodepagePair FindCodepagePair(ushort sapCodepage)
		{
			for (int pairCount = codepagePairs.Length, pairIndex = 0; pairIndex < pairCount; pairIndex++)
				if (codepagePairs[pairIndex].sapCodepage == sapCodepage)
					return codepagePairs[pairIndex];
			throw new ArgumentOutOfRangeException("sapCodepage", sapCodepage, "unknown SAP codepage");
		}

		static RFCFunction NewRfcSystemInfo() // Mirrors definition of RFC_SYSTEM_INFO function module.
		{
			const string rfcSystemInfo = "RFC_SYSTEM_INFO";
			RFCFunction rfcFunction = new RFCFunction(rfcSystemInfo);
			RFCTableColumnCollection exports = new RFCTableColumnCollection
			{
				{ "RFCINTTYP", 3, 0, RFCTYPE.CHAR, 7 },
				{ "RFCSAPRL", 4, 0, RFCTYPE.CHAR, 111 },
				{ "RFCKERNRL", 4, 0, RFCTYPE.CHAR, 152 }
			};
			exports.RowLength = 156;
			rfcFunction.Imports.Add("RFCSI_EXPORT", exports);
			return rfcFunction;
		}

		static bool CheckForBigEndian(R3Connection r3Connection)
		{
			if ((r3Connection.SkipGetSystemInfo) || r3Connection.SID != null && r3Connection.SID.ToUpperInvariant().Contains("EXT"))
				return false;

			RFCFunction rfcFunction = NewRfcSystemInfo();
			rfcFunction.Connection = r3Connection;
			try
			{
				rfcFunction.Execute();
			}
			catch (Exception exception)
			{
				throw new ERPException(Messages.ErrorwhileretrievinginformationaboutRFCconnection, exception);
			}

			return ((string)rfcFunction.Imports["RFCSI_EXPORT"].ToStructure()["RFCINTTYP"]) != "LIT";
		}

		/// <summary>Gets the .NET encoding (see <a href="http://msdn.microsoft.com/en-us/library/system.text.encoding(VS.80).aspx">System.Text.Encoding</a>).</summary>
		/// <returns>The .NET encoding.</returns>
		public Encoding GetEncoding()
		{
			if (encoding == null) // Priming/caching the return value is cheap and behaves nicer for the common case.
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // the SAP codepages beyond Latin-1/UTF on .NET (Core)
				// Must special-case 6300 because System.Text.Encoding.GetEncoding(65535) primes the Encoding to repeatedly throw itself.
				if (codepagePair.sapCodepage == 6300) encoding = new SAPCodepage6300();
				else encoding = Encoding.GetEncoding(codepagePair.netCodepage);
			}
			return encoding;
		}
	}
}
