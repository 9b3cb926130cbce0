using System;
using System.Globalization;
using System.IO;
using ERPConnect;
using Wellano.Json;
using Xunit;

namespace ERPConnect.Tests
{
	public class JsonXmlTests
	{
		[Fact]
		public void RfcFunction_RoundTripsThroughXml()
		{
			var function = new RFCFunction("Z_TEST");
			function.Exports.Add("QUERY_TABLE", RFCTYPE.CHAR, 30).ParamValue = "T001";
			function.Exports.Add("ROWCOUNT", RFCTYPE.INT).ParamValue = 7;
			var table = new RFCTable("OPTIONS", new RFCTableColumnCollection { { "TEXT", 72, RFCTYPE.CHAR } });
			table.AddRow()["TEXT"] = "BUKRS = '1000' & <x>";
			function.Tables.Add(table);

			var copy = new RFCFunction("OTHER");
			copy.LoadFromXMLString(function.SaveToXML());

			Assert.Equal("Z_TEST", copy.Name);
			Assert.Equal("T001", copy.Exports["QUERY_TABLE"].ParamValue);
			Assert.Equal(7, copy.Exports["ROWCOUNT"].ParamValue);
			Assert.Equal("BUKRS = '1000' & <x>", copy.Tables["OPTIONS"][0, "TEXT"]);
			Assert.Equal(72, copy.Tables["OPTIONS"].Columns.RowLength);
		}

		[Fact]
		public void RfcFunction_RefusesXmlWithoutFunctionNode()
		{
			Assert.Throws<ERPException>(() => new RFCFunction("X").LoadFromXMLString("<Other/>"));
		}

		[Fact]
		public void Json_NumbersAndDurationsRoundTrip()
		{
			var text = new StringWriter(CultureInfo.InvariantCulture);
			var writer = new JsonWriter(text, false);
			Number.TryParse("12.50", NumberStyles.Float, CultureInfo.InvariantCulture, out Number? amount);
			writer.WriteObjectStart();
			writer.WriteTheoNumber("amount", amount);
			writer.Write("elapsed", (TimeSpan?)new TimeSpan(0, 26, 3, 4, 5));
			writer.WriteObjectEnd();

			Assert.Equal("{\"amount\":12.50,\"elapsed\":\"PT26H03M04.005S\"}", text.ToString());
			var reader = new JsonReader(new StringReader(text.ToString()));
			Assert.True(reader.ReadObjectStart());
			Assert.Equal("amount", reader.ReadName());
			Assert.Equal("12.50", reader.ReadNumber().ToString());
			Assert.Equal("elapsed", reader.ReadName());
			Assert.Equal(new TimeSpan(0, 26, 3, 4, 5), reader.ReadTimeSpan());
		}
	}
}
