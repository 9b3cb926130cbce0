using Microsoft.AspNetCore.Http;
using DevExpress.DataAccess.Wizard.Services;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.ConnectionParameters;

namespace RENLAREL.Services.Reports
{
	public class ReportConnectionProviderService : IConnectionProviderService
	{
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly IDataConnectionParametersBase _dataConnectionParameters;
		private readonly IConfigurationService _configurationService;

		public ReportConnectionProviderService(IHttpContextAccessor httpContextAccessor, IDataConnectionParametersBase dataConnectionParameters, IConfigurationService configurationService)
		{
			_httpContextAccessor = httpContextAccessor;
			_dataConnectionParameters = dataConnectionParameters;
			_configurationService = configurationService;
		}

		public SqlDataConnection LoadConnection(string connectionName)
		{
			string server = _httpContextAccessor.HttpContext?.Request.RouteValues["server"] as string ?? string.Empty;
			string cluster = _httpContextAccessor.HttpContext?.Request.RouteValues["cluster"] as string ?? string.Empty;

			var connectionString = _configurationService.GetConnectionString(server, cluster);
			var connectionParameters = _dataConnectionParameters.GetMSSQLConnectionParameters(connectionString);


			var connection = new SqlDataConnection(connectionName, connectionParameters);
			return connection;
		}
	}

}
