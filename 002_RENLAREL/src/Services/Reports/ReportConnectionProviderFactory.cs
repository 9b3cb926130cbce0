using Microsoft.AspNetCore.Http;
using DevExpress.DataAccess.Web;
using DevExpress.DataAccess.Wizard.Services;

namespace RENLAREL.Services.Reports
{
	public class ReportConnectionProviderFactory : IConnectionProviderFactory
	{
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly IDataConnectionParametersBase _dataConnectionParameters;
		private readonly IConfigurationService _configurationService;

		public ReportConnectionProviderFactory(IHttpContextAccessor httpContextAccessor, IDataConnectionParametersBase dataConnectionParameters, IConfigurationService configurationService)
		{
			_httpContextAccessor = httpContextAccessor;
			_dataConnectionParameters = dataConnectionParameters;
			_configurationService = configurationService;
		}

		public IConnectionProviderService Create()
		{
			return new ReportConnectionProviderService(_httpContextAccessor, _dataConnectionParameters, _configurationService);
		}
	}
}
