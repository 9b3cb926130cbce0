using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using ERPConnect.BW;
using ERPConnect.Classic;
using ERPConnect.NW;
using ERPConnect.Utils;
using Wellano.Extractors.Common;
using Wellano.Extractors.Table;
using Xunit;

namespace ERPConnect.Tests
{
	/// <summary>
	/// SAP jobs against the SAP stand-in (stubs/SapRfc: libsapnwrfc.so, librfc32.so and SapSystem.txt), begun behind the
	/// licence check: the client that <see cref="R3Connection.Open()"/> would hand on to (NetWeaver or classic) is logged on directly.
	/// </summary>
	public class SapStandInTests
	{
		private static R3Connection Logon(string password = "secret", ClientProtocol protocol = ClientProtocol.NWRFC)
		{
			var connection = new R3Connection("sap01", 0, "ALICE", password, "EN", "800") { Protocol = protocol };
			IClient client = protocol == ClientProtocol.NWRFC ? new NwClient(connection) : new ClassicClient(connection);
			connection.implementation = client;
			client.Connect(false);
			return connection;
		}

		[Theory]
		[InlineData(ClientProtocol.NWRFC)]
		[InlineData(ClientProtocol.RFC)]
		public void ReadTable_FiltersByWhereClause_InPackages(ClientProtocol protocol)
		{
			using (var connection = Logon(protocol: protocol))
			{
				var packages = new List<int>();
				var rows = new List<string>();
				var readTable = new ReadTable(connection) { TableName = "T001", WhereClause = "WAERS = 'EUR' OR ( LAND1 IN ('US', 'GB') AND ORT01 LIKE 'L%' )", PackageSize = 1, RaiseIncomingPackageEvent = true };
				readTable.AddField("BUKRS");
				readTable.AddField("ORT01");
				readTable.IncomingPackage += (sender, package) =>
				{
					packages.Add(package.Rows.Count);
					rows.AddRange(package.Rows.Cast<DataRow>().Select(r => r["BUKRS"] + " " + r["ORT01"]));
				};
				readTable.Run();

				Assert.Equal(new[] { "1000 Berlin", "1010 Wien", "2000 London" }, rows);
				Assert.Equal(new[] { 1, 1, 1 }, packages);
				Assert.Equal(new[] { "BUKRS", "ORT01" }, readTable.Fields.Select(f => f.FieldName));
				Assert.Equal(25, readTable.Fields[1].Length);
			}
		}

		[Fact]
		public void RfcReadTableExtractor_ReadsSelectedFields_InPackages_FromRowOffset()
		{
			using (var connection = Logon())
			{
				var table = new Table("MARA");
				table.RetrieveAllFields(connection, false);
				table.Fields["MATNR"].IsSelected = true;
				table.Fields["BRGEW"].IsSelected = true;
				var definition = new TableExtractionDefinition(table) { WhereClause = "MTART <> 'HALB' AND BRGEW > 1", RowsPerPackage = 2, RowOffset = 1 };
				var values = new List<object>();

				definition.NewExtractor(connection).Run(result =>
				{
					for (int i = 0; i < result.RowsCount; i++)
					{
						result.SelectedRowIndex = i;
						values.Add(result.GetValue(0));
						values.Add(result.GetValue(1));
					}
				}, null);

				Assert.Equal(new object[] { "100-200", 8.25m }, values);
			}
		}

		[Fact]
		public void RfcReadTableExtractor_UpdatesMetadata_OfTheSelectedFieldsOnly()
		{
			using (var connection = Logon())
			{
				var table = new Table("MARA");
				table.RetrieveAllFields(connection, false);
				table.Fields["MATNR"].IsSelected = true;
				table.Fields["BRGEW"].IsSelected = true;
				var definition = new TableExtractionDefinition(table, true) { WhereClause = "MATNR = '100-200'" };
				var values = new List<object>();

				definition.NewExtractor(connection).Run(result =>
				{
					result.SelectedRowIndex = 0;
					values.Add(result.GetValue(0));
					values.Add(result.GetValue(1));
				}, null);

				Assert.Equal(new object[] { "100-200", 8.25m }, values);
				Assert.Equal(new[] { "MANDT", "MATNR", "ERSDA", "MTART", "MATKL", "MEINS", "BRGEW", "GEWEI" }, table.Fields.Select(f => f.Name));
				Assert.Equal("Gross Weight", table.Fields["BRGEW"].Description);
			}
		}

		[Fact]
		public void RfcFunction_FromDataDictionary_SendsImportsReceivesExportsAndTable()
		{
			using (var connection = Logon())
			{
				RFCFunction function = connection.CreateFunction("DDIF_FIELDINFO_GET");
				function.Exports["TABNAME"].ParamValue = "T001";
				function.Exports["FIELDNAME"].ParamValue = "WAERS";
				function.Execute();

				Assert.Equal("TRANSP", function.Imports["DDOBJTYPE"].ParamValue);
				RFCStructure wa = function.Imports["DFIES_WA"].ToStructure();
				Assert.Equal("CUKY", wa["DATATYPE"]);
				Assert.Equal("120", wa["OFFSET"].ToString().TrimStart('0')); // bytes: MANDT, BUKRS, BUTXT, ORT01, LAND1 are 60 characters
				RFCStructure row = function.Tables["DFIES_TAB"].Rows.Cast<RFCStructure>().Single();
				Assert.Equal("WAERS", row["FIELDNAME"]);
				Assert.Equal("Currency Key", row["FIELDTEXT"]);
			}
		}

		[Fact]
		public void BWCube_CreateCube_ReadsTheCubesMetadata()
		{
			using (var connection = Logon())
			{
				var cube = new BWCube(connection);
				cube.CreateCube("0D_DECU");

				Assert.Equal(new[] { "[0D_CUSTOMER]", "[0D_MATERIAL]", "[0CALYEAR]", "[Measures]" }, cube.Dimensions.Cast<Dimension>().Select(d => d.UniqueName));
				Assert.Equal(DimensionType.Time, cube.Dimensions["[0CALYEAR]"].Type);
				Assert.Equal(new[] { "0D_INV_QTY", "0D_NETVAL" }, cube.Measures.Cast<Dimension>().Select(m => m.Name));
				Assert.Equal(2, cube.Measures["[Measures].[0D_NETVAL]"].Decimals);
				Assert.Equal("Country", cube.Dimensions["[0D_CUSTOMER]"].Properties[0].Caption);
				Assert.Equal("Calendar Year", cube.Variables[0].Caption);
			}
		}

		[Fact]
		public void BWCube_Execute_SumsTheFactsOfTheSelectedMembers()
		{
			using (var connection = Logon())
			{
				var cube = new BWCube(connection);
				cube.CreateCube("0D_DECU");
				cube.Dimensions["[0D_CUSTOMER]"].SelectForFlatMDX = true;
				cube.Dimensions["[0D_MATERIAL]"].SelectForFlatMDX = true;
				foreach (Dimension measure in cube.Measures)
					measure.SelectForFlatMDX = true;

				// the variable on the calendar year holds its default, 2024
				Assert.Equal(new[] { "0D_CUSTOMER 0D_MATERIAL Billed Quantity Net Value", "C100 M-01 8 830.5", "C100 M-02 2 150", "C200 M-02 4 290" }, Lines(cube.Execute()));

				cube.Dimensions["[0D_CUSTOMER]"].SelectForFlatMDX = false;
				cube.Variables[0].SingleRange.LowValue = "2023";
				Assert.Equal(new[] { "0D_MATERIAL Billed Quantity Net Value", "M-01 17 1700", "M-02 1 75.25" }, Lines(cube.Execute()));
			}
		}

		private static IEnumerable<string> Lines(DataTable table)
		{
			return new[] { string.Join(" ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) }
				.Concat(table.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
		}

		[Theory]
		[InlineData(ClientProtocol.NWRFC)]
		[InlineData(ClientProtocol.RFC)]
		public void RfcServer_AnswersTheSystemsCall_UnknownFunctionIsSystemFailure(ClientProtocol protocol)
		{
			var server = new RFCServer { Protocol = protocol, ProgramID = "ZORDER_SERVER", GatewayHost = "sap01", GatewayService = "sapgw00" };
			RFCServerFunction function = server.RegisteredFunctions.Add("Z_ORDER_STATUS");
			function.Imports.Add("ORDER_NO", RFCTYPE.CHAR, 20);
			function.Imports.Add("PLANT", RFCTYPE.CHAR, 8);
			function.Exports.Add("STATUS", RFCTYPE.CHAR, 20);
			function.Tables.Add("ITEMS").Columns.Add("MATNR", 36, RFCTYPE.CHAR);
			string received = null;
			server.IncomingCall += (sender, call) =>
			{
				received = call.Imports["ORDER_NO"].ParamValue + "/" + call.Imports["PLANT"].ParamValue;
				call.Exports["STATUS"].ParamValue = "SHIPPED";
				call.Tables["ITEMS"].AddRow()["MATNR"] = "100-100";
				call.Tables["ITEMS"].AddRow()["MATNR"] = "100-200";
			};

			using (var connection = Logon(protocol: protocol))
			{
				var answers = new List<string>();
				server.StartListener();
				try
				{
					for (int i = 0; i < 250 && answers.Count < 4; i++)
					{
						Thread.Sleep(20);
						var readTable = new ReadTable(connection) { TableName = "RFC_SERVER_ANSWERS", WhereClause = "PROGRAM_ID = 'ZORDER_SERVER'" };
						readTable.Run();
						answers = readTable.Result.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Skip(1))).ToList();
					}
				}
				finally
				{
					server.Stop();
				}

				Assert.Equal("4711/1000", received);
				Assert.Equal(new[]
				{
					"Z_ORDER_STATUS|STATUS|000000|SHIPPED|", "Z_ORDER_STATUS|ITEMS|000001|100-100|", "Z_ORDER_STATUS|ITEMS|000002|100-200|",
					"Z_ORDER_CANCEL||000000|Function Z_ORDER_CANCEL not found|SYSTEM_FAILURE",
				}, answers);
			}
		}

		[Fact]
		public void CreateIdoc_BuildsTheSegmentTreeOfTheBasicType()
		{
			using (var connection = Logon())
			{
				var idoc = connection.CreateIdoc("MATMAS05", "");

				Assert.Equal("Material Master", idoc.Description);
				var root = Assert.Single(idoc.Segments);
				Assert.Equal("E1MARAM", root.SegmentName);
				var child = Assert.Single(root.ChildSegments);
				Assert.Equal(99, child.MaxOccur);
				Assert.Equal(4, child.Fields.Single(f => f.FieldName == "MAKTX").Offset);
				Assert.Contains("OBJECT_UNKNOWN", Assert.ThrowsAny<ERPException>(() => connection.CreateIdoc("NOSUCH01", "")).Message);
			}
		}

		[Theory]
		[InlineData("ZNOTHERE", "BUKRS", "", "TABLE_NOT_AVAILABLE", ClientProtocol.NWRFC)]
		[InlineData("ZNOTHERE", "BUKRS", "", "TABLE_NOT_AVAILABLE", ClientProtocol.RFC)]
		[InlineData("T001", "NOFIELD", "", "FIELD_NOT_VALID", ClientProtocol.NWRFC)]
		[InlineData("T001", "BUKRS", "LAND1 = 'DE", "OPTION_NOT_VALID", ClientProtocol.NWRFC)]
		public void ReadTable_AbapExceptionOfTheFunctionModule_IsERPException(string tableName, string field, string where, string abapException, ClientProtocol protocol)
		{
			using (var connection = Logon(protocol: protocol))
			{
				var readTable = new ReadTable(connection) { TableName = tableName, WhereClause = where };
				readTable.AddField(field);

				var exception = Assert.ThrowsAny<ERPException>(() => readTable.Run());
				Assert.Equal(abapException, exception.ABAPException);
			}
		}

		[Fact]
		public void Logon_WithWrongPassword_IsLogonException()
		{
			Assert.Throws<LogonException>(() => Logon("wrong"));
		}
	}
}
