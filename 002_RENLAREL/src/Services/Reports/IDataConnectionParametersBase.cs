using DevExpress.DataAccess.ConnectionParameters;

namespace RENLAREL.Services.Reports
{
	/// <summary>
	/// Turns a cluster connection string into the connection parameters reports and dashboards connect with.
	/// </summary>
	public interface IDataConnectionParametersBase
	{
		CustomStringConnectionParameters GetMSSQLConnectionParameters(string connectionString);
	}
}
