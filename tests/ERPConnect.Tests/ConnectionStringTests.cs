using System;
using System.Text;
using ERPConnect;
using ERPConnect.Classic;
using Xunit;

namespace ERPConnect.Tests
{
	public class ConnectionStringTests
	{
		[Fact]
		public void ParseConnectionString_SetsLogonProperties()
		{
			var connection = new R3Connection();
			connection.ParseConnectionString("ASHOST=sap01 SYSNR=02 CLIENT=800 USER=ALICE PASSWD=\"p w\\\"d\" LANG=EN SNC_MODE=1 SNC_QOP=9");

			Assert.Equal("sap01", connection.Host);
			Assert.Equal(2, connection.SystemNumber);
			Assert.Equal("800", connection.Client);
			Assert.Equal("ALICE", connection.UserName);
			Assert.Equal("p w\"d", connection.Password);
			Assert.Equal("EN", connection.Language);
			Assert.False(connection.UsesLoadBalancing);
			Assert.True(connection.SNCSettings.Enabled);
			Assert.Equal(SNCQualityOfProtection.Maximum, connection.SNCSettings.QualityOfProtection);
		}

		[Fact]
		public void ParseConnectionString_MessageServerSwitchesToLoadBalancing()
		{
			var connection = new R3Connection();
			connection.ParseConnectionString("MSHOST=ms01 R3NAME=PRD GROUP=PUBLIC");

			Assert.True(connection.UsesLoadBalancing);
			Assert.Equal("PRD", connection.SID);
			Assert.Equal("PUBLIC", connection.LogonGroup);
		}

		[Theory]
		[InlineData("SYSNR=xx")]
		[InlineData("SNC_QOP=high")]
		public void ParseConnectionString_RejectsBadNumbers(string connectionString)
		{
			Assert.Throws<InvalidParameterException>(() => new R3Connection().ParseConnectionString(connectionString));
		}

		[Theory]
		[InlineData("USER")]
		[InlineData("USER=\"open")]
		[InlineData("=x")]
		public void ParseConnectionString_RejectsMalformedText(string connectionString)
		{
			Assert.Throws<ArgumentException>(() => new R3Connection().ParseConnectionString(connectionString));
		}

		[Fact]
		public void MakeConnectionString_QuotesValuesAndParsesBack()
		{
			var connection = new R3Connection("sap01", 0, "BOB", "a b\\c", "DE", "100");
			string connectionString = ClassicClient.MakeConnectionString(connection, false, null);

			Assert.Contains("PASSWD=\"a b\\\\c\"", connectionString);
			Assert.Equal("00", R3Connection.GetConnectionStringParameterValue(connectionString, "sysnr"));
			var parsed = new R3Connection();
			parsed.ParseConnectionString(connectionString);
			Assert.Equal("a b\\c", parsed.Password);
			Assert.Equal("sap01", parsed.Host);
		}

		[Fact]
		public void AppendToConnectionString_LeavesOutEmptyValues()
		{
			var builder = new StringBuilder("TYPE=3");
			R3Connection.AppendToConnectionString(builder, "GROUP", "");
			R3Connection.AppendToConnectionString(builder, "SYSNR", 5);

			Assert.Equal("TYPE=3 SYSNR=5", builder.ToString());
		}
	}
}
