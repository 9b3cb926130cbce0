using System.Collections.Generic;
using DevExpress.DataAccess.ConnectionParameters;
using System.Linq;
using System;

namespace RENLAREL.Services.Reports
{
	public class DataConnectionParametersBaseProvider : IDataConnectionParametersBase
	{
		public CustomStringConnectionParameters GetMSSQLConnectionParameters(string connectionString)
		{
			const string key0 = "AppId";
			const string key1 = "RunAs";

			// Extracting key-value pair
			var parameters = connectionString
				.Split(';', StringSplitOptions.RemoveEmptyEntries)
				.Select(x => x.Split('=', StringSplitOptions.None))
				.ToDictionary(x => x.First(), x => x.Last(), StringComparer.OrdinalIgnoreCase);

			var isCustomParameter = parameters.ContainsKey(key1) && parameters.ContainsKey(key0);

			if (isCustomParameter)
			{
				//Removing application specific connection settings
				parameters.TryGetValue(key0, out var userId);

				parameters.Remove(key1);
				parameters.Remove(key0);

				//Providing settings for AAD authentication
				parameters.Add("Authentication", "Active Directory Default");
				parameters.Add("User Id", userId);
			}

			var parametersString = string.Join(';', parameters.Select(x => x.Key + "=" + x.Value));
			return new CustomStringConnectionParameters("XpoProvider=MSSqlServer;" + parametersString);
		}
	}
}
