using DevExpress.DataAccess.Web;
using System.Collections.Generic;
using DevExpress.DataAccess.ConnectionParameters;

namespace RENLAREL.Services.Reports
{
	public class CustomReportsDataSourceWizardConnectionStringsProvider : IDataSourceWizardConnectionStringsProvider
	{
		public Dictionary<string, string> GetConnectionDescriptions()
		{
			return new Dictionary<string, string>
			{
				{ "Database", "Database" }
			};
		}
		public DataConnectionParametersBase GetDataConnectionParameters(string name)
		{
			return null;
		}
	}
}
