using System;
using ERPConnect;
using Xunit;

namespace ERPConnect.Tests
{
	public class ValueConversionTests
	{
		private static unsafe RFCStructure RoundTrip(RFCStructure source, SAPEncodingInfo encoding, out byte[] bytes)
		{
			bytes = new byte[source.Length];
			fixed (byte* buffer = bytes)
			{
				((IRfcSerializable)source).Write(RfcWriter.Create(buffer, encoding));
				var target = new RFCStructure(source.Columns);
				((IRfcSerializable)target).Read(RfcReader.Create(buffer, encoding));
				return target;
			}
		}

		private static RFCTableColumnCollection Columns(int charFactor)
		{
			var columns = new RFCTableColumnCollection
			{
				{ "NAME", 5 * charFactor, RFCTYPE.CHAR },
				{ "COUNT", 4, RFCTYPE.INT },
				{ "PRICE", 5, 2, RFCTYPE.BCD },
				{ "DAY", 8 * charFactor, RFCTYPE.DATE },
				{ "RATE", 8, RFCTYPE.FLOAT },
			};
			columns.Align(charFactor == 2);
			return columns;
		}

		[Theory]
		[InlineData("1100", 1)]
		[InlineData("4103", 2)]
		public void Structure_RoundTripsThroughTheWireFormat(string codepage, int charFactor)
		{
			var encoding = SAPEncodingInfo.Create(codepage, false);
			var source = new RFCStructure(Columns(charFactor));
			source["NAME"] = "Jörg";
			source["COUNT"] = -42;
			source["PRICE"] = -123.45m;
			source["DAY"] = "20240229";
			source["RATE"] = 0.5;

			var target = RoundTrip(source, encoding, out _);

			Assert.Equal("Jörg", target["NAME"]);
			Assert.Equal(-42, target["COUNT"]);
			Assert.Equal(-123.45m, target["PRICE"]);
			Assert.Equal("20240229", target["DAY"]);
			Assert.Equal(0.5, target["RATE"]);
		}

		[Fact]
		public void PackedNumber_IsWrittenAsBcdWithSignNibble()
		{
			var columns = new RFCTableColumnCollection { { "AMOUNT", 3, 2, RFCTYPE.BCD } };
			var source = new RFCStructure(columns);
			source["AMOUNT"] = -12.34m;

			RoundTrip(source, SAPEncodingInfo.DefaultLittleEndian, out byte[] bytes);

			Assert.Equal(new byte[] { 0x01, 0x23, 0x4D }, bytes);
		}

		[Fact]
		public void PackedNumber_OfMoreThan28Digits_RoundTrips()
		{
			var columns = new RFCTableColumnCollection { { "AMOUNT", 16, 0, RFCTYPE.BCD }, { "UNIT", 3, RFCTYPE.CHAR } };
			columns.Align(false);
			var source = new RFCStructure(columns);
			source["AMOUNT"] = -1234567m;
			source["UNIT"] = "KG";

			var target = RoundTrip(source, SAPEncodingInfo.DefaultLittleEndian, out _);

			Assert.Equal(-1234567m, target["AMOUNT"]);
			Assert.Equal("KG", target["UNIT"]);
		}

		[Fact]
		public void Codepage1160_WritesWindows1252()
		{
			var columns = new RFCTableColumnCollection { { "TEXT", 2, RFCTYPE.CHAR } };
			var source = new RFCStructure(columns);
			source["TEXT"] = "€";

			var target = RoundTrip(source, SAPEncodingInfo.Create("1160", false), out byte[] bytes);

			Assert.Equal(0x80, bytes[0]);
			Assert.Equal("€", target["TEXT"]);
		}

		[Fact]
		public unsafe void Tables_AreWrittenRowByRowIntoNativeMemory()
		{
			var tables = new RFCTableCollection();
			RFCTable table = tables.Add("ITEMS");
			table.Columns.Add("ID", 2, RFCTYPE.NUM);
			table.AddRow()["ID"] = "07";
			table.AddRow()["ID"] = "42";

			using (ByteBuffer buffer = tables.ToRfcValues(SAPEncodingInfo.DefaultLittleEndian))
			{
				var copy = new RFCTable("ITEMS", table.Columns);
				copy.Rows.Reset(2);
				RfcReader reader = RfcReader.Create(buffer.Start, SAPEncodingInfo.DefaultLittleEndian);
				copy.ReadRow(reader, 0);
				copy.ReadRow(reader, 1);

				Assert.Equal("07", copy[0, "ID"]);
				Assert.Equal("42", copy[1, "ID"]);
			}
		}

		[Fact]
		public void UnknownCodepage_IsRefused()
		{
			Assert.Throws<ArgumentOutOfRangeException>(() => SAPEncodingInfo.Create("9999", false));
		}

		[Fact]
		public void Align_PlacesIntegersOnFourByteBoundaries()
		{
			var columns = new RFCTableColumnCollection { { "FLAG", 1, RFCTYPE.CHAR }, { "NUMBER", 4, RFCTYPE.INT } };
			columns.Align(false);

			Assert.Equal(4, columns[1].Offset);
			Assert.Equal(8, columns.RowLength);
		}
	}
}
