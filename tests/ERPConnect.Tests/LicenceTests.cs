using ERPConnect;
using ERPConnect.Utils;
using Xunit;

namespace ERPConnect.Tests
{
	/// <summary>
	/// LIC is static: all tests that touch it are in this class (run one after the other).
	/// </summary>
	public class LicenceTests
	{
		[Fact]
		public void EmptyKey_IsRefusedAsExpired()
		{
			var exception = Assert.Throws<ERPException>(() => LIC.SetLic(null));
			Assert.Contains("expired", exception.Message);
		}

		[Fact]
		public void ShortKey_IsRefusedAsInvalid()
		{
			try
			{
				var exception = Assert.Throws<ERPException>(() => LIC.SetLic("123"));
				Assert.Contains("not valid", exception.Message);
			}
			finally
			{
				Assert.Throws<ERPException>(() => LIC.SetLic(null));
			}
		}

		[Fact]
		public void Open_StopsAtTheLicenceCheck()
		{
			using (var connection = new R3Connection("sap01", 0, "ALICE", "secret", "EN", "800"))
			{
				var exception = Assert.Throws<ERPException>(() => connection.Open());
				Assert.Contains("License", exception.Message);
				Assert.False(connection.IsOpen);
				Assert.Throws<System.InvalidOperationException>(() => new ReadTable(connection) { TableName = "T001" }.Run());
			}
		}
	}
}
